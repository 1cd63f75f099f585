using Bunit;

namespace SelneVik.Tests;

/// <summary>The company portal's screens, each through its page of the example host.</summary>
[Collection(nameof(Programa))]
public class PortalTests
{
    [Fact]
    public async Task El_portal_muestra_su_menu_tras_entrar()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        var (_, rutas) = await portal.Entrar("/usuarios");
        rutas.WaitForAssertion(() => Assert.Contains("Portal de empresa", rutas.Markup));
        Assert.NotEmpty(rutas.FindAll("a[href='/turnos']"));
    }
}
