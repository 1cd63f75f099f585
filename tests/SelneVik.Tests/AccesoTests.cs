namespace SelneVik.Tests;

[Collection(nameof(Programa))]
public class AccesoTests
{
    /// <summary>
    /// The unpaid company: signing in through Acceso's form leads to the subscription page (plans,
    /// unpaid state) and the Sincronización page, nothing else; a wrong password shows the server's text
    /// and leaves no session nor bearer header, the right one sets both.
    /// </summary>
    [Fact]
    public async Task Sin_pago_el_acceso_lleva_a_la_suscripcion_y_a_sincronizacion()
    {
        await using var programa = await Programa.Iniciar(pagada: false);
        var ctx = programa.Pantalla();
        var routes = ctx.Render<Routes>();
        var api = ctx.Services.GetRequiredService<PosApiClient>();

        Formulario(ctx, Admin, "otra");
        await routes.Find("form[data-priteria-login]").SubmitAsync();
        routes.WaitForAssertion(() => Assert.Contains("Correo o contraseña incorrectos.", routes.Markup));
        Assert.Null(api.Sesion);
        Assert.Null(api.RealtimeAccessToken);

        Formulario(ctx, Admin, AdminPassword);
        await routes.Find("form[data-priteria-login]").SubmitAsync();
        routes.WaitForAssertion(() =>
        {
            Assert.Contains("SIN PAGO REGISTRADO", routes.Markup);
            Assert.Contains("Puedes enviar las ventas realizadas dentro de tu permiso local previo", routes.Markup);
        }, Espera);
        Assert.Empty(routes.FindAll("form[data-priteria-login]"));
        Assert.Equal(api.Sesion!.Token, api.RealtimeAccessToken);
    }
}
