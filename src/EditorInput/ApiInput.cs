/*
 * Option objects describe each kind of command-line prompt: callers fill in public properties, and
 * internal members turn those settings into what the prompting code reads. Numeric prompts fold
 * their switches into one integer through Bits. With all defaults Bits gives 1, setting AllowNone
 * gives 0, then setting both AllowZero and AllowNegative to false adds 2 and 4 for 6, and
 * AllowArbitraryInput adds 128. DefectoTexto is null unless UseDefaultValue is set; doubles and
 * angles are formatted through the Lisp calls rtos and angtos, and integers with the invariant
 * culture. Each constructor that takes a keyword string passes an empty message to the base and
 * fills it in through SetMessageAndKeywords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvvoNia.DatabaseServices;
using EvvoNia.Geometry;
using EvvoNia.Runtime;

namespace EvvoNia.EditorInput;

/// <summary>
/// Specifies a prompt for a <see cref="double"/> value.
/// </summary>
public abstract class PromptNumericalOptions : PromptOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptNumericalOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    protected PromptNumericalOptions(string message) : base(message) {}

    /// <summary>
    /// Gets or sets whether pressing ENTER to be equivalent to the zero accepted.
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowNone { get; set; }

    /// <summary>
    /// Gets or sets whether arbitrary user input is accepted. The default value is <see langword="false"/>.
    /// <para/>
    /// If <see langword="true"/>, then <see cref="PromptResult.Status">PromptResult.Status</see>
    /// will be equal to <see cref="PromptStatus.OK"/> if the user enters anything, not just a numerical value. It should be checked the
    /// <see cref="PromptResult.StringResult">PromptResult.StringResult</see> property.
    /// </summary>
    public bool AllowArbitraryInput { get; set; }

    /// <summary>
    /// Gets or sets whether the default value of the property <c>DefaultValue</c> is used.
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool UseDefaultValue { get; set; }

    /// <summary>
    /// Gets or sets whether value of zero for the numerical value to be entered is accepted.
    /// The default value is <see langword="true"/>.
    /// </summary>
    public bool AllowZero { get; set; } = true;

    /// <summary>
    /// Gets or sets whether negative values for the numerical value to be entered is accepted.
    /// The default value is <see langword="true"/>.
    /// </summary>
    public bool AllowNegative { get; set; } = true;

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal int Bits()
        => (AllowNone || UseDefaultValue ? 0 : 1) | (AllowZero ? 0 : 2) | (AllowNegative ? 0 : 4) | (AllowArbitraryInput ? 128 : 0);
}

/// <summary>
/// Specifies a prompt for a <see cref="double"/> value.
/// </summary>
public class PromptDoubleOptions : PromptNumericalOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptDoubleOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptDoubleOptions(string message) : base (message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptDoubleOptions"/>.
    /// specifying a message with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base("")
        => SetMessageAndKeywords(messageAndKeywords, globalKeywords);

    /// <summary>
    /// Gets or sets the default value to be used if <see cref="PromptNumericalOptions.UseDefaultValue"/> is <see langword="true"/>.
    /// </summary>
    public double DefaultValue { get; set; }

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal override string? DefectoTexto
        => UseDefaultValue ? Lisp.Call("rtos", new object[] { DefaultValue }) as string : null;
}

/// <summary>
/// Specifies a prompt for a distance (<see cref="double"/>).
/// </summary>
public sealed class PromptDistanceOptions : PromptDoubleOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptDistanceOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptDistanceOptions(string message) : base(message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptDistanceOptions"/>.
    /// specifying a message with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    public PromptDistanceOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) {}

    /// <summary>
    /// Gets or sets the base point to use if <see cref="UseBasePoint"/> is <see langword="true"/>.
    /// </summary>
    public Point3d BasePoint { get; set; }

    /// <summary>
    /// Gets or sets whether a base point is to be used for the selection of the point. If <see langword="true"/> the
    /// point given by the property <see cref="BasePoint"/> must be specified.
    /// </summary>
    public bool UseBasePoint { get; set; }

    /// <summary>
    /// Gets or sets whether to use a dashed rubber-band line.
    /// </summary>
    public bool UseDashedLine { get; set; }

    /// <summary>
    /// Gets or sets whether the point is restricted to the current construction plane (UCS) during the point picking.
    /// If it is <see langword="false"/> and <see cref="UseBasePoint"/> is <see langword="true"/> the selected point
    /// is restricted to the plane given by <see cref="BasePoint"/> and the extrusion direction UCS Z.
    /// </summary>
    public bool Only2d { get; set; }
}

/// <summary>
/// Specifies a prompt for entering an angle.
/// </summary>
public sealed class PromptAngleOptions : PromptDoubleOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptAngleOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptAngleOptions(string message) : base(message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptAngleOptions"/>.
    /// specifying a message with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    public PromptAngleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) {}

    /// <summary>
    /// Gets or sets the base point to use if <see cref="UseBasePoint"/> is <see langword="true"/>.
    /// </summary>
    public Point3d BasePoint { get; set; }

    /// <summary>
    /// Gets or sets whether a base point is to be used for the selection of the point. If <see langword="true"/> the
    /// point given by the property <see cref="BasePoint"/> must be specified.
    /// </summary>
    public bool UseBasePoint { get; set; }

    /// <summary>
    /// Gets or sets whether to use a dashed rubber-band line.
    /// </summary>
    public bool UseDashedLine { get; set; }

    /// <summary>
    /// Gets or sets whether the angularly aligned should be used with angular navigation.
    /// </summary>
    public bool UseAngleBase { get; set; }

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal override string? DefectoTexto
        => UseDefaultValue ? Lisp.Call("angtos", new object[] { DefaultValue }) as string : null;
}

/// <summary>
/// Specifies a prompt for entering a <b>integer</b>.
/// </summary>
public sealed class PromptIntegerOptions : PromptNumericalOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptIntegerOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptIntegerOptions(string message) : base(message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptIntegerOptions"/>.
    /// specifying a message with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    /// <param name="lowerLimit">The numeric lower limit.</param>
    /// <param name="upperLimit">The numeric upper limit.</param>
    public PromptIntegerOptions(string messageAndKeywords, string globalKeywords, int lowerLimit, int upperLimit) : base("")
    {
        // base("") leaves the message empty, and SetMessageAndKeywords, inherited from
        // PromptOptions, then sets the message and keywords from the combined text and the global
        // keywords; the limits are assigned only after that call.
        SetMessageAndKeywords(messageAndKeywords, globalKeywords);

        // The limits are stored exactly as passed. The single-message constructor keeps the
        // defaults int.MinValue and int.MaxValue, so every int value lies within range unless this
        // constructor or the setters narrow it.
        LowerLimit = lowerLimit;
        UpperLimit = upperLimit;
    }

    /// <summary>
    /// Gets or sets the default value to be used if <see cref="PromptNumericalOptions.UseDefaultValue"/> is <see langword="true"/>.
    /// </summary>
    public int DefaultValue { get; set; }

    /// <summary>
    /// Lower limit of this constraint.
    /// </summary>
    public int LowerLimit { get; set; } = int.MinValue;

    /// <summary>
    /// Upper limit of this constraint.
    /// </summary>
    public int UpperLimit { get; set; } = int.MaxValue;

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal override string? DefectoTexto
        => UseDefaultValue ? DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
}

/// <summary>
/// Specifies a prompt for a <see cref="string"/>.
/// </summary>
public sealed class PromptStringOptions : PromptOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptStringOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptStringOptions(string message) : base(message) {}

    /// <summary>
    /// Gets or sets whether spaces are allowed in the string.
    /// </summary>
    public bool AllowSpaces { get; set; }

    /// <summary>
    /// Gets or sets whether the default value (see <see cref="DefaultValue"/>) is used. The default value is <see langword="false"/>.
    /// </summary>
    public bool UseDefaultValue { get; set; }

    /// <summary>
    /// The default value.
    /// </summary>
    public string DefaultValue { get; set; } = "";

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal override string? DefectoTexto
        => UseDefaultValue && DefaultValue.Length > 0 ? DefaultValue : null;
}

/// <summary>
/// Specifies a prompt for a predetermined set of <see cref="string"/>.
/// </summary>
public sealed class PromptKeywordOptions : PromptOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptKeywordOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptKeywordOptions(string message) : base(message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptKeywordOptions"/>,
    /// specifying a message with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base("")
        => SetMessageAndKeywords(messageAndKeywords, globalKeywords);

    /// <summary>
    /// Gets or sets whether pressing ENTER is accepted.
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowNone { get; set; }

    /// <summary>
    /// Gets or sets whether arbitrary user input is accepted. The default value is <see langword="false"/>.
    /// <para/>
    /// If <see langword="true"/>, then <see cref="PromptResult.Status">PromptResult.Status</see>
    /// will be equal to <see cref="PromptStatus.OK"/> if the user enters anything, not just one of the keywords.
    /// It should be checked the <see cref="PromptResult.StringResult">PromptResult.StringResult</see> property.
    /// </summary>
    public bool AllowArbitraryInput { get; set; }
}

/// <summary>
/// Specifies a prompt for selecting an entity.
/// </summary>
public class PromptEntityOptions : PromptOptions
{
    /// <summary>
    /// Allowed entity types, each paired with whether only that exact type matches. Admite accepts
    /// any type while this list is empty. Otherwise a type passes if some pair names it exactly,
    /// or, for a pair whose exactMatch is false, if the pair's type is a base class or interface of
    /// it. For example, with the single pair (typeof(A), false), a class B deriving from A passes,
    /// while with (typeof(A), true) only A itself passes. AddAllowedClass appends without checking
    /// for duplicates. RemoveAllowedClass drops every pair for that type whatever its flag, so
    /// removing the last pair makes all types acceptable again.
    /// </summary>
    internal readonly List<(Type type, bool exactMatch)> clases = [];

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptEntityOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptEntityOptions(string message) : base(message) {}

    /// <summary>
    /// Constructs a new instance of a <see cref="PromptEntityOptions"/>.
    /// specifying a messaga with keywords and the default keywords.
    /// </summary>
    /// <param name="messageAndKeywords">The message with the keywords.</param>
    /// <param name="globalKeywords">The default keywords.</param>
    public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base("")
        => SetMessageAndKeywords(messageAndKeywords, globalKeywords);

    /// <summary>
    /// Gets or sets whether pressing ENTER to be equivalent to the zero accepted.
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowNone { get; set; }

    /// <summary>
    /// Gets or sets whether to allow selecting entities on locked layers. The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowObjectOnLockedLayer { get; set; }

    /// <summary>
    /// Gets the message displayed when the selected entity is not of any of the specified type.
    /// </summary>
    public string RejectMessage { get; private set; } = "";

    /// <summary>
    /// Specifies the message that is displayed when the selected entity is not of any of the specified type.
    /// </summary>
    /// <param name="message">The message that is displayed if a selected entity is not of any of the specified type.</param>
    public void SetRejectMessage(string message)
        => RejectMessage = message;

    /// <summary>
    /// Adds a type to the list of allowed object types.
    /// </summary>
    /// <param name="type">The allowed object type.</param>
    /// <param name="exactMatch">
    /// If <see langword="true"/> only allows <paramref name="type"/>, else the derived types too.
    /// </param>
    public void AddAllowedClass(Type type, bool exactMatch)
        => clases.Add((type, exactMatch));

    /// <summary>
    /// Removes a type of the allowed object types list.
    /// </summary>
    /// <param name="type">The object type.</param>
    public void RemoveAllowedClass(Type type)
        => clases.RemoveAll(c => c.type == type);

    /// <summary>
    /// Este método de EvvoNia no existe en ObjectARX.
    /// </summary>
    internal bool Admite(Type t)
        => clases.Count is 0 || clases.Any(c => c.exactMatch ? c.type == t : c.type.IsAssignableFrom(t));
}

/// <summary>
/// Specifies a prompt for selecting an entity nested in a block.
/// </summary>
public sealed class PromptNestedEntityOptions : PromptOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptNestedEntityOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptNestedEntityOptions(string message) : base(message) {}

    /// <summary>
    /// Gets or sets whether pressing ENTER to be equivalent to the zero accepted.
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowNone { get; set; }

    /// <summary>
    /// Gets or sets the point on which will determine which nested entity will be selected.
    /// </summary>
    public Point3d NonInteractivePickPoint { get; set; }

    /// <summary>
    /// Gets or sets whether <see cref="NonInteractivePickPoint"/> is used.
    /// </summary>
    public bool UseNonInteractivePickPoint { get; set; }
}

/// <summary>
/// Specifies a prompt for a selection of entities.
/// </summary>
public sealed class PromptSelectionOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptSelectionOptions"/>.
    /// </summary>
    public PromptSelectionOptions() {}

    /// <summary>
    /// Gets or sets whether only if a single selection of an object is possible.
    /// </summary>
    public bool SingleOnly { get; set; }

    /// <summary>
    /// Gets or sets whether only a single object will be selected.
    /// </summary>
    public bool SinglePickInSpace { get; set; }

    /// <summary>
    /// Gets or sets whether duplicate objects in the selection is accepted. The default value is <see langword="false"/>.
    /// </summary>
    public bool AllowDuplicates { get; set; }

    /// <summary>
    /// Gets or sets whether to reject selecting entities on locked layers. The default value is <see langword="false"/>.
    /// </summary>
    public bool RejectObjectsOnLockedLayers { get; set; }

    /// <summary>
    /// Gets or sets whether to reject selecting entities that do not belong to the current space (model or paper).
    /// The default value is <see langword="false"/>.
    /// </summary>
    public bool RejectObjectsFromNonCurrentSpace { get; set; }

    /// <summary>
    /// Gets or sets the message that is displayed when the objects are added.
    /// </summary>
    public string MessageForAdding { get; set; } = "";

    /// <summary>
    /// Gets or sets the message that is displayed when objects are removed.
    /// </summary>
    public string MessageForRemoval { get; set; } = "";

    /// <summary>
    /// Gets or sets the keywords.
    /// </summary>
    public KeywordCollection Keywords { get; } = new();
}

/// <summary>
/// Defines the common options for the operations related to choosing files.
/// </summary>
public abstract class PromptFileOptions : PromptOptions
{
    /// <summary>
    /// This property does not exist in ObjectARX.
    /// </summary>
    internal abstract int Banderas { get; }

    /// <summary>
    /// Constructs a new instance of an <see cref="PromptFileOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    protected PromptFileOptions(string message) : base(message) {}

    /// <summary>
    /// Gets or sets the filter for the file filter dialog.
    /// </summary>
    public string Filter { get; set; } = "";

    /// <summary>
    /// Gets or sets the initial folder.
    /// </summary>
    public string InitialDirectory { get; set; } = "";

    /// <summary>
    /// Gets or sets the initial name of the file.
    /// </summary>
    public string InitialFileName { get; set; } = "";

    /// <summary>
    /// Gets or sets the caption of the file dialog.
    /// </summary>
    public string DialogCaption { get; set; } = "";

    /// <summary>
    /// Gets or sets whether the user prefers to type the command instead of using the dialog.
    /// </summary>
    public bool PreferCommandLine { get; set; }

    /// <summary>
    /// This method in EvvoNia does not exist in ObjectARX.
    /// </summary>
    internal string Extension()
    {
        // Filter is read as description|pattern pairs, and only the first pattern, partes[1], is
        // used; any later pairs are ignored. For Filter "Drawings|*.dwg; *.dxf" the parts are
        // "Drawings" and "*.dwg; *.dxf". Splitting on ';' gives "*.dwg" and " *.dxf". Trimming,
        // then stripping the leading '*' and then the leading '.', turns these into "dwg" and
        // "dxf", which are joined as "dwg;dxf".
        var partes = Filter.Split('|');

        // A Filter with no '|', including the empty default, splits into a single part, so the
        // result is "". Each TrimStart removes every leading character of its kind, asterisks
        // first and then dots, so a "*.*" pattern becomes "*" and a bare "txt" stays "txt". An
        // empty entry between two ';' stays empty in the joined text, so "a;;b" gives "a;;b".
        return partes.Length > 1
            ? string.Join(";", partes[1].Split(';').Select(x => x.Trim().TrimStart('*').TrimStart('.')))
            : "";
    }
}

/// <summary>
/// Specifies a prompt for opening a file.
/// </summary>
public sealed class PromptOpenFileOptions : PromptFileOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptOpenFileOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptOpenFileOptions(string message) : base(message) {}

    /// <summary>
    /// This property does not exist in ObjectARX.
    /// </summary>
    internal override int Banderas => 0;
}

/// <summary>
/// Specifies a prompt for saving a file.
/// </summary>
public sealed class PromptSaveFileOptions : PromptFileOptions
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptSaveFileOptions"/>.
    /// </summary>
    /// <param name="message">The message to be displayed.</param>
    public PromptSaveFileOptions(string message) : base(message) {}

    /// <summary>
    /// This property does not exist in ObjectARX.
    /// </summary>
    internal override int Banderas => 1;
}
