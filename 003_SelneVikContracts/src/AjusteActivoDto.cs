namespace SelneVik.Contracts;

// HOTFIX-VENTAS-02: ajuste descuento/cortesía que vive mientras el modal sigue
   // abierto. {Estado} es "Pendiente" o "Aprobada", el único umbral al que el cliente
   // reacciona; "Rechazada"/"Vencida" llegan por el callback del modal, no por este
   // snapshot. Sin navegación (ADR-030).
   public sealed record AjusteActivoDto(
       Guid Id,
       decimal Importe,
       bool CortesiaTotal,
       string Motivo,
       string Estado,
       DateTime VenceEn,
       string? Supervisor = null,
       string? ComentarioResolucion = null);
