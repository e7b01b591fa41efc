/*
 * Base for curve entities that answer geometric queries by calling the Lisp vlax-curve functions
 * with the entity's name; such a query needs an id and throws NotInDatabase otherwise. Results are
 * converted to points or numbers, and an unusable result throws InvalidInput. Subclasses replace
 * end points, parameters and closure with values computed from their own group codes. Offsetting
 * follows the drawing walk of Explode: it runs the Offset method, copies each new entity after the
 * previous last one into a detached object and deletes it from the drawing.
 */
using EvvoNia.Geometry;
using EvvoNia.Runtime;


namespace EvvoNia.DatabaseServices;

// Una entidad que es una curva abierta o cerrada (AcDbCurve-like).
// Las subclases pueden sobrescribir las propiedades básicas
// (StartPoint, EndPoint, StartParam, EndParam, Closed); el resto
// se delega en las funciones vlax-curve-* de la capa Lisp.
// Ejemplos: Line, Spline, Circle.
public abstract class Curve : Entity
{
    protected Curve() { }

    // Constructor interno: las nuevas entidades creadas en el código C# llaman a este constructor
    private protected Curve(string dxf) : base(dxf) { }

    /// <summary>
    /// Prefixes the function name with vlax-curve- and passes the entity name as the first
    /// argument, ahead of the extra arguments.
    /// </summary>
    private object C(string f, params object[] a)
    {
        if (id.IsNull) // no está en la base: no hay geometría
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
        }
        return L.Call("vlax-curve-" + f, [id.Lisp(), .. a]);       
    }
    private Geometry.Point3d Pt(string f, params object[] a)
    {
        return Geometry.Point3d.FromLisp(C(f, a))
               ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
    }
    private double Num(string f, params object[] a)
    {
        return C(f, a) is { } v ? L.D(v) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
    }

    // Propiedades de límites de la curva

    // Punto inicial y final de la curva, por defecto de solo lectura
    public virtual Geometry.Point3d StartPoint
    {
        // Read through Lisp by default; setting is refused unless a subclass stores the point in
        // its own groups.
        get => Pt("getStartPoint");
        set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
    }
    public virtual Geometry.Point3d EndPoint
    {
        get => Pt("getEndPoint");
        set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
    }
    /// <summary>
    /// Subclasses with a fixed parameterization, such as Line and Circle, override these and avoid
    /// the Lisp call.
    /// </summary>
    public virtual double StartParam => Num("getStartParam");

    // Parámetros de inicio y fin de la curva
    public virtual double EndParam => Num("getEndParam");
    // Saber si la curva está cerrada (igual que en autocad)
    public virtual bool Closed => C("isClosed") is not null;
    /// <summary>
    /// The Lisp predicates return nil for false, so any non-null result counts as true.
    /// </summary>
    public bool IsPeriodic => C("isPeriodic") is not null;
    public bool IsPlanar => C("isPlanar") is not null;
    public virtual double Area => Num("getArea");

    // Métodos de derivadas

    // Posición en la curva dado un parámetro
    public Geometry.Point3d GetPointAtParameter(double value) => Pt("getPointAtParam", value);
    // Parámetro dado una posición en la curva
    public double GetParameterAtPoint(Geometry.Point3d point) => Num("getParamAtPoint", point);
    // Distancia dado un parámetro
    public double GetDistanceAtParameter(double value) => Num("getDistAtParam", value);
    // Parámetro dado una distancia
    public double GetParameterAtDistance(double dist) => Num("getParamAtDist", dist);
    // Posición en la curva dada una distancia
    public Geometry.Point3d GetPointAtDist(double value) => Pt("getPointAtDist", value);
    // Distancia dada posición
    public double GetDistAtPoint(Geometry.Point3d point) => Num("getDistAtPoint", point);
    // Punto más cercano sobre la curva, si extend es true la curva se prolonga
    public Geometry.Point3d GetClosestPointTo(Geometry.Point3d givenPoint, bool extend)
    {
        // Passing T as the extra argument asks for the curve to be extended when finding the
        // closest point.
        return extend ? Pt("getClosestPointTo", givenPoint, Symbol.T) : Pt("getClosestPointTo", givenPoint);
    }
    // Primera derivada dado parámetros
    public Geometry.Vector3d GetFirstDerivative(double value) => Pt("getFirstDeriv", value).GetAsVector();
    // Primera derivada dado un punto
    public Geometry.Vector3d GetFirstDerivative(Geometry.Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
    // Segunda derivada dado parámetros
    public Geometry.Vector3d GetSecondDerivative(double value) => Pt("getSecondDeriv", value).GetAsVector();
    // Segunda derivada dado un punto
    public Geometry.Vector3d GetSecondDerivative(Geometry.Point3d point) => GetSecondDerivative(GetParameterAtPoint(point));
    
    // Curvas desplazadas a offsetDist de esta; las entidades creadas en el dibujo se borran.
    public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        DBObjectCollection entitySet = [];
        if (id.IsNull)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
        }
        // The entities after the current last one are taken as the offset results.
        object previa = L.Call("entlast");
        L.Call("vlax-invoke", Vla(), "Offset", offsetDist);
        object siguiente = L.Call("entnext", previa);
        while (siguiente is Runtime.EntityName n)
        {
            List<object> d = [.. L.Lista(L.Call("entget", n))];
            DBObject o = (DBObject)Activator.CreateInstance(
                TipoDeDxf(Codigo(d, 0) as string ?? "", d), true)!;
            // Groups -1, 5 and 330 (entity name, handle, owner) are dropped so that each result is
            // a new, unattached object; the drawing copy is then deleted.
            o.datos = [.. d.Where(x =>
                !(x is DottedPair b && b.Car is int c && (c is -1 or 5 or 330)))];
            entitySet.Add(o);
            L.Call("entdel", n);
            siguiente = L.Call("entnext", n);
        }
        return entitySet;
    }
}
