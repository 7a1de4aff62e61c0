using System.Windows;
using AlraDex.Core.Themes;

namespace AlraDex.Updater
{
    internal static class Ui
    {
        /// <summary>
        /// Одно WPF-приложение на процесс (ресурсы темы живут в нём; окна не закрывают процесс) и тема.
        /// </summary>
        public static void EnsureReady()
        {
            if (Application.Current == null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ThemeManager.EnsureInitialized();
        }
    }
}
