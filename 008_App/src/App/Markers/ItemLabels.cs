/*
 * Defines a single shared string constant for item labels.
 */
namespace App.Markers
{
    public static class ItemLabels
    {
        /// <summary>
        /// Being const, this value is copied into referencing assemblies at compile time.
        /// </summary>
        public const string OtherLabel = "Прочее";
    }
}
