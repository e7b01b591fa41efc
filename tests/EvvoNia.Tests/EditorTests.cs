/*
 * The editor's prompts, run as a plug-in runs them: inside T_CORRER with typed answers, through the
 * active document's Editor. One test per prompt kind (point, corner, distance, angle, integer, real,
 * string, keywords, entity, nested entity, selection, file name, cancel), a command sent to the
 * command line and the UCS, then the rules they rest
 * on: the initget bits, keyword lists with local and global names, the prompt text, the file filter
 * sent to getfiled and the selection filter lists, with their relational tests.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using EvvoNia.ApplicationServices;
using EvvoNia.DatabaseServices;
using EvvoNia.EditorInput;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Xunit;

namespace EvvoNia.Tests;

public class EditorTests
{
    /// <summary>
    /// Read on every use, so each test reaches the editor of whatever document Sesion.Nuevo made
    /// active, never one kept from an earlier test.
    /// </summary>
    private static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;

    /// <summary>
    /// The handle text is typed as an answer to pick that entity, in place of a point; the entity
    /// and selection prompts below accept it.
    /// </summary>
    private static string H(ObjectId id) => id.Handle.ToString();

    // Corre f en la orden y devuelve también lo que el anfitrión escribió mientras tanto.
    private static (T r, string salida) ConSalida<T>(Func<T> f, params string[] respuestas)
        => Sesion.Correr(() => { Sesion.Leida(); var r = f(); return (r, Sesion.Leida()); }, respuestas);

    // Los mensajes del API salen en inglés con esta cultura.
    private static T EnIngles<T>(Func<T> f)
    {
        // The old UI culture is kept so the finally block can restore it even when f throws,
        // leaving later tests with the culture they started with.
        var antes = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        try { return f(); }
        finally { CultureInfo.CurrentUICulture = antes; }
    }

    // Añade al espacio modelo las entidades (y antes las capas dadas, con su bloqueo).
    private static ObjectId[] Crear(Func<IEnumerable<Entity>> entidades, params (string nombre, bool bloq)[] capas)
        => Sesion.Correr(() =>
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            // The layer table is opened for write and the layers are added before entidades()
            // runs, so an entity built with Layer = "Bloq" or "A" names a layer that already
            // exists.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            foreach (var (nombre, bloq) in capas)
            {
                var c = new LayerTableRecord { Name = nombre, IsLocked = bloq };
                lt.Add(c);
                tr.AddNewlyCreatedDBObject(c, true);
            }
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // ToArray runs the lazy Select here, inside the open transaction and before Commit.
            // The ids come back in the order entidades yields them, which the tests rely on when
            // they read ids[0], ids[1] and ids[2].
            var ids = entidades().Select(e => { var id = ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; }).ToArray();
            tr.Commit();
            return ids;
        });

    /// <summary>
    /// Splitting on parte yields one more piece than there are matches: "N: x N: " split on "N: "
    /// gives three pieces, so the count is 2.
    /// </summary>
    private static int Veces(string texto, string parte) => texto.Split(parte).Length - 1;

    // Los puntos que T_ENVIADO recibió, en orden.
    private static readonly List<string> enviadas = [];

    /// <summary>
    /// Asks one point and records its text, for example "(3,4,0)". enviadas is static and shared
    /// across tests, so the test that reads it clears it first.
    /// </summary>
    [CommandMethod("T_ENVIADO")]
    public static void Enviada() => enviadas.Add(Ed.GetPoint("P: ").Value.ToString());

    [Fact]
    public void Punto_ConYSinBase_Clave_EnterNone()
    {
        Sesion.Nuevo();
        var conBase = new PromptPointOptions("Punto: ") { UseBasePoint = true, BasePoint = new Point3d(10, 10, 0) };
        // With the base point (10,10,0), "@1,2" is taken relative to it and gives (11,12,0).
        Assert.Equal(new Point3d(11, 12, 0), Sesion.Correr(() => Ed.GetPoint(conBase), "@1,2").Value);
        // Sin punto base "@1,2" queda como está.
        Assert.Equal(new Point3d(1, 2, 0), Sesion.Correr(() => Ed.GetPoint("Punto: "), "@1,2").Value);

        var clave = new PromptPointOptions("Punto: ");
        clave.Keywords.Add("Salir");
        // "s" matches Salir by its start, and the result has Keyword status with the full name.
        // The keyword list is shown in brackets before the colon of "Punto: ".
        var (r, s) = ConSalida(() => Ed.GetPoint(clave), "s");
        Assert.Equal((PromptStatus.Keyword, "Salir"), (r.Status, r.StringResult));
        Assert.Contains("Punto [Salir]: ", s);

        var ninguno = new PromptPointOptions("Punto: ") { AllowNone = true };
        Assert.Equal(PromptStatus.None, Sesion.Correr(() => Ed.GetPoint(ninguno), "").Status);
    }

    [Fact]
    public void Esquina_DesdeSuBase_EnterRechazadoOAceptado()
    {
        Sesion.Nuevo();
        // The first answer, a bare Enter, is refused with "Se requiere un valor." and the prompt
        // repeats; "@2,3" from the base (5,5) then gives (7,8).
        var (r, s) = ConSalida(() => Ed.GetCorner("Esquina: ", new Point3d(5, 5, 0)), "", "@2,3");
        Assert.Equal((PromptStatus.OK, new Point3d(7, 8, 0)), (r.Status, r.Value));
        Assert.Contains("Se requiere un valor.", s);
        var ninguno = new PromptCornerOptions("Esquina: ", Point3d.Origin) { AllowNone = true };
        Assert.Equal(PromptStatus.None, Sesion.Correr(() => Ed.GetCorner(ninguno), "").Status);
    }

    [Fact]
    public void Distancia_NumeroDosPuntosBaseY2d()
    {
        Sesion.Nuevo();
        Assert.Equal(5.5, Sesion.Correr(() => Ed.GetDistance("Distancia: "), "5.5").Value);
        // Two points instead of a number: from 0,0 to 3,4 the distance is 5.
        Assert.Equal(5, Sesion.Correr(() => Ed.GetDistance("Distancia: "), "0,0", "3,4").Value, 9);
        var o = new PromptDistanceOptions("Distancia: ") { UseBasePoint = true, BasePoint = new Point3d(1, 1, 1) };
        // From the base (1,1,1) to (4,5,13) the differences are 3, 4 and 12, so the distance is
        // sqrt(9+16+144) = 13.
        Assert.Equal(13, Sesion.Correr(() => Ed.GetDistance(o), "4,5,13").Value, 9);
        // Only2d (bit 64): la Z no cuenta.
        o.Only2d = true;
        // With Z ignored only 3 and 4 count, giving 5.
        Assert.Equal(5, Sesion.Correr(() => Ed.GetDistance(o), "4,5,13").Value, 9);
    }

    [Fact]
    public void Angulo_GetangleFrenteAGetorient_GradosARadianes()
    {
        Sesion.Nuevo();
        // ANGBASE becomes π/2 before the prompts run, and every angle below is read against it.
        Sesion.Correr(() => Lisp.Call("setvar", "ANGBASE", Math.PI / 2));
        // UseAngleBase true selects the relative reading; the options without it give the absolute
        // angle.
        var conBase = new PromptAngleOptions("Ángulo: ") { UseAngleBase = true };
        var sinBase = new PromptAngleOptions("Ángulo: ");
        // 30 grados desde ANGBASE: getangle lo da relativo, getorient le suma ANGBASE.
        Assert.Equal(Math.PI / 6, Sesion.Correr(() => Ed.GetAngle(conBase), "30").Value, 9);
        // 30 degrees is π/6; adding ANGBASE π/2 gives 2π/3.
        Assert.Equal(2 * Math.PI / 3, Sesion.Correr(() => Ed.GetAngle(sinBase), "30").Value, 9);
        // Dos puntos hacia +Y: getorient da π/2, getangle le quita ANGBASE.
        Assert.Equal(0, Sesion.Correr(() => Ed.GetAngle(conBase), "0,0", "0,1").Value, 9);
        sinBase.UseBasePoint = true;
        sinBase.BasePoint = new Point3d(1, 1, 0);
        // From the base (1,1) to (1,3) is straight +Y, so the absolute angle is π/2.
        Assert.Equal(Math.PI / 2, Sesion.Correr(() => Ed.GetAngle(sinBase), "1,3").Value, 9);
    }

    [Fact]
    public void Entero_FueraDeRangoPreguntaOtraVez_DefectoConEnter()
    {
        Sesion.Nuevo();
        var o = new PromptIntegerOptions("Número: ") { LowerLimit = 1, UpperLimit = 10 };
        // 12 is above UpperLimit 10, so the message is printed and the prompt is asked again; 7
        // lies inside 1..10 and is accepted.
        var (r, s) = ConSalida(() => EnIngles(() => Ed.GetInteger(o)), "12", "7");
        Assert.Equal((PromptStatus.OK, 7), (r.Status, r.Value));
        Assert.Contains("\nValue must be between 1 and 10.\n", s);
        // One prompt per answer consumed: the rejected 12 and the accepted 7.
        Assert.Equal(2, Veces(s, "Número: "));

        var d = new PromptIntegerOptions("Número: ") { UseDefaultValue = true, DefaultValue = 3 };
        var (r2, s2) = ConSalida(() => Ed.GetInteger(d), "");
        Assert.Equal((PromptStatus.OK, 3), (r2.Status, r2.Value));
        // The default is shown in angle brackets before the colon, and a bare Enter returns it.
        Assert.Contains("Número <3>: ", s2);
    }

    [Fact]
    public void Real_DefectoYRechazoDeCeroYNegativos()
    {
        Sesion.Nuevo();
        var d = new PromptDoubleOptions("Radio: ") { UseDefaultValue = true, DefaultValue = 2.5 };
        var (r, s) = ConSalida(() => Ed.GetDouble(d), "");
        Assert.Equal((PromptStatus.OK, 2.5), (r.Status, r.Value));
        // A real default is shown with four decimals: 2.5 as <2.5000>.
        Assert.Contains("Radio <2.5000>: ", s);

        // Bits 2 y 4: el anfitrión rechaza 0 y -1 y pregunta otra vez.
        var p = new PromptDoubleOptions("Radio: ") { AllowZero = false, AllowNegative = false };
        var (r2, s2) = ConSalida(() => Ed.GetDouble(p), "0", "-1", "2");
        // The answers are consumed in order: 0 fails AllowZero, -1 fails AllowNegative, and 2 is
        // the first one accepted.
        Assert.Equal((PromptStatus.OK, 2.0), (r2.Status, r2.Value));
        Assert.Contains("El valor no puede ser cero.", s2);
        Assert.Contains("El valor debe ser positivo.", s2);
    }

    [Fact]
    public void Cadena_EspaciosYDefecto()
    {
        Sesion.Nuevo();
        var e = new PromptStringOptions("Texto: ") { AllowSpaces = true };
        Assert.Equal("hola mundo", Sesion.Correr(() => Ed.GetString(e), "hola mundo").StringResult);
        // Without AllowSpaces the space ends the answer, so only "hola" comes back.
        Assert.Equal("hola", Sesion.Correr(() => Ed.GetString("Texto: "), "hola mundo").StringResult);
        var d = new PromptStringOptions("Nombre: ") { UseDefaultValue = true, DefaultValue = "A1" };
        var (r, s) = ConSalida(() => Ed.GetString(d), "");
        Assert.Equal((PromptStatus.OK, "A1"), (r.Status, r.StringResult));
        Assert.Contains("Nombre <A1>: ", s);
    }

    [Fact]
    public void Palabras_LocalDaGlobal_DefectoYDesconocida()
    {
        Sesion.Nuevo();
        // The local names come from the bracket in the message, Si and No, and the second argument
        // gives the global names in the same order; typing the local "si" returns the global
        // "Yes".
        var o = new PromptKeywordOptions("¿Borrar? [Si/No]: ", "Yes No");
        Assert.Equal((PromptStatus.OK, "Yes"), Sesion.Correr(() => Ed.GetKeywords(o), "si") is var r ? (r.Status, r.StringResult) : default);
        // "n" abrevia sólo a No si initget separa las globales con " _".
        Assert.Equal("No", Sesion.Correr(() => Ed.GetKeywords(o), "n").StringResult);
        o.Keywords.Default = "No";
        Assert.Equal("No", Sesion.Correr(() => Ed.GetKeywords(o), "").StringResult);
        // "Quizá" matches no local or global name, so it is refused and asked again; the global
        // "Yes" typed directly is accepted.
        var (r2, s2) = ConSalida(() => Ed.GetKeywords(o), "Quizá", "Yes");
        Assert.Equal((PromptStatus.OK, "Yes"), (r2.Status, r2.StringResult));
        Assert.Contains("Entrada no válida.", s2);
        // Las palabras ya van en el mensaje: no se añaden otra vez.
        Assert.Equal(2, Veces(s2, "¿Borrar? [Si/No]: "));
        // A second bracket would show up as "] [" if the list were added to a message that already
        // has one.
        Assert.DoesNotContain("] [", s2);
    }

    [Fact]
    public void Entidad_PorHandleYPunto_TipoCapaBloqueadaNadaYEnter()
    {
        Sesion.Nuevo();
        // The Bloq layer is created locked before the three entities, and the third line is placed
        // on it.
        var ids = Crear(() =>
        [
            new Line(Point3d.Origin, new Point3d(10, 0, 0)),
            new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 5),
            new Line(new Point3d(0, 20, 0), new Point3d(10, 20, 0)) { Layer = "Bloq" },
        ], ("Bloq", true));
        var (linea, circulo, bloq) = (ids[0], ids[1], ids[2]);

        Assert.Equal(linea, Sesion.Correr(() => Ed.GetEntity("Objeto: "), H(linea)).ObjectId);
        // The point 5,1 is one unit above the first line and picks it; PickedPoint is the typed
        // point, not a point on the line.
        var r = Sesion.Correr(() => Ed.GetEntity("Objeto: "), "5,1");
        Assert.Equal((PromptStatus.OK, linea, new Point3d(5, 1, 0)), (r.Status, r.ObjectId, r.PickedPoint));

        var o = new PromptEntityOptions("Círculo: ");
        o.AddAllowedClass(typeof(Circle), true);
        // Picks are limited to Circle: the line's handle is refused with a message and the prompt
        // repeats until the circle is given.
        var (r2, s2) = ConSalida(() => EnIngles(() => Ed.GetEntity(o)), H(linea), H(circulo));
        Assert.Equal(circulo, r2.ObjectId);
        Assert.Contains("\nObject is not of the requested type.", s2);

        // Capa bloqueada y un punto sin nada: se pregunta otra vez en los dos casos.
        var (r3, s3) = ConSalida(() => EnIngles(() => Ed.GetEntity("Objeto: ")), H(bloq), "90,90", H(linea));
        Assert.Equal((PromptStatus.OK, linea), (r3.Status, r3.ObjectId));
        Assert.Contains("\nObject is on a locked layer.", s3);
        Assert.Equal(3, Veces(s3, "Objeto: "));
        var libre = new PromptEntityOptions("Objeto: ") { AllowObjectOnLockedLayer = true };
        Assert.Equal(bloq, Sesion.Correr(() => Ed.GetEntity(libre), H(bloq)).ObjectId);

        // Unlike the corner prompt, a bare Enter here ends with Error instead of asking again.
        Assert.Equal(PromptStatus.Error, Sesion.Correr(() => Ed.GetEntity("Objeto: "), "").Status);
        var ninguno = new PromptEntityOptions("Objeto: ") { AllowNone = true };
        Assert.Equal(PromptStatus.None, Sesion.Correr(() => Ed.GetEntity(ninguno), "").Status);
    }

    [Fact]
    public void Anidada_LineaDeUnBloque_RutaMatrizYSuTrazo()
    {
        Sesion.Nuevo();
        // Block B1 holds one line from (0,0) to (10,0); its insertion sits at (100,100), turned
        // π/2. The loose line made next lies in model space at y = 50.
        var (enBloque, insercion) = Sesion.Correr(() =>
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var btr = new BlockTableRecord { Name = "B1" };
            bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            var l = new Line(Point3d.Origin, new Point3d(10, 0, 0));
            var lid = btr.AppendEntity(l);
            tr.AddNewlyCreatedDBObject(l, true);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var ins = new BlockReference(new Point3d(100, 100, 0), btr.ObjectId) { Rotation = Math.PI / 2 };
            var iid = ms.AppendEntity(ins);
            tr.AddNewlyCreatedDBObject(ins, true);
            tr.Commit();
            return (lid, iid);
        });
        var suelta = Crear(() => [new Line(new Point3d(0, 50, 0), new Point3d(10, 50, 0))])[0];
        // Girada 90° y movida a (100,100): la línea va de (100,100) a (100,110).
        double[] m = [0, -1, 0, 100, 1, 0, 0, 100, 0, 0, 1, 0, 0, 0, 0, 1];

        // Se designa por la línea del bloque, lejos del punto de inserción.
        var r = Sesion.Correr(() => Ed.GetNestedEntity("Objeto: "), "100,108");
        // Through m, the picked point (100,108) comes from (8,0) on the block's line: x' = -0 +
        // 100, y' = 8 + 100. The result names the inner line, not the insertion.
        Assert.Equal((PromptStatus.OK, enBloque, new Point3d(100, 108, 0)), (r.Status, r.ObjectId, r.PickedPoint));
        Assert.Equal([insercion], r.GetContainers());
        // The transform is rounded to nine decimals because cos(π/2) comes out near 6e-17, not
        // exactly 0.
        Assert.Equal(m, r.Transform.ToArray().Select(x => Math.Round(x, 9)));
        // The plain entity prompt at the same point returns the insertion, not the line inside it.
        Assert.Equal(insercion, Sesion.Correr(() => Ed.GetEntity("Objeto: "), "100,108").ObjectId);
        // The crossing window from x 99 to 101, y 105 to 106 cuts the turned line at x = 100, so
        // the selection holds the insertion.
        Assert.Equal([insercion], Ids(Sesion.Correr(() => Ed.SelectCrossingWindow(new Point3d(99, 105, 0), new Point3d(101, 106, 0)))));

        // Sin preguntar: no hay respuestas en cola.
        var o = new PromptNestedEntityOptions("Objeto: ") { UseNonInteractivePickPoint = true, NonInteractivePickPoint = new Point3d(100, 101, 0) };
        // No answers are queued, so the pick point (100,101), block point (1,0) on the line, has
        // to be used without prompting.
        var r2 = Sesion.Correr(() => Ed.GetNestedEntity(o));
        Assert.Equal((PromptStatus.OK, enBloque, insercion), (r2.Status, r2.ObjectId, r2.GetContainers().Single()));

        // Fuera de un bloque: sin ruta y la identidad.
        var r3 = Sesion.Correr(() => Ed.GetNestedEntity("Objeto: "), "5,50");
        Assert.Equal((suelta, 0, Matrix3d.Identity), (r3.ObjectId, r3.GetContainers().Length, r3.Transform));
        Assert.Equal(PromptStatus.Error, Sesion.Correr(() => Ed.GetNestedEntity("Objeto: "), "").Status);
    }

    // L1 y C1 en la capa 0 (C1 de color 1), L2 en la capa A.
    private static ObjectId[] TresEntidades() => Crear(() =>
    [
        new Line(Point3d.Origin, new Point3d(10, 0, 0)),
        new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 1) { ColorIndex = 1 },
        new Line(new Point3d(0, 20, 0), new Point3d(10, 20, 0)) { Layer = "A" },
    ], ("A", false));

    /// <summary>
    /// Value is null when a selection fails, as the last window test shows, so this is only used
    /// where a selection is expected.
    /// </summary>
    private static ObjectId[] Ids(PromptSelectionResult r) => r.Value.GetObjectIds();

    [Fact]
    public void Seleccion_FiltroVentanaCapturaBorde()
    {
        Sesion.Nuevo();
        var ids = TresEntidades();
        var (l1, c1, l2) = (ids[0], ids[1], ids[2]);
        // Group 0 is the entity type and group 8 the layer; both must match, so of the three only
        // L1 passes.
        var lineasDe0 = new SelectionFilter([new TypedValue(0, "LINE"), new TypedValue(8, "0")]);
        // The three handles go on one answer line, and the empty answer ends the selection.
        Assert.Equal([l1], Ids(Sesion.Correr(() => Ed.GetSelection(lineasDe0), $"{H(l1)} {H(c1)} {H(l2)}", "")));
        // The two points form a window around all three entities; the filter still leaves only L1.
        Assert.Equal([l1], Ids(Sesion.Correr(() => Ed.GetSelection(lineasDe0), "-1,-1 11,30", "")));

        // SingleOnly (":S"): una sola línea, sin Enter; el mensaje propio va con ":$".
        var una = new PromptSelectionOptions { SingleOnly = true, MessageForAdding = "Elija: " };
        // With SingleOnly the single answer ends the selection, with no Enter.
        var (r, s) = ConSalida(() => Ed.GetSelection(una), H(c1));
        Assert.Equal([c1], Ids(r));
        Assert.Contains("\nElija: ", s);

        var o = new SelectionFilter([new TypedValue(-4, "<OR"), new TypedValue(0, "CIRCLE"), new TypedValue(8, "A"), new TypedValue(-4, "OR>")]);
        // Only one OR term has to hold: C1 is a circle and L2 is on layer A, while L1 matches
        // neither.
        Assert.Equal([c1, l2], Ids(Sesion.Correr(() => Ed.SelectAll(o))));

        Point3d P(double x, double y) => new(x, y, 0);
        // A window takes only what lies wholly inside: L1 at y 0 and C1 spanning y 4 to 6 fit
        // under y 7, but L2 at y 20 does not.
        Assert.Equal([l1, c1], Ids(Sesion.Correr(() => Ed.SelectWindow(P(-1, -1), P(11, 7)))));
        // A crossing window also takes what it touches: x 9 to 11 covers the ends of both lines,
        // while C1 spans only x 4 to 6.
        Assert.Equal([l1, l2], Ids(Sesion.Correr(() => Ed.SelectCrossingWindow(P(9, -1), P(11, 21)))));
        // The fence from (5,-1) to (5,5) crosses L1 at (5,0) and C1 at (5,4); L2 lies above it.
        Assert.Equal([l1, c1], Ids(Sesion.Correr(() => Ed.SelectFence(new Point3dCollection([P(5, -1), P(5, 5)])))));

        var nada = Sesion.Correr(() => Ed.SelectWindow(P(9, -1), P(11, 21)));
        // No entity lies wholly inside x 9 to 11, so the result is Error with a null Value.
        Assert.Equal((PromptStatus.Error, null), (nada.Status, nada.Value));
    }

    [Fact]
    public void Archivo_NombreEscrito_EnterCancela()
    {
        Sesion.Nuevo();
        var (r, s) = ConSalida(() => Ed.GetFileNameForOpen("Abrir plano "), "c:/planos/a.dwg");
        Assert.Equal((PromptStatus.OK, "c:/planos/a.dwg"), (r.Status, r.StringResult));
        // The message "Abrir plano " is shown with its trailing space dropped and a colon added.
        Assert.Contains("\nAbrir plano: ", s);
        var g = new PromptSaveFileOptions("Guardar") { DialogCaption = "Guardar como" };
        // For save the dialog caption becomes the prompt text instead of the message, and a bare
        // Enter gives Cancel rather than None.
        var (r2, s2) = ConSalida(() => Ed.GetFileNameForSave(g), "");
        Assert.Equal(PromptStatus.Cancel, r2.Status);
        Assert.Contains("\nGuardar como: ", s2);
    }

    [Fact]
    public void Cancelar_CadaPeticionDaCancel()
    {
        Sesion.Nuevo();
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetPoint("P: "), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetInteger("N: "), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetString("T: "), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetKeywords("K: ", "A", "B"), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetEntity("E: "), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetSelection(), "^C").Status);
        Assert.Equal(PromptStatus.Cancel, Sesion.Correr(() => Ed.GetFileNameForOpen("F"), "^C").Status);
    }

    [Fact]
    public void Bits_EnterRechazado_NoneYEntradaArbitraria()
    {
        Sesion.Nuevo();
        // Bit 1: sin AllowNone el anfitrión pide un valor; con él, Enter es None.
        var (r, s) = ConSalida(() => Ed.GetDouble("Valor: "), "", "1.5");
        Assert.Equal((PromptStatus.OK, 1.5), (r.Status, r.Value));
        Assert.Contains("Se requiere un valor.", s);
        Assert.Equal(PromptStatus.None, Sesion.Correr(() => Ed.GetDouble(new PromptDoubleOptions("Valor: ") { AllowNone = true }), "").Status);

        // Bit 128: el texto vuelve como Keyword; sin él se rechaza.
        var arb = new PromptDoubleOptions("Valor: ") { AllowArbitraryInput = true };
        // With AllowArbitraryInput, text that is not a number comes back as Keyword with the text
        // as typed.
        Assert.Equal((PromptStatus.Keyword, "abc"), Sesion.Correr(() => Ed.GetDouble(arb), "abc") is var a ? (a.Status, a.StringResult) : default);
        var (r2, s2) = ConSalida(() => Ed.GetDouble("Valor: "), "abc", "3");
        Assert.Equal(3, r2.Value);
        Assert.Contains("Entrada no válida.", s2);
        var pto = new PromptPointOptions("Punto: ") { AllowArbitraryInput = true };
        Assert.Equal((PromptStatus.Keyword, "hola"), Sesion.Correr(() => Ed.GetPoint(pto), "hola") is var p ? (p.Status, p.StringResult) : default);
        var kw = new PromptKeywordOptions("Modo: ") { AllowArbitraryInput = true };
        kw.Keywords.Add("Linea");
        // For a keyword prompt, arbitrary text comes back with OK status, not Keyword as for the
        // real and point prompts.
        Assert.Equal((PromptStatus.OK, "otra"), Sesion.Correr(() => Ed.GetKeywords(kw), "otra") is var k ? (k.Status, k.StringResult) : default);
    }

    [Fact]
    public void Palabras_ListasLocalGlobalYPregunta()
    {
        Sesion.Nuevo();
        // Con Add: el mensaje lleva las palabras; "a" es el principio de una sola.
        var (r, s) = ConSalida(() => Ed.GetKeywords("Modo: ", "Linea", "Arco"), "a");
        Assert.Equal("Arco", r.StringResult);
        Assert.Contains("Modo [Linea/Arco]: ", s);

        // Nombre local o global: en los dos casos vuelve el global.
        var o = new PromptDoubleOptions("Radio [Diametro]: ", "Diameter");
        Assert.Equal("Diameter", Sesion.Correr(() => Ed.GetDouble(o), "diametro").StringResult);
        Assert.Equal("Diameter", Sesion.Correr(() => Ed.GetDouble(o), "Diameter").StringResult);
        var i = new PromptIntegerOptions("Número [Todos]: ", "All", 1, 10);
        Assert.Equal((PromptStatus.Keyword, "All"), Sesion.Correr(() => Ed.GetInteger(i), "T") is var k ? (k.Status, k.StringResult) : default);

        // Palabras con Add y un valor por defecto van antes de los dos puntos; sin ellos, al final.
        var d = new PromptDoubleOptions("Radio: ") { UseDefaultValue = true, DefaultValue = 2.5 };
        d.Keywords.Add("Diametro");
        // Added keywords go in brackets right after the message text, then the default, then the
        // colon.
        Assert.Contains("Radio [Diametro] <2.5000>: ", ConSalida(() => Ed.GetDouble(d), "1").salida);
        var sin = new PromptDoubleOptions("Radio") { UseDefaultValue = true, DefaultValue = 2.5 };
        // A message with no colon gets none added, so the output ends at the default.
        Assert.EndsWith("Radio <2.5000>", ConSalida(() => Ed.GetDouble(sin), "1").salida);

        // Tantas locales como globales, o no vale.
        Assert.Throws<Runtime.Exception>(() => new PromptKeywordOptions("Elija [A/B]: ", "X"));
    }

    // Guarda los argumentos que el API pasa a getfiled, sin cambiar lo que el anfitrión responde.
    private sealed class Espia(Delegate original)
    {
        /// <summary>
        /// Replaced on each call, so it holds the last call's arguments, or stays empty if getfiled
        /// is never reached.
        /// </summary>
        public object?[] Args = [];
        /// <summary>
        /// The original runs with the same host and arguments, and its answer is returned
        /// unchanged.
        /// </summary>
        public object? Llamar(Anfitrion.Anfitrion a, object?[] x) { Args = x; return original.DynamicInvoke(a, x); }
    }

    private static object?[] ArgsGetfiled(Action pedir, params string[] respuestas)
    {
        // The host's functions sit in a private static dictionary keyed by name; reflection
        // reaches it so one entry can be swapped.
        var tabla = (IDictionary)typeof(Anfitrion.Anfitrion).Assembly.GetType("Anfitrion.Funciones")!
            .GetField("tabla", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var original = (Delegate)tabla["getfiled"]!;
        var espia = new Espia(original);
        // The replacement must have the original's delegate type and be bound to this espia's
        // Llamar, or CreateDelegate fails.
        tabla["getfiled"] = Delegate.CreateDelegate(original.GetType(), espia, nameof(Espia.Llamar));
        try { Sesion.Correr(pedir, respuestas); }
        finally { tabla["getfiled"] = original; }
        return espia.Args;
    }

    [Fact]
    public void Archivo_FiltroCarpetaYBanderasAGetfiled()
    {
        Sesion.Nuevo();
        var a = new PromptOpenFileOptions("Abrir") { Filter = "Dibujos|*.dwg; *.dxf|Todos|*.*", InitialDirectory = "planos", InitialFileName = "a.dwg" };
        var x = ArgsGetfiled(() => Ed.GetFileNameForOpen(a), "b.dwg");
        // getfiled receives the title, the initial directory joined to the file name, the first
        // filter's extensions without "*." joined by ";", and flag 0 for open.
        Assert.Equal(["Abrir", Path.Combine("planos", "a.dwg"), "dwg;dxf", 0], x);
        // Sin '|' no hay extensión; guardar lleva la bandera 1.
        var g = new PromptSaveFileOptions("Guardar") { Filter = "*.txt" };
        // "*.txt" has no '|', so no extension is sent; with no directory or file name the path is
        // empty, and saving sends flag 1.
        Assert.Equal(["Guardar", "", "", 1], ArgsGetfiled(() => Ed.GetFileNameForSave(g), "b.txt"));
    }

    [Fact]
    public void Filtros_PuntoEnteroYTexto()
    {
        Sesion.Nuevo();
        var ids = TresEntidades();
        SelectionFilter F(params TypedValue[] t) => new(t);
        // Un punto va como lista (10 x y z); un short como entero; el texto casa sin mayúsculas.
        Assert.Equal([ids[2]], Ids(Sesion.Correr(() => Ed.SelectAll(F(new TypedValue(10, new Point3d(0, 20, 0)))))));
        // Group 62 is compared as an integer: only C1 has colour 1.
        Assert.Equal([ids[1]], Ids(Sesion.Correr(() => Ed.SelectAll(F(new TypedValue(62, (short)1))))));
        // "line" and "a" match LINE and layer A despite the case.
        Assert.Equal([ids[2]], Ids(Sesion.Correr(() => Ed.SelectAll(F(new TypedValue(0, "line"), new TypedValue(8, "a"))))));
        Assert.Equal(PromptStatus.Error, Sesion.Correr(() => Ed.SelectAll(F(new TypedValue(0, "ARC")))).Status);
    }

    [Fact]
    public void Filtros_RelacionAntesDelValor_SolaOEnUnGrupo()
    {
        Sesion.Nuevo();
        var ids = Crear(() => [new Circle(Point3d.Origin, Vector3d.ZAxis, 1), new Circle(new Point3d(10, 0, 0), Vector3d.ZAxis, 2)]);
        ObjectId[] Con(params TypedValue[] t) => Ids(Sesion.Correr(() => Ed.SelectAll(new SelectionFilter(t))));
        TypedValue R(string op) => new(-4, op);
        var radio = new TypedValue(40, 1.5);
        // ">" applies to the radius that follows it: only 2 is above 1.5.
        Assert.Equal([ids[1]], Con(new TypedValue(0, "CIRCLE"), R(">"), radio));
        Assert.Equal(ids, Con(R("<>"), radio));
        // Inside the OR group each relation still binds the next value: 1 <= 1.5 holds and no
        // radius is >= 3, so only the first circle passes.
        Assert.Equal([ids[0]], Con(R("<OR"), R("<="), radio, R(">="), new TypedValue(40, 3.0), R("OR>")));
    }

    [Fact]
    public void Orden_EnviadaOPorCommand_CorreConSusRespuestas()
    {
        Sesion.Nuevo();
        // enviadas is shared static state; it is cleared so only this test's points are read.
        enviadas.Clear();
        Sesion.Correr(() =>
        {
            // The trailing space ends the answer 3,4. The assertion expects the sent command to
            // run before the one passed to Ed.Command.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("T_ENVIADO 3,4 ", true, false, true);
            Ed.Command("_.T_ENVIADO", new Point3d(1, 2, 0));
        });
        Assert.Equal(["(3,4,0)", "(1,2,0)"], enviadas);
    }

    [Fact]
    public void Ucs_SeFijaConTresPuntosYSeLeeIgual()
    {
        Sesion.Nuevo();
        // The right factor applies first: a quarter turn about Z, then a move by (5,5,0).
        var m = Matrix3d.Displacement(new Vector3d(5, 5, 0)) * Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
        // The UCS is read back and compared with IsEqualTo rather than ==, which allows for
        // floating-point drift.
        Assert.True(m.IsEqualTo(Sesion.Correr(() => { Ed.CurrentUserCoordinateSystem = m; return Ed.CurrentUserCoordinateSystem; })));
        // Desde un SCP que no es el universal, el nuevo se fija igual.
        var n = Matrix3d.Displacement(new Vector3d(1, 2, 3)) * Matrix3d.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin);
        Assert.True(n.IsEqualTo(Sesion.Correr(() => { Ed.CurrentUserCoordinateSystem = n; return Ed.CurrentUserCoordinateSystem; })));
    }
}
