/*
 * Declares two plain enumerations, tile operations and slope kinds, for the layout namespace.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Events;
using System.Xml.Serialization;
using System.Windows;
namespace App.Layout
{
    public enum TileOperation
    {
        Align, Split, Rotate
    }
    /// <summary>
    /// Default numbering gives Level 0, Sloped 1, Vertical 2.
    /// </summary>
    public enum SlopeKind
    {
        Level, Sloped, Vertical
    }
}
