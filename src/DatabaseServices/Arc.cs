/*
 * Models a circular arc whose center is stored in the plane coordinates of its normal (group 210),
 * with radius in group 40 and start and end angles in groups 50 and 51, in radians within that
 * plane. Properties read and write these groups through the base class, and the center and
 * computed points are converted to world coordinates with PlaneToWorld of the normal.
 */
using System;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
namespace EvvoNia.DatabaseServices
{
	public class Arc : Curve
	{
		public Arc() : base("ARC") { }
		public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
		public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this()
		{
			Vector3d n = normal.GetNormal();
			// The center is stored in plane coordinates; the Center getter converts it back to
			// world coordinates.
			Point3d cOCS = center.TransformBy(Matrix3d.WorldToPlane(n));
			datos.AddRange([new object[] { 10, cOCS.X, cOCS.Y, cOCS.Z }, new DottedPair(40, radius), new DottedPair(50, startAngle), new DottedPair(51, endAngle), new object[] { 210, n.X, n.Y, n.Z }]);
		}
		private Matrix3d AlMundo => Matrix3d.PlaneToWorld(Normal);
		public Point3d Center { get => P(10).TransformBy(AlMundo); set => Poner(10, value.TransformBy(AlMundo.Inverse())); }
		public double Radius { get => R(40); set => Poner(40, value); }
		public double StartAngle { get => R(50); set => Poner(50, value); }
		public double EndAngle { get => R(51); set => Poner(51, value); }
		/// <summary>
		/// An end angle below the start wraps by a full turn: start 6.109 and end 0.175 give d =
		/// -5.934 + 6.283 = 0.349, about 20 degrees.
		/// </summary>
		public double TotalAngle { get { double d = EndAngle - StartAngle; return d < 0 ? d + Math.Tau : d; } }
		public double Length => Radius * TotalAngle;
		public Vector3d Normal { get => V(210, Vector3d.ZAxis); set => Poner(210, value); }
		public double Thickness { get => R(39); set => Poner(39, value); }
		/// <summary>
		/// Offsets the stored center within its plane, then converts the result to world
		/// coordinates.
		/// </summary>
		private Point3d En(double a) => (P(10) + new Vector3d(Radius * Math.Cos(a), Radius * Math.Sin(a), 0)).TransformBy(AlMundo);
		public override Point3d StartPoint => En(StartAngle);
		public override Point3d EndPoint => En(StartAngle + TotalAngle);
		public override double StartParam => StartAngle;
		public override double EndParam => StartAngle + TotalAngle;
		public override bool Closed => false;
	}
}
