namespace SelneVik.Shared.Dto;

/// <summary>A credit sale still owed by a customer.</summary>
public sealed record CuentaCobranza(Guid Id, string Cliente, decimal Total, decimal Saldo, DateTime? Vencimiento);

/// <summary>A payment received against a credit account.</summary>
public sealed record PagoCobranza(Guid Id, DateTime Fecha, decimal Importe, string FormaPago);

/// <summary>Result of recording a payment: the new payment and what is still owed.</summary>
public sealed record ResultadoCobranza(Guid PagoId, decimal Saldo);
