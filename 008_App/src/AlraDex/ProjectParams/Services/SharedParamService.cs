using Autodesk.Revit.DB;

namespace AlraDex.ProjectParams.Services
{
    /// <summary>
    /// Параметр из файла общих параметров, одна строка.
    /// Key стабилен между чтениями, чтобы строки переиспользовались, а не пересоздавались.
    /// </summary>
    public class SharedParamItem
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public ExternalDefinition Definition { get; set; }
        /// <summary>
        /// Rows are matched across reads by Key, so two items with the same Key would collide in
        /// the merge.
        /// </summary>
        public string Key { get; set; }

        /// <summary>Уже заведён в проект.</summary>
        public bool InProject { get; set; }

        /// <summary>
        /// Presets store Display, which is Name, so name is what a preset restores by.
        /// </summary>
        public string Display { get { return Name; } }

        public string Detail
        {
            // Depends on InProject; after changing InProject, reassign Detail on the row to update
            // the view.
            get { return Group + "  ·  " + TypeName + (InProject ? "  ·  уже в проекте" : string.Empty); }
        }

        /// <summary>
        /// Search covers name, group and type name joined with spaces.
        /// </summary>
        public string SearchBlob { get { return Name + " " + Group + " " + TypeName; } }

        public override string ToString() { return Name ?? string.Empty; }
    }

    /// <summary>
    /// Категория, к которой можно привязать параметр.
    /// </summary>
    public class CategoryItem
    {
        public Category Category { get; set; }
        public string Name { get; set; }

        public override string ToString() { return Name ?? string.Empty; }
    }
}
