/*
 * Holds view template options: id parameter, template id and name, scale or template scale, offset
 * in millimetres and crop box visibility.
 */
using Autodesk.Revit.DB;

namespace ApartmentCalc
{
    public class TemplateSettings
    {
        public string IdParameter { get; set; }

        public ElementId TemplateId { get; set; }

        public string TemplateName { get; set; }

        public int Scale { get; set; }

        public bool ScaleByTemplate { get; set; }

        public double OffsetMm { get; set; }

        public bool ShowCropBox { get; set; }
    }
}
