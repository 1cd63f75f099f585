/*
 * Small handlers of the restaurant component that write its checkout, takeout, kitchen display
 * (KDS) and dialog fields, plus predicates that lists use to filter or mark rows. The handlers
 * share the component's fields and hold little logic of their own: a few forward to
 * PropinaCambiada, CashReceivedChanged, AlternarEstadoKds, MarkAllReady or Load, while the
 * predicates compare rows against the stored selection. The value-taking Task handlers finish
 * synchronously, so they fit callbacks that expect a Task.
 */
using Microsoft.AspNetCore.Components;
using SelneVik.Contracts;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;

namespace SelneVik.Shared.Components;

public partial class RestauranteOperativo
{
    private void AlternarNotasClasico()
    {
        mostrarNotasClasico = !mostrarNotasClasico;
    }

    private void ReferenciaSeccionCobroMovil(ElementReference value)
    {
        mobileCheckoutSection = value;
    }

    private void CerrarCobroClasico()
    {
        clasicoCobroAbierto = false;
    }

    private void QuitarPropina()
    {
        PonerPropina(0);
    }

    private Task CambiarPropinaCobro(decimal value)
    {
        // The field is written before PropinaCambiada runs, so that call reads the new tip rather
        // than the previous one.
        propinaCobro = value;
        PropinaCambiada();
        return Task.CompletedTask;
    }

    private void TogglePorComensal()
    {
        cobroPorComensal = !cobroPorComensal;
    }

    private Task CambiarEfectivoRecibido(decimal value)
    {
        // Same order as the tip handler: cashReceived is stored first, then CashReceivedChanged
        // runs against it.
        cashReceived = value;
        CashReceivedChanged();
        return Task.CompletedTask;
    }

    private void CambiarPagoTarjeta(decimal value)
    {
        payCard = value;
    }

    private void CambiarPagoTransferencia(decimal value)
    {
        payTransfer = value;
    }

    private void CambiarCobroMercadoPagoOnline(bool value)
    {
        cobroMercadoPagoOnline = value;
    }

    private void SeleccionarCaja(Guid? value)
    {
        cashboxId = value;
    }

    private bool CajaDisponible(CajaInfo x)
        => x.Estatus == "ABIERTA" || x.Id == configuredCashboxId;

    private bool CajaSeleccionadaCerrada(CajaInfo c)
        => c.Id == cashboxId && c.Estatus != "ABIERTA";

    private bool TakeoutCajaSeleccionada(CajaInfo x)
        => x.Id == cashboxId;

    private void CambiarTakeoutNombre(string value)
    {
        takeoutName = value;
    }

    private void CambiarTakeoutCanal(Guid? value)
    {
        takeoutChannelId = value;
    }

    private bool CanalVisible(CatalogoDetalle x)
        => x.Activo && (!takeoutSoloDelivery || x.EsDelivery);

    private bool KdsTipoVisible(ComandaKds x)
        => kdsTipo == "TODAS" || x.Tipo == kdsTipo;

    private int KdsMinutos(ComandaKds x)
        => kdsOrden == "RECIENTES" ? x.Minutos : -x.Minutos;

    private async Task VolverDesdeKdsAsync()
    {
        await Load(false);
    }

    private void CambiarKdsBusqueda(string value) => kdsBusqueda = value;

    private void CambiarKdsOrden(string value) => kdsOrden = value;

    private void FiltrarPreparacion()
    {
        // Each filter button passes a fixed state name to AlternarEstadoKds.
        AlternarEstadoKds("PREPARACION");
    }

    private void FiltrarRetrasadas()
    {
        AlternarEstadoKds("RETRASADAS");
    }

    private void FiltrarListas()
    {
        AlternarEstadoKds("LISTAS");
    }

    private void CambiarKdsLectura(string value)
    {
        kdsLectura = value;
    }

    private void ReferenciaKdsQr(ElementReference value)
    {
        kdsQrRef = value;
    }

    private void CerrarAvisoCocina()
    {
        kdsAviso = null;
    }

    private void ClearKitchenZone()
    {
        // Clearing uses an empty string, which differs from the "GENERAL" zone set by
        // WholeOrderKitchenZone.
        selectedKitchenZone = "";
    }

    private void WholeOrderKitchenZone()
    {
        selectedKitchenZone = "GENERAL";
    }

    private bool KitchenPdfPending(CocinaLineaDto x)
    {
        // A line counts as pending when its DetalleId is in printPending; the two following
        // predicates perform the same check.
        return printPending.Contains(x.DetalleId);
    }

    private void CambiarZonaSurtido(string value)
    {
        selectedKitchenZone = value;
    }

    private void AbrirConfirmacionMarcarTodo()
    {
        showMarkAllConfirm = true;
    }

    private bool KdsLineaEnPdf(CocinaLineaDto x)
    {
        return printPending.Contains(x.DetalleId);
    }

    private bool CocinaPdfPendiente(CocinaLineaDto x)
    {
        return printPending.Contains(x.DetalleId);
    }

    private void CerrarConfirmacionMarcarTodo()
    {
        showMarkAllConfirm = false;
    }

    private void CancelarConfirmacionMarcarTodo()
    {
        // Cancelling and closing both just hide the dialog without running MarkAllReady.
        showMarkAllConfirm = false;
    }

    private async Task ConfirmarMarcarTodoListoAsync()
    {
        await MarkAllReady();
    }

    private void AbrirConfirmacionEntregarUltima()
    {
        showDeliverAllConfirm = true;
    }

    private void CerrarConfirmacionEntregarUltima()
    {
        showDeliverAllConfirm = false;
    }

    private void CancelarConfirmacionEntregarUltima()
    {
        showDeliverAllConfirm = false;
    }

    private bool SucursalSeleccionada(Sucursal x)
        => x.Id == branchId;

    private bool SucursalActual(Sucursal x)
        => x.Id == branchId;

    private bool SucursalGuardada(Sucursal x)
        => x.Id == branchId;

    private bool SucursalDisponible(Sucursal x)
        => x.Id == branchId;

    private void CerrarPropinaCortesia()
    {
        productoCortesia = null;
    }

    private decimal CapturaPendientePropina(ComandaLineaDto line)
    {
        // Quantity of the line not yet allocated, floored at zero: Cantidad 3 with allocations 1
        // and 1.5 gives 0.5, and allocations summing to 4 give 0.
        return Math.Max(0m, line.Cantidad - AllocationFor(line.Id).Sum());
    }

    private async Task ActualizarCatalogoLocalAsync()
    {
        // Any exception from the sync is swallowed, so a failed sync leaves no error for the
        // caller.
        try
        {
            await Api.SincronizarRestauranteLocal(false, null);
        }
        catch
        {
        }
    }

    private async Task VerificarPedidosQrAsync()
    {
        // While any save, send or add is running, the reload is only flagged in refreshQueued and
        // no load happens now.
        if (busy || addingProduct || movilGuardando || movilEnviando)
        {
            refreshQueued = true;
            return;
        }

        // The timestamp is taken before Load, so it marks when the check started.
        ultimaReconciliacionQr = DateTime.UtcNow;
        await Load(false);
    }

    private bool CategoriaSeleccionada(CategoriaVendible c)
    {
        return c.Id == productCategoryId;
    }

    private bool Seleccionada(ComandaDto x)
    => x.Id == selectedOrder!.Id;

    private bool Activa(MesaRestauranteDto x)
        => x.Id == selectedTable!.Id;

    private bool SesionActual(MesaRestauranteDto x)
        => x.Id == selectedOrder!.MesaId!.Value;

    public sealed record BorradoresMovilGuardados(
        PedidoMovilRestaurante? Actual,
        List<PedidoMovilRestaurante> Otros);

    private sealed record AvisoProductoAgregado(
        Guid ProductoId,
        string Nombre,
        decimal Cantidad,
        string Mesa,
        bool Borrador,
        long Secuencia = 0);

    /// <summary>
    /// The account the tablet should point at: a table account (OrderId) or one without a table
    /// (IndependienteId).
    /// </summary>
    private sealed class SelectorTablet
    {
        public Guid? OrderId { get; set; }
        public Guid? IndependienteId { get; set; }
    }

    private sealed record ComandaKds(
        Guid ComandaId,
        string Cuenta,
        string Numero,
        string Tipo,
        string Estado,
        int Minutos,
        List<CocinaLineaDto> Lineas);
}
