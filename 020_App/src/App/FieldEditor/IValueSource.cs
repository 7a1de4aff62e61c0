/*
 * Declares contracts only: an interface for opening a named value source with a gate and callback,
 * getting or building scope selections, matching id lists against parameter values into an
 * ApplyReport and describing or selecting by name, plus enums for field kinds and panel tools.
 */
using AlraDex.ViewTools.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace App.FieldEditor
{
    public interface IValueSource
    {
        void OpenWithCallback(string name, AlraDex.Core.Queue.WorkGate gate, Action callback);
        ScopeSelection GetSnapshot();
        /// <summary>
        /// The change comes with two separate id collections, so callers keep the two groups
        /// distinct rather than passing one merged list.
        /// </summary>
        ScopeSelection BuildSnapshot(AlraDex.Core.Watch.ModelChange change, System.Collections.Generic.ICollection<long> firstIds, System.Collections.Generic.ICollection<long> secondIds);
        ApplyReport MatchItems(IList<long> ids, IList<ParameterValue> values);
        string DescribeIds(IList<long> ids);
        void SelectByName(string name);
    }
    public enum FieldKind
    {
        Text,
        Integer,
        Number,
        YesNo
    }
}
namespace AlraDex.ViewTools.Models
{
    /// <summary>
    /// Available ViewTools - Revit Dockable panel
    /// </summary>
    public enum ViewTool
    {
        SheetNumbering,
        Favorites,
        CropByBox,
        SectionBox,
        Datum,
        TitleBlocks,
        SectionBoxSettings,
    }
}
