// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Commands known by name: the ribbon buttons created through the stand-in's panels
// ("CustomCtrl_%CustomCtrl_%<tab>%<panel>%<button>").
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public class RevitCommandId
    {
        private static readonly HashSet<string> Known = new HashSet<string>();

        private RevitCommandId(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static RevitCommandId LookupCommandId(string name)
        {
            lock (Known)
            {
                return name != null && Known.Contains(name) ? new RevitCommandId(name) : null;
            }
        }

        /// <summary>Revit's own commands can always be posted.</summary>
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command.ToString());

        internal static void Register(string name)
        {
            lock (Known)
            {
                Known.Add(name);
            }
        }
    }
}
