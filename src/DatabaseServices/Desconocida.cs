/*
 * Marker entity type with no members of its own; only its inherited group data matters.
 */
namespace EvvoNia.DatabaseServices;

// Entidad DXF que EvvoNia no implementa: se conserva íntegra (mismos
// datos de grupo), sin capacidad semántica. Se crea por reflexión,
// nunca con new.
public sealed class Desconocida : Entity
{
    internal Desconocida()
    {
    }
}
