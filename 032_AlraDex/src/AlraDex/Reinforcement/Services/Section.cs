using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Поперечное сечение элемента, вдоль которого ведётся армирование: размеры,
    /// центр в координатах сечения, участок вдоль оси и перевод в мировые координаты.
    /// </summary>
    public class Section
    {
        /// <summary>Перевод из координат сечения в мировые.</summary>
        public Transform ToWorld { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }
        public double Length { get; set; }
        /// <summary>
        /// Distance along the axis where the element begins, in section coordinates; bars and
        /// stirrups are measured from here.
        /// </summary>
        public double AxisStart { get; set; }
        public double CenterU { get; set; }
        public double CenterV { get; set; }
        public bool AxisIsZ { get; set; }

        /// <summary>Круглое сечение.</summary>
        public bool IsRound { get; set; }

        /// <summary>Радиус окружности, вписанной в габарит сечения.</summary>
        public double Radius { get { return Math.Min(Width, Height) / 2.0; } }

        /// <summary>
        /// В локальные координаты сечения: сечение построено в плоскости UV, а ось
        /// элемента идёт либо по Z, либо по X.
        /// </summary>
        public XYZ Local(double u, double v, double along)
        {
            // When the axis runs along X, the section's U and V map to local Y and Z.
            return AxisIsZ ? new XYZ(u, v, along) : new XYZ(along, u, v);
        }

        /// <summary>Направление оси сечения в мировых координатах.</summary>
        public XYZ AxisDirection { get { return ToWorld.OfVector(AxisIsZ ? XYZ.BasisZ : XYZ.BasisX).Normalize(); } }
    }
}
