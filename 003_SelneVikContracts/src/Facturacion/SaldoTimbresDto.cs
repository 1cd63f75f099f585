/*
 * A company's stamp counts by state, plus an optional validity end.
 */
using System;

namespace SelneVik.Contracts.Facturacion;

public sealed record SaldoTimbresDto(Guid EmpresaId, int Asignados, int Consumidos, int Reservados, int Disponibles, DateTime? VigenciaHasta);
