namespace SelneVik.Contracts;

// ADR-037: resolución de una {AprobacionPendienteDto}. La caja virtual la poll-ea
   // (GET /api/ventas/aprobaciones/{id}) hasta que deja de estar pendiente; el shell
   // sólo aplica la cortesía local cuando Estado es "Aprobada".
   public sealed record EstadoAprobacionDto(
       Guid Id,
       string Estado,
       string? Supervisor,
       string? ComentarioResolucion);
