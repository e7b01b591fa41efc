/*
 * Holds an extension record's data. Before the record is in the database, the data is kept both in
 * a field and appended to the group-code list after the subclass marker and the flag. Once in the
 * database, reads parse the list and writes send net--xrecord and then reload.
 */
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

public class Xrecord : DBObject
{
    public Xrecord() : base("XRECORD")
    {
        datos.AddRange([
            new DottedPair(100, "AcDbXrecord"),
            new DottedPair(280, 1)]); // duplicadorFlag
    }

    public bool XlateReferences { get; set; } = true;

    private ResultBuffer nuevo;

    /// <summary>
    ///     Gets and sets the Xrecord object's data.
    /// </summary>
    public ResultBuffer Data
    {
        get
        {
            if (id.IsNull)
                return nuevo;

            // The data is whatever follows the subclass marker, minus a leading code 280 flag. An
            // empty remainder returns null.
            int i = datos.FindIndex(x => x is DottedPair { Car: 100, Cdr: "AcDbXrecord" });
            List<object> resto = datos.Skip(i + 1).ToList();
            if (resto.Count >= 1 && resto[0] is DottedPair { Car: 280 })
                resto.RemoveAt(0);
            return resto.Count == 0 ? null : ResultBuffer.DePares(resto);
        }
        set
        {
            AssertWriteEnabled();
            if (id.IsNull)
            {
                nuevo = value;
                // Keeps the list up to and including the entry after the marker, which is the code
                // 280 flag the constructor adds, and then appends the new data.
                datos = new List<object>(datos.Take(datos.FindIndex(x =>
                                             x is DottedPair { Car: 100, Cdr: "AcDbXrecord" }) + 2));
                datos.AddRange(value?.Pares() ?? Array.Empty<object>());
            }
            else
            {
                L.Call("net--xrecord", id.Lisp(), value?.Pares() ?? []);
                Recargar();
            }
        }
    }
}
