/*
 * Turns the editor's .NET calls for one document into calls on the Lisp interpreter, and maps each
 * reply into a result object with a status. The point, number, keyword, string and entity prompts
 * all go through Pedir, which runs initget with a bit mask and keyword list and then the named get
 * function. A string reply is first tested as a keyword through Palabra; only then is the value
 * converted. The selection methods all pass an ssget call to Conjunto, adding a filter list when
 * one is given. The UCS property reads three system variables and writes through the UCS command.
 */
namespace EvvoNia.EditorInput;

using EvvoNia.ApplicationServices;
using EvvoNia.DatabaseServices;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using System.Globalization;

/// <summary>
/// The editor: prompts, selections and the command line, each routed
/// through the Lisp interpreter.
/// </summary>
public sealed class Editor
{
    /// <summary>
    /// Only code in the same assembly can create an editor, and each one is bound to the document
    /// it is given.
    /// </summary>
    internal Editor(Document d) => Document = d;

    public Document Document { get; }

    /// <summary>
    /// princ adds no line break, so callers put "\n" in the text themselves, as GetInteger does for
    /// its range message.
    /// </summary>
    public void WriteMessage(string message) => Lisp.Call("princ", message);

    /// <summary>
    /// The current culture formats the numbers in parameter, so 1.5 prints as "1,5" under a Spanish
    /// culture.
    /// </summary>
    public void WriteMessage(string message, params object[] parameter)
        => WriteMessage(string.Format(CultureInfo.CurrentCulture, message, parameter));

    // ------------------------------------------------------------------
    // The native prompts. initget() then getpoint()/getreal()/...
    // ------------------------------------------------------------------

    private static (PromptStatus, object) Pedir(int bits, string palabras, string funcion, params object[] a)
    {
        // The initget call and the get call share one try, so a failing initget also reports
        // Error. Cancellation is caught before the general case and becomes Cancel. Exceptions
        // that are not LispException pass through.
        try
        {
            // Callers build the mask from their options: 1 when empty input is refused (AllowNone
            // false), 32 for a dashed rubber band, 64 for Only2d distances, 128 for arbitrary
            // input.
            Lisp.Call("initget", bits, palabras);
            // OK here only means nothing was thrown. The value may still be nil or a keyword
            // string, which each caller sorts out.
            return (PromptStatus.OK, Lisp.Call(funcion, a));
        }
        catch (LispException e) when (e.Cancelled) { return (PromptStatus.Cancel, null); }
        catch (LispException) { return (PromptStatus.Error, null); }
    }

    /// <summary>
    /// Only a string reply counts as a keyword. Global maps it to its global name, and text with no
    /// match is returned as typed, so arbitrary input also comes back as a Keyword result.
    /// </summary>
    private static string Palabra(PromptOptions o, object v)
    {
        if (v is not string s) return null;
        return o.Keywords.Global(s) ?? s;
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        // For example, AllowNone false with UseDashedLine true gives 1 | 32 = 33.
        int bits = (options.AllowNone ? 0 : 1)
                 | (options.UseDashedLine ? 32 : 0)
                 | (options.AllowArbitraryInput ? 128 : 0);

        // getpoint takes the base point before the prompt, so the argument order differs between
        // the two calls.
        var (st, v) = options.UseBasePoint
            ? Pedir(bits, options.Keywords.Initget(), "getpoint", options.BasePoint, options.Pregunta())
            : Pedir(bits, options.Keywords.Initget(), "getpoint", options.Pregunta());

        if (st != PromptStatus.OK) return new PromptPointResult(st, default, null);

        // This test comes before point conversion, so a string reply is reported as Keyword and
        // never reaches FromLisp.
        var k = Palabra(options, v);
        if (k != null) return new PromptPointResult(PromptStatus.Keyword, default, k);

        // Any reply that FromLisp does not turn into a point is reported as None, not Error.
        return Point3d.FromLisp(v) is Point3d p
            ? new PromptPointResult(PromptStatus.OK, p)
            : new PromptPointResult(PromptStatus.None, default, null);
    }

    public PromptPointResult GetCorner(string message, Point3d basePoint)
        => GetCorner(new PromptCornerOptions(message, basePoint));

    public PromptPointResult GetCorner(PromptCornerOptions options)
    {
        // Only bit 1 is used here, so dashed lines and arbitrary input are not offered. The base
        // point is always passed, because getcorner draws its rectangle from it.
        var (st, v) = Pedir(options.AllowNone ? 0 : 1, options.Keywords.Initget(), "getcorner",
            options.BasePoint, options.Pregunta());

        if (st != PromptStatus.OK) return new PromptPointResult(st, default, null);
        var k = Palabra(options, v);
        if (k != null) return new PromptPointResult(PromptStatus.Keyword, default, k);

        return Point3d.FromLisp(v) is Point3d p
            ? new PromptPointResult(PromptStatus.OK, p)
            : new PromptPointResult(PromptStatus.None, default, null);
    }

    /// <summary>
    /// Distance, real and angle prompts share this method. The extra bits are ORed onto the
    /// options' own mask, and when baseP has a value it goes before the prompt text.
    /// </summary>
    private PromptDoubleResult Numero(PromptDoubleOptions o, int extra, string funcion, Point3d? baseP)
    {
        (PromptStatus st, object v) = baseP is Point3d b
            ? Pedir(o.Bits() | extra, o.Keywords.Initget(), funcion, b, o.Pregunta())
            : Pedir(o.Bits() | extra, o.Keywords.Initget(), funcion, o.Pregunta());

        if (st != PromptStatus.OK) return new PromptDoubleResult(st, 0, null);
        var k = Palabra(o, v);
        if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, 0, k);

        // With UseDefaultValue, an empty reply becomes OK with DefaultValue. For example, a
        // default of 2.5 and a plain Enter give OK with 2.5; without a default, the result is
        // None.
        if (v is null)
            return o.UseDefaultValue
                ? new PromptDoubleResult(PromptStatus.OK, o.DefaultValue)
                : new PromptDoubleResult(PromptStatus.None, 0, null);

        // Convert accepts any boxed numeric reply, and the invariant culture keeps a string reply
        // from being read with the user's decimal separator.
        return new PromptDoubleResult(PromptStatus.OK, Convert.ToDouble(v, CultureInfo.InvariantCulture));
    }

    public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        => Numero(options, 0, "getreal", null);

    public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
    /// <summary>
    /// With both UseDashedLine and Only2d set, the extra bits are 32 | 64 = 96.
    /// </summary>
    public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        => Numero(options, (options.UseDashedLine ? 32 : 0) | (options.Only2d ? 64 : 0),
                  "getdist", options.UseBasePoint ? options.BasePoint : (Point3d?)null);

    public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
    /// <summary>
    /// getangle measures relative to the drawing's angle base, while getorient ignores it, so
    /// UseAngleBase only chooses which Lisp function is called.
    /// </summary>
    public PromptDoubleResult GetAngle(PromptAngleOptions options)
        => Numero(options, options.UseDashedLine ? 32 : 0,
                  options.UseAngleBase ? "getangle" : "getorient",
                  options.UseBasePoint ? options.BasePoint : (Point3d?)null);

    public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

    public PromptIntegerResult GetInteger(PromptIntegerOptions options)
    {
        // The limits are checked here, not by initget. The loop asks again until it gets an
        // in-range number, a keyword, an empty reply or a failure.
        while (true)
        {
            var (st, v) = Pedir(options.Bits(), options.Keywords.Initget(), "getint", options.Pregunta());
            if (st != PromptStatus.OK) return new PromptIntegerResult(st, 0, null);
            var k = Palabra(options, v);
            if (k != null) return new PromptIntegerResult(PromptStatus.Keyword, 0, k);

            // A default value returns at once, without the range test below.
            if (v is null)
                return options.UseDefaultValue
                    ? new PromptIntegerResult(PromptStatus.OK, options.DefaultValue)
                    : new PromptIntegerResult(PromptStatus.None, 0, null);

            int r = Convert.ToInt32(v, CultureInfo.InvariantCulture);

            // With limits 1 and 10, typing 12 prints "Value must be between 1 and 10." and prompts
            // again.
            if (r < options.LowerLimit || r > options.UpperLimit)
            {
                WriteMessage("\n" + Texto.Fuera(options.LowerLimit, options.UpperLimit) + "\n");
                continue;
            }
            return new PromptIntegerResult(PromptStatus.OK, r);
        }
    }

    public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

    public PromptResult GetString(PromptStringOptions options)
    {
        // Passing T as the first getstring argument lets spaces into the reply. The bits are 0 and
        // the keyword list is empty, so options.Keywords plays no part here.
        var (st, v) = options.AllowSpaces
            ? Pedir(0, "", "getstring", Symbol.T, options.Pregunta())
            : Pedir(0, "", "getstring", options.Pregunta());

        if (st != PromptStatus.OK) return new PromptResult(st, null);
        // nil becomes "". An empty reply with UseDefaultValue returns DefaultValue, so Enter at a
        // prompt whose default is "A1" gives OK with "A1".
        string s = v as string ?? "";
        return new PromptResult(PromptStatus.OK, s.Length == 0 && options.UseDefaultValue ? options.DefaultValue : s);
    }

    public PromptResult GetKeywords(string message, params string[] globalKeywords)
    {
        var o = new PromptKeywordOptions(message);
        foreach (var k in globalKeywords) o.Keywords.Add(k);
        return GetKeywords(o);
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        // A default keyword clears bit 1, so Enter returns nil, and that nil is then replaced by
        // the default. For example, with default "Yes" a plain Enter gives OK with "Yes".
        bool hayDefecto = options.Keywords.Default is not null;
        var (st, v) = Pedir(
            (options.AllowNone || hayDefecto ? 0 : 1) | (options.AllowArbitraryInput ? 128 : 0),
            options.Keywords.Initget(), "getkword", options.Pregunta());

        if (st != PromptStatus.OK) return new PromptResult(st, null);
        if (v is string s) return new PromptResult(PromptStatus.OK, options.Keywords.Global(s) ?? s);
        return hayDefecto ? new PromptResult(PromptStatus.OK, options.Keywords.Default)
                          : new PromptResult(PromptStatus.None, null);
    }

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        // The loop asks again after a wrong type, a locked layer or a pick that hit nothing. Every
        // other outcome returns.
        while (true)
        {
            var (st, v) = Pedir(0, options.Keywords.Initget(), "entsel", options.Pregunta());
            if (st != PromptStatus.OK) return new PromptEntityResult(st, default, default, null);
            var k = Palabra(options, v);
            if (k != null) return new PromptEntityResult(PromptStatus.Keyword, default, default, k);

            // A successful entsel reply is a two-item list: the entity name, then the pick point.
            if (v is object[] a && a.Length == 2 && a[0] is EntityName ename)
            {
                var id = ObjectId.De(ename.Handle);
                if (!options.Admite(DBObject.TipoDe(id)))
                {
                    // An empty RejectMessage falls back to the built-in text for the UI language.
                    WriteMessage(options.RejectMessage.Length > 0 ? options.RejectMessage : "\n" + Texto.Rechazado);
                    continue;
                }

                // When Capa finds no layer name, the lock test is skipped and the object is
                // accepted.
                if (!options.AllowObjectOnLockedLayer && Capa(id) is string capa)
                {
                    // The lock test reads the layer table record's DXF group 70 flags, where bit 4
                    // marks a locked layer. For example, flags 5 (1 | 4) count as locked and flags
                    // 1 do not.
                    bool bloq = Lisp.Call("tblsearch", "LAYER", capa) is object[] l
                        && l.OfType<DottedPair>().Any(p => p.Car is int c && c == 70 && p.Cdr is int f && (f & 4) != 0);
                    if (bloq)
                    {
                        WriteMessage("\n" + Texto.Bloqueada);
                        continue;
                    }
                }
                // If the pick point does not convert, a default point is returned, but the status
                // is still OK.
                return new PromptEntityResult(PromptStatus.OK, id, Point3d.FromLisp(a[1]) ?? default);
            }

            // ERRNO 7: the pick found nothing, so ask again.
            if (Lisp.Call("getvar", "ERRNO") is int e && e == 7)
                continue;

            // Any other reply gives None when AllowNone is set, and Error otherwise.
            return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, default, default, null);
        }
    }

    /// <summary>
    /// Group 8 of the entget list holds the layer name. A failed entget or a list without group 8
    /// returns null.
    /// </summary>
    private static string Capa(ObjectId id)
        => (Lisp.Call("entget", id.Lisp()) as object[] ?? [])
            .OfType<DottedPair>().FirstOrDefault(p => p.Car is 8)?.Cdr as string;

    public PromptNestedEntityResult GetNestedEntity(string message)
        => GetNestedEntity(new PromptNestedEntityOptions(message));

    public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
    {
        // With UseNonInteractivePickPoint, the point follows the prompt, so nentselp picks there
        // instead of waiting for the user.
        var (st, v) = options.UseNonInteractivePickPoint
            ? Pedir(0, options.Keywords.Initget(), "nentselp", options.Pregunta(), options.NonInteractivePickPoint)
            : Pedir(0, options.Keywords.Initget(), "nentselp", options.Pregunta());

        if (st != PromptStatus.OK)
            return new PromptNestedEntityResult(st, default, default, default, null, null);

        var k = Palabra(options, v);
        if (k != null) return new PromptNestedEntityResult(PromptStatus.Keyword, default, default, default, null, k);

        // A list shorter than two items, or one whose first item is not an entity name, is treated
        // like an empty pick.
        if (v is not object[] a || a.Length < 2 || a[0] is not EntityName e)
            return new PromptNestedEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, default, default, default, null, null);

        // The transform stays the identity unless the third item is a list of four rows.
        var xform = Matrix3d.Identity;
        if (a.Length > 2 && a[2] is object[] m && m.Length == 4)
        {
            // The array is filled row by row at index i * 4 + j, so row 2, column 3 lands in
            // d[11]. A missing row or short row leaves zeros in its slots.
            var d = new double[16];
            for (int i = 0; i < 4; i++)
                if (m[i] is object[] fila)
                    for (int j = 0; j < 4 && j < fila.Length; j++)
                        d[i * 4 + j] = Convert.ToDouble(fila[j], CultureInfo.InvariantCulture);
            xform = new Matrix3d(d);
        }

        // Items of the fourth element that are not entity names are dropped. With no fourth
        // element, the path is empty.
        ObjectId[] path = a.Length > 3 && a[3] is object[] ruta
            ? ruta.OfType<EntityName>().Select(x => ObjectId.De(x.Handle)).ToArray()
            : [];

        return new PromptNestedEntityResult(PromptStatus.OK,
            ObjectId.De(e.Handle), Point3d.FromLisp(a[1]) ?? default, xform, path, null);
    }

    // ------------------------------------------------------------------
    // Selection sets. Each one is an ssget call.
    // ------------------------------------------------------------------

    private static PromptSelectionResult Conjunto(Func<object> f)
    {
        // Only a non-empty pick set gives OK. nil, an empty set or any other reply gives Error
        // rather than None.
        try
        {
            return f() is PickSet ps && ps.Entities is { Count: > 0 } c
                ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(c.Select(e => ObjectId.De(e.Handle)).ToArray()))
                : new PromptSelectionResult(PromptStatus.Error, null);
        }
        catch (LispException e) when (e.Cancelled) { return new PromptSelectionResult(PromptStatus.Cancel, null); }
        catch (LispException) { return new PromptSelectionResult(PromptStatus.Error, null); }
    }

    /// <summary>
    /// The filter list always goes last. For example, SelectWindow with a filter calls ssget with
    /// "_W", pt1, pt2 and then the filter list.
    /// </summary>
    private static object[] ConFiltro(SelectionFilter f, params object[] a)
        => f is null ? a : [..a, f.Lisp()];

    public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

    public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
    {
        // SingleOnly together with RejectObjectsOnLockedLayers gives "_:S:L". With neither set,
        // the mode stays "_" and is then not passed at all.
        string modo = "_" +
            (options.SingleOnly || options.SinglePickInSpace ? ":S" : "") +
            (options.RejectObjectsOnLockedLayers ? ":L" : "");
        // Custom prompts add ":$" and a pair of texts: the adding prompt, then the removal prompt,
        // which falls back to the adding prompt when empty.
        object[] extra = options.MessageForAdding.Length > 0
            ? [modo + ":$", new object[] { options.MessageForAdding, options.MessageForRemoval.Length > 0 ? options.MessageForRemoval : options.MessageForAdding }]
            : modo == "_" ? [] : [modo];

        return Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, extra)));
    }

    public PromptSelectionResult SelectAll() => SelectAll(null);

    public PromptSelectionResult SelectAll(SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_X")));

    /// <summary>
    /// When FlagsActuales has a value without UsePickSet, this returns Error without calling ssget.
    /// </summary>
    public PromptSelectionResult SelectImplied() =>
        (Puente.FlagsActuales is { } f && !f.HasFlag(CommandFlags.UsePickSet))
            ? new PromptSelectionResult(PromptStatus.Error, null)
            : Conjunto(() => Lisp.Call("ssget", "_I"));

    public PromptSelectionResult SelectLast() => Conjunto(() => Lisp.Call("ssget", "_L"));

    public PromptSelectionResult SelectPrevious() => Conjunto(() => Lisp.Call("ssget", "_P"));

    public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2)
        => SelectWindow(pt1, pt2, null);

    public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_W", pt1, pt2)));

    public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2)
        => SelectCrossingWindow(pt1, pt2, null);

    public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_C", pt1, pt2)));

    /// <summary>
    /// Each point is boxed into one array, so the polygon or fence goes to ssget as a single list
    /// argument.
    /// </summary>
    private static object[] Lista(Point3dCollection p) => p.Select(x => (object)x).ToArray();

    public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon)
        => SelectWindowPolygon(polygon, null);

    public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_WP", Lista(polygon))));

    public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon)
        => SelectCrossingPolygon(polygon, null);

    public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_CP", Lista(polygon))));

    public PromptSelectionResult SelectFence(Point3dCollection fence)
        => SelectFence(fence, null);

    public PromptSelectionResult SelectFence(Point3dCollection fence, SelectionFilter filter)
        => Conjunto(() => Lisp.Call("ssget", ConFiltro(filter, "_F", Lista(fence))));

    // ---------- sssetfirst ----------

    public void SetImpliedSelection(ObjectId[] selectedObjects)
        => Lisp.Call("sssetfirst", null, SelectionSet.FromObjectIds(selectedObjects).Lisp());

    /// <summary>
    /// Both overloads pass nil as the first sssetfirst argument and the set as the second.
    /// </summary>
    public void SetImpliedSelection(SelectionSet selectionSet)
        => Lisp.Call("sssetfirst", null, selectionSet.Lisp());

    // ---------- files ----------

    private PromptFileNameResult Archivo(PromptFileOptions o)
    {
        // An empty DialogCaption falls back to the trimmed message text.
        string titulo = o.DialogCaption.Length > 0 ? o.DialogCaption : o.Message.Trim();
        // An empty InitialFileName leaves just the directory, so "planos" with "" gives "planos".
        string inicio = Path.Combine(o.InitialDirectory, o.InitialFileName);

        try
        {
            // getfiled returns the path as a string, or nil if cancelled.
            var r = Lisp.Call("getfiled", titulo, inicio, o.Extension(), o.Banderas);
            // Any reply that is not a string is reported as Cancel, not Error.
            return r is string s ? new PromptFileNameResult(PromptStatus.OK, s)
                                 : new PromptFileNameResult(PromptStatus.Cancel, null);
        }
        catch (LispException e)
        {
            // Cancellation maps to Cancel here too. Every other interpreter failure maps to Error.
            return new PromptFileNameResult(e.Cancelled ? PromptStatus.Cancel : PromptStatus.Error, null);
        }
    }

    public PromptFileNameResult GetFileNameForOpen(string message) => GetFileNameForOpen(new PromptOpenFileOptions(message));
    /// <summary>
    /// Open and save share Archivo, so any difference between them comes only from what their
    /// options give to Extension() and Banderas.
    /// </summary>
    public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options) => Archivo(options);

    public PromptFileNameResult GetFileNameForSave(string message) => GetFileNameForSave(new PromptSaveFileOptions(message));
    public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options) => Archivo(options);

    // ---------- The command line itself ----------

    public void Command(params object[] parameter) => Lisp.Call("command", parameter);

    public void Regen() => Lisp.Call("regen");

    public void UpdateScreen() { }

    public void UpdateTiledViewportsFromDatabase() { }

    public void PostCommandPrompt() { }

    /// <summary>
    /// True while no command is active: CMDACTIVE is 0 or not set.
    /// </summary>
    public bool IsQuiescent =>
        Lisp.Call("getvar", "CMDACTIVE") switch { int c => c == 0, null => true, _ => false };

    public Matrix3d CurrentUserCoordinateSystem
    {
        get
        {
            // A variable that does not convert falls back to the world value: origin (0,0,0), X
            // along (1,0,0), Y along (0,1,0).
            var org = Point3d.FromLisp(Lisp.Call("getvar", "UCSORG")) ?? Point3d.Origin;
            var x = (Point3d.FromLisp(Lisp.Call("getvar", "UCSXDIR")) ?? new Point3d(1, 0, 0)).GetAsVector();
            var y = (Point3d.FromLisp(Lisp.Call("getvar", "UCSYDIR")) ?? new Point3d(0, 1, 0)).GetAsVector();
            // Z is X × Y. The matrix maps the world frame onto the UCS, so UCSORG (10,0,0) with
            // default axes gives a shift of 10 along X.
            return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                org, x, y, x.CrossProduct(y));
        }
        set
        {
            // Sets the UCS through the UCS command with a 3-point frame, whose points the command
            // reads in the current UCS: the new frame is taken into it first.
            var enUcs = CurrentUserCoordinateSystem.Inverse() * value;
            var origen = Point3d.Origin.TransformBy(enUcs);
            // Vectors ignore the translation part of the matrix. So from the world UCS a shift by
            // (5,5,0) sends the UCS command the points (5,5,0), (6,5,0) and (5,6,0).
            Command("_.UCS", "_3", origen, origen + Vector3d.XAxis.TransformBy(enUcs), origen + Vector3d.YAxis.TransformBy(enUcs));
        }
    }
}

// Messages in Spanish or English, by the UI culture.
internal static class Texto
{
    /// <summary>
    /// The culture is read on every access, so any language other than Spanish gets English, and a
    /// culture change takes effect on the next message.
    /// </summary>
    private static bool Es => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    internal static string Rechazado => Es ? "El objeto no es del tipo pedido." : "Object is not of the requested type.";
    internal static string Bloqueada => Es ? "El objeto está en una capa bloqueada." : "Object is on a locked layer.";
    /// <summary>
    /// For example, Fuera(1, 10) gives "Value must be between 1 and 10." under an English culture.
    /// </summary>
    internal static string Fuera(int a, int b) => Es ? $"El valor debe estar entre {a} y {b}." : $"Value must be between {a} and {b}.";
}
