namespace SelneVik.Contracts;

// Checkout PIE·C fuera de cajón: acciones de Terminal Point que
// Mini Cajita introduce como overlay manteniendo viva la venta POS.
// Los viajes a Mercado Pago son scaffold (decisión 22) hasta llenarse.
// Asignación de terminal vigente (D4: terminal ligada a caja con flag).
// La cajita jamás resuelve config por tenant fuera de esta ruta.
public record PointConnectionInfo(
    bool Habilitado,
    string Ambiente,  // "sandbox" u otro valor de modo/ambiente
    string VendedorId,
    bool RequiereReconexion,
    bool TerminalActiva = true,
    bool CheckoutActivo = true);

// Flags por tenant que operaciones activa (D4: la opción de terminal
// no nace inferida; se marca al conectar).
public sealed class MercadoPagoEmpresaConfig
{
    /// <summary>
    /// Defaults to false, so a tenant has no terminal until the flag is set explicitly.
    /// PointConnectionInfo defaults both flags to true instead.
    /// </summary>
    public bool TerminalActiva { get; set; }
    // App-approved checkout: habilita el método PIE·C y la ruta de
    // avisos en pago completo por checkout (PIE·C buffet, P1).
    public bool CheckoutActivo { get; set; }

    /// <summary>
    /// Leaves both flags false, for callers that set the properties after construction.
    /// </summary>
    public MercadoPagoEmpresaConfig() { }

    public MercadoPagoEmpresaConfig(bool terminalActiva, bool checkoutActivo)
    {
        TerminalActiva = terminalActiva;
        CheckoutActivo = checkoutActivo;
    }
}

/// <summary>
/// Mode is plain text, not an enum, so compare its values as strings.
/// </summary>
public record PointTerminalInfo(string Id, string Mode);

public record PointAssignment(Guid CajaId, string TerminalId);

// Intento Point visible también para auditoría/caja sin TPV hermana.
public record PointAttemptInfo(
    Guid Id,
    Guid VentaId,
    decimal Importe,
    string TerminalId,
    string Estado,
    string? Error,
    string? Conflicto,
    bool PuedeCancelar,
    bool CancelacionSolicitada,
    string? OrderId,
    string? Referencia,
    string? TransaccionId);

public record PointSaleInfo(Guid Id, string Folio, decimal Total, decimal Saldo, string Estatus);
