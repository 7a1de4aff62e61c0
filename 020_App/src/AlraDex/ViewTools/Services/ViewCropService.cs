/*
 * Restricts what a view shows. CropByBox sets the crop region of a non-3D view from a rectangle
 * the user drags, and SectionBoxBySelection encloses the selected elements, plus a margin, in a 3D
 * section box. Both report through ViewActionResult, whose Fail, Invite and Done set Ok, Pictured
 * and Notify differently, and CropByBox returns null when the user cancels the pick. The
 * section-box path merges element bounds with UnionBox. When the active view is not 3D it gets a
 * dedicated isometric view from FindOrCreate, which commits its own transaction before the
 * section-box transaction opens.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AlraDex.Core;

namespace AlraDex.ViewTools.Services
{
    // Итог операции над видом для окна: успех, текст сообщения и нужно ли уведомить пользователя.
    public class ViewActionResult
    {
        public bool Ok;
        public string Message;
        public bool Notify;
        /// <summary>
        /// Pictured is set by Invite and Done but not by Fail, and Notify can be set only through
        /// Done.
        /// </summary>
        public bool Pictured;

        public static ViewActionResult Fail(string message) { return new ViewActionResult { Ok = false, Message = message }; }
        public static ViewActionResult Invite(string message) { return new ViewActionResult { Ok = false, Message = message, Pictured = true }; }
        public static ViewActionResult Done(string message, bool notify = false) { return new ViewActionResult { Ok = true, Message = message, Notify = notify, Pictured = true }; }
    }

    // Обрезка вида рамкой и 3D-подрезка по выделению.
    public static class ViewCropService
    {
        public static ViewActionResult CropByBox(UIDocument uidoc)
        {
            if (uidoc == null || uidoc.Document == null) return ViewActionResult.Fail("Нет открытой модели.");

            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            // Sheets and 3D views are refused with an invitation that points to the other command
            // rather than with a failure.
            if (view == null || view is ViewSheet || view is View3D)
                return ViewActionResult.Invite("Рамкой обрезаются планы, разрезы, фасады и чертёжные виды. Для 3D есть отдельная команда: «3D подрезка».");
            // Only a schedule that also reports it cannot be printed is turned away here; other
            // views without a crop box are caught when CropBox is read below.
            if (!view.CanBePrinted && view.ViewType == ViewType.Schedule)
                return ViewActionResult.Invite("У спецификации нет области обрезки.");

            PickedBox box;
            // PickBox throws OperationCanceledException when the user cancels, and that becomes
            // null rather than a result, so callers must expect null.
            try { box = uidoc.Selection.PickBox(PickBoxStyle.Enclosing, "Обведите область обрезки"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch (Exception ex) { return ViewActionResult.Fail("Не удалось получить рамку: " + RevitErrors.Explain(ex)); }
            if (box == null || box.Min == null || box.Max == null) return ViewActionResult.Fail("Рамка не получена.");

            BoundingBoxXYZ current;
            try { current = view.CropBox; }
            catch { return ViewActionResult.Invite("У этого вида нет области обрезки."); }
            if (current == null) return ViewActionResult.Invite("У этого вида нет области обрезки.");

            // Рамка приходит в координатах модели: переводим её в систему координат области обрезки.
            // Высоту вида не меняем, меняются только X и Y.
            var transform = current.Transform;
            // OfPoint with the inverse transform maps model coordinates into the crop box's local
            // frame, where its Min and Max are defined.
            var min = transform.Inverse.OfPoint(box.Min);
            var max = transform.Inverse.OfPoint(box.Max);
            // The transform can flip axes, so the corners are reordered per axis: local X values
            // of 5 and 2 give Min.X 2 and Max.X 5. Z comes from the current box, which keeps the
            // view depth.
            var normalized = new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), current.Min.Z),
                Max = new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), current.Max.Z)
            };
            // A width or height under 1e-6 internal units, as from a click without dragging, would
            // make a degenerate crop box, so the user is asked to draw again.
            if (normalized.Max.X - normalized.Min.X < 1e-6 || normalized.Max.Y - normalized.Min.Y < 1e-6)
                return ViewActionResult.Invite("Рамка получилась пустой, обведите область побольше.");

            using (var tx = ApiContext.Begin(doc, "AlraDex: обрезка вида"))
            {
                try
                {
                    // Cropping is switched on so that the new box limits the view, and the
                    // boundary frame is then hidden; an exception rolls the transaction back
                    // before returning.
                    view.CropBoxActive = true;
                    view.CropBox = normalized;
                    view.CropBoxVisible = false;
                }
                catch (Exception ex) { tx.RollBack(); return ViewActionResult.Fail("Не удалось обрезать вид: " + RevitErrors.Explain(ex)); }

                string reason;
                if (!ApiContext.Commit(tx, out reason))
                    return ViewActionResult.Fail(ApiContext.RolledBack("Revit отменил обрезку.", reason));
            }
            return ViewActionResult.Done("Вид обрезан по рамке.", false);
        }

        public static ViewActionResult SectionBoxBySelection(UIDocument uidoc)
        {
            if (uidoc == null || uidoc.Document == null) return ViewActionResult.Fail("Нет открытой модели.");
            var doc = uidoc.Document;

            System.Collections.Generic.ICollection<ElementId> ids;
            // A failed selection read is treated as an empty selection and gets the same
            // invitation.
            try { ids = uidoc.Selection.GetElementIds(); } catch { ids = new System.Collections.Generic.List<ElementId>(); }
            if (ids.Count == 0) return ViewActionResult.Invite("Выделите элементы, по которым резать, и повторите.");

            var boxes = UnionBox(doc, ids);
            if (boxes == null) return ViewActionResult.Invite("У выделенных элементов нет габаритов, резать не по чему.");

            // The margin saved in the section-box settings (500 mm when none is saved), on every
            // side; 500 mm is about 1.64 feet, so the box grows by roughly 3.28 feet in X, Y and Z.
            var margin = UnitUtils.ConvertToInternalUnits(App.FieldEditor.MillimetreInput.LoadSavedMillimetres(), UnitTypeId.Millimeters);
            boxes.Min = new XYZ(boxes.Min.X - margin, boxes.Min.Y - margin, boxes.Min.Z - margin);
            boxes.Max = new XYZ(boxes.Max.X + margin, boxes.Max.Y + margin, boxes.Max.Z + margin);

            // Any active 3D view, including the user's own, is cut directly; only a non-3D active
            // view leads to the dedicated view.
            var view = uidoc.ActiveView as View3D;
            var createdView = false;
            if (view == null)
            {
                string failReason;
                view = FindOrCreate(doc, out createdView, out failReason);
                if (view == null) return ViewActionResult.Fail(failReason ?? "В проекте нет типа 3D-вида, вид создать не из чего.");
                // The switch is attempted before the section-box transaction. If setting
                // ActiveView throws, RequestViewChange defers the switch, and only when that also
                // throws does the command stop, possibly after the view was already created.
                try { uidoc.ActiveView = view; }
                catch
                {
                    // Если вид нельзя сделать активным сразу, просим Revit переключить его позже.
                    try { uidoc.RequestViewChange(view); }
                    catch { return ViewActionResult.Fail("Не удалось открыть 3D-вид."); }
                }
            }

            using (var tx = ApiContext.Begin(doc, "AlraDex: 3D подрезка"))
            {
                try
                {
                    // The section box is activated and then given the union box, which carries the
                    // default transform and so stays in model coordinates.
                    view.IsSectionBoxActive = true;
                    view.SetSectionBox(boxes);
                }
                catch (Exception ex) { tx.RollBack(); return ViewActionResult.Fail("Не удалось подрезать вид: " + RevitErrors.Explain(ex)); }

                string reason;
                if (!ApiContext.Commit(tx, out reason))
                    return ViewActionResult.Fail(ApiContext.RolledBack("Revit отменил подрезку.", reason));
            }
            // A refresh failure is ignored because the change is already committed.
            try { uidoc.RefreshActiveView(); } catch { }

            // Notify is true only when a view was created, so the user is told the name of the new
            // view.
            return ViewActionResult.Done("Подрезано по выделению: " + ids.Count + (createdView ? ". Создан 3D-вид «" + view.Name + "»." : "."), createdView);
        }

        // Общие габариты выделенных элементов в координатах модели.
        private static BoundingBoxXYZ UnionBox(Document doc, System.Collections.Generic.ICollection<ElementId> ids)
        {
            // The extremes start at opposite limits so that the first box found overwrites them.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            var any = false;
            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                if (element == null) continue;
                BoundingBoxXYZ box;
                // get_BoundingBox with a null view gives the model-space box, and elements without
                // one, or that throw, are skipped. For example, (0,0,0)-(1,1,1) and
                // (2,-1,0)-(3,0,4) merge into (0,-1,0)-(3,1,4).
                try { box = element.get_BoundingBox(null); } catch { continue; }
                if (box == null) continue;
                any = true;
                minX = Math.Min(minX, box.Min.X); maxX = Math.Max(maxX, box.Max.X);
                minY = Math.Min(minY, box.Min.Y); maxY = Math.Max(maxY, box.Max.Y);
                minZ = Math.Min(minZ, box.Min.Z); maxZ = Math.Max(maxZ, box.Max.Z);
            }
            // Returns null when no element had bounds, which the caller turns into an invitation.
            if (!any) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }

        // Своя изометрия, а не общая «{3D}»: подрезка не трогает обычный 3D-вид пользователя.
        private static View3D FindOrCreate(Document doc, out bool created, out string failReason)
        {
            created = false;
            failReason = null;
            // Reuses a non-template 3D view whose name equals OwnViewName, ignoring case, so
            // repeated runs land in the same view.
            var existing = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, OwnViewName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;

            // The first 3D view family type found is used; with none, null comes back without a
            // reason and the caller supplies its own message.
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) return null;

            View3D view = null;
            using (var tx = ApiContext.Begin(doc, "AlraDex: 3D-вид для подрезки"))
            {
                view = View3D.CreateIsometric(doc, type.Id);
                // A rename failure is swallowed, and the view then keeps the name Revit gave it.
                try { view.Name = OwnViewName; } catch { }
                // Новый вид сразу показывает модель с высокой детализацией.
                try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }

                string reason;
                if (!ApiContext.Commit(tx, out reason))
                {
                    // Вид не создан: вызывающему отдаём причину, а не вид.
                    failReason = ApiContext.RolledBack("Revit отменил создание вида.", reason);
                    return null;
                }
            }
            // created is set only after a successful commit, and an existing view is returned with
            // created left false.
            created = true;
            return view;
        }

        /// <summary>
        /// The same name is used both to find and to name the dedicated view, so changing it stops
        /// earlier views from being recognised.
        /// </summary>
        private const string OwnViewName = "AlraDex — 3D подрезка";
    }
}
