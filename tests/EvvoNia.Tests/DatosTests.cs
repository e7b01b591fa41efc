/*
 * The drawing database, run as a plug-in runs it: inside T_CORRER, through transactions on the
 * active document's Database, with the stand-in host holding the drawing. One test per job
 * (transactions, symbol tables, blocks with attributes, a block renamed, the dimension style, a
 * linetype loaded from a .lin file, dictionaries with an Xrecord, extended
 * data, curves, a Polyline2d read as a curve, a hatch's area, a dimension's measurement, a solid's
 * volume, offset and explode, extents and transforms, the common entity properties), then
 * the rules they rest on: nested and aborted transactions, the errors of table and dictionary
 * lookups, the grouping of extended data, the value kinds an Xrecord keeps and the class picked
 * for an object read from the host.
 */
using EvvoNia.ApplicationServices;
using EvvoNia.Colors;
using EvvoNia.DatabaseServices;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Xunit;
using Exception = EvvoNia.Runtime.Exception;

namespace EvvoNia.Tests;

public class DatosTests
{
    /// <summary>
    /// Db is a property, so it reads the active document on every use and each test sees the
    /// drawing made by its own Sesion.Nuevo.
    /// </summary>
    private static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

    // Añade las entidades al espacio modelo en una transacción propia.
    private static ObjectId[] Anadir(params Entity[] entidades)
    {
        // The transaction is local to the call, so the entities are committed before the ids are
        // returned; called while another transaction is open, this one nests inside it.
        using var tr = Db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
        // ToArray forces the Select to run before Commit, so every entity is appended and
        // registered while the transaction is still open; the ids keep the order of the arguments.
        var ids = entidades.Select(e => { var id = ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; }).ToArray();
        tr.Commit();
        return ids;
    }

    /// <summary>
    /// Opens without a transaction through ObjectId.Open; if the object is not a T, the cast throws
    /// InvalidCastException.
    /// </summary>
    private static T Abrir<T>(ObjectId id, OpenMode modo = OpenMode.ForRead) where T : DBObject => (T)id.Open(modo)!;

    /// <summary>
    /// Assert.Throws matches the exact type EvvoNia.Runtime.Exception, not a derived one; the
    /// ErrorStatus it carries is returned for the test to compare.
    /// </summary>
    private static ErrorStatus Falla(Action a) => Assert.Throws<Exception>(a).ErrorStatus;

    /// <summary>
    /// IsEqualTo compares with a tolerance, so points reached through rotations, where cos(π/2)
    /// leaves a tiny residue, still match.
    /// </summary>
    private static void Igual(Point3d esperado, Point3d p) => Assert.True(esperado.IsEqualTo(p), $"{esperado} != {p}");

    /// <summary>
    /// Builds a closed polyline with corners (0,0), (lado,0), (lado,lado), (0,lado), in
    /// counterclockwise order; for lado 2 the area is 4 and the perimeter 8.
    /// </summary>
    private static Polyline Cuadrado(double lado)
    {
        var pl = new Polyline();
        // Inserting at NumberOfVertices appends each vertex at the end; a bulge of 0 and widths of
        // 0 give straight, thin sides.
        foreach (var (x, y) in new[] { (0d, 0d), (lado, 0d), (lado, lado), (0d, lado) })
            pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        // Closing adds the side back to (0,0); without it the length would be 6 and an explode
        // would give three lines instead of four.
        pl.Closed = true;
        return pl;
    }

    [Fact]
    public void Transaccion_AnadeAbreModificaYBorra()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var id = Anadir(new Line(Point3d.Origin, new Point3d(3, 4, 0)))[0];
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var l = (Line)tr.GetObject(id, OpenMode.ForRead);
                // The line from the origin to (3,4) has length 5 by the 3-4-5 triangle.
                Assert.Equal(5, l.Length, 9);
                // Opening the same id twice in one transaction returns the same instance, so the
                // ForWrite open below acts on l itself.
                Assert.Same(l, tr.GetObject(id, OpenMode.ForRead));
                Assert.Equal(ErrorStatus.NotOpenForWrite, Falla(() => l.EndPoint = new Point3d(6, 8, 0)));
                // The return value is ignored because the ForWrite open upgrades the instance
                // already held in l; that is why the assignment after it succeeds where the one
                // above failed.
                tr.GetObject(id, OpenMode.ForWrite);
                l.EndPoint = new Point3d(6, 8, 0);
                tr.Commit();
            }
            // With the end at (6,8) the length becomes 10, read after the commit and outside any
            // transaction.
            Assert.Equal(10, Abrir<Line>(id).Length, 9);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            Assert.True(id.IsErased);
            // An erased id is not opened to a null: it throws WasErased.
            Assert.Equal(ErrorStatus.WasErased, Falla(() => id.Open(OpenMode.ForRead)));
        });
    }

    [Fact]
    public void Transaccion_AbortarDeshaceLasInterioresYSinTransaccionFalla()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var tm = Db.TransactionManager;
            // GetObject on the manager needs a top transaction; with none started it throws
            // NoActiveTransactions.
            Assert.Equal(ErrorStatus.NoActiveTransactions, Falla(() => tm.GetObject(Db.LayerZero, OpenMode.ForRead, false)));

            var exterior = tm.StartTransaction();
            // Anadir's transaction nests in exterior and commits, so the circle with radius 1
            // outlives the abort of interior.
            var id = Anadir(new Circle(Point3d.Origin, Vector3d.ZAxis, 1))[0];
            // interior is never committed or disposed; it only becomes the top transaction.
            var interior = tm.StartTransaction();
            ((Circle)interior.GetObject(id, OpenMode.ForWrite)).Radius = 5;
            Assert.Same(interior, tm.TopTransaction);
            // Cerrar la exterior aborta antes la interior: el radio vuelve a 1.
            exterior.Commit();
            // Committing the outer transaction also ends the inner one, leaving no active
            // transaction.
            Assert.Equal(0, tm.NumberOfActiveTransactions);
            Assert.Equal(1, Abrir<Circle>(id).Radius);
            // Once committed, exterior can't be committed again.
            Assert.Equal(ErrorStatus.NoActiveTransactions, Falla(exterior.Commit));

            // Liberar sin confirmar deshace lo añadido.
            ObjectId otro;
            using (var tr = tm.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                otro = ms.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            }
            // The rollback erases only the line from this transaction; the circle from the
            // earlier, already finished ones stays.
            Assert.True(otro.IsErased);
            Assert.False(id.IsErased);
        });
    }

    [Fact]
    public void Tablas_AnadirBuscarRenombrarYErrores()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            using var tr = Db.TransactionManager.StartTransaction();
            // Como al empezar la sesión, la base aún no conoce sus tablas: leída la de bloques, la
            // de capas se reconoce por el dueño de una capa.
            foreach (var f in new[] { "tablas", "porId" })
                ((System.Collections.IDictionary)typeof(Database).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Db)!).Clear();
            // The discard only makes the BlockTableId getter run.
            _ = Db.BlockTableId;
            Assert.IsType<LayerTable>(tr.GetObject(Abrir<LayerTableRecord>(Db.Clayer).OwnerId, OpenMode.ForRead));
            var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
            var capa = new LayerTableRecord { Name = "Muros", Color = Color.FromColorIndex(ColorMethod.ByAci, 1), IsLocked = true };
            // lt was opened ForRead, so Add fails until UpgradeOpen.
            Assert.Equal(ErrorStatus.NotOpenForWrite, Falla(() => lt.Add(capa)));
            lt.UpgradeOpen();
            var id = lt.Add(capa);
            // Lookup ignores case: the record named Muros is found as MUROS.
            Assert.Equal(id, lt["MUROS"]);
            Assert.True(lt.Has(id));
            Assert.Contains(id, lt.Cast<ObjectId>());
            var leida = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            Assert.Equal(("Muros", (short)1, true), (leida.Name, leida.Color.ColorIndex, leida.IsLocked));
            // Apagar conserva el color; cambiar el color no enciende.
            leida.IsOff = true;
            leida.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
            Assert.Equal((true, (short)3), (leida.IsOff, leida.Color.ColorIndex));
            // Renaming the record alone moves its key in the table, with no call on lt.
            leida.Name = "Tabiques";
            Assert.False(lt.Has("Muros"));
            Assert.Equal(id, lt["Tabiques"]);

            // The duplicate check also ignores case: tabiques clashes with Tabiques.
            Assert.Equal(ErrorStatus.DuplicateKey, Falla(() => lt.Add(new LayerTableRecord { Name = "tabiques" })));
            // leida already has an id and its name also clashes, yet the error is AlreadyInDb, so
            // that check comes before the name one.
            Assert.Equal(ErrorStatus.AlreadyInDb, Falla(() => lt.Add(leida)));
            // The characters < and | are refused in a symbol name.
            Assert.Equal(ErrorStatus.InvalidSymbolTableName, Falla(() => lt.Add(new LayerTableRecord { Name = "a<b" })));
            Assert.Equal(ErrorStatus.InvalidSymbolTableName, Falla(() => lt.Add(new LayerTableRecord { Name = "A|B" })));
            Assert.Equal(ErrorStatus.KeyNotFound, Falla(() => _ = lt["Nada"]));
            // The view table refuses Add with NotImplementedYet even when opened ForWrite.
            Assert.Equal(ErrorStatus.NotImplementedYet,
                Falla(() => ((ViewTable)tr.GetObject(Db.ViewTableId, OpenMode.ForWrite)).Add(new ViewTableRecord { Name = "V" })));

            // La capa actual se pone por id y se lee por nombre.
            Db.Clayer = id;
            // CLAYER gives the layer's present name, Tabiques, not the one it was added with.
            Assert.Equal("Tabiques", Application.GetSystemVariable("CLAYER"));
            tr.Commit();
        });
    }

    [Fact]
    public void Bloque_DefinicionReferenciaYAtributos()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
            // El nombre lleva un comodín de ssget: solo se casa consigo mismo.
            var def = new BlockTableRecord { Name = "PUERTA#1", Origin = new Point3d(1, 0, 0) };
            var defId = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            def.AppendEntity(new Line(new Point3d(1, 0, 0), new Point3d(2, 0, 0)));
            // The arguments are position (2,0,0), text P1, tag num and prompt Número; the tag is
            // read back in upper case as NUM.
            var atdef = new AttributeDefinition(new Point3d(2, 0, 0), "P1", "num", "Número", ObjectId.Null) { Height = 2.5 };
            def.AppendEntity(atdef);
            Assert.True(def.HasAttributeDefinitions);
            // def now holds two entities: the line and the attribute definition.
            Assert.Equal(2, def.Cast<ObjectId>().Count());

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
            // Uniform scale 2 and a quarter turn, placed at (10,0,0).
            var br = new BlockReference(new Point3d(10, 0, 0), defId) { ScaleFactors = new Scale3d(2), Rotation = Math.PI / 2 };
            ms.AppendEntity(br);
            // Base (1,0,0) al cero, escala 2, giro de 90° y traslado a (10,0,0).
            Igual(new Point3d(10, 2, 0), new Point3d(2, 0, 0).TransformBy(br.BlockTransform));

            var at = new AttributeReference();
            // The attribute takes the definition through BlockTransform: height 2.5×2 = 5,
            // rotation π/2, position (2,0,0) mapped to (10,2,0) as checked above.
            at.SetAttributeFromBlock(atdef, br.BlockTransform);
            var atId = br.AttributeCollection.AppendAttribute(at);
            // The collection lists the one appended attribute and nothing else.
            Assert.Equal([atId], br.AttributeCollection.Cast<ObjectId>());
            var leido = Abrir<AttributeReference>(atId);
            Assert.Equal(("NUM", "P1", 5.0), (leido.Tag, leido.TextString, leido.Height));
            Assert.Equal(Math.PI / 2, leido.Rotation, 9);
            Igual(new Point3d(10, 2, 0), leido.Position);
            // The definition reports br as its only reference.
            Assert.Equal([br.ObjectId], def.GetBlockReferenceIds(true, false).Cast<ObjectId>());
            tr.Commit();
        });
    }

    [Fact]
    public void Bloque_RenombradoSeLeeConSuNombreNuevo()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
                var def = new BlockTableRecord { Name = "PUERTA" };
                bt.Add(def);
                tr.AddNewlyCreatedDBObject(def, true);
                // The rename comes after Add and AddNewlyCreatedDBObject; the second transaction
                // shows the table key moved too, so PUERTA is gone.
                def.Name = "VENTANA";
                Assert.Equal("VENTANA", def.Name);
                tr.Commit();
            }
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                Assert.False(bt.Has("PUERTA"));
                Assert.Equal("VENTANA", ((BlockTableRecord)tr.GetObject(bt["VENTANA"], OpenMode.ForRead)).Name);
            }
        });
    }

    [Fact]
    public void Dimstyle_SePonePorSuId()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            // The DIMSTYLE record is made by entmake with name COTAS (group 2) and flags 0 (group
            // 70), then found by that name in the dim style table.
            Lisp.Call("entmake", new object[] { new object[] { new DottedPair(0, "DIMSTYLE"), new DottedPair(2, "COTAS"), new DottedPair(70, 0) } });
            using var tr = Db.TransactionManager.StartTransaction();
            var id = ((DimStyleTable)tr.GetObject(Db.DimStyleTableId, OpenMode.ForRead))["COTAS"];
            // Setting Dimstyle by id and reading it back gives the same id.
            Db.Dimstyle = id;
            Assert.Equal(id, Db.Dimstyle);
        });
    }

    [Fact]
    public void TipoDeLinea_CargadoDeUnArchivo_RepetidoODesconocidoFalla()
    {
        Sesion.Nuevo();
        var lin = Path.GetTempFileName();
        // The text holds a comment line, the header *TRAZOS with its description, and the pattern
        // line A,.5,-.25,0,-.25.
        File.WriteAllText(lin, ";; tipos\n*TRAZOS,Trazos __ . __\nA,.5,-.25,0,-.25\n");
        Sesion.Correr(() =>
        {
            // The name is matched to the file's header ignoring case: trazos loads *TRAZOS.
            Db.LoadLineTypeFile("trazos", lin);
            using var tr = Db.TransactionManager.StartTransaction();
            var lt = (LinetypeTable)tr.GetObject(Db.LinetypeTableId, OpenMode.ForRead);
            var r = (LinetypeTableRecord)tr.GetObject(lt["TRAZOS"], OpenMode.ForRead);
            // The four values .5, -.25, 0, -.25 give NumDashes 4 and PatternLength .5 + .25 + 0 +
            // .25 = 1, the sum of absolute lengths.
            Assert.Equal(("Trazos __ . __", 4, 1.0), (r.AsciiDescription, r.NumDashes, r.PatternLength));
            // Loading it again in another case is DuplicateKey; a name the file lacks is
            // InvalidInput.
            Assert.Equal(ErrorStatus.DuplicateKey, Falla(() => Db.LoadLineTypeFile("TRAZOS", lin)));
            Assert.Equal(ErrorStatus.InvalidInput, Falla(() => Db.LoadLineTypeFile("OTRO", lin)));
        });
        File.Delete(lin);
    }

    [Fact]
    public void Diccionario_XrecordGuardaCadaTipoDeValor()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(Db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // antes records the entries a new drawing already has, so the counts below do not
            // depend on that number.
            int antes = nod.Count;
            var capa0 = Db.LayerZero;
            var xr = new Xrecord
            {
                Data = new ResultBuffer(new TypedValue(1, "texto"), new TypedValue(70, (short)3), new TypedValue(90, 7),
                    new TypedValue(40, 2.5), new TypedValue(10, new Point3d(1, 2, 3)), new TypedValue(330, capa0))
            };
            var xid = nod.SetAt("Mis_Datos", xr);
            Assert.Equal(antes + 1, nod.Count);
            // Keys ignore case, while NameAt returns the spelling given to SetAt.
            Assert.Equal(xid, nod.GetAt("MIS_DATOS"));
            Assert.Equal("Mis_Datos", nod.NameAt(xid));
            // Los enteros de 70 vuelven como short y los de 90 como int; los nombres como ObjectId.
            Assert.Equal(xr.Data.AsArray(), Abrir<Xrecord>(xid).Data.AsArray());

            // Otra vez la misma clave reemplaza la entrada.
            var nuevo = nod.SetAt("mis_datos", new Xrecord { Data = new ResultBuffer(new TypedValue(1, "otro")) });
            // The count stays antes + 1 and the replaced Xrecord's id is no longer in the
            // dictionary.
            Assert.Equal(antes + 1, nod.Count);
            Assert.False(nod.Contains(xid));
            // Data set through a ForWrite open outside the transaction is what the next open
            // reads.
            Abrir<Xrecord>(nuevo, OpenMode.ForWrite).Data = new ResultBuffer(new TypedValue(1, "cambiado"));
            Assert.Equal([new TypedValue(1, "cambiado")], Abrir<Xrecord>(nuevo).Data);

            // SetName finds the entry by Mis_Datos although it was last stored as mis_datos.
            nod.SetName("Mis_Datos", "Renombrado");
            Assert.True(nod.Contains("renombrado"));
            // Remove returns the id of the entry it drops, here nuevo.
            Assert.Equal(nuevo, nod.Remove("Renombrado"));
            Assert.Equal(antes, nod.Count);
            Assert.Equal(ErrorStatus.KeyNotFound, Falla(() => nod.Remove("Renombrado")));
            Assert.Equal(ErrorStatus.KeyNotFound, Falla(() => nod.NameAt(xid)));
            // A dictionary not yet in a database refuses SetAt with NotInDatabase.
            Assert.Equal(ErrorStatus.NotInDatabase, Falla(() => new DBDictionary().SetAt("a", new Xrecord())));
            tr.Commit();
        });
    }

    [Fact]
    public void DatosExtendidos_YDiccionarioDeExtension()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var apps = (RegAppTable)tr.GetObject(Db.RegAppTableId, OpenMode.ForWrite);
            // Both application names are registered before the extended data names them; APP#2
            // carries a #.
            foreach (var n in new[] { "APP1", "APP#2" }) apps.Add(new RegAppTableRecord { Name = n });
            // The line is committed by Anadir and then opened ForWrite outside this test's
            // transaction.
            var l = Abrir<Line>(Anadir(new Line(Point3d.Origin, new Point3d(1, 0, 0)))[0], OpenMode.ForWrite);

            // Each 1001 starts an application's group: APP1 owns the 1000 string and the 1010
            // point, APP#2 the 1070 short.
            var xd = new ResultBuffer(new TypedValue(1001, "APP1"), new TypedValue(1000, "x"), new TypedValue(1010, new Point3d(1, 2, 3)),
                new TypedValue(1001, "APP#2"), new TypedValue(1070, (short)5));
            l.XData = xd;
            Assert.Equal(xd.AsArray(), Abrir<Line>(l.ObjectId).XData!.AsArray());
            // The application is matched ignoring case, and only its group comes back, starting
            // with its 1001 entry.
            Assert.Equal([new TypedValue(1001, "APP#2"), new TypedValue(1070, (short)5)], l.GetXDataForApplication("app#2")!);
            Assert.Null(l.GetXDataForApplication("OTRA"));
            // Un valor antes de 1001 no tiene aplicación.
            Assert.Equal(ErrorStatus.InvalidInput, Falla(() => l.XData = new ResultBuffer(new TypedValue(1000, "x"))));
            // A buffer for APP#2 alone replaces that group; item 1 of the result is the new string
            // y.
            l.XData = new ResultBuffer(new TypedValue(1001, "APP#2"), new TypedValue(1000, "y"));
            Assert.Equal(new TypedValue(1000, "y"), Abrir<Line>(l.ObjectId).GetXDataForApplication("APP#2")!.AsArray()[1]);

            // A new entity has no extension dictionary: its id stays Null until
            // CreateExtensionDictionary.
            Assert.True(l.ExtensionDictionary.IsNull);
            l.CreateExtensionDictionary();
            var ext = l.ExtensionDictionary;
            // A second call keeps the first dictionary rather than making another.
            l.CreateExtensionDictionary();
            Assert.Equal(ext, l.ExtensionDictionary);
            var dic = Abrir<DBDictionary>(ext, OpenMode.ForWrite);
            var xid = dic.SetAt("DATO", new Xrecord { Data = new ResultBuffer(new TypedValue(1, "a")) });
            // An Xrecord set into the extension dictionary has it as owner.
            Assert.Equal(ext, Abrir<Xrecord>(xid).OwnerId);
            // XData on an Xrecord is refused with NotImplementedYet.
            Assert.Equal(ErrorStatus.NotImplementedYet, Falla(() => Abrir<Xrecord>(xid, OpenMode.ForWrite).XData = xd));
            tr.Commit();
        });
    }

    [Fact]
    public void Curvas_ConsultasDeLineaCirculoArcoYPolilinea()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var suelta = new Line(Point3d.Origin, new Point3d(10, 0, 0));
            // A line not yet in the database can't answer GetPointAtDist.
            Assert.Equal(ErrorStatus.NotInDatabase, Falla(() => suelta.GetPointAtDist(1)));
            var ids = Anadir(suelta, new Circle(new Point3d(1, 1, 0), Vector3d.ZAxis, 2),
                new Arc(Point3d.Origin, 2, 0, Math.PI / 2), Cuadrado(2));
            var (l, c, a, p) = (Abrir<Line>(ids[0]), Abrir<Circle>(ids[1]), Abrir<Arc>(ids[2]), Abrir<Polyline>(ids[3]));

            Igual(new Point3d(4, 0, 0), l.GetPointAtDist(4));
            // (15,2) projects past the end at (10,0): without extending the result is clamped to
            // (10,0,0); with extending it lands on the infinite line at (15,0,0).
            Igual(new Point3d(10, 0, 0), l.GetClosestPointTo(new Point3d(15, 2, 0), false));
            Igual(new Point3d(15, 0, 0), l.GetClosestPointTo(new Point3d(15, 2, 0), true));
            Assert.Equal(3, l.GetDistAtPoint(new Point3d(3, 0, 0)), 9);

            // Parameter π/2 is the top of the circle: centre (1,1) plus radius 2 in Y gives (1,3);
            // the area is π·2² = 4π.
            Igual(new Point3d(1, 3, 0), c.GetPointAtParameter(Math.PI / 2));
            Assert.Equal(4 * Math.PI, c.Area, 9);
            Assert.True(c.IsPeriodic);

            // The arc of radius 2 about the origin, from angle 0 to π/2, ends at (0,2).
            Igual(new Point3d(0, 2, 0), a.EndPoint);
            // The distance at parameter π/2 is the arc length 2·π/2 = π, so the parameter is the
            // angle.
            Assert.Equal(Math.PI, a.GetDistanceAtParameter(Math.PI / 2), 9);
            var d = a.GetFirstDerivative(Math.PI / 2);
            // The derivative at angle π/2 is radius times (−sin, cos) = (−2,0); rounding removes
            // the residue of cos(π/2).
            Assert.Equal((-2, 0), (Math.Round(d.X, 9), Math.Round(d.Y, 9)));

            Assert.Equal(4, p.Area, 9);
            Assert.True(p.Closed);
            // EndParam of the closed square covers all four sides: 4×2 = 8.
            Assert.Equal(8, p.GetDistanceAtParameter(p.EndParam), 9);
            // Distance 3 runs 2 along the bottom to (2,0), then 1 up the right side to (2,1).
            Igual(new Point3d(2, 1, 0), p.GetPointAtDist(3));
        });
    }

    [Fact]
    public void Polilinea2d_PuntosInicialYFinalComoCurva()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var v = new Point3dCollection([new Point3d(0, 0, 0), new Point3d(3, 0, 0), new Point3d(3, 4, 0)]);
            // Simple polyline through three vertices at elevation 2, open, with widths 0 and no
            // bulges, read through the Curve base type.
            Curve c = Abrir<Polyline2d>(Anadir(new Polyline2d(Poly2dType.SimplePoly, v, 2, false, 0, 0, null))[0]);
            // The elevation 2 becomes the Z of the start and end points.
            Igual(new Point3d(0, 0, 2), c.StartPoint);
            Igual(new Point3d(3, 4, 2), c.EndPoint);
            Assert.False(c.Closed);
        });
    }

    [Fact]
    public void Sombreado_AreaDeSusLazosMenosLaIsla()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            // The empty hatch is added first; its loops are appended through a ForWrite open, and
            // each later open sees the new area.
            var id = Anadir(new Hatch())[0];
            var h = Abrir<Hatch>(id, OpenMode.ForWrite);
            // Cuadro(a,b) is the square from (a,a) to (b,b).
            Point2dCollection Cuadro(double a, double b) => new([new Point2d(a, a), new Point2d(b, a), new Point2d(b, b), new Point2d(a, b)]);
            h.AppendLoop(HatchLoopTypes.External, Cuadro(0, 4), []);
            // The external loop 0..4 gives 4×4 = 16.
            Assert.Equal(16, Abrir<Hatch>(id).Area, 9);
            h.AppendLoop(HatchLoopTypes.Default, Cuadro(1, 2), []);
            // The Default loop 1..2 lies inside and is taken away as an island: 16 − 1×1 = 15.
            Assert.Equal(15, Abrir<Hatch>(id).Area, 9);
        });
    }

    [Fact]
    public void Cota_MedidaDeSusPuntos()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var (a, b, c) = (new Point3d(1, 1, 0), new Point3d(4, 5, 0), new Point3d(9, 0, 0));
            var ids = Anadir(new RotatedDimension(Math.PI / 2, a, b, c, "", ObjectId.Null), new AlignedDimension(a, b, c, "", ObjectId.Null),
                new RadialDimension(a, b, 1, "", ObjectId.Null), new DiametricDimension(a, b, 1, "", ObjectId.Null));
            // The rotated one at π/2 measures along Y: 5 − 1 = 4; the aligned one measures |ab| =
            // √(3² + 4²) = 5; the radial and diametric ones, built on a and b, also give 5.
            Assert.Equal([4.0, 5, 5, 5], ids.Select(id => Math.Round(Abrir<Dimension>(id).Measurement, 9)));
            // Al mover un punto, la medida se rehace.
            Abrir<AlignedDimension>(ids[1], OpenMode.ForWrite).XLine2Point = new Point3d(1, 3, 0);
            // With the second point at (1,3) the aligned distance from (1,1) is 3 − 1 = 2.
            Assert.Equal(2, Abrir<Dimension>(ids[1]).Measurement, 9);
        });
    }

    [Fact]
    public void Solido_VolumenDeSuPrimitiva()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var caja = new Solid3d();
            // A 1×2×3 box has volume 6.
            caja.CreateBox(1, 2, 3);
            var tronco = new Solid3d();
            // Arguments: height 3, base radii 2 and 1, top X radius 1.
            tronco.CreateFrustum(3, 2, 1, 1);
            var ids = Anadir(caja, tronco);
            Assert.Equal(6, Abrir<Solid3d>(ids[0]).Volume, 9);
            // Base elíptica 2×1 y la superior a la mitad: π·3·2·1·(1 + 1/2 + 1/4)/3.
            Assert.Equal(Math.PI * 3.5, Abrir<Solid3d>(ids[1]).Volume, 9);
        });
    }

    [Fact]
    public void DesplazarYDescomponer_DejanElDibujoComoEstaba()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var ids = Anadir(new Circle(Point3d.Origin, Vector3d.ZAxis, 2), Cuadrado(2));
            // entlast is taken before the two operations, to show below that neither adds an
            // entity to the drawing.
            var ultima = Lisp.Call("entlast");

            // Offsetting by 1 outward gives one circle of radius 2 + 1 = 3, a new object not added
            // to the drawing.
            var desplazadas = Abrir<Circle>(ids[0]).GetOffsetCurves(1);
            Assert.Equal(3, Assert.IsType<Circle>(Assert.Single(desplazadas)).Radius);
            Assert.True(desplazadas[0].IsNewObject);

            var piezas = new DBObjectCollection();
            Abrir<Polyline>(ids[1]).Explode(piezas);
            // The closed square explodes into four lines of length 2, 8 in total, none of them
            // added.
            Assert.Equal(4, piezas.Count);
            Assert.Equal(8, piezas.Cast<Line>().Sum(x => x.Length), 9);
            Assert.Equal(ultima, Lisp.Call("entlast"));
            // A line not in the database refuses Explode with NotInDatabase.
            Assert.Equal(ErrorStatus.NotInDatabase, Falla(() => new Line().Explode(new DBObjectCollection())));
        });
    }

    [Fact]
    public void CajaYTransformaciones_PendientesSeAplicanEnOrden()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var giro = Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
            var mover = Matrix3d.Displacement(new Vector3d(1, 0, 0));
            // Antes de añadirla: primero se traslada y luego se gira.
            var nueva = new Line(new Point3d(1, 0, 0), new Point3d(2, 0, 0));
            // Start (1,0) moves to (2,0) and the quarter turn takes it to (0,2); the end goes
            // (2,0) → (3,0) → (0,3).
            nueva.TransformBy(mover);
            nueva.TransformBy(giro);
            // The clone is made while both transforms are still pending on nueva.
            var gemela = (Line)nueva.Clone();
            var l = Abrir<Line>(Anadir(nueva)[0], OpenMode.ForWrite);
            Igual(new Point3d(0, 2, 0), l.StartPoint);
            // Su copia lleva también lo pendiente.
            Anadir(gemela);
            Igual(new Point3d(0, 2, 0), gemela.StartPoint);
            Igual(new Point3d(0, 3, 0), l.EndPoint);
            // La copia transformada no mueve la original.
            var copia = (Line)l.GetTransformedCopy(mover);
            Anadir(copia);
            // mover takes the start (0,2) to (1,2), while l keeps (0,2).
            Igual(new Point3d(1, 2, 0), copia.StartPoint);
            Igual(new Point3d(0, 2, 0), Abrir<Line>(l.ObjectId).StartPoint);

            l.TransformBy(mover);
            Igual(new Point3d(1, 3, 0), l.EndPoint);
            // l now runs from (1,2) to (1,3), so its extents have min (1,2) and max (1,3).
            var caja = l.GeometricExtents;
            Igual(new Point3d(1, 2, 0), caja.MinPoint);
            Igual(new Point3d(1, 3, 0), caja.MaxPoint);
            // A default Line, outside the database, refuses GeometricExtents with InvalidInput.
            Assert.Equal(ErrorStatus.InvalidInput, Falla(() => _ = new Line().GeometricExtents));
        });
    }

    [Fact]
    public void Entidad_PropiedadesComunesYPorDefecto()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            var e = Abrir<Line>(Anadir(new Line(Point3d.Origin, new Point3d(1, 0, 0)))[0], OpenMode.ForWrite);
            // A new entity's color is ByLayer.
            Assert.True(e.Color.IsByLayer);
            e.Color = Color.FromRgb(10, 20, 30);
            Assert.Equal((ColorMethod.ByColor, (byte)10, (byte)20, (byte)30), (e.Color.ColorMethod, e.Color.Red, e.Color.Green, e.Color.Blue));
            // Un índice quita el color verdadero.
            e.ColorIndex = 5;
            // Read back through a new open, the color is ACI 5.
            Assert.Equal(Color.FromColorIndex(ColorMethod.ByAci, 5), Abrir<Line>(e.ObjectId).Color);
            e.Transparency = new Transparency(127);
            e.Visible = false;
            var leida = Abrir<Line>(e.ObjectId);
            Assert.Equal((127, false), (leida.Transparency.Alpha, leida.Visible));
            // With no layer set, the line is on layer 0.
            Assert.Equal(Db.LayerZero, leida.LayerId);

            // Las propiedades visibles pasan de una entidad a otra; la capa por defecto es la actual.
            Application.SetSystemVariable("CLAYER", "0");
            var otra = new Circle(Point3d.Origin, Vector3d.ZAxis, 1);
            otra.SetDatabaseDefaults();
            // SetPropertiesFrom after SetDatabaseDefaults carries color index 5 and Visible false
            // from leida; the layer is 0, the current one.
            otra.SetPropertiesFrom(leida);
            var c = Abrir<Circle>(Anadir(otra)[0]);
            Assert.Equal(("0", 5, false), (c.Layer, c.ColorIndex, c.Visible));
            // A line not in the database refuses Erase with NotInDatabase.
            Assert.Equal(ErrorStatus.NotInDatabase, Falla(() => new Line().Erase()));
        });
    }

    [Fact]
    public void ClaseDelObjeto_SegunTipoYBanderas()
    {
        Sesion.Nuevo();
        Sesion.Correr(() =>
        {
            // Hacer makes an entity with entmakex from the given list, then maps the handle of the
            // returned name back to an ObjectId.
            ObjectId Hacer(params object[] lista) =>
                Db.GetObjectId(false, new Handle((long)((EntityName)Lisp.Call("entmakex", new object[] { lista })!).Handle), 0);
            var dp = (int c, object v) => new DottedPair(c, v);
            // A DIMENSION with flags 33 in group 70 opens as AlignedDimension.
            var cota = Hacer(dp(0, "DIMENSION"), dp(70, 33), new object[] { 10, 0.0, 0.0, 0.0 });
            // A WIPEOUT opens as Desconocida.
            var rara = Hacer(dp(0, "WIPEOUT"), new object[] { 10, 0.0, 0.0, 0.0 });
            var linea = Anadir(new Line(Point3d.Origin, new Point3d(1, 0, 0)))[0];
            Assert.IsType<AlignedDimension>(cota.Open(OpenMode.ForRead));
            Assert.IsType<Desconocida>(rara.Open(OpenMode.ForRead));
            Assert.IsType<Line>(linea.Open(OpenMode.ForRead));
            Assert.IsType<LayerTable>(Db.LayerTableId.Open(OpenMode.ForRead));
            // ObjectId.Null reports NullObjectId, and a handle no object has reports KeyNotFound.
            Assert.Equal(ErrorStatus.NullObjectId, Falla(() => ObjectId.Null.Open(OpenMode.ForRead)));
            Assert.Equal(ErrorStatus.KeyNotFound, Falla(() => Db.GetObjectId(false, new Handle(0xFFFFF), 0)));
        });
    }
}
