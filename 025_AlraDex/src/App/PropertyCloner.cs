/*
 * Shallow-copies objects by reflection: every public property of T that has both a getter and a
 * setter is read from the source and assigned to the target.
 */
namespace App
{
    internal static class PropertyCloner
    {
        public static T Clone<T>(T source) where T : new()
        {
            var copy = new T();
            CopyProperties(source, copy);
            return copy;
        }

        /// <summary>
        /// Properties come from the compile-time T, not the runtime type, and reference values are
        /// assigned as-is, so both objects share them.
        /// </summary>
        public static void CopyProperties<T>(T source, T target)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.CanRead && property.CanWrite)
                {
                    property.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
