/*
 * Options for the model check report: which checks run, where a parameter matrix is read from,
 * size limits in megabytes, and where the report goes.
 */
using System;
namespace AlraDex.ModelExport.Models
{
    public class ReportSettings
    {
        public bool CheckParameterFill { get; set; }
        public bool CheckFamilySize { get; set; }
        public bool CheckBasePointNotZero { get; set; }

        public string MatrixTemplatePath { get; set; } = string.Empty;
        public string MatrixSheetName { get; set; } = string.Empty;
        public string MatrixCategoryColumn { get; set; } = "E";
        public int MatrixFirstParamRow { get; set; } = 2;
        public int MaxFamilySizeMb { get; set; } = 1;
        public int MaxFileSizeMb { get; set; } = 500;
        /// <summary>
        /// Evaluated when a new object is built; a value read from a settings file replaces it.
        /// </summary>
        public string ReportFolder { get; set; } = DefaultReportFolder;
        public bool OpenReportWhenDone { get; set; } = true;

        /// <summary>
        /// Computed on each read: the desktop folder, or the user profile folder when the desktop
        /// path is blank or the lookup throws.
        /// </summary>
        public static string DefaultReportFolder
        {
            get
            {
                try
                {
                    string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                    if (!string.IsNullOrWhiteSpace(desktop)) return desktop;
                }
                catch { }

                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) ?? string.Empty;
            }
        }
    }
}
