namespace SelneVik.Shared.Components.Clientes;

public sealed partial class Alertas
{
}
