using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;

namespace SelneVik.Shared.Components;

// Bloque de beneficios del marketing de PRITERIA IQ (landing).
public partial class PriteriaIqBeneficios
{
    [Inject] private PosApiClient Api { get; set; } = null!;
}
