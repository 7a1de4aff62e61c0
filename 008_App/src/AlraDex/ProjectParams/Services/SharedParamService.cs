using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using Application = Autodesk.Revit.ApplicationServices.Application;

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

    /// <summary>What one add run did.</summary>
    public class AddResult
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        /// <summary>Already bound to every checked category: nothing to add.</summary>
        public int Skipped { get; set; }
        /// <summary>Already in the project with the other binding kind, which was kept.</summary>
        public int KeptKind { get; set; }
        public List<string> Failures { get; } = new List<string>();
    }

    /// <summary>
    /// Читает файл общих параметров и заводит отмеченные параметры в проект.
    /// Всё, что трогает файл сессии или модель, вызывается в сессии Revit.
    /// </summary>
    public static class SharedParamService
    {
        /// <summary>
        /// The file's parameters, in its order, those already in the project marked. The session's
        /// own file is swapped in only for the reading and always put back.
        /// </summary>
        public static List<SharedParamItem> Read(Application app, Document doc, string path, out string failure)
        {
            failure = null;
            var items = new List<SharedParamItem>();
            if (app == null) { failure = "Файл общих параметров читается только в сессии Revit"; return items; }
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { failure = "Файл общих параметров не найден: " + path; return items; }

            var names = ExistingNames(doc);
            string previous = app.SharedParametersFilename;
            try
            {
                app.SharedParametersFilename = path;
                DefinitionFile file = app.OpenSharedParameterFile();
                if (file == null) { failure = "Это не файл общих параметров или он повреждён: " + path; return items; }
                foreach (DefinitionGroup group in file.Groups)
                {
                    foreach (ExternalDefinition definition in group.Definitions.OfType<ExternalDefinition>())
                    {
                        items.Add(new SharedParamItem
                        {
                            Group = group.Name,
                            Name = definition.Name,
                            TypeName = TypeName(definition),
                            Definition = definition,
                            Key = definition.GUID.ToString(),
                            InProject = names.Contains(definition.Name)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                failure = "Файл общих параметров не прочитался: " + RevitErrors.Explain(ex);
                items.Clear();
            }
            finally
            {
                app.SharedParametersFilename = previous;
            }
            return items;
        }

        /// <summary>The names of the project's parameters.</summary>
        public static HashSet<string> ExistingNames(Document doc)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (doc == null) return names;
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext()) if (it.Key != null) names.Add(it.Key.Name);
            return names;
        }

        /// <summary>
        /// Only categories that accept bound parameters, sorted by name in the current culture;
        /// a failure while listing yields the items gathered so far.
        /// </summary>
        public static List<CategoryItem> BindableCategories(Document doc)
        {
            var items = new List<CategoryItem>();
            if (doc == null) return items;
            try
            {
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category != null && category.AllowsBoundParameters && !string.IsNullOrEmpty(category.Name))
                        items.Add(new CategoryItem { Category = category, Name = category.Name });
                }
            }
            catch { }
            return items.OrderBy(item => item.Name, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Binds each parameter to the categories, as instance or type, in one transaction. A
        /// parameter the project already has keeps its binding kind and gets the categories it
        /// lacks.
        /// </summary>
        public static AddResult Add(Application app, Document doc, IList<SharedParamItem> items, IList<Category> categories, bool instance)
        {
            var result = new AddResult();
            if (app == null || doc == null || items == null || items.Count == 0 || categories == null || categories.Count == 0) return result;
            if (doc.IsFamilyDocument) { result.Failures.Add("Параметры проекта заводятся в проекте, а открыто семейство"); return result; }

            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: параметры в проект"))
            {
                foreach (var item in items)
                {
                    try { Bind(app, doc, item, categories, instance, result); }
                    catch (Exception ex) { result.Failures.Add("«" + item.Name + "»: " + RevitErrors.Explain(ex)); }
                }
                string error;
                if (!ApiContext.Commit(tx, out error))
                {
                    result = new AddResult();
                    result.Failures.Add(ApiContext.RolledBack("Revit отменил добавление, модель не изменена.", error));
                }
            }
            return result;
        }

        private static void Bind(Application app, Document doc, SharedParamItem item, IList<Category> categories, bool instance, AddResult result)
        {
            BindingMap map = doc.ParameterBindings;
            Definition existing = null;
            DefinitionBindingMapIterator it = map.ForwardIterator();
            while (existing == null && it.MoveNext()) if (it.Key != null && it.Key.Name == item.Name) existing = it.Key;

            if (existing == null)
            {
                if (map.Insert(item.Definition, NewBinding(app, categories, instance))) result.Added++;
                else result.Failures.Add("«" + item.Name + "»: Revit не принял привязку к отмеченным категориям");
                return;
            }

            var binding = map[existing] as ElementBinding;
            bool bindInstance = binding is InstanceBinding || (!(binding is TypeBinding) && instance);
            if (bindInstance != instance) result.KeptKind++;
            var all = binding != null && binding.Categories != null ? binding.Categories.Cast<Category>().ToList() : new List<Category>();
            var added = categories.Where(c => c != null && !all.Any(bound => bound.Id.Equals(c.Id))).ToList();
            if (added.Count == 0) { result.Skipped++; return; }

            all.AddRange(added);
            if (map.ReInsert(existing, NewBinding(app, all, bindInstance))) result.Updated++;
            else result.Failures.Add("«" + item.Name + "»: Revit не дополнил привязку отмеченными категориями");
        }

        private static ElementBinding NewBinding(Application app, IEnumerable<Category> categories, bool instance)
        {
            CategorySet set = app.Create.NewCategorySet();
            foreach (var category in categories) if (category != null) set.Insert(category);
            return instance ? (ElementBinding)app.Create.NewInstanceBinding(set) : app.Create.NewTypeBinding(set);
        }

        /// <summary>The type's label, or its id where the id is no spec.</summary>
        private static string TypeName(ExternalDefinition definition)
        {
            ForgeTypeId type = definition.GetDataType();
            try { return LabelUtils.GetLabelForSpec(type); }
            catch { return type.TypeId; }
        }
    }
}
