using System.Collections.Generic;

namespace AlraDex.Updater
{
    /// <summary>Правки одного выпуска из манифеста: версия и строки «что нового».</summary>
    internal sealed class ReleaseChanges
    {
        public string Version = string.Empty;
        public List<string> Items = new List<string>();
    }
}
