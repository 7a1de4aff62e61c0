using System;
using AlraDex.Core;
using AlraDex.ModelExport.Views;

namespace ExportCore
{
    public partial class ExportViewModel
    {
        /// <summary>
        /// Asks where the models come from: the Revit Server browser (on Revit's turn, for the
        /// hosts Revit knows) or local files.
        /// </summary>
        private void AddModels()
        {
            var window = new AddSourceWindow();
            if (OwnerWindow != null) window.Owner = OwnerWindow;
            if (window.ShowDialog() != true) return;
            if (window.Result == StorageLocation.Server) RevitQueue.Post(OwnerWindow, BrowseServerOnHost, "модели с Revit Server");
            else Add();
        }

        /// <summary>
        /// Each second of the timer: an armed schedule keeps its heartbeat and status, and its due
        /// slot is checked on Revit's turn, one check waiting at a time; a schedule that another
        /// session holds is looked at every fifth tick.
        /// </summary>
        private void ScheduleTick()
        {
            _tick++;
            if (!ScheduleArmed)
            {
                if (_tick % 5 == 0) UpdateScheduleIdle();
                return;
            }
            BeatIfDue();
            UpdateScheduleStatus();
            if (DateTime.Now < _scheduleAt || IsRunning || !_scheduleQueued.TryQueue()) return;
            RevitQueue.Post(OwnerWindow, app =>
            {
                try { CheckScheduleOnHost(app); }
                finally { _scheduleQueued.Done(); }
            }, "запуск по расписанию");
        }
    }
}
