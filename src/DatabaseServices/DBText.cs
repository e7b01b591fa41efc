/*
 * Exposes a single-line text entity through its group codes. Each property reads or writes one
 * code, sometimes with a fallback. Justify maps between a single attachment value and the pair of
 * horizontal (72) and vertical codes. The vertical code comes from an overridable property, and
 * the protected constructor takes the entity name, so a subclass can reuse this logic with
 * different codes.
 */
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

public class DBText : Entity
{
    public DBText() : this("TEXT")
    {
    }

    private protected DBText(string dxf) : base(dxf)
    {
        datos.AddRange([Pt(10, Geometry.Point3d.Origin), new DottedPair(1, "")]);
    }

    /// <summary>
    ///     Common line or left aligned insertion point.
    /// </summary>
    public Geometry.Point3d Position { get => P(10);
        set => Poner(10, value); }

    /// <summary>
    ///     X,Y,Z coordinates aligned to the insertion point for adjusted text.
    /// </summary>
    public Geometry.Point3d AlignmentPoint { get => G(11) is Geometry.Point3d p ? p : Position;
        // When code 11 is absent, the insertion point is returned, so the getter always yields a
        // point.
        set => Poner(11, value); }

    /// <summary>
    ///     Height of the text object.
    /// </summary>
    public double Height { get => R(40);
        set => Poner(40, value); }

    /// <summary>
    ///     Text string.
    /// </summary>
    public string TextString { get => S(1);
        set => Poner(1, value); }

    /// <summary>
    ///     Text string rotation.
    /// </summary>
    public double Rotation { get => R(50);
        set => Poner(50, value); }

    /// <summary>
    ///     Width factor. Used to adjust the scale of the text from .01 up to 100. A width factor of 1 means no adjustment is
    ///     made.
    /// </summary>
    public double WidthFactor { get => R(41, 1);
        set => Poner(41, value); }

    /// <summary>
    ///     Oblique angle in radians relative to the Y axis around the text insertion point.
    /// </summary>
    public double Oblique { get => R(51);
        set => Poner(51, value); }

    /// <summary>
    ///     Text style ObjectId.
    /// </summary>
    public ObjectId TextStyleId { get => Estilo("STYLE", TextStyleName);
        // Only the style name is stored. The id is resolved from the name on each get, with
        // "Standard" used when code 7 is missing.
        set => Poner(7, Database.Activa.NombreDe(value)); }

    /// <summary>
    ///     The style name.
    /// </summary>
    public string TextStyleName => S(7, "Standard");

    /// <summary>
    ///     Gets and sets the text's horizontal mode.
    /// </summary>
    /// <remarks>
    ///     Horizontal text justification for single line text and for each line of multiple line text. 0 = Left, 1 = Center, 2
    ///     = Right
    /// </remarks>
    public TextHorizontalMode HorizontalMode { get => (TextHorizontalMode)I(72);
        set => Poner(72, (int)value); }

    /// <summary>
    ///     Gets and sets the text's vertical mode.
    /// </summary>
    /// <remarks>
    ///     Vertical text justification type. 0 = Baseline, 1 = Bottom, 2 = Middle, 3 = Top
    /// </remarks>
    public TextVerticalMode VerticalMode { get => (TextVerticalMode)I(CodigoVertical);
        set => Poner(CodigoVertical, (int)value); }

    public AttachmentPoint Justify
    {
        get
        {
            int v = I(CodigoVertical);
            int h = I(72);
            // With a baseline (0) vertical code, horizontal codes 0 to 5 map to the Base values.
            // Otherwise the index is (3 - v) * 3 + min(h, 2) + 1: top-left (v = 3, h = 0) gives 1,
            // and middle-center (v = 2, h = 1) gives 5.
            return v == 0
                ? h switch
                {
                    0 => AttachmentPoint.BaseLeft,
                    1 => AttachmentPoint.BaseCenter,
                    2 => AttachmentPoint.BaseRight,
                    3 => AttachmentPoint.BaseAlign,
                    4 => AttachmentPoint.BaseMid,
                    5 => AttachmentPoint.BaseFit,
                    _ => (AttachmentPoint)((3 - v) * 3 + Math.Min(h, 2) + 1),
                }
                : (AttachmentPoint)((3 - v) * 3 + Math.Min(h, 2) + 1);
        }
        set
        {
            int val = (int)value;
            int h, v;
            (h, v) = value switch
            {
                AttachmentPoint.BaseLeft => (0, 0),
                AttachmentPoint.BaseCenter => (1, 0),
                AttachmentPoint.BaseRight => (2, 0),
                AttachmentPoint.BaseAlign => (3, 0),
                AttachmentPoint.BaseMid => (4, 0),
                AttachmentPoint.BaseFit => (5, 0),
                _ when val is >= 1 and <= 9 => ((val - 1) % 3, 3 - (val - 1) / 3),
                _ => throw new Runtime.Exception(ErrorStatus.InvalidInput, value.ToString()),
            };
            // When there is no alignment point yet, the current position is written as code 11, so
            // adjusted justification has a point to align to.
            if (G(11) == null)
            {
                PonerVarios((72, h), (CodigoVertical, v), (11, Position));
            }
            else
            {
                PonerVarios((72, h), (CodigoVertical, v));
            }
        }
    }

    /// <summary>
    ///     Gets and sets the flag determining whether the text object is mirrored in the X direction.
    /// </summary>
    public bool IsMirroredInX { get => (I(71) & 2) != 0;
        // Code 71 is a bit set, with bit 2 for X and bit 4 for Y. Only the chosen bit changes: 6
        // with X cleared becomes 4.
        set => Poner(71, value ? I(71) | 2 : I(71) & ~2); }

    /// <summary>
    ///     Gets and sets the flag determining whether the text object is mirrored in the Y direction.
    /// </summary>
    public bool IsMirroredInY { get => (I(71) & 4) != 0;
        set => Poner(71, value ? I(71) | 4 : I(71) & ~4); }

    /// <summary>
    ///     Thickness of the text object.
    /// </summary>
    public double Thickness { get => R(39);
        set => Poner(39, value); }

    /// <summary>
    ///     Normal vector of the text object.
    /// </summary>
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value); }

    public void AdjustAlignment(Database alignmentDb)
    {
    }

    internal override void AntesDeAnadir()
    {
        // A height of zero or less is replaced by the database Textsize before the entity is
        // added.
        if (R(40) <= 0)
            Poner(40, Database.Activa.Textsize);
    }

    /// <summary>
    /// Vertical justification is read from code 73 unless a subclass overrides this.
    /// </summary>
    private protected virtual int CodigoVertical => 73;
}
