/*
 * Exposes the RevitCommand base under this name, passing an execute action and an optional
 * can-execute predicate straight to its constructor.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using AlraDex.Core.Views;

namespace ClearanceSizing {
    public class RelayCommand : RevitCommand {
        public RelayCommand(Action<object> t, Predicate<object> u = null) : base(t, u) { }
    }
}
