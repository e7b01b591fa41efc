/*
 * The README's example plug-in: an application that greets on loading, one command that draws a
 * line between two points in model space and one Lisp function that computes from its arguments.
 */
using EvvoNia.ApplicationServices;
using EvvoNia.DatabaseServices;
using EvvoNia.EditorInput;
using EvvoNia.Runtime;

namespace Ejemplo;

public sealed class Aplicacion : IExtensionApplication
{
    public void Initialize() => Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nEjemplo cargado.\n");

    public void Terminate() { }
}

public static class Ordenes
{
    /// <summary>Pide dos puntos y añade una línea entre ellos al espacio modelo.</summary>
    [CommandMethod("LINEA2P")]
    public static void Linea()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var p1 = doc.Editor.GetPoint("\nPrimer punto: ");
        if (p1.Status != PromptStatus.OK) return;
        var p2 = doc.Editor.GetPoint(new PromptPointOptions("\nSegundo punto: ") { UseBasePoint = true, BasePoint = p1.Value });
        if (p2.Status != PromptStatus.OK) return;

        using var tr = doc.TransactionManager.StartTransaction();
        var modelo = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
        var linea = new Line(p1.Value, p2.Value);
        modelo.AppendEntity(linea);
        tr.AddNewlyCreatedDBObject(linea, true);
        tr.Commit();
        doc.Editor.WriteMessage($"\nLínea {linea.Handle} de longitud {linea.Length:0.###}.\n");
    }

    /// <summary>(HIPOTENUSA a b): la hipotenusa del triángulo rectángulo de catetos a y b.</summary>
    [LispFunction("HIPOTENUSA")]
    public static double Hipotenusa(object[] args)
        => args is [var a, var b] ? Math.Sqrt(Math.Pow(Convert.ToDouble(a), 2) + Math.Pow(Convert.ToDouble(b), 2))
            : throw new ArgumentException("HIPOTENUSA necesita dos números");
}
