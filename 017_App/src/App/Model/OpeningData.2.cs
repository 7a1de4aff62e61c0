using System;
using Autodesk.Revit.DB;
using App.Relations;
using Strings;

namespace App.Model
{
    public class OpeningData
    {
        public ElementId MepId, HostId, LinkId, LinkTypeId;
        public bool HostInLink;
        public ElementId MepLinkId, MepLinkTypeId;
        public bool MepInLink;
        public XYZ Center;
        public XYZ Direction;
        public double Width, Height;
        public double Diameter;
        public double Depth;
        public double Angle;
        public bool Vertical;
        public string Display => MepName + StringTable.GetCachedString936() + HostName;
        /// <summary>
        /// Lengths are in internal feet and are rounded to whole millimetres; for example, 0.5 ft
        /// is 152.4 mm and shows as 152. A vertical opening shows Depth as its second size, and any
        /// other opening shows Height.
        /// </summary>
        public string SizeText => Shape == ProfileShape.Round ? StringTable.GetString30() + Mm(Diameter) : Mm(Width) + StringTable.GetString33() + Mm(Vertical ? Depth : Height);
        /// <summary>
        /// When the MEP element sits in a linked model, this gives the link's id instead of the
        /// element's own id.
        /// </summary>
        public ElementId MepAnchor => MepInLink ? MepLinkId : MepId;
        private static string Mm(double ft) => Math.Round(UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters)).ToString(StringTable.GetString194());
        /// <summary>
        /// This is the reverse of SizeText: a vertical opening measures its thickness in Height,
        /// and any other opening in Depth.
        /// </summary>
        public double Thickness => Vertical ? Height : Depth;

        public string MepName = "", HostName = "", ModelFrom = "", ModelTo = "", HostKind = "", HostType = "";
        public string RouteText = "";
        public string Anchor = "";
        public string SectionFrom = "", SectionTo = "", GroupKey = "", GroupTitle = "",
            RouteGroupKey = "", RouteGroupTitle = "";
        public ProfileShape Shape;
        public double SkewDeg;
        public string Key;
        public TraceRecord Snapshot;
        public bool HasTask;
        public bool Stale, Approved, Merged;
    }
}
