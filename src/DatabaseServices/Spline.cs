/*
 * Builds a degree-3 spline from fit points and reads back its fit and control points, degree and
 * flags from the stored group codes. Construction accepts only order 4 and at least two points. It
 * writes one group 11 per fit point, plus optional groups 12 and 13 for the start and end
 * tangents. The counters probe occurrences of a code, and the indexed getters check the index
 * against those counts before reading.
 */
namespace EvvoNia.DatabaseServices;

// Una spline (curva NURBS) definida por sus puntos de ajuste
public class Spline : Curve
{
    // Constructor vacío
    public Spline() : base("SPLINE") { }
    
    // Constructor público
    public Spline(Geometry.Point3dCollection fitPoints, int order, double fitTolerance)
       : this(fitPoints, default, default, order)
    {
    }

    // Constructor público con tangentes
    public Spline(Geometry.Point3dCollection fitPoints, Geometry.Vector3d startTangent, Geometry.Vector3d endTangent, int order, double fitTolerance)
       : this(fitPoints, startTangent, endTangent, order)
    {
    }

    // Constructor privado interno
    private Spline(Geometry.Point3dCollection fitPoints, Geometry.Vector3d? t0, Geometry.Vector3d? t1, int order) : this()
    {
        
        // Order is degree plus one, so order 4 is the cubic that is written as degree 3 in group
        // 71 below; any other order is rejected.
        if (order != 4)  
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.NotImplementedYet, "Spline.order");
        }
        if (fitPoints.Count < 2)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Spline");
        }
        datos.Add(new Runtime.DottedPair(71, 3));
        
        foreach (Geometry.Point3d p in fitPoints)
        {
            datos.Add(new object[] { 11, p.X, p.Y, p.Z });
        }
        if (t0 is { } a)
        {
            datos.Add(new object[] { 12, a.X, a.Y, a.Z });
        }
        if (t1 is { } b)
        {
            datos.Add(new object[] { 13, b.X, b.Y, b.Z });
        }
    }
    /// <summary>
    /// Counts occurrences of group code c by asking Indice for the 0th, 1st, 2nd one and so on
    /// until it returns a negative value; with none present the result is 0.
    /// </summary>
    private int Cuenta(int c)
    {
        int n = 0;
        while (Indice(c, n) >= 0)
        {
            n++;
        }
        return n;
    }
    public int NumFitPoints => Cuenta(11);
    public int NumControlPoints => Cuenta(10);

    public Geometry.Point3d GetFitPointAt(int index)
    {
        if (index < 0 || index >= NumFitPoints)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex, "Spline.GetFitPointAt");
        }
        return P(11, index);
    }
    public Geometry.Point3d GetControlPointAt(int index)
    {
        if (index < 0 || index >= NumControlPoints)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex, "Spline.GetControlPointAt");
        }
        return P(10, index);
    }
    public int Degree => I(71);

    public bool IsRational => (I(70) & 4) != 0;
    public bool HasFitData => NumFitPoints > 0;
    public override bool Closed => (I(70) & 1) != 0;
}
