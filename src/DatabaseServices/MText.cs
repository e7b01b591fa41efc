/*
 * Exposes a multi-line text entity through its group codes. Text derives a plain string from the
 * raw Contents by rewriting or removing formatting codes. The remaining properties read or write
 * single codes, and height is given a default before the entity is added.
 */
using System.Text.RegularExpressions;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

public class MText : Entity
{
    /// <summary>
    ///     Match expression for a new paragraph.
    /// </summary>
    public const string ParagraphBreak = "\\P";

    public MText() : base("MTEXT")
    {
        // Code 71 starts at 1, which is also the Attachment getter's fallback.
        datos.AddRange([Pt(10, Geometry.Point3d.Origin), new DottedPair(1, ""), new DottedPair(71, (int)AttachmentPoint.TopLeft)]);
    }

    /// <summary>
    ///     Gets and sets the location of the MText object.
    /// </summary>
    public Geometry.Point3d Location { get => P(10);
        set => Poner(10, value); }

    /// <summary>
    ///     Gets and sets the contents of the MText object.
    /// </summary>
    public string Contents { get => S(1);
        set => Poner(1, value); }

    /// <summary>
    ///     Gets the contents of the MText object with the MTEXT formatting codes replaced with appropriate formatting.
    /// </summary>
    public string Text
    {
        get
        {
            string s = Contents;
            // Paragraph breaks become newlines and \~ becomes a space before any other code is
            // handled.
            s = s.Replace(ParagraphBreak, "\n").Replace("\\~", " ");

            // \S...;
            s = Regex.Replace(s, @"\\S([^;]*);", m => m.Groups[1].Value.Replace('^', '/').Replace('#', '/'));

            // \A1; \H2x; \Cnn; etc.
            s = Regex.Replace(s, @"\\[ACcFfHhQTWp][^;]*;|\\[LlOoKk]", "");

            // Unescape '{' and '}'
            s = Regex.Replace(s, @"(?<!\\)[{}]", "");
            s = s.Replace(@"\{", "{").Replace(@"\}", "}").Replace(@"\\", @"\");
            return s;
        }
    }

    /// <summary>
    ///     Gets and sets the text height.
    /// </summary>
    public double TextHeight { get => R(40);
        set => Poner(40, value); }

    /// <summary>
    ///     Gets and sets the reference column width.
    /// </summary>
    public double Width { get => R(41);
        set => Poner(41, value); }

    /// <summary>
    ///     Gets and sets the attachment point.
    /// </summary>
    public AttachmentPoint Attachment { get => (AttachmentPoint)I(71, (int)AttachmentPoint.TopLeft);
        set => Poner(71, (int)value); }

    /// <summary>
    ///     Gets and sets the MText object's rotation angle (in radians).
    /// </summary>
    public double Rotation { get => R(50);
        set => Poner(50, value); }

    /// <summary>
    ///     Gets and sets the x-axis direction vector of the MText object.
    /// </summary>
    public Geometry.Vector3d Direction { get => V(11, new Geometry.Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
        set => Poner(11, value); }

    /// <summary>
    ///     Gets the ObjectId of the TextStyle for the MText object.
    /// </summary>
    public ObjectId TextStyleId { get => Estilo("STYLE", S(7, "Standard"));
        set => Poner(7, Database.Activa.NombreDe(value)); }

    /// <summary>
    ///     Gets and sets line spacing factor.
    /// </summary>
    public double LineSpacingFactor { get => R(44, 1);
        set => Poner(44, value); }

    /// <summary>
    ///     Gets the text width.
    /// </summary>
    public double ActualWidth => R(42);

    /// <summary>
    ///     Gets the text height including capital letters. (No line descenders). For multiple lines height accounts for the
    ///     overall string size including line spacing.
    /// </summary>
    public double ActualHeight => R(43);

    /// <summary>
    ///     Normal vector of the MText object.
    /// </summary>
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value); }

    internal override void AntesDeAnadir()
    {
        // A height of zero or less is replaced by the database Textsize before the entity is
        // added.
        if (R(40) <= 0)
            Poner(40, Database.Activa.Textsize);
    }
}
