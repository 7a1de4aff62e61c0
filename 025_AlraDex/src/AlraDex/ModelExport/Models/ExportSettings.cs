/*
 * Holds every export option that the settings store serializes as XML: the models to export, which
 * formats to write, the per-format, cleanup, report and schedule sections, and output paths.
 * Migrate replaces any section that is read back as null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AlraDex.ModelExport.Models
{
    public class ExportSettings
    {
        public List<ExportTask> Models { get; set; } = new List<ExportTask>();
        public bool ExportRvt { get; set; } = true;
        public bool ExportNwc { get; set; }
        public bool ExportIfc { get; set; }
        public RvtSettings Rvt { get; set; } = new RvtSettings();
        public NwcSettings Nwc { get; set; } = new NwcSettings();
        public IfcSettings Ifc { get; set; } = new IfcSettings();
        public CleanupSettings Cleanup { get; set; } = new CleanupSettings();
        public ReportSettings Report { get; set; } = new ReportSettings();
        public bool CleanupEnabled { get; set; } = true;
        public bool ReportEnabled { get; set; }
        public ScheduleSettings Schedule { get; set; }= new ScheduleSettings();

        public string LastProfile { get; set; } = string.Empty;

        public string OutputFolder { get; set; } = string.Empty;
        /// <summary>
        /// Superseded by Cleanup.LinkWorksetMasks; Migrate copies it there only when that one is
        /// blank, then clears this one.
        /// </summary>
        public string LinkWorksetMasks { get; set; } = string.Empty;

        // View names as older files stored them; SettingsStore.Migrate moves them
        // into the NWC and IFC sections and clears them here.
        public string NwcViewName { get; set; } = string.Empty;
        public string IfcViewName { get; set; } = string.Empty;
        public string ExportViewName { get; set; } = string.Empty;

    }
}
