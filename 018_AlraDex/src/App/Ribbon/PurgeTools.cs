/*
 * Gathers Revit elements that a model cleanup could delete into one CleanupGroup per kind: CAD
 * imports, unplaced views, unused filters, unused view templates and unused group types.
 * PlanCleanup then turns those groups into deletion jobs. It drops stale ids, lets JoinResolver
 * hold back busy elements and builds a preview for each job. View candidates first get a
 * dependency map, from dependent elements and from parent-view-name links, and BlockingResolver
 * decides which of them may be taken. Other helpers delete one id at a time through TryDelete,
 * describe failures, read and set phase parameters, and find pairs of elements that touch or are
 * geometry-joined. Most Revit calls are wrapped so that a failure gives an empty, null or default
 * result instead of an exception.
 */
using App.Text;
using Autodesk.Revit.DB;
using B;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Ribbon
{
    public static partial class PurgeTools
{
public const int JoinBatch = 100;
/// <summary>
/// Gap tolerance in model units. FindTouchingPairs widens bounding-box comparisons by it, and
/// BuildSolidFilter shifts each solid by it along every axis, so elements separated by less than
/// this count as touching.
/// </summary>
private const double Touch = 0.0032808398950131233;
/// <summary>
/// Cap on solids per element. BuildSolidFilter returns null above it, which limits the OR filter to
/// at most 20 × 6 = 120 solid filters. CollectSolids stops descending once the list is past it.
/// </summary>
private const int MaxSolids = 20;
/// <summary>
/// Classes that CollectCleanupIds ORs into one filter. Membership alone decides inclusion, with no
/// usage check, so every view, viewport and group instance is returned too.
/// </summary>
public static readonly Type[] CleanupClasses = new Type[]
{
typeof(ImportInstance),
typeof(Viewport),
typeof(View),
typeof(ParameterFilterElement),
typeof(Group),
typeof(GroupType)
};
/// <summary>
/// Returns every element id of the CleanupClasses types in one collector pass. A null document or
/// any API exception gives an empty list, so callers cannot tell "nothing found" from "lookup
/// failed".
/// </summary>
public static List<ElementId> CollectCleanupIds(Document document)
{
if (document == null) 
{
return new List<ElementId>();
}
try
{
// Each class becomes its own ElementClassFilter, and LogicalOrFilter matches an element passing
// any of them.
List<ElementFilter> filters = (from type in CleanupClasses select (ElementFilter)new ElementClassFilter(type)).ToList();
return new FilteredElementCollector(document).WherePasses(new LogicalOrFilter(filters)).ToElementIds().ToList();
}
catch
{
return new List<ElementId>();
}
}
/// <summary>
/// Builds the groups in the fixed order CAD, views, filters, templates, group types. Each collector
/// swallows its own errors, so a failing category still appears, just with no ids. Ids in deleted
/// are excluded only from the view group.
/// </summary>
public static List<CleanupGroup> CollectCleanupGroups(Document document, ICollection<ElementId> deleted = null)
{
List<CleanupGroup> raw = new List<CleanupGroup>();
if (document == null) 
{
return raw;
}
raw.Add(CollectCadGroup(document));
raw.Add(CollectViewGroup(document, deleted));
raw.Add(CollectFilterGroup(document));
raw.Add(CollectTemplateGroup(document));
raw.Add(CollectGroupTypeGroup(document));
return raw.Where((CleanupGroup category) => category != null).ToList();
}
/// <summary>
/// Takes every ImportInstance, linked and imported alike. BuildPreview splits them into link and
/// import counts later.
/// </summary>
private static CleanupGroup CollectCadGroup(Document document)
{
CleanupGroup category = new CleanupGroup
{
Kind = BrowserSection.Cad,
Name = TextResources.StringResource154(),
Hint = TextResources.StringResource155()
};
try
{
category.Ids.AddRange(from element in new FilteredElementCollector(document).OfClass(typeof(ImportInstance))
select element.Id);
}
catch
{
}
return category;
}
/// <summary>
/// A view is a candidate when it is not a template, can be printed, is not a schedule, sheet or
/// legend, is not shown by any Viewport, and is not in deleted. Only the ids BlockingResolver
/// returns in Take are added. If any candidates are blocked, their count is appended to Hint. An
/// exception midway leaves the group with whatever ids were already added.
/// </summary>
private static CleanupGroup CollectViewGroup(Document document, ICollection<ElementId> deleted)
{
CleanupGroup category = new CleanupGroup
{
Kind = BrowserSection.Views,
Name = TextResources.StringResource156(),
Hint = TextResources.StringResource157()
};
try
{
HashSet<ElementId> placed = new HashSet<ElementId>((from viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>()
select viewport.ViewId));
// A null deleted collection is treated as empty.
HashSet<ElementId> open = new HashSet<ElementId>(deleted ?? new List<ElementId>());
// The full view list is kept because LinkParentViews scans all views for parent names, not only
// the candidates.
List<View> views = (from view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
select view).ToList();
List<View> orphans = (from view in views
where !view.IsTemplate && view.CanBePrinted && !(view is ViewSchedule) && view.ViewType != ViewType.Schedule && view.ViewType != ViewType.PanelSchedule && view.ViewType != ViewType.ColumnSchedule && view.ViewType != ViewType.DrawingSheet && view.ViewType != ViewType.Legend && !placed.Contains(view.Id) && !open.Contains(view.Id)
select view).ToList();
Dictionary<long, ICollection<long>> dependents = new Dictionary<long, ICollection<long>>();
HashSet<long> unknown = new HashSet<long>();
// Order matters: LinkParentViews only adds to entries that CollectViewDependents created, so
// candidates marked unknown get no parent links.
CollectViewDependents(orphans, dependents, unknown);
LinkParentViews(views, orphans, dependents);
ResolutionResult resolution = BlockingResolver.ResolveBlocking((from view in orphans
select ElementIdUtil.GetValue(view.Id)).ToList(), dependents, unknown);
HashSet<long> take = new HashSet<long>(resolution.Take);
category.Ids.AddRange((from view in orphans
where take.Contains(ElementIdUtil.GetValue(view.Id))
select view.Id));
if (resolution.Blocked.Count > 0) 
{
category.Hint += TextResources.StringResource158() + resolution.Blocked.Count.ToString() + TextResources.StringResource55();
}
}
catch
{
}
return category;
}
/// <summary>
/// Records, for each candidate view, the ids of its dependent View and Viewport elements plus its
/// dependent views, keyed by the view's id value. A failed lookup puts the key into unknown and
/// gives it no dependents entry.
/// </summary>
private static void CollectViewDependents(List<View> orphans, Dictionary<long, ICollection<long>> dependents, HashSet<long> unknown)
{
ElementFilter filter;
try
{
filter = new LogicalOrFilter(new ElementClassFilter(typeof(View)), new ElementClassFilter(typeof(Viewport)));
}
catch
{
filter = null;
}
foreach (View view in orphans)
{
long key = ElementIdUtil.GetValue(view.Id);
HashSet<long> found = new HashSet<long>();
try
{
if (filter == null)
{
// Sends a missing filter into the same catch, so every candidate becomes unknown when the filter
// cannot be built.
throw new InvalidOperationException();
}
foreach (ElementId id in view.GetDependentElements(filter))
{
found.Add(ElementIdUtil.GetValue(id));
}
foreach (ElementId id2 in view.GetDependentViewIds())
{
found.Add(ElementIdUtil.GetValue(id2));
}
}
catch
{
unknown.Add(key);
continue;
}
// Stored only after both loops succeed, so a partly filled set is never kept.
dependents[key] = found;
}
}
/// <summary>
/// Indexes candidate views by name (ordinal, case-sensitive). Each non-template view whose
/// SECTION_PARENT_VIEW_NAME equals a candidate's name is then added as a dependent of that
/// candidate. Example: candidates 10 and 11 share a name and view 50 names it as parent, so
/// dependents[10] and dependents[11] both gain 50.
/// </summary>
private static void LinkParentViews(List<View> views, List<View> orphans, Dictionary<long, ICollection<long>> dependents)
{
Dictionary<string, List<long>> seats = new Dictionary<string, List<long>>(StringComparer.Ordinal);
foreach (View seat in orphans)
{
string name;
try
{
name = seat.Name;
}
catch
{
// Candidates whose name cannot be read are left out of the index and get no parent links.
continue;
}
if (!string.IsNullOrEmpty(name))
{
List<long> seated;
if (!seats.TryGetValue(name, out seated))
{
seats[name] = seated = new List<long>();
}
seated.Add(ElementIdUtil.GetValue(seat.Id));
}
}
// With no named candidates, no view can match, so the scan over all views is skipped.
if (seats.Count == 0)
{
return;
}
foreach (View view in views)
{
string seat2 = null;
try
{
if (view.IsTemplate)
{
continue;
}
Parameter parameter = view.get_Parameter(BuiltInParameter.SECTION_PARENT_VIEW_NAME);
// A view without the parameter, or one that throws while reading it, keeps seat2 null and is
// skipped below.
seat2 = ((parameter != null) ? parameter.AsString() : null);
}
catch
{
}
List<long> seated2;
if (string.IsNullOrEmpty(seat2) || !seats.TryGetValue(seat2, out seated2))
{
continue;
}
long viewKey = ElementIdUtil.GetValue(view.Id);
foreach (long viewport in seated2)
{
// Each id in seated2 is a candidate view id. Self-links are skipped, and so are candidates without
// a dependents entry, which are the unknown ones.
if (viewport != viewKey && dependents.TryGetValue(viewport, out ICollection<long> found2))
{
found2.Add(viewKey);
}
}
}
}
/// <summary>
/// A filter counts as used when any View element lists it in GetFilters, templates included since
/// the collector takes all views. Views whose GetFilters throws are skipped, so filters used only
/// by them are offered for deletion.
/// </summary>
private static CleanupGroup CollectFilterGroup(Document document)
{
CleanupGroup category = new CleanupGroup
{
Kind = BrowserSection.Filters,
Name = TextResources.StringResource159(),
Hint = TextResources.StringResource160()
};
try
{
HashSet<ElementId> used = new HashSet<ElementId>();
foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
{
ICollection<ElementId> ids;
try
{
ids = view.GetFilters();
}
catch
{
continue;
}
foreach (ElementId id in ids)
{
used.Add(id);
}
}
category.Ids.AddRange(from element in new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement))
where !used.Contains(element.Id)
select element.Id);
}
catch
{
}
return category;
}
/// <summary>
/// A template counts as used when a non-template view names it as ViewTemplateId or a
/// ViewFamilyType names it as DefaultTemplateId. All other templates become candidates.
/// </summary>
private static CleanupGroup CollectTemplateGroup(Document document)
{
CleanupGroup category = new CleanupGroup
{
Kind = BrowserSection.Templates,
Name = TextResources.StringResource161(),
Hint = TextResources.StringResource162()
};
try
{
HashSet<ElementId> used = new HashSet<ElementId>((from view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
where !view.IsTemplate
select view.ViewTemplateId into id
where id != null && id != ElementId.InvalidElementId
select id));
foreach (ViewFamilyType type in new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
{
try
{
// A family type whose DefaultTemplateId throws is skipped and protects no template.
ElementId id2 = type.DefaultTemplateId;
if (id2 != null && id2 != ElementId.InvalidElementId)
{
used.Add(id2);
}
}
catch
{
}
}
category.Ids.AddRange(from view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
where view.IsTemplate && !used.Contains(view.Id)
select view.Id);
}
catch
{
}
return category;
}
/// <summary>
/// Every GroupType that no Group instance reports through GetTypeId is a candidate.
/// </summary>
private static CleanupGroup CollectGroupTypeGroup(Document document)
{
CleanupGroup category = new CleanupGroup
{
Kind = BrowserSection.Groups,
Name = TextResources.StringResource163(),
Hint = TextResources.StringResource164()
};
try
{
HashSet<ElementId> used = new HashSet<ElementId>(from grouped in new FilteredElementCollector(document).OfClass(typeof(Group)).Cast<Group>()
select grouped.GetTypeId());
category.Ids.AddRange(from element in new FilteredElementCollector(document).OfClass(typeof(GroupType))
where !used.Contains(element.Id)
select element.Id);
}
catch
{
}
return category;
}
/// <summary>
/// For each non-empty group, keeps the ids whose elements are still live and lets
/// JoinResolver.Resolve decide which remain. Busy pairs that Resolve reports become labelled
/// entries in Busy. A job is added only when at least one id survives. A null document or group
/// list returns an empty result.
/// </summary>
public static CleanupResult PlanCleanup(Document document, IEnumerable<CleanupGroup> categories)
{
Document doc = document;
CleanupResult result = new CleanupResult();
if (doc == null || categories == null)
{
return result;
}
JoinResolver resolver = new JoinResolver(doc);
// Passed by ref starting as null; the loop below relies on Resolve having set it.
List<KeyValuePair<ElementId, string>> busy = null;
foreach (CleanupGroup raw in categories)
{
if (raw == null || raw.Ids.Count == 0)
{
continue;
}
// Drops ids whose elements were deleted or invalidated since collection.
List<ElementId> present = raw.Ids.Where((ElementId target) => GetLiveElement(doc, target) != null).ToList();
List<ElementId> hosted = resolver.Resolve(present, ref busy);
foreach (KeyValuePair<ElementId, string> item in busy)
{
// Each busy label joins the group name, a separator and the element description, paired with the
// reason text from Resolve.
result.Busy.Add(LabelBuilder.Build(raw.Name + TextResources.StringResource50() + DescribeId(doc, item.Key), item.Value));
}
if (hosted.Count != 0)
{
result.Jobs.Add(new PhaseSelection
{
Target = raw,
Ids = hosted,
Preview = BuildPreview(doc, raw, hosted)
});
}
}
return result;
}
/// <summary>
/// Count is ids.Count, but names come only from live elements, so the two can differ. For CAD
/// groups, Links and Imports start at zero. Each live ImportInstance counts as a link if IsLinked
/// is true and otherwise as an import, including when reading IsLinked throws. Names are sorted
/// with a culture-aware, case-insensitive comparer.
/// </summary>
private static DependencyNode BuildPreview(Document document, CleanupGroup category, List<ElementId> ids)
{
DependencyNode preview = new DependencyNode
{
Name = category.Name,
Count = ids.Count
};
List<string> names = new List<string>();
if (category.Kind == BrowserSection.Cad)
{
preview.Links = 0;
preview.Imports = 0;
}
foreach (ElementId id in ids)
{
Element element = GetLiveElement(document, id);
if (element == null)
{
continue;
}
names.Add(GetDisplayName(document, element));
if (category.Kind == BrowserSection.Cad)
{
bool linked = false;
try
{
ImportInstance import = element as ImportInstance;
linked = import != null && import.IsLinked;
}
catch
{
}
if (linked)
{
preview.Links++;
}
else
{
preview.Imports++;
}
}
}
preview.Names.AddRange(names.OrderBy((string name) => name, StringComparer.CurrentCultureIgnoreCase));
return preview;
}
/// <summary>
/// Import instances prefer their type's name. Other elements use their own name. A blank name or an
/// exception gives a resource prefix followed by the element id.
/// </summary>
private static string GetDisplayName(Document document, Element element)
{
try
{
if (element is ImportInstance)
{
Element type = document.GetElement(element.GetTypeId());
if (type != null && !string.IsNullOrWhiteSpace(type.Name))
{
return type.Name;
}
}
return string.IsNullOrWhiteSpace(element.Name) ? (TextResources.StringResource165() + element.Id) : element.Name;
}
catch
{
return TextResources.StringResource165() + element.Id;
}
}
/// <summary>Distinct element types underlying elements, in stable first-seen order.</summary>
private static List<ElementId> GetDistinctTypeIds(Document doc, IEnumerable<ElementId> elementIds)
{
List<ElementId> result = new List<ElementId>();
foreach (ElementId id in elementIds)
{
try
{
ElementId typeId = doc.GetElement(id)?.GetTypeId();
// result.Contains is a linear scan, which keeps first-seen order at quadratic cost.
if (typeId != null && typeId != ElementId.InvalidElementId && !result.Contains(typeId))
{
result.Add(typeId);
}
}
catch
{
}
}
return result;
}
/// <summary>
/// Treats ids as import types and deletes the ones no ImportInstance uses that are still live. It
/// tries one batch first. If the batch does not come back as Deleted, it retries each still-live id
/// on its own so one refusal does not stop the rest. If the usage lookup fails, nothing is deleted.
/// </summary>
private static void DeleteUnusedImportTypes(Document doc, List<ElementId> ids)
{
List<ElementId> used;
try
{
used = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Select((Element import) => import.GetTypeId()).ToList();
}
catch
{
return;
}
List<ElementId> suspect = (from id in ids
where !used.Contains(id) && GetLiveElement(doc, id) != null
select id).ToList();
if (suspect.Count == 0)
{
return;
}
// Built before any deletion, so its View and Viewport snapshot reflects the model as it was before
// deletion.
WatchedSet watched = new WatchedSet(doc, suspect);
string attach;
HashSet<long> deleted;
if (TryDelete(doc, suspect, watched, out attach, out deleted) == CleanupOutcome.Deleted)
{
return;
}
foreach (ElementId id in suspect)
{
if (GetLiveElement(doc, id) != null)
{
TryDelete(doc, new List<ElementId>
{
id
}, watched, out attach, out deleted);
}
}
}
/// <summary>
/// Deletes each doomed id separately and counts successes in outcome.Done. An id that is already
/// gone counts only if an earlier deletion in this loop removed it. Example: deleting A also
/// removes B, so B is later found dead but is in removed, and Done reaches 2. A Cascade failure is
/// labelled with the placement of what would be deleted; any other failure carries the attach text.
/// </summary>
private static void RemoveOneByOne(Document document, CleanupGroup category, List<ElementId> doomed, WatchedSet watched, RunStatus outcome)
{
HashSet<long> removed = new HashSet<long>();
foreach (ElementId id in doomed)
{
long key = ElementIdUtil.GetValue(id);
if (GetLiveElement(document, id) == null)
{
if (removed.Contains(key))
{
outcome.Done++;
}
continue;
}
string suffix = DescribeId(document, id);
string attach;
HashSet<long> deleted;
switch (TryDelete(document, new List<ElementId>
{
id
}, watched, out attach, out deleted))
{
case CleanupOutcome.Deleted:
outcome.Done++;
removed.UnionWith(deleted);
break;
case CleanupOutcome.Cascade:
outcome.AddFailure(DescribePlacement(document, category.Name + TextResources.StringResource50() + suffix, deleted), 1);
break;
default:
outcome.AddFailure(category.Name + TextResources.StringResource50() + suffix + TextResources.StringResource50() + attach, 1);
break;
}
}
}
/// <summary>
/// Looks for a Viewport among the given ids and uses its view name and its sheet number and name.
/// It stops at the first viewport on a sheet. Without one, the first readable non-viewport name
/// serves as the view, and a resource text fills in when none is found.
/// </summary>
private static string DescribePlacement(Document document, string name, IEnumerable<long> deleted)
{
string view = null;
string sheet = null;
foreach (long key in deleted)
{
Element found;
try
{
found = document.GetElement(ElementIdUtil.FromValue(key));
}
catch
{
continue;
}
Viewport port = found as Viewport;
if (port != null)
{
try
{
view = document.GetElement(port.ViewId)?.Name;
ViewSheet viewSheet = document.GetElement(port.SheetId) as ViewSheet;
if (viewSheet != null)
{
sheet = (viewSheet.SheetNumber + TextResources.StringResource79() + viewSheet.Name).Trim();
}
}
catch
{
}
if (sheet != null)
{
break;
}
}
else if (view == null && found != null)
{
try
{
view = found.Name;
}
catch
{
}
}
}
return LabelBuilder.Build(name, view ?? TextResources.StringResource60(), sheet);
}
/// <summary>
/// Returns the element only if lookup succeeds and the object is still valid; otherwise null.
/// Callers use it as the test for "still exists".
/// </summary>
private static Element GetLiveElement(Document document, ElementId id)
{
try
{
Element element = document.GetElement(id);
return (element != null && element.IsValidObject) ? element : null;
}
catch
{
return null;
}
}
/// <summary>
/// Builds a label from an optional quoted name and the id, with a separate fallback format if the
/// lookup throws.
/// </summary>
private static string DescribeId(Document document, ElementId id)
{
try
{
string name = document.GetElement(id)?.Name;
string label = string.IsNullOrEmpty(name) ? TextResources.StringResource169() : (TextResources.StringResource168() + name + TextResources.StringResource93());
return label + TextResources.StringResource170() + id?.ToString() + TextResources.StringResource171();
}
catch
{
return TextResources.StringResource172() + id?.ToString() + TextResources.StringResource171();
}
}
/// <summary>Project phases in project order.</summary>
public static List<Phase> GetPhases(Document document)
{
List<Phase> result = new List<Phase>();
if (document == null)
{
return result;
}
// If iteration fails partway, the phases read so far are returned.
try
{
foreach (Phase phase in document.Phases)
{
result.Add(phase);
}
}
catch
{
}
return result;
}
/// <summary>
/// Null for a null element, a missing parameter or a lookup that throws.
/// </summary>
private static Parameter GetParameter(Element element, BuiltInParameter id)
{
try
{
return element?.get_Parameter(id);
}
catch
{
return null;
}
}
/// <summary>
/// False when the parameter is missing, read-only or unreadable.
/// </summary>
private static bool IsWritable(Element element, BuiltInParameter id)
{
Parameter parameter = GetParameter(element, id);
try
{
return parameter != null && !parameter.IsReadOnly;
}
catch
{
return false;
}
}
/// <summary>
/// Where a phase parameter points now: the list index of its phase, -1 for none.
/// </summary>
private static int GetPhaseIndex(Parameter parameter, Dictionary<long, int> indexById)
{
try
{
ElementId id = parameter?.AsElementId();
if (id == null || id == ElementId.InvalidElementId)
{
return -1;
}
// A phase id absent from indexById also gives -1, the same as no phase. Example: with {101:0,
// 102:1}, a parameter pointing at 102 gives 1.
return indexById.TryGetValue(ElementIdUtil.GetValue(id), out int index) ? index : -1;
}
catch
{
return -1;
}
}
/// <summary>
/// Index -1 clears the parameter to InvalidElementId, and other indexes must lie within phases.
/// Only a null parameter returns false. A rejected Set throws to the caller instead of being
/// swallowed.
/// </summary>
private static bool SetPhase(Parameter parameter, int index, List<Phase> phases)
{
if (parameter == null)
{
return false;
}
ElementId value = ((index >= 0) ? phases[index].Id : ElementId.InvalidElementId);
if (!parameter.Set(value))
{
throw new InvalidOperationException(TextResources.StringResource175());
}
return true;
}
/// <summary>
/// Any exception from the join query counts as not joined.
/// </summary>
private static bool AreJoined(Document document, Tuple<Element, Element> join)
{
try
{
return JoinGeometryUtils.AreElementsJoined(document, join.Item1, join.Item2);
}
catch
{
return false;
}
}
/// <summary>
/// Drops a pair when DescribeBusy returns text for either element. Both elements are checked so
/// both can be reported. The named set reports each busy element once, even when it appears in
/// several pairs.
/// </summary>
private static List<Tuple<Element, Element>> DropBusyJoins(Document document, List<Tuple<Element, Element>> joins, RunStatus progress)
{
JoinResolver placements = new JoinResolver(document);
HashSet<long> named = new HashSet<long>();
List<Tuple<Element, Element>> result = new List<Tuple<Element, Element>>();
foreach (Tuple<Element, Element> join in joins)
{
bool held = false;
Element[] array = new Element[2]
{
join.Item1,
join.Item2
};
foreach (Element element in array)
{
string warning = placements.DescribeBusy(element);
if (warning != null)
{
held = true;
if (named.Add(ElementIdUtil.GetValue(element.Id)))
{
progress.Busy.Add(LabelBuilder.Build(DescribeElement(element), warning));
}
}
}
if (!held)
{
result.Add(join);
}
}
return result;
}
/// <summary>
/// Compares every pair of elements that has a model bounding box (null view), each unordered pair
/// once in candidate order. Boxes count as touching if they overlap on all three axes after
/// widening by Touch. Example on X: a.Min.X = 10 and b.Max.X = 9.999 still touch, because 10 −
/// 0.00328 is not greater than 9.999.
/// </summary>
private static List<Tuple<Element, Element>> FindTouchingPairs(List<Element> candidates)
{
List<Tuple<Element, Element>> boxed = new List<Tuple<Element, Element>>();
List<Tuple<Element, BoundingBoxXYZ>> boxes = new List<Tuple<Element, BoundingBoxXYZ>>();
foreach (Element element in candidates)
{
BoundingBoxXYZ box = null;
try
{
box = element.get_BoundingBox(null);
}
catch
{
}
if (box != null)
{
boxes.Add(Tuple.Create(element, box));
}
}
for (int first = 0; first < boxes.Count; first++)
{
BoundingBoxXYZ a = boxes[first].Item2;
for (int second = first + 1; second < boxes.Count; second++)
{
BoundingBoxXYZ b = boxes[second].Item2;
if (!(a.Min.X - Touch > b.Max.X) && !(b.Min.X - Touch > a.Max.X) && !(a.Min.Y - Touch > b.Max.Y) && !(b.Min.Y - Touch > a.Max.Y) && !(a.Min.Z - Touch > b.Max.Z) && !(b.Min.Z - Touch > a.Max.Z))
{
boxed.Add(Tuple.Create(boxes[first].Item1, boxes[second].Item1));
}
}
}
return boxed;
}
/// <summary>
/// Groups pairs by their first element so ClassifyContacts runs once per element with all its
/// partners. Pairs judged Apart are dropped and counted; Touch and Unknown pairs are kept.
/// Cancellation sets Stopped and returns an empty list, discarding partial work.
/// </summary>
private static List<Tuple<Element, Element>> FilterApartPairs(Document document, List<Tuple<Element, Element>> candidates, RunStatus progress, ProgressReporter cancel)
{
List<Tuple<Element, Element>> result = new List<Tuple<Element, Element>>();
List<IGrouping<long, Tuple<Element, Element>>> byCandidate = (from pair in candidates
group pair by ElementIdUtil.GetValue(pair.Item1.Id)).ToList();
int done = 0;
foreach (IGrouping<long, Tuple<Element, Element>> group in byCandidate)
{
if (cancel.IsCancellationRequested())
{
progress.Stopped = true;
return new List<Tuple<Element, Element>>();
}
cancel.Report(TextResources.StringResource186() + (++done).ToString() + TextResources.StringResource40() + byCandidate.Count.ToString(), false);
Element candidate = group.First().Item1;
Dictionary<long, IntersectionState> verdicts = ClassifyContacts(document, candidate, group.Select((Tuple<Element, Element> pair) => pair.Item2).ToList());
foreach (Tuple<Element, Element> pair2 in group)
{
if (verdicts.TryGetValue(ElementIdUtil.GetValue(pair2.Item2.Id), out IntersectionState verdict) && verdict == IntersectionState.Apart)
{
progress.Apart++;
}
else
{
result.Add(pair2);
}
}
}
return result;
}
/// <summary>One protected element's verdict on each doomed element it touches.</summary>
private static Dictionary<long, IntersectionState> ClassifyContacts(Document document, Element protectedElement, List<Element> doomed)
{
HashSet<long> hit;
Dictionary<long, IntersectionState> result = new Dictionary<long, IntersectionState>();
foreach (Element element in doomed)
{
// Every partner starts as Unknown, so early returns leave pairs kept rather than dropped.
result[ElementIdUtil.GetValue(element.Id)] = IntersectionState.Unknown;
}
if (!SupportsIntersection(protectedElement))
{
return result;
}
List<ElementId> ids = doomed.Where(SupportsIntersection).Select((Element element) => element.Id).ToList();
if (ids.Count == 0)
{
return result;
}
try
{
// First pass: exact intersection with the protected element's geometry.
hit = new HashSet<long>(new FilteredElementCollector(document, ids).WherePasses(new ElementIntersectsElementFilter(protectedElement)).ToElementIds().Select((ElementId id) => ElementIdUtil.GetValue(id)));
}
catch
{
return result;
}
// Partners the exact test missed get a second pass against solids shifted by Touch, which catches
// near-contacts.
List<ElementId> past = ids.Where((ElementId id) => !hit.Contains(ElementIdUtil.GetValue(id))).ToList();
bool resolved = true;
// With no misses, resolved stays true and the shape filter is not built.
if (past.Count > 0)
{
ElementFilter shape = BuildSolidFilter(protectedElement);
if (shape == null)
{
resolved = false;
}
else
{
try
{
foreach (ElementId id2 in new FilteredElementCollector(document, past).WherePasses(shape).ToElementIds())
{
hit.Add(ElementIdUtil.GetValue(id2));
}
}
catch
{
resolved = false;
}
}
}
// Apart is assigned only when every check ran. If the shifted-solid pass was impossible or failed,
// misses stay Unknown. Partners that do not support intersection filters stay Unknown in every
// case.
foreach (ElementId id4 in ids)
{
long key2 = ElementIdUtil.GetValue(id4);
if (hit.Contains(key2))
{
result[key2] = IntersectionState.Touch;
}
else if (resolved)
{
result[key2] = IntersectionState.Apart;
}
}
return result;
}
private static bool SupportsIntersection(Element element)
{
try
{
// Both the element and its category must be supported by the intersection filter.
return ElementIntersectsFilter.IsElementSupported(element) && ElementIntersectsFilter.IsCategorySupported(element);
}
catch
{
return false;
}
}
/// <summary>
/// Intersection filters around the element's solids, or null when no usable solids are found.
/// </summary>
private static ElementFilter BuildSolidFilter(Element element)
{
List<Solid> solids = new List<Solid>();
Autodesk.Revit.DB.XYZ[] directions;
List<ElementFilter> filters;
try
{
Options options = new Options
{
ComputeReferences = false,
DetailLevel = ViewDetailLevel.Fine
};
CollectSolids(element.get_Geometry(options), solids, 0);
}
catch
{
return null;
}
// No solids, or more than MaxSolids, gives null, and ClassifyContacts then leaves misses as
// Unknown.
if (solids.Count == 0 || solids.Count > MaxSolids)
{
return null;
}
// Each solid gets six translated copies, one per axis direction, each moved by Touch. An element
// within that gap of any face hits at least one copy. Example: 3 solids give 18 filters in one OR.
directions = new Autodesk.Revit.DB.XYZ[6]
{
Autodesk.Revit.DB.XYZ.BasisX,
-Autodesk.Revit.DB.XYZ.BasisX,
Autodesk.Revit.DB.XYZ.BasisY,
-Autodesk.Revit.DB.XYZ.BasisY,
Autodesk.Revit.DB.XYZ.BasisZ,
-Autodesk.Revit.DB.XYZ.BasisZ
};
filters = new List<ElementFilter>();
try
{
foreach (Solid solid in solids)
{
Autodesk.Revit.DB.XYZ[] array = directions;
foreach (Autodesk.Revit.DB.XYZ axis in array)
{
filters.Add(new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(solid, Autodesk.Revit.DB.Transform.CreateTranslation(axis * Touch))));
}
}
}
catch
{
return null;
}
if (filters.Count == 1)
{
return filters[0];
}
return new LogicalOrFilter(filters);
}
/// <summary>
/// Walks geometry at fine detail and recurses into instance geometry for depths 0 to 3. Solids with
/// volume of 1E-09 or less are skipped. The cap is checked per level, not per solid, so the list
/// can pass MaxSolids, which BuildSolidFilter then rejects.
/// </summary>
private static void CollectSolids(GeometryElement geometry, List<Solid> solids, int depth)
{
if (geometry == null || depth > 3 || solids.Count > MaxSolids)
{
return;
}
foreach (GeometryObject objects in geometry)
{
Solid solid = objects as Solid;
if (solid != null)
{
if (solid.Volume > 1E-09)
{
solids.Add(solid);
}
continue;
}
GeometryInstance instance = objects as GeometryInstance;
if (instance != null)
{
CollectSolids(instance.GetInstanceGeometry(), solids, depth + 1);
}
}
}
/// <summary>
/// Returns joined pairs where both elements are in candidates. Each unordered pair appears once:
/// the key puts the ordinal-smaller id string first. Example: ids 45 and 123 both give
/// "123"+separator+"45". ToDictionary throws if candidates repeat an id.
/// </summary>
private static List<Tuple<Element, Element>> FindJoinedPairs(Document document, List<Element> candidates)
{
Dictionary<ElementId, Element> lookup = candidates.ToDictionary((Element element) => element.Id);
List<Tuple<Element, Element>> result = new List<Tuple<Element, Element>>();
HashSet<string> already = new HashSet<string>(StringComparer.Ordinal);
foreach (Element element3 in candidates)
{
ICollection<ElementId> ids;
try
{
ids = JoinGeometryUtils.GetJoinedElements(document, element3);
}
catch
{
continue;
}
foreach (ElementId element2 in ids)
{
Element element;
if (!lookup.TryGetValue(element2, out element))
{
continue;
}
string text = ((string.CompareOrdinal(element3.Id.ToString(), element2.ToString()) >= 0) ? ((element2?.ToString()) + TextResources.StringResource187() + element3.Id) : (element3.Id + TextResources.StringResource187() + element2));
string key = text;
if (already.Add(key))
{
result.Add(Tuple.Create(element3, element));
}
}
}
return result;
}
private static string DescribeElement(Element element)
{
try
{
// Category name, or a resource fallback when there is no category, joined to the element id.
return ((element.Category != null) ? element.Category.Name : TextResources.StringResource188()) + TextResources.StringResource79() + element.Id;
}
catch
{
return TextResources.StringResource169();
}
}
/// <summary>
/// Results of TryDelete. RemoveOneByOne counts Deleted as done, describes Cascade through the
/// placement of the deleted ids, and reports any other value with the attach message.
/// </summary>
private enum CleanupOutcome
{
Deleted,
Refused,
Cascade
}
/// <summary>
/// Only Apart lets FilterApartPairs drop a pair; Touch and Unknown both keep it.
/// </summary>
private enum IntersectionState
{
Touch,
Apart,
Unknown
}
/// <summary>
/// Allowed holds the ids meant for deletion. Watched is a snapshot of every View and Viewport id
/// taken at construction. If the collector fails, Watched stays empty.
/// </summary>
private sealed class WatchedSet
{
public readonly HashSet<long> Allowed;
public readonly HashSet<long> Watched;
public WatchedSet(Document doc, IEnumerable<ElementId> allowed)
{
Allowed = new HashSet<long>(allowed.Select((ElementId id) => ElementIdUtil.GetValue(id)));
Watched = new HashSet<long>();
try
{
LogicalOrFilter filter = new LogicalOrFilter(new ElementClassFilter(typeof(View)), new ElementClassFilter(typeof(Viewport)));
foreach (ElementId id in new FilteredElementCollector(doc).WherePasses(filter).ToElementIds())
{
Watched.Add(ElementIdUtil.GetValue(id));
}
}
catch
{
}
}
}
}
}
