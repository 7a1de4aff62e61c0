using System;
using AlraDex.Core;
using Autodesk.Revit.UI;

namespace AlraDex.Tests
{
    /// <summary>Runs work as the windows' commands do: posted to the work queue and run in Revit's turn.</summary>
    internal static class RevitTurn
    {
        public static T Run<T>(UIApplication uiapp, string name, Func<T> work)
        {
            T result = default(T);
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => result = work(), name);
                ExternalEvent.RunPending(uiapp);
            }
            finally { RevitQueue.Stop(); }
            return result;
        }
    }
}
