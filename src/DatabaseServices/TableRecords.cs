/*
 * Defines the concrete table records. LayerTableRecord keeps its settings as group-code pairs,
 * starting from constructor defaults, and Crear sends a fixed subset of those codes to the host.
 * TextStyleTableRecord keeps values set before insertion in nullable fields. After insertion,
 * Creado replays them as ActiveX property writes on the style found by name. Once the style is
 * added, its getters read group codes and its setters write through PonerVla. RegAppTableRecord
 * registers its name with regapp, and the linetype record only exposes read-only codes.
 */
using EvvoNia.Colors;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

/// <summary>Capa.</summary>
public sealed class LayerTableRecord : SymbolTableRecord
{
    public LayerTableRecord() : base("LAYER")
    {
        // Defaults are flags 0, colour 7 and linetype Continuous; Crear copies these codes when
        // the layer is made.
        datos.AddRange(
        [
            new DottedPair(70, 0),
            new DottedPair(62, 7),
            new DottedPair(6, "Continuous"),
        ]);
    }

    public string Description { get; set; } = "";

    public bool ViewportVisibilityDefault { get; set; } = true;

    public Color Color
    {
        // A negative colour marks the layer as off, so the absolute value is used. For example, -3
        // reads as colour 3 on a layer that is off.
        get => Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Abs(I(62, 7)));
        // Keeps the current sign, so changing the colour does not turn the layer on or off.
        set => Poner(62, IsOff ? -value.ColorIndex : value.ColorIndex);
    }

    public bool IsOff
    {
        get => I(62, 7) < 0;
        // Flips only the sign and keeps the colour number: turning off colour 5 stores -5.
        set => Poner(62, value ? -Math.Abs(I(62, 7)) : Math.Abs(I(62, 7)));
    }

    public bool IsFrozen
    {
        get => (I(70) & 1) != 0;
        // Sets or clears bit 1 while leaving the other flag bits, such as bit 4 for locked, as
        // they are.
        set => Poner(70, value ? I(70) | 1 : I(70) & ~1);
    }

    public bool IsLocked
    {
        get => (I(70) & 4) != 0;
        set => Poner(70, value ? I(70) | 4 : I(70) & ~4);
    }

    public bool IsPlottable
    {
        get => I(290, 1) != 0;
        set => Poner(290, value ? 1 : 0);
    }

    public bool IsHidden { get; set; }

    /// <summary>
    /// Checks again on every read: true when a drawing-wide selection of entities on this layer
    /// finds anything.
    /// </summary>
    public bool IsUsed => L.Call("ssget", "_X", new object[] { new DottedPair(8, L.Literal(Name)) }) != null;

    /// <summary>Objeto <c>LTYPE</c> de la capa.</summary>
    public ObjectId LinetypeObjectId
    {
        // Resolves the linetype by name in the LTYPE table, using Continuous when code 6 is
        // missing.
        get => Database.Activa.Registro("LTYPE", S(6, "Continuous"));
        set => Poner(6, Database.Activa.NombreDe(value));
    }

    public LineWeight LineWeight
    {
        // A missing code 370 reads as -3.
        get => (LineWeight)I(370, (int)LineWeight.ByLineWeightDefault);
        set => Poner(370, (int)value);
    }

    /// <summary>Transparencia de la capa.</summary>
    public Transparency Transparency { get; set; }

    internal override void Crear()
    {
        // Copies only codes 6, 62, 70, 290 and 370 after the type and name; other pairs in datos
        // are not sent.
        var pares = datos.Where(x => x is DottedPair { Car: int cod } && cod is 6 or 62 or 70 or 290 or 370);
        L.Entmake([new DottedPair(0, "LAYER"), new DottedPair(2, Name), .. pares]);
    }
}

/// <summary>Estilo de texto.</summary>
public sealed class TextStyleTableRecord : SymbolTableRecord
{
    private double? alto;
    private double? ancho;
    private double? oblicuo;
    private string? fuente;
    private string? grande;

    public TextStyleTableRecord()
    {
    }

    /// <summary>
    /// Finds the style by its current Name in the active document's TextStyles collection, so the
    /// style must already exist.
    /// </summary>
    private object Vla() => L.Call("vla-item",
        L.Call("vla-get-TextStyles", L.Call("vla-get-ActiveDocument", L.Call("vlax-get-acad-object"))), Name);

    private void PonerVla(string p, object v)
    {
        AssertWriteEnabled();
        L.Call("vlax-put", Vla(), p, v);
        // Reloads after the write so the group-code getters see the new value.
        Recargar();
    }

    /// <summary>Archivo de fuente (<c>FONT</c>).</summary>
    public string FileName
    {
        // Before insertion, reads and writes use the pending field. After insertion, reads come
        // from the group code and writes go through PonerVla; the other style properties follow
        // the same pattern.
        get => !id.IsNull ? S(3) : fuente ?? "";
        set
        {
            if (id.IsNull)
            {
                fuente = value;
            }
            else
            {
                PonerVla("FontFile", value);
            }
        }
    }

    /// <summary>Tipo de letra asiática (<c>BIGFONT</c>), vacío si no usa ninguno.</summary>
    public string BigFontFileName
    {
        get => !id.IsNull ? S(4) : grande ?? "";
        set
        {
            if (id.IsNull)
            {
                grande = value;
            }
            else
            {
                PonerVla("BigFontFile", value);
            }
        }
    }

    /// <summary>Alto fijo del texto, 0 si se pide el alto en el comando.</summary>
    public double TextSize
    {
        get => !id.IsNull ? R(40) : alto ?? 0;
        set
        {
            if (id.IsNull)
            {
                alto = value;
            }
            else
            {
                PonerVla("Height", value);
            }
        }
    }

    public double XScale
    {
        // Defaults to 1 both before insertion and when code 41 is missing.
        get => !id.IsNull ? R(41, 1) : ancho ?? 1;
        set
        {
            if (id.IsNull)
            {
                ancho = value;
            }
            else
            {
                PonerVla("Width", value);
            }
        }
    }

    /// <summary>Ángulo de inclinación, en radianes.</summary>
    public double ObliquingAngle
    {
        get => !id.IsNull ? R(50) : oblicuo ?? 0;
        set
        {
            if (id.IsNull)
            {
                oblicuo = value;
            }
            else
            {
                PonerVla("ObliqueAngle", value);
            }
        }
    }

    /// <summary>Último alto usado (DXF 42).</summary>
    public double PriorSize => R(42);

    internal override void Crear()
    {
        // Creates the style with only its name; the pending values are applied later in Creado.
        L.Call("vla-add", L.Call("vla-get-TextStyles", L.Call("vla-get-ActiveDocument", L.Call("vlax-get-acad-object"))),
            Name);
    }

    internal override void Creado()
    {
        // Opens the record for write, then replays only the values set before insertion, leaving
        // unset ones to the host.
        UpgradeOpen();
        if (fuente is { } f)
        {
            PonerVla("FontFile", f);
        }

        if (grande is { } g)
        {
            PonerVla("BigFontFile", g);
        }

        if (alto is { } h)
        {
            PonerVla("Height", h);
        }

        if (ancho is { } w)
        {
            PonerVla("Width", w);
        }

        if (oblicuo is { } o)
        {
            PonerVla("ObliqueAngle", o);
        }
    }
}

/// <summary>Tipo de línea.</summary>
public sealed class LinetypeTableRecord : SymbolTableRecord
{
    public LinetypeTableRecord()
    {
    }

    /// <summary>Descripción ASCII del patrón (DXF 3).</summary>
    public string AsciiDescription => S(3);

    /// <summary>Longitud total del patrón (DXF 40).</summary>
    public double PatternLength => R(40);

    /// <summary>Número de elementos del patrón (DXF 73).</summary>
    public int NumDashes => I(73);

    /// <summary>Comentario (DXF 3).</summary>
    public string Comments => S(3);
}

/// <summary>
/// Estilo de cota.
/// </summary>
public sealed class DimStyleTableRecord : SymbolTableRecord
{
    public DimStyleTableRecord()
    {
    }
}

/// <summary>Aplicación registrada.</summary>
public sealed class RegAppTableRecord : SymbolTableRecord
{
    public RegAppTableRecord()
    {
    }

    internal override void Crear() => L.Call("regapp", Name);
}

/// <summary>Vista nombrada.</summary>
public sealed class ViewTableRecord : SymbolTableRecord
{
    public ViewTableRecord()
    {
    }
}

/// <summary>Sistema de coordenadas de usuario.</summary>
public sealed class UcsTableRecord : SymbolTableRecord
{
    public UcsTableRecord()
    {
    }
}
