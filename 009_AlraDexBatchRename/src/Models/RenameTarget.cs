/*
 * Lists the kinds of named Revit elements that can be renamed as one fixed table. Each entry pairs
 * a factory for an ElementFilter with an extra keep test and a getter and setter for the name.
 * Collect scans the whole model and Matching checks a given set of ids, and both use the same
 * filter and keep test. GetName and SetName go only through the entry's delegates, so one entry
 * can rename sheet numbers while the rest rename names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlraDex.BatchRename.Models {

	/// <summary>
	/// One kind of named thing in a Revit model, and how to read and write its name.
	/// </summary>
	public class RenameTarget {
		/// <summary>
		/// Filters are given as factories, so each call builds a fresh ElementFilter. Entries that
		/// use OfClass rely on their keep test to narrow broad classes such as View.
		/// </summary>
		public static readonly RenameTarget[] All = new RenameTarget[] {
			new RenameTarget(TargetKind.SheetName, "Листы: имя", "Имя",
				() => Instances(typeof(ViewSheet)), null,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.SheetNumber, "Листы: номер", "Номер",
				() => Instances(typeof(ViewSheet)), null,
				e => ((ViewSheet)e).SheetNumber, (e, v) => ((ViewSheet)e).SheetNumber = v),
			new RenameTarget(TargetKind.Views, "Виды", "Имя",
				() => OfClass(typeof(View)), PlainView,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.ViewTemplates, "Шаблоны видов", "Имя",
				() => OfClass(typeof(View)), e => { var v = e as View; return v != null && v.IsTemplate; },
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Schedules, "Спецификации", "Имя",
				() => Instances(typeof(ViewSchedule)),
				e => { var v = e as ViewSchedule; return v != null && !v.IsTemplate; },
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Legends, "Легенды", "Имя",
				() => OfClass(typeof(View)), ViewOfType(ViewType.Legend),
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Families, "Семейства", "Имя",
				() => OfClass(typeof(Family)), null,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.FamilyTypes, "Типоразмеры", "Имя",
				() => OfClass(typeof(ElementType)), NamedType,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Levels, "Уровни", "Имя",
				() => Instances(typeof(Level)), null,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Grids, "Оси", "Имя",
				() => Instances(typeof(Grid)), null,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Materials, "Материалы", "Имя",
				() => Instances(typeof(Material)), null,
				e => e.Name, (e, v) => e.Name = v),
			new RenameTarget(TargetKind.Groups, "Группы", "Имя",
				() => Types(typeof(GroupType)), null,
				e => e.Name, (e, v) => e.Name = v),
			// ParameterFilterElement is Revit's element for view filters
			new RenameTarget(TargetKind.ViewFilters, "Фильтры видов", "Имя",
				() => OfClass(typeof(ParameterFilterElement)), null,
				e => e.Name, (e, v) => e.Name = v),
			// Scope boxes are instances of the volume-of-interest category
			new RenameTarget(TargetKind.ScopeBoxes, "Области видимости", "Имя",
				() => new LogicalAndFilter(new ElementCategoryFilter(BuiltInCategory.OST_VolumeOfInterest), new ElementIsElementTypeFilter(true)), null,
				e => e.Name, (e, v) => e.Name = v),
		};

		public string Title { get; private set; }
		public string ValueTitle { get; private set; }
		public TargetKind Kind { get; private set; }
		/// <summary>
		/// True only for the family-types entry.
		/// </summary>
		public bool ShowsFamily {
			get { return Kind == TargetKind.FamilyTypes; }
		}

		readonly Func<ElementFilter> _filter;
		readonly Func<Element, bool> _keep;
		readonly Func<Element, string> _get;
		readonly Action<Element, string> _set;

		RenameTarget(TargetKind kind, string title, string valueTitle, Func<ElementFilter> filter,
			Func<Element, bool> keep, Func<Element, string> get, Action<Element, string> set) {
			Kind = kind;
			Title = title;
			ValueTitle = valueTitle;
			_filter = filter;
			// A null keep test becomes accept-all, so Collect and Matching can call it without a
			// null check.
			_keep = keep ?? (_ => true);
			_get = get;
			_set = set;
		}

		public static RenameTarget ByKind(TargetKind kind) {
			// An unknown kind falls back to the first entry, so this never returns null.
			return All.FirstOrDefault(t => t.Kind == kind) ?? All[0];
		}

		public IEnumerable<Element> Collect(Document doc) {
			// The filter runs inside Revit's collector and the keep test runs afterwards in LINQ.
			// The result is lazy, so the document must still be usable when it is enumerated.
			var collector = new FilteredElementCollector(doc).WherePasses(_filter());
			return collector.Where(e => e != null && _keep(e));
		}

		/// <summary>
		/// Check each of the given ids against the same filter and keep check Collect uses.
		/// Deleted and wrong-category ids drop away.
		/// </summary>
		public List<Element> Matching(Document doc, IEnumerable<ElementId> ids) {
			var result = new List<Element>();
			if (doc == null || ids == null) return result;
			var filter = _filter();
			foreach (var id in ids) {
				try {
					// PassesFilter is checked before GetElement. An exception for one id skips
					// only that id.
					if (!filter.PassesFilter(doc, id)) continue;
					var e = doc.GetElement(id);
					if (e != null && _keep(e)) result.Add(e);
				}
				catch { }
			}
			return result;
		}

		public string GetName(Element e) {
			return _get(e) ?? string.Empty;
		}

		public void SetName(Element e, string value) {
			// Exceptions from the setter, such as a rejected name, pass to the caller.
			_set(e, value);
		}

		public override string ToString() {
			return Title;
		}

		static ElementFilter Instances(Type type) {
			// Passing true inverts ElementIsElementTypeFilter, so only instances pass. Types
			// passes false and keeps only element types.
			return new LogicalAndFilter(new ElementClassFilter(type), new ElementIsElementTypeFilter(true));
		}

		static ElementFilter Types(Type type) {
			return new LogicalAndFilter(new ElementClassFilter(type), new ElementIsElementTypeFilter(false));
		}

		static ElementFilter OfClass(Type type) {
			return new ElementClassFilter(type);
		}

		static bool PlainView(Element e) {
			var view = e as View;
			// Templates, sheets, schedules, legends, browsers and internal views are left out, so
			// sheets, schedules and legends are listed only under their own entries.
			return view != null && !view.IsTemplate && view.ViewType != ViewType.DrawingSheet &&
				   view.ViewType != ViewType.Schedule && view.ViewType != ViewType.ColumnSchedule &&
				   view.ViewType != ViewType.PanelSchedule && view.ViewType != ViewType.Legend &&
				   view.ViewType != ViewType.Internal && view.ViewType != ViewType.ProjectBrowser &&
				   view.ViewType != ViewType.SystemBrowser;
		}

		static Func<Element, bool> ViewOfType(ViewType type) {
			return e => { var v = e as View; return v != null && !v.IsTemplate && v.ViewType == type; };
		}

		static bool NamedType(Element e) {
			var t = e as ElementType;
			// Types with an empty name are dropped.
			return t != null && !string.IsNullOrEmpty(t.Name);
		}
	}
}
