/*
 * How a colour is given: by layer, by block, as a true colour or as a palette index.
 */
namespace EvvoNia.Colors;

public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }
