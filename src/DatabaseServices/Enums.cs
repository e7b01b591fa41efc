/*
 * The enums and delegates of the database classes. Where a value travels to or from Lisp as a
 * number (group codes, system variables) it takes the drawing format's number.
 */
namespace EvvoNia.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1 }

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

/// <summary>Grosor de línea en centésimas de milímetro (código 370, CELWEIGHT).</summary>
public enum LineWeight
{
    ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
    LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
    LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
    LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
    LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
    LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
}

public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

/// <summary>Código 76 de HATCH.</summary>
public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

/// <summary>Código 92 de HATCH (bits del contorno).</summary>
[Flags]
public enum HatchLoopTypes
{
    Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16,
    NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256,
}

/// <summary>Código 75 de HATCH.</summary>
public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }

public enum DwgVersion { Current = 0 }

/// <summary>Código 71 de MTEXT: 1 a 9 de arriba a la izquierda a abajo a la derecha; los Base solo los usa el texto.</summary>
public enum AttachmentPoint
{
    TopLeft = 1, TopCenter = 2, TopRight = 3,
    MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BaseMid = 14, BaseFit = 15,
}

/// <summary>INSUNITS.</summary>
public enum UnitsValue
{
    Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6,
    Kilometers = 7, MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12,
    Microns = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Gigameters = 17,
    Astronomical = 18, LightYears = 19, Parsecs = 20,
}

/// <summary>MEASUREMENT.</summary>
public enum MeasurementValue { English = 0, Metric = 1 }

/// <summary>Código 72 de TEXT.</summary>
public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

/// <summary>Código 73 de TEXT (74 en ATTRIB).</summary>
public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

public enum SegmentType { Line, Arc, Coincident, Point, Empty }

public enum FindFileHint { Default }

public enum FileOpenMode { OpenForReadAndAllShare }
