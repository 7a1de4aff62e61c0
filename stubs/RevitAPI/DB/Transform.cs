// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>A rigid move: origin and three basis vectors.</summary>
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        private Transform()
        {
        }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }

        public XYZ BasisX { get; set; }

        public XYZ BasisY { get; set; }

        public XYZ BasisZ { get; set; }

        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public Transform Inverse
        {
            get
            {
                // The inverse of a rotation is its transpose.
                var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var inverse = new Transform { Origin = XYZ.Zero, BasisX = x, BasisY = y, BasisZ = z };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform transform = Identity;
            transform.Origin = vector;
            return transform;
        }

        public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));

        public XYZ OfVector(XYZ vector) => BasisX.Multiply(vector.X).Add(BasisY.Multiply(vector.Y)).Add(BasisZ.Multiply(vector.Z));

        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right)
        {
            return new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }
}
