/*
 * Suggests an upgrade: the cheapest qualifying catalog plan of the current plan's Tipo; for POS it
 * falls back to RESTAURANTE. It returns null when there is no current plan or no match.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelneVik.Contracts.Facturacion;
public static class RecomendacionPaquete
{
    public static PlanComercial? Siguiente(PlanComercial? actual, IEnumerable<PlanComercial> catalogo)
    {
        if (actual is null) return null;
        // A plan qualifies if it is active, publicly sold and pricier, has no lower MaxCajas or
        // MaxSucursales, and contains every current module by Id.
        var candidatos = catalogo.Where(p => p.Id != actual.Id && p.Activo && p.VentaPublica && p.PrecioMensual > actual.PrecioMensual && p.MaxCajas >= actual.MaxCajas && p.MaxSucursales >= actual.MaxSucursales && actual.ModulosIncluidos.All(m => p.ModulosIncluidos.Any(n => n.Id == m.Id))).OrderBy(p => p.PrecioMensual).ThenBy(p => p.MaxCajas).ThenBy(p => p.Nombre).ToList();
        var mismaFamilia = candidatos.FirstOrDefault(p => p.Tipo == actual.Tipo);
        if (mismaFamilia is not null) return mismaFamilia;
        return actual.Tipo == "POS" ? candidatos.FirstOrDefault(p => p.Tipo == "RESTAURANTE") : null;
    }
}
