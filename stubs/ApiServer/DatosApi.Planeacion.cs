// Stand-in for the API server's data: a product's profitability for planning — its cost per unit
// (the stand-in holds no recipes, so the product's own cost in the catalogue) plus the additional
// variable costs saved for it in a warehouse, its margin against its price, the period's result
// from the sales held, and the result of a proposed price.
using SelneVik.Contracts.Planeacion;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

public sealed partial class DatosApi
{
    static readonly CanalFormula[] CanalesFormula =
        [new("POS", "Punto de venta"), new("MESA", "Restaurante en mesa"), new("LLEVAR", "Para llevar"), new("QR_RECOGER", "QR para recoger")];

    /// <summary>Warehouse and product → the additional variable costs last saved for it.</summary>
    readonly Dictionary<(Guid Almacen, Guid Producto), List<CostoVariableFormula>> costosFormula = [];

    public AlmacenInfo AlmacenVisible(Guid id, UsuarioDatos usuario) =>
        Almacenes.FirstOrDefault(a => a.Id == id && a.Activo && (usuario.PuedeVerTodasSucursales || a.SucursalId == usuario.SucursalId))
        ?? throw new KeyNotFoundException("El almacén no existe o no pertenece a tu sucursal.");

    /// <summary>The channel a sale came through: a pick-up order, a restaurant account (to go or at a table) or the POS.</summary>
    string CanalVenta(VentaPosDatos v) =>
        v.PedidoId != null ? "QR_RECOGER"
        : v.Venta.ComandaId is { } id ? Comandas.FirstOrDefault(c => c.Cuenta.Id == id)?.Cuenta.TipoAtencion == "PARA_LLEVAR" ? "LLEVAR" : "MESA"
        : "POS";

    /// <summary>A ticket line's amount without VAT, after its discounts, as the sale worked it out.</summary>
    static decimal Neto(TicketLinea l) => Math.Max(0m, Math.Round(l.Cantidad * l.Precio, 2) - l.Descuento);

    /// <summary>
    /// The saved additional costs of a channel for the units given: a fixed amount per unit, or a
    /// percentage of the amount without VAT or of the total; those already in the formula are left out.
    /// </summary>
    static decimal Adicionales(List<CostoVariableFormula> costos, string canal, decimal unidades, decimal neto, decimal total) =>
        costos.Where(c => !c.IncluidoEnFormula && (string.IsNullOrEmpty(c.Canal) || c.Canal == canal))
            .Sum(c => c.Tipo == "PORCENTAJE" ? (c.BasePorcentaje == "TOTAL" ? total : neto) * c.Importe / 100 : c.Importe * unidades);

    /// <summary>
    /// The product's costing now and its result over the period's sales (not cancelled, of the branch
    /// and channel asked for), by branch and channel. Sales keep no cost, so the period is costed at
    /// today's costs.
    /// </summary>
    public RentabilidadFormulaDto Rentabilidad(Guid almacenId, ConsultaRentabilidad q, UsuarioDatos usuario)
    {
        var almacen = AlmacenVisible(almacenId, usuario);
        var p = Productos.FirstOrDefault(x => x.Id == q.ProductoId) ?? throw new KeyNotFoundException("El producto no existe.");
        var costos = costosFormula.GetValueOrDefault((almacen.Id, p.Id)) ?? [];
        var publico = Math.Round(p.Precio * (1 + p.TasaIva), 2);
        var actual = new CosteoFormulaActual
        {
            PrecioPublico = publico, PrecioNeto = p.Precio, TasaIva = p.TasaIva, CostoIngredientes = p.Costo,
            OtrosCostos = Math.Round(Adicionales(costos, q.CanalEscenario, 1, p.Precio, publico), 4),
            Ingredientes = [new IngredienteCosteFormula(p.Id, p.Nombre, Unidad(p), 1, p.Costo, p.Costo, "Costo del catálogo")]
        };
        actual.CostoVariableTotal = actual.CostoIngredientes + actual.OtrosCostos;
        actual.ContribucionUnitaria = actual.PrecioNeto - actual.CostoVariableTotal;
        actual.MargenPorcentaje = actual.PrecioNeto > 0 ? Math.Round(actual.ContribucionUnitaria / actual.PrecioNeto * 100, 2) : null;
        var lineas = VentasVisibles(usuario, q.SucursalId, q.Desde.Date, q.Hasta.Date).Where(v => q.Canal == null || CanalVenta(v) == q.Canal)
            .SelectMany(v => v.Ticket.Lineas.Where(l => l.Producto == p.Nombre).Select(l => (Venta: v, Linea: l))).ToList();
        ResultadoPeriodoFormula Resultado(IEnumerable<(VentaPosDatos Venta, TicketLinea Linea)> grupo) => new()
        {
            UnidadesVendidas = grupo.Sum(x => x.Linea.Cantidad), IngresosNetos = grupo.Sum(x => Neto(x.Linea)),
            CostoIngredientes = grupo.Sum(x => x.Linea.Cantidad * p.Costo),
            OtrosCostos = Math.Round(grupo.Sum(x => Adicionales(costos, CanalVenta(x.Venta), x.Linea.Cantidad, Neto(x.Linea), x.Linea.Importe)), 2),
            LineasEstimadas = grupo.Count()
        };
        return new RentabilidadFormulaDto
        {
            ProductoId = p.Id, AlmacenId = almacen.Id, Producto = p.Nombre, ZonaHoraria = ZonaEmpresa.Id, CanalEscenario = q.CanalEscenario,
            Sucursales = Sucursales.Where(s => s.Activa && (usuario.PuedeVerTodasSucursales || s.Id == usuario.SucursalId)).Select(s => new SucursalRentabilidad(s.Id, s.Nombre)).ToList(),
            Precios = [new PrecioFormula(null, "Catálogo general", p.Precio)], Desde = q.Desde, Hasta = q.Hasta, Canales = [.. CanalesFormula],
            Actual = actual, Periodo = Resultado(lineas), CostosAdicionales = costos,
            Comparaciones = lineas.GroupBy(x => (x.Venta.SucursalId, Canal: CanalVenta(x.Venta))).Select(g => new ComparacionRentabilidad(g.Key.SucursalId,
                Sucursales.FirstOrDefault(s => s.Id == g.Key.SucursalId)?.Nombre ?? "", g.Key.Canal, CanalesFormula.First(c => c.Clave == g.Key.Canal).Nombre, Resultado(g))).ToList(),
            Advertencias =
            [
                "El producto no tiene fórmula registrada: su costo por unidad es el costo del catálogo.",
                "Las ventas no guardan su costo: el periodo se costea con los costos de hoy.",
                "Es la contribución antes de gastos fijos; no es la utilidad neta."
            ]
        };
    }

    /// <summary>Saves a product's additional variable costs in a warehouse, each with its concept and a non-negative amount (a percentage up to 100).</summary>
    public void GuardarCostosFormula(Guid almacenId, GuardarCostosFormula g, UsuarioDatos usuario)
    {
        var almacen = AlmacenVisible(almacenId, usuario);
        if (Productos.All(p => p.Id != g.ProductoId)) throw new KeyNotFoundException("El producto no existe.");
        if (g.Costos.Any(c => string.IsNullOrWhiteSpace(c.Concepto) || c.Importe < 0 || c.Tipo == "PORCENTAJE" && c.Importe > 100))
            throw new InvalidOperationException("Cada costo necesita su concepto y un importe no negativo; un porcentaje no pasa de 100.");
        costosFormula[(almacen.Id, g.ProductoId)] = g.Costos;
    }

    /// <summary>
    /// The period's result against a proposed price over the units assumed (the period's, changed by
    /// the percentage given, or the units given), at today's cost per unit or the one assumed; and the
    /// units that would keep the period's contribution, when the proposed unit contribution is positive.
    /// </summary>
    public SimulacionFormulaDto SimularFormula(Guid almacenId, SolicitudSimulacionFormula s, UsuarioDatos usuario)
    {
        if (s.PrecioPublicoPropuesto <= 0 || s.UnidadesProyectadas < 0 || s.CostoVariableHipotetico < 0 || s.VariacionUnidadesPorcentaje < -100)
            throw new InvalidOperationException("Indica un precio mayor a cero, y unidades y costos no negativos.");
        var r = Rentabilidad(almacenId, s.Consulta, usuario);
        var neto = s.PrecioPublicoPropuesto / (1 + r.Actual.TasaIva);
        var unidades = s.UnidadesProyectadas ?? Math.Round(r.Periodo.UnidadesNetas * (1 + s.VariacionUnidadesPorcentaje / 100), 4);
        var costo = s.CostoVariableHipotetico ?? r.Actual.CostoIngredientes + Adicionales(r.CostosAdicionales, r.CanalEscenario, 1, neto, s.PrecioPublicoPropuesto);
        var contribucion = Math.Round(neto - costo, 2);
        decimal? objetivo = r.Periodo.Contribucion > 0 && contribucion > 0 ? Math.Ceiling(r.Periodo.Contribucion / contribucion) : null;
        return new SimulacionFormulaDto
        {
            Actual = new() { PrecioPublico = r.Actual.PrecioPublico, Unidades = r.Periodo.UnidadesNetas, IngresoNeto = r.Periodo.IngresosNetos, CostoVariableTotal = r.Periodo.CostoVariableTotal },
            Propuesto = new() { PrecioPublico = s.PrecioPublicoPropuesto, Unidades = unidades, IngresoNeto = Math.Round(neto * unidades, 2), CostoVariableTotal = Math.Round(costo * unidades, 2) },
            ContribucionUnitariaPropuesta = contribucion, UnidadesParaConservarContribucion = objetivo, UnidadesQuePuedeReducir = r.Periodo.UnidadesNetas - objetivo,
            Advertencias =
            [
                s.CostoVariableHipotetico is null ? "El costo por unidad es el de hoy." : "El costo por unidad es el hipotético que indicaste.",
                "Las unidades son el supuesto elegido: cambiar el precio puede cambiar la demanda.",
                "El precio del catálogo no cambia."
            ]
        };
    }
}
