namespace SelneVik.Contracts;

// ADR-037: solicitud de cortesía encolada por una caja virtual (TPV, caso de
   // policy 'remoto'). La caja virtual la PRODUCE y no la aprueba (ADR-034); este
   // DTO viaja hacia la caja maestra vía el outbox local-first. Sin propiedades de
   // navegación (ADR-030).
   public sealed record AprobacionPendienteDto(
       Guid Id,
       Guid SucursalId,
       string Sucursal,
       string Caja,
       string Solicitante,
       string Origen,
       decimal Importe,
       bool CortesiaTotal,
       string Motivo,
       string Estado,
       DateTime SolicitadaEn,
       DateTime VenceEn,
       string? ResueltaPor = null,
       string? Comentario = null);
