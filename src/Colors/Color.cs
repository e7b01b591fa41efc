/*
 * Models a colour as a method, an ACI index and RGB bytes, all fixed at construction. Factories
 * fill the bytes from the ACI palette computed in Rgb. For true colours, Cercano picks the nearest
 * index by scanning that palette. De reads the index and optional packed rgb24 form, Rgb24 packs
 * it back, and ColorNameForDisplay gives the text that Database.Cecolor writes to CECOLOR.
 * Equality compares all five fields, and Transparency is a separate alpha value.
 */
using System.Globalization;

namespace EvvoNia.Colors;

// Un color como los de AutoCAD: ByLayer, ByBlock, un índice de la paleta ACI o un RGB.
public sealed class Color : IEquatable<Color>
{
    private Color(ColorMethod m, short indice, byte r, byte g, byte b) => (ColorMethod, ColorIndex, Red, Green, Blue) = (m, indice, r, g, b);

    /// <summary>
    /// ByLayer always gets index 256 and ByBlock index 0, with zero bytes whatever colorIndex is.
    /// Any other method, ByColor included, goes through Aci and comes out as ByAci.
    /// </summary>
    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => colorMethod switch
    {
        ColorMethod.ByLayer => new Color(colorMethod, 256, 0, 0, 0),
        ColorMethod.ByBlock => new Color(colorMethod, 0, 0, 0, 0),
        _ => Aci(colorIndex),
    };

    // El color verdadero guarda también el ACI de paleta más cercano en RGB.
    public static Color FromRgb(byte red, byte green, byte blue) =>
        new(ColorMethod.ByColor, Cercano(red, green, blue), red, green, blue);

    /// <summary>
    /// The alpha channel of the source colour is dropped.
    /// </summary>
    public static Color FromColor(System.Drawing.Color color) => FromRgb(color.R, color.G, color.B);

    // De un índice (0 ByBlock, 256 ByLayer, si no ACI) o de un rgb24 entero.
    internal static Color De(int indice, int? rgb) =>
        rgb is { } c
            ? new Color(ColorMethod.ByColor, (short)Math.Abs(indice),
                   (byte)(c >> 16), (byte)(c >> 8), (byte)c)
        : indice switch
        {
            0 => FromColorIndex(ColorMethod.ByBlock, 0),
            256 => FromColorIndex(ColorMethod.ByLayer, 256),
            _ => Aci((short)Math.Abs(indice)),
        };

    /// <summary>
    /// There is no range check; indices above 255 fall into the grey branch of Rgb.
    /// </summary>
    private static Color Aci(short i)
    {
        var (r, g, b) = Rgb(i);
        return new Color(ColorMethod.ByAci, i, r, g, b);
    }

    public ColorMethod ColorMethod { get; }
    /// <summary>
    /// For ByColor this holds the nearest palette index chosen by Cercano.
    /// </summary>
    public short ColorIndex { get; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
    public bool IsByAci => ColorMethod == ColorMethod.ByAci;
    public bool IsByColor => ColorMethod == ColorMethod.ByColor;
    /// <summary>
    /// FromArgb with three components gives a fully opaque colour.
    /// </summary>
    public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

    // El nombre que le darías a CECOLOR: "BYLAYER", "BYBLOCK", un índice o "255,255,255".
    public string ColorNameForDisplay => ColorMethod switch
    {
        ColorMethod.ByLayer => "ByLayer",
        ColorMethod.ByBlock => "ByBlock",
        ColorMethod.ByColor => string.Create(CultureInfo.InvariantCulture, $"{Red},{Green},{Blue}"),
        _ => ColorIndex.ToString(CultureInfo.InvariantCulture),
    };

    // El rgb24 de un color verdadero: (r << 16) | (g << 8) | b; null si no lo es.
    internal int? Rgb24 => IsByColor ? (Red << 16) | (Green << 8) | Blue : null;

    /// <summary>
    /// Two ByColor values with the same index but different RGB are unequal.
    /// </summary>
    public bool Equals(Color? o) =>
        o is not null && ColorMethod == o.ColorMethod && ColorIndex == o.ColorIndex && Red == o.Red && Green == o.Green && Blue == o.Blue;
    public override bool Equals(object? obj) => Equals(obj as Color);
    /// <summary>
    /// Hashes the same five fields that Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    public override string ToString() => ColorNameForDisplay;

    // RGB de la paleta ACI de 256. Los índices 250-255 son la escala de grises y
    // los 10 primeros, colores fijos. Los de 10 a 249 salen de su matiz y luminosidad.
    private static (byte, byte, byte) Rgb(int i)
    {
        (byte, byte, byte)[] puros =
        [
            (0, 0, 0), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255),
            (0, 0, 255), (255, 0, 255), (255, 255, 255), (128, 128, 128), (192, 192, 192),
        ];
        if (i is >= 0 and <= 9) { return puros[i]; }
        // 250 gives grey 51 and 255 gives 255; Math.Min clamps anything above 255 to the last
        // entry.
        if (i >= 250)
        {
            var gris = (byte)new[] { 51, 91, 132, 173, 214, 255 }[Math.Min(i - 250, 5)];
            return (gris, gris, gris);
        }
        // Matiz en pasos de 15º y las luminosidades de cada franja de la rueda de la paleta.
        double h = (i / 10 - 1) * 15d;
        // The last digit picks the lightness, and odd digits halve the chroma; for example, 10
        // gives h 0, l 1.0 and c 1, which is (255,0,0), while 11 gives c .5 and m .5, which is
        // (255,128,128) after rounding 127.5.
        int s = i % 10;
        double l = new[] { 1.0, 1.0, .65, .65, .5, .5, .3, .3, .15, .15 }[s];
        double c = (s % 2 == 0 ? 1d : .5d) * l;
        double x = c * (1d - Math.Abs(h / 60d % 2d - 1d));
        var (r, g, b) = (h / 60d) switch
        {
            < 1 => (c, x, 0d),
            < 2 => (x, c, 0d),
            < 3 => (0d, c, x),
            < 4 => (0d, x, c),
            < 5 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        // Adding m lifts every channel so that the brightest one equals l.
        double m = l - c;
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    // El índice de la paleta (1-255) más cercano en distancia RGB euclídea.
    private static short Cercano(byte r, byte g, byte b)
    {
        // The scan starts at 1, so index 0 is never chosen, and strict < keeps the lower index on
        // ties; pure red matches 1 before 10.
        short mejor = 7;
        int menor = int.MaxValue;
        for (short i = 1; i < 256; i++)
        {
            var (pr, pg, pb) = Rgb(i);
            int d = (pr - r) * (pr - r) + (pg - g) * (pg - g) + (pb - b) * (pb - b);
            if (d < menor) { menor = d; mejor = i; }
        }
        return mejor;
    }
}

/// <summary>
/// Values built with the alpha constructor report IsByAlpha true; default(Transparency) has
/// IsByAlpha false and therefore IsByLayer true.
/// </summary>
public readonly struct Transparency(byte alpha) : IEquatable<Transparency>
{
    public byte Alpha { get; } = alpha;
    public bool IsByAlpha { get; } = true;
    public bool IsByLayer => !IsByAlpha;
    public bool Equals(Transparency o) => Alpha == o.Alpha && IsByAlpha == o.IsByAlpha;
    public override bool Equals(object? obj) => obj is Transparency t && Equals(t);
    public override int GetHashCode() => HashCode.Combine(Alpha, IsByAlpha);
}
