/*
 * Non-entity object type with no members beyond its inherited group data.
 */
namespace EvvoNia.DatabaseServices;

// Objeto DXF que EvvoNia no implementa por completo: se conserva íntegro (mismos datos de grupo), sin capacidad semántica.
public sealed class ObjetoDesconocido : DBObject
{
    internal ObjetoDesconocido()
    {
    }
}
