/*
 * Copies settings objects by reflection over the public read-write properties of T. Clone creates
 * a new T and fills it, and CopyProps writes a source's values onto an existing target.
 */
using System.Linq;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Помощники страницы настроек: первый клонирует параметры по публичным
    /// свойствам, чтобы окно не знало перечня полей класса, второй копирует
    /// значения в сохранённый объект.
    /// </summary>
    internal static class SettingsUi
    {
        /// <summary>Копия параметров — рабочая, а не само сохранённое.</summary>
        public static T Clone<T>(T source) where T : new()
        {
            var copy = new T();
            CopyProps(source, copy);
            return copy;
        }

        public static void CopyProps<T>(T source, T target)
        {
            // Only properties with both getter and setter are copied, and values are assigned
            // as-is, so reference-type properties end up shared between source and target.
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                p.SetValue(target, p.GetValue(source));
        }
    }
}
