namespace AlraDex.Updater
{
    /// <summary>Чем кончилась проверка раздачи.</summary>
    internal enum CheckOutcome { UpToDate, Available, NotConfigured, Unavailable, Broken, Rejected }

    /// <summary>Стадия операции, о которой говорит прогресс.</summary>
    internal enum ProgressStage { Download, Waiting, Install }

    /// <summary>О чём всплывашка.</summary>
    internal enum ToastKind { Progress, Available, Installed }

    /// <summary>Чем кончилось ожидание закрытия Revit (<see cref="RevitExit.Await"/>).</summary>
    internal enum RevitExitOutcome { Proceed, TimedOut, OtherRevitOpen }
}
