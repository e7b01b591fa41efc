/*
 * Checks that a point prompt run through Sesion.Correr with the typed answer "1,2,3" returns OK
 * with (1,2,3), and that Sesion.Carga then mentions T_CORRER.
 */
using EvvoNia.ApplicationServices;
using EvvoNia.EditorInput;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Xunit;

namespace EvvoNia.Tests;

public class Carga
{
    [Fact]
    public void PuntoDesdeUnaOrden()
    {
        Sesion.Nuevo();
        var r = Sesion.Correr(() => Application.DocumentManager.MdiActiveDocument.Editor.GetPoint("P: "), "1,2,3");
        Assert.Equal(PromptStatus.OK, r.Status);
        Assert.Equal(new Point3d(1, 2, 3), r.Value);
        Assert.Contains("T_CORRER", Sesion.Carga);
    }
}
