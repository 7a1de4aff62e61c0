/*
 * Builds material rows and a material usage index for a Revit document, and answers which elements
 * and category styles refer to a material. Usage makes one pass over countable elements, instances
 * then types, and then over each category and subcategory, storing material id lists in a
 * MaterialUsage keyed by element or category id. Recount rewrites single keys of that index after
 * changes. Rows and RowsOf read counts back from the index, and BuildUsageReport joins them with
 * Revit's unused-element search, a scan of family types with no placed instance, and busy checks.
 * Most Revit calls sit in try blocks, so a failing element or category is skipped, marked unread
 * or left undescribed, and the pass goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core.Elements;
using App.Reporting;
using BusyChecks;
using StringTables;
using ReportState = Cleanup.PurgeStatus;

namespace AlraDex.Materials.Services
{
   /// <summary>Catalogs materials of a model, counts usages of each material and analyzes
   /// material assignment on given elements.</summary>
   public static partial class MaterialCatalog
   {
      public const int TypeRecountLimit = 20;

      /// <summary>Lists materials of the opened model, ordered by name. Uses are taken from
      /// an optional usage index.</summary>
      public static List<MaterialRow> Rows(Document doc, MaterialUsage usage)
      {
         // A null document gives an empty list rather than an exception.
         var o = new List<MaterialRow>();
         if (doc == null)
         {
            return o;
         }
         // The collector yields every Material element; rows that cannot be built come back null
         // and are dropped.
         foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
         {
            var m = CreateMaterialRow(e as Material, usage);
            if (m != null)
            {
               o.Add(m);
            }
         }
         // Sorting uses the current culture, so the order follows the user's locale; RowsOf below
         // keeps the input order instead.
         return o.OrderBy(m => m.Name, StringComparer.CurrentCulture).ToList();
      }

      /// <summary>Lists materials from a preloaded catalogue. Uses are taken from an
      /// optional usage index.</summary>
      public static List<MaterialRow> RowsOf(IEnumerable<Material> materials, MaterialUsage usage)
      {
         var o = new List<MaterialRow>();
         // A null sequence is treated as empty.
         foreach (Material m in materials ?? Enumerable.Empty<Material>())
         {
            var info = CreateMaterialRow(m, usage);
            if (info != null)
            {
               o.Add(info);
            }
         }
         return o;
      }

      /// <summary>
      /// Returns null for a null or no longer valid material, or when reading any property throws,
      /// so callers only have to filter nulls. Uses is 0 when no usage index is given.
      /// </summary>
      static MaterialRow CreateMaterialRow(Material m, MaterialUsage usage)
      {
         if (m == null)
         {
            return null;
         }
         try
         {
            if (!m.IsValidObject)
            {
               return null;
            }
            return new MaterialRow
            {
               Id = m.Id,
               Name = m.Name,
               Class = GetMaterialClass(m),
               Uses = usage != null ? usage.Count(GetIdValue(m.Id)) : 0
            };
         }
         catch
         {
            return null;
         }
      }

      /// <summary>Counts usages of each material in the model by one pass over all countable
      /// elements - instances first, then types - and then adds the material of each category
      /// and subcategory.</summary>
      public static MaterialUsage Usage(Document doc)
      {
         // Keys in the index are element ids for countable elements and category ids for category
         // materials; both go through SetElements.
         var usage = new MaterialUsage();
         if (doc == null)
         {
            return usage;
         }
         // Each element lands in the index either with its material list or as unread, never both.
         foreach (Element e in EnumerateCountableElements(doc))
         {
            AddElementUsage(usage, e);
         }
         // Each pair holds a category or subcategory id and its material id, so a category with a
         // material is stored as a user of exactly that one material.
         foreach (var cm in CollectCategoryMaterials(doc))
         {
            usage.SetElements(GetIdValue(cm.Key), new[] { GetIdValue(cm.Value) });
         }
         return usage;
      }

      /// <summary>Folds a countable element into the usage index. If its materials can be
      /// read they are stored; otherwise the element is marked unread.</summary>
      static void AddElementUsage(MaterialUsage usage, Element e)
      {
         // When the materials read succeeds but the element has none, ids is null and SetElements
         // still receives the key with null.
         long[] ids;
         if (TryGetMaterialIds(e, out ids))
         {
            usage.SetElements(GetIdValue(e.Id), ids);
         }
         else
         {
            usage.MarkUnread(GetIdValue(e.Id));
         }
      }

      /// <summary>The material of each category and each of its subcategories.</summary>
      static List<KeyValuePair<ElementId, ElementId>> CollectCategoryMaterials(Document doc)
      {
         // If the category settings cannot be read, no category materials are added and the usage
         // pass still returns its element counts.
         var o = new List<KeyValuePair<ElementId, ElementId>>();
         Categories cats;
         try
         {
            cats = doc.Settings.Categories;
         }
         catch
         {
            return o;
         }
         foreach (Category cat in cats)
         {
            AddCategoryMaterial(o, cat);
            // A failure while listing subcategories is ignored, so the parent category's pair
            // added just before is kept.
            try
            {
               foreach (Category sub in cat.SubCategories)
               {
                  AddCategoryMaterial(o, sub);
               }
            }
            catch { }
         }
         return o;
      }

      /// <summary>
      /// Adds nothing for a null category, a category without material, an invalid material, or
      /// when reading the material throws.
      /// </summary>
      static void AddCategoryMaterial(List<KeyValuePair<ElementId, ElementId>> o, Category cat)
      {
         try
         {
            var m = cat == null ? null : cat.Material;
            if (m == null || !m.IsValidObject)
            {
               return;
            }
            o.Add(new KeyValuePair<ElementId, ElementId>(cat.Id, m.Id));
         }
         catch { }
      }

      /// <summary>Material of a category, if any.</summary>
      static long[] GetCategoryMaterial(Document doc, ElementId categoryId)
      {
         // Returns a one-element array with the category's material, or null when the id is not a
         // category, it has no valid material, or the lookup throws.
         try
         {
            var cat = Category.GetCategory(doc, categoryId);
            var m = cat == null ? null : cat.Material;
            return m != null && m.IsValidObject ? new[] { GetIdValue(m.Id) } : null;
         }
         catch
         {
            return null;
         }
      }

      /// <summary>Updates the usage index after changes: clears the given unread ids, then
      /// recounts each changed id - as an element if it is countable, otherwise as a category.</summary>
      public static void Recount(Document doc, MaterialUsage usage, IEnumerable<ElementId> fromIds, IEnumerable<ElementId> unreadIds)
      {
         // Without a document or an index there is nothing to update.
         if (doc == null || usage == null)
         {
            return;
         }
         // Keys listed as unread are cleared first, so the loop below can store fresh values for
         // the same keys.
         foreach (ElementId typeId in unreadIds ?? Enumerable.Empty<ElementId>())
         {
            usage.ClearElements(GetIdValue(typeId));
         }
         foreach (ElementId matId in fromIds ?? Enumerable.Empty<ElementId>())
         {
            Element e;
            try
            {
               // A deleted or unknown id gives null here and falls through to the category branch.
               e = doc.GetElement(matId);
            }
            catch
            {
               e = null;
            }
            // Countable elements are read as in Usage. Every other id, e.g. a category whose
            // material changed, is stored with its category material, or null when it has none.
            if (e != null && IsCountable(e))
            {
               AddElementUsage(usage, e);
            }
            else
            {
               usage.SetElements(GetIdValue(matId), GetCategoryMaterial(doc, matId));
            }
         }
      }

      /// <summary>Collects the instances of the given element types, grouped by category.
      /// Returns null if the search failed.</summary>
      public static List<ElementId> InstancesOf(Document doc, IEnumerable<ElementType> types)
      {
         // A null document or null type list gives an empty list, while a failed search below
         // gives null, so callers can tell the two apart.
         var ids = new List<ElementId>();
         if (doc == null || types == null)
         {
            return ids;
         }
         // Types are grouped by category id so each collector can be narrowed with OfCategoryId
         // before the parameter filters run. Null, invalid or uncategorized types are skipped.
         var byCat = new Dictionary<long, List<ElementType>>();
         foreach (ElementType t in types)
         {
            ElementId catId;
            try
            {
               catId = t != null && t.IsValidObject && t.Category != null ? t.Category.Id : null;
            }
            catch
            {
               catId = null;
            }
            if (catId == null)
            {
               continue;
            }
            var key = GetIdValue(catId);
            List<ElementType> list;
            if (!byCat.TryGetValue(key, out list))
            {
               byCat[key] = list = new List<ElementType>();
            }
            list.Add(t);
         }
         try
         {
            // SYMBOL_ID_PARAM holds the type id of an instance, so an equals rule on it matches
            // the instances of one type.
            var typeParameter = new ElementId(BuiltInParameter.SYMBOL_ID_PARAM);
            foreach (var group in byCat.Values)
            {
               var filters = group.Select(delegate(ElementType t) { return (ElementFilter) new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(typeParameter, t.Id)); }).ToList();
               // Example: three wall types and one door type give two groups, one collector with a
               // LogicalOrFilter of three equals rules and one with the single rule used directly.
               // group[0] always exists because a list is only created when a type is added.
               ElementFilter filter = filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters);
               ids.AddRange(new FilteredElementCollector(doc).OfCategoryId(group[0].Category.Id).WhereElementIsNotElementType().WherePasses(filter).ToElementIds());
            }
         }
         catch
         {
            // One failing group discards the ids already gathered from the other groups.
            return null;
         }
         return ids;
      }

      /// <summary>All materials of an element (non-paint materials first, then paint
      /// materials). Returns false if the materials could not be read.</summary>
      static bool TryGetMaterialIds(Element e, out long[] outId)
      {
         // outId stays null when reading fails, and also when the element has no materials.
         outId = null;
         var o = new List<long>();
         try
         {
            // Non-paint materials come first; if reading them throws, the element counts as
            // unread.
            var ids = e.GetMaterialIds(false);
            if (ids != null)
            {
               foreach (ElementId m in ids)
               {
                  AddMaterialId(o, m);
               }
            }
         }
         catch
         {
            return false;
         }
         try
         {
            // Paint materials are appended after them; a failure here is ignored and the non-paint
            // list is still returned with true.
            var own = e.GetMaterialIds(true);
            if (own != null)
            {
               foreach (ElementId m in own)
               {
                  AddMaterialId(o, m);
               }
            }
         }
         catch { }
         outId = o.Count == 0 ? null : o.ToArray();
         return true;
      }

      static void AddMaterialId(List<long> o, ElementId m)
      {
         // Null and invalid ids are not stored.
         if (m == null || m == ElementId.InvalidElementId)
         {
            return;
         }
         o.Add(GetIdValue(m));
      }

      static string GetMaterialClass(Material m)
      {
         try
         {
            // A null class or a failing read gives an empty string, so MaterialRow.Class is never
            // null from here.
            return m.MaterialClass ?? string.Empty;
         }
         catch
         {
            return string.Empty;
         }
      }

      /// <summary>Countable non-type elements first, then countable element types.</summary>
      static IEnumerable<Element> EnumerateCountableElements(Document doc)
      {
         // Two collectors are used so all instances are returned before any type.
         foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
         {
            if (IsCountable(e))
            {
               yield return e;
            }
         }
         foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType())
         {
            if (IsCountable(e))
            {
               yield return e;
            }
         }
      }

      /// <summary>An element counts if it is not a material and has a category.</summary>
      static bool IsCountable(Element e)
      {
         // Materials are excluded so the index does not count a material as a user of another
         // material; elements with no category are excluded as well.
         if (e == null || e is Material)
         {
            return false;
         }
         try
         {
            return e.Category != null;
         }
         catch
         {
            return false;
         }
      }

      /// <summary>Indicates whether an element lists a material among its non-paint materials.</summary>
      static bool UsesMaterial(Element e, ElementId materialId)
      {
         try
         {
            // Only non-paint materials are checked here, and any failure counts as not using the
            // material.
            var ids = e.GetMaterialIds(false);
            return ids != null && ids.Contains(materialId);
         }
         catch
         {
            return false;
         }
      }

      /// <summary>Collects non-type elements that use a material, painted or not.</summary>
      public static List<ElementId> Users(Document doc, ElementId materialId)
      {
         var o = new List<ElementId>();
         if (doc == null || materialId == null)
         {
            return o;
         }
         // Each non-type element in the document is read, which is one full model pass per call.
         foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
         {
            try
            {
               var ids = e.GetMaterialIds(false);
               if (ids != null && ids.Contains(materialId))
               {
                  // The continue stops a material found in both lists from adding the element
                  // twice.
                  o.Add(e.Id);
                  continue;
               }
               var own = e.GetMaterialIds(true);
               if (own != null && own.Contains(materialId))
               {
                  o.Add(e.Id);
               }
            }
            catch { }
         }
         return o;
      }

      /// <summary>Replacement plan for the given materials - which elements use them, which
      /// of those are free or busy, and which category styles carry them.</summary>
      public static ElementSelection PlanMaterialReplacement(Document doc, IEnumerable<ElementId> matIds, ElementId toId)
      {
         // Missing arguments give an empty plan.
         var plan = new ElementSelection();
         if (doc == null || matIds == null || toId == null)
         {
            return plan;
         }
         // The target material is removed from the sources and duplicates are dropped. Example:
         // sources A, A, B with target B leave From = [A].
         plan.From.AddRange(matIds.Where(delegate(ElementId m) { return m != null && m != toId; }).Distinct());
         if (plan.From.Count == 0)
         {
            return plan;
         }
         // OrderBy is stable, so types come before instances and each group keeps the collector
         // order. Only non-paint material use is tested.
         var elements = EnumerateCountableElements(doc).Where(delegate(Element e) { return plan.From.Any(delegate(ElementId id) { return UsesMaterial(e, id); }); }).OrderBy(delegate(Element e) { return e is ElementType ? 0 : 1; }).ToList();
         plan.Owners.AddRange(elements);
         var busy = new BusyChecker(doc);
         foreach (Element e in elements)
         {
            // A null reason means the element is free; any other value is kept as text for the
            // busy line.
            var owner = busy.GetBusyReason(e);
            if (owner == null)
            {
               plan.Free.Add(e);
               if (e is ElementType)
               {
                  plan.Types++;
               }
               else
               {
                  plan.Instances++;
               }
            }
            else
            {
               plan.Busy++;
               // Busy counts every busy element, but at most ten of them get a description line.
               if (plan.BusyLines.Count < 10)
               {
                  plan.BusyLines.Add(DescribeElement(e) + StringTable.GetString86() + ElementIds.Text(e.Id) + StringTable.GetString45() + owner);
               }
            }
         }
         // A hash set makes the membership test below constant time for each category pair.
         var from = new HashSet<ElementId>(plan.From);
         // Styles lists the description of each category or subcategory whose own material is one
         // of the sources.
         plan.Styles.AddRange(CollectCategoryMaterials(doc).Where(delegate(KeyValuePair<ElementId, ElementId> cm) { return from.Contains(cm.Value); }).Select(delegate(KeyValuePair<ElementId, ElementId> cm) { return DescribeCategory(doc, cm.Key); }));
         return plan;
      }

      /// <summary>Indicates whether an element uses one of the given materials.</summary>
      static bool UsesAnyMaterial(Element e, HashSet<ElementId> fromIds)
      {
         // Returns true when any non-paint material of the element is in the set.
         try
         {
            var ids = e.GetMaterialIds(false);
            return ids != null && ids.Any(fromIds.Contains);
         }
         catch
         {
            return true;
         }
      }

      /// <summary>Description of a category, with its parent category for a subcategory.</summary>
      static string DescribeCategory(Document doc, ElementId catId)
      {
         // Falls back to fixed text plus the id when the id is not a category or the lookup
         // throws.
         try
         {
            var cat = Category.GetCategory(doc, catId);
            if (cat == null)
            {
               return StringTable.GetString97() + ElementIds.Text(catId);
            }
            // A subcategory is shown as parent name, separator, then its own name; a top-level
            // category shows only its name.
            return cat.Parent != null ? cat.Parent.Name + StringTable.GetString45() + cat.Name : cat.Name;
         }
         catch
         {
            return StringTable.GetString97() + ElementIds.Text(catId);
         }
      }

      /// <summary>
      /// Changes every ElementId parameter whose value is one of the source materials. Read-only
      /// matches only set readOnly to true and never reset it, so the caller supplies the start
      /// value. Returns true if at least one Set succeeded; a failing parameter is skipped.
      /// </summary>
      static bool ReplaceParameterMaterials(Element e, HashSet<ElementId> fromIds, ElementId toId, ref bool readOnly)
      {
         bool set = false;
         foreach (Parameter p in e.Parameters)
         {
            if (p == null || p.StorageType != StorageType.ElementId)
            {
               continue;
            }
            try
            {
               if (!fromIds.Contains(p.AsElementId()))
               {
                  continue;
               }
               if (p.IsReadOnly)
               {
                  readOnly = true;
                  continue;
               }
               if (p.Set(toId))
               {
                  set = true;
               }
            }
            catch { }
         }
         return set;
      }

      /// <summary>
      /// Replaces the material of each compound-structure layer that uses a source material, then
      /// writes the structure back. Returns false for null attributes, for a type with no compound
      /// structure, or when no layer matched. Like any change to a Revit model, the write needs an
      /// open transaction, and an exception from SetCompoundStructure is not caught here.
      /// </summary>
      static bool ReplaceLayerMaterials(HostObjAttributes it, HashSet<ElementId> fromIds, ElementId toId)
      {
         if (it == null)
         {
            return false;
         }
         CompoundStructure compound;
         try
         {
            compound = it.GetCompoundStructure();
         }
         catch
         {
            return false;
         }
         if (compound == null)
         {
            return false;
         }
         // Layers are addressed by index so SetMaterialId changes the same layer that was tested.
         var layers = compound.GetLayers();
         bool changed = false;
         for (int i1 = 0; i1 < layers.Count; i1++)
         {
            if (fromIds.Contains(layers[i1].MaterialId))
            {
               compound.SetMaterialId(i1, toId);
               changed = true;
            }
         }
         if (!changed)
         {
            return false;
         }
         // The structure is written back only when a layer changed.
         it.SetCompoundStructure(compound);
         return true;
      }

      /// <summary>Builds the usage report of the given materials: uses from the usage index,
      /// use inside unused family types, whether Revit regards the material as unused, and
      /// whether it is busy. revitUnused tells whether Revit's unused search succeeded.</summary>
      public static List<KeyValuePair<ElementInfo, ReportState>> BuildUsageReport(Document doc, MaterialUsage usage, IEnumerable<MaterialRow> materials, out bool revitUnused)
      {
         // revitUnused starts false, so any early return also reports that Revit's search did not
         // run.
         revitUnused = false;
         // Rows that are null or have no id are dropped before anything is computed.
         var materialsList = (materials ?? Enumerable.Empty<MaterialRow>()).Where(delegate(MaterialRow m) { return m != null && m.Id != null; }).ToList();
         if (doc == null || usage == null || materialsList.Count == 0)
         {
            return new List<KeyValuePair<ElementInfo, ReportState>>();
         }
         var materialIds = new HashSet<long>(materialsList.Select(delegate(MaterialRow m) { return GetIdValue(m.Id); }));
         // A null result means the Revit search failed, which is different from an empty set
         // meaning nothing is unused.
         var unused = GetRevitUnusedIds(doc);
         revitUnused = unused != null;
         // Family geometry is scanned once for all requested materials and not once per row.
         var inFamilies = FindMaterialsInFamilies(doc, materialIds);
         var busy = new BusyChecker(doc);
         // RevitUnused is null when the search failed, so the classifier can tell "unknown" from
         // "used". The set of unread elements from the index is passed on with the rows.
         return UnusedElementReport.ClassifyAll(materialsList.Select(delegate(MaterialRow m)
         {
            var info = new ElementInfo
            {
               Id = GetIdValue(m.Id),
               Name = m.Name,
               Uses = usage.Count(GetIdValue(m.Id)),
               InFamily = inFamilies.Contains(GetIdValue(m.Id)),
               RevitUnused = unused != null ? (bool?) unused.Contains(GetIdValue(m.Id)) : null,
               Busy = busy.GetBusyReason(m.Id)
            };
            return info;
         }), usage.Unread);
      }

      /// <summary>Element ids Revit regards as unused. Null if the call failed - the caller
      /// must not trust an empty set then.</summary>
      static HashSet<long> GetRevitUnusedIds(Document doc)
      {
         try
         {
            // The result ids are turned into 64-bit values so they can be compared with the
            // report's other id sets.
            var ids = doc.GetUnusedElements(new HashSet<ElementId>());
            return ids == null ? null : new HashSet<long>(ids.Select(GetIdValue));
         }
         catch
         {
            return null;
         }
      }

      /// <summary>Subset of the given material ids found in the geometry of family types
      /// that have no placed instance - evaluated for all materials at once.</summary>
      static HashSet<long> FindMaterialsInFamilies(Document doc, HashSet<long> materialIds)
      {
         // An empty request returns at once without collecting anything.
         var inFamilies = new HashSet<long>();
         if (materialIds.Count == 0)
         {
            return inFamilies;
         }
         HashSet<long> types;
         try
         {
            // These are the type ids of every placed family instance; family types not in this set
            // have no instance.
            types = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Select(delegate(Element e) { return GetIdValue(e.GetTypeId()); }));
         }
         catch
         {
            // If the instances cannot be listed, no material is reported as used inside a family.
            return inFamilies;
         }
         // Fine detail and hidden objects are included so materials of geometry shown only at some
         // detail levels or views are still found.
         var opts = new Options {ComputeReferences = false, IncludeNonVisibleObjects = true, DetailLevel = ViewDetailLevel.Fine};
         foreach (Element t in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
         {
            // Stops early once each requested material has been found. Example: with three
            // materials asked and all three seen in the first few types, the remaining types are
            // not read.
            if (inFamilies.Count == materialIds.Count)
            {
               break;
            }
            if (!types.Contains(GetIdValue(t.Id)))
            {
               try
               {
                  // A type whose geometry cannot be read is skipped.
                  CollectGeometryMaterials(t.get_Geometry(opts), materialIds, inFamilies, 0);
               }
               catch { }
            }
         }
         return inFamilies;
      }

      /// <summary>
      /// Walks a geometry tree and records the requested materials found on solid faces and meshes.
      /// Nested geometry instances are followed down to depth 8, a call at depth 9 returns at once,
      /// and other objects such as curves are ignored.
      /// </summary>
      static void CollectGeometryMaterials(GeometryElement g, HashSet<long> materialIds, HashSet<long> inFamilies, int depth)
      {
         if (g == null || depth > 8)
         {
            return;
         }
         foreach (GeometryObject go in g)
         {
            var s = go as Solid;
            if (s != null)
            {
               // Each face can carry its own material, so every face of the solid is checked.
               foreach (object f in s.Faces)
               {
                  AddFamilyMaterial(((Face) f).MaterialElementId, materialIds, inFamilies);
               }
               continue;
            }
            var me = go as Mesh;
            if (me != null)
            {
               AddFamilyMaterial(me.MaterialElementId, materialIds, inFamilies);
               continue;
            }
            var gi = go as GeometryInstance;
            if (gi != null)
            {
               // The symbol geometry of a nested instance is read with depth + 1.
               CollectGeometryMaterials(gi.GetSymbolGeometry(), materialIds, inFamilies, depth + 1);
            }
         }
      }

      /// <summary>
      /// Only ids in the requested set are recorded, so inFamilies is always a subset of matIds.
      /// </summary>
      static void AddFamilyMaterial(ElementId materialId, HashSet<long> matIds, HashSet<long> inFamilies)
      {
         if (materialId == null || materialId == ElementId.InvalidElementId)
         {
            return;
         }
         var key = GetIdValue(materialId);
         if (matIds.Contains(key))
         {
            inFamilies.Add(key);
         }
      }

      /// <summary>
      /// Gives one category name per dependent element, so names can repeat. The element itself,
      /// ids that do not resolve, appearance assets, property set elements and elements without a
      /// category are left out.
      /// </summary>
      static IEnumerable<string> GetDependentCategoryNames(Document doc, ElementId elementId, ICollection<ElementId> matIds)
      {
         var o = new List<string>();
         if (matIds == null)
         {
            return o;
         }
         foreach (ElementId id in matIds)
         {
            if (id == elementId)
            {
               continue;
            }
            Element e;
            try
            {
               e = doc.GetElement(id);
            }
            catch
            {
               e = null;
            }
            // Appearance asset and property set elements are skipped.
            if (e == null || e is AppearanceAssetElement || e is PropertySetElement)
            {
               continue;
            }
            string categoryName;
            try
            {
               categoryName = e.Category == null ? null : e.Category.Name;
            }
            catch
            {
               categoryName = null;
            }
            if (categoryName != null)
            {
               o.Add(categoryName);
            }
         }
         return o;
      }

      /// <summary>Describes an element which depends on a material.</summary>
      static string DescribeDependency(Document doc, ElementId id)
      {
         // A material is described by its name between two fixed texts; any other element, or a
         // failed lookup, is shown as fixed text plus its id.
         try
         {
            var m = doc.GetElement(id) as Material;
            return m != null ? StringTable.GetString103() + m.Name + StringTable.GetString104() : StringTable.GetString102() + ElementIds.Text(id);
         }
         catch
         {
            return StringTable.GetString102() + ElementIds.Text(id);
         }
      }

      /// <summary>
      /// Uses only the name when the element has no category name, and otherwise the category
      /// followed by the name between fixed texts. Any failure gives a fixed fallback text.
      /// </summary>
      static string DescribeElement(Element e)
      {
         try
         {
            var name = e.Name ?? string.Empty;
            var cat = e.Category == null ? string.Empty : e.Category.Name;
            return string.IsNullOrEmpty(cat) ? name : cat + StringTable.GetString105() + name + StringTable.GetString104();
         }
         catch
         {
            return StringTable.GetString106();
         }
      }

      /// <summary>ElementId value as 64-bit number.</summary>
      static long GetIdValue(ElementId id)
      {
         // The same 64-bit value is used as a key by the usage index and by every id set in this
         // class.
         return id.Value;
      }
   }
}
