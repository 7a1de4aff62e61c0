// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Walls, floors, parts and structural family instances can host rebar; the common cover type set on a
// host is kept for it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarHostData
    {
        private static readonly ConditionalWeakTable<Element, RebarCoverType> Covers = new ConditionalWeakTable<Element, RebarCoverType>();
        private readonly Element _host;

        private RebarHostData(Element host)
        {
            _host = host;
        }

        /// <summary>Null for an element that cannot host rebar.</summary>
        public static RebarHostData GetRebarHostData(Element host)
        {
            bool hosts = host is Wall || host is Floor || host is Part
                || (host is FamilyInstance instance && instance.StructuralType != StructuralType.NonStructural);
            return hosts ? new RebarHostData(host) : null;
        }

        public static bool IsValidHost(Element element) => GetRebarHostData(element) != null;

        public bool IsValidHost() => _host.IsValidObject;

        public void SetCommonCoverType(RebarCoverType coverType)
        {
            _host.Document.CheckModifiable();
            Covers.AddOrUpdate(_host, coverType);
        }

        public RebarCoverType GetCommonCoverType() => Covers.TryGetValue(_host, out RebarCoverType cover) ? cover : null;

        public IList<Rebar> GetRebarsInHost() => InHost<Rebar>(r => r.GetHostId());

        public IList<AreaReinforcement> GetAreaReinforcementsInHost() => InHost<AreaReinforcement>(a => a.GetHostId());

        public IList<PathReinforcement> GetPathReinforcementsInHost() => InHost<PathReinforcement>(p => p.GetHostId());

        private IList<T> InHost<T>(System.Func<T, ElementId> hostOf)
            where T : Element
        {
            return _host.Document.Elements.OfType<T>().Where(e => hostOf(e) == _host.Id).ToList();
        }
    }
}
