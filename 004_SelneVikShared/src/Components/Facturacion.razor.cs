/*
 * Partial Blazor component class adding one private boolean field, initially false.
 */
using SelneVik.Contracts.Facturacion;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

public partial class Facturacion : ComponentBase
{
    private bool regresoConciliado;
}
