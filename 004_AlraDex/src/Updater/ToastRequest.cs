/*
 * Holds the data for one toast popup as public mutable fields: kind, progress stage, optional
 * percent, error flag, time budget, text fields, a notes URL and a list of release changes. The
 * strings start empty and the list starts as a new empty list rather than null.
 */
using System;
using System.Collections.Generic;

namespace AlraDex.Updater
{
    /// <summary>Атрибуты одной всплывашки.</summary>
    internal sealed class ToastRequest
    {
        public ToastKind Kind;
        public ProgressStage Stage;
        public int? Percent;
        public bool IsError;
        public TimeSpan Budget;

        public string Product = string.Empty;
        public string Version = string.Empty;
        public string Detail = string.Empty;
        public string Title = string.Empty;
        public string Message = string.Empty;

        public string NotesUrl = string.Empty;

        /// <summary>Список изменений для всплывашки.</summary>
        public List<ReleaseChanges> Changes = new List<ReleaseChanges>();
    }
}
