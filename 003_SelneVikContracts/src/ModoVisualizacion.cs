/*
 * Lists four display modes; Clasico is the default value, zero.
 */
namespace SelneVik.Contracts;

public enum ModoVisualizacion
{
    Clasico,
    MovilRestaurante,
    MovilPos,
    TabletRestaurante
}
