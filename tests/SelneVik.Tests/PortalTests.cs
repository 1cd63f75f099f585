/*
 * Exercises the company portal's user, shift and company screens through the example host, each
 * test starting its own PortalEjemplo so its data changes stay inside it. Entrar signs in and
 * renders a route; the same Rutas tree is then moved with Ir, and a second Entrar gives a fresh
 * render that proves a change was stored, not just shown. CrearUsuario is the shared way to fill
 * and submit the new-user form.
 */
using SelneVik.Portal;

namespace SelneVik.Tests;

/// <summary>The company portal's screens, each through its page of the example host.</summary>
[Collection(nameof(Programa))]
public class PortalTests
{
    [Fact]
    public async Task El_administrador_crea_un_usuario_publica_un_turno_y_guarda_los_datos_de_la_empresa()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        // TURNOS is contracted in the host's data before signing in, so the /turnos screen used
        // below is available to this company.
        portal.Datos.ContratarModulo("TURNOS");
        var (_, rutas) = await portal.Entrar("/usuarios");
        await CrearUsuario(rutas, "Ana Portal", "ana@selnevik.test");
        rutas.WaitForAssertion(() => Assert.Contains("ana@selnevik.test", rutas.Find("table").TextContent));
        // Signing in as the new user with the password CrearUsuario gave it shows the account
        // works.
        await portal.Entrar("/usuarios", "ana@selnevik.test", "Ana#2026portal");

        Ir(rutas, "/turnos");
        Pulsar(rutas, "+ Programar turno");
        await rutas.InvokeAsync(() =>
        {
            // The first select takes a user id and the second a branch id.
            rutas.FindAll(".shift-editor select")[0].Change(portal.Datos.Usuarios[1].Id.ToString());
            rutas.FindAll(".shift-editor select")[1].Change(portal.Datos.Sucursales[0].Id.ToString());
            // As the browser sends a time field's change: with seconds.
            rutas.FindAll(".shift-editor input[type=time]")[0].Change("09:30:00");
            rutas.FindAll(".shift-editor input[type=time]")[1].Change("18:00:00");
            // The four changes and the submit run in one InvokeAsync on the renderer's dispatcher,
            // so they all act on the same rendered elements.
            return rutas.Find(".shift-editor form").SubmitAsync();
        });
        // The seconds sent by the time fields are gone from the range shown for the day.
        rutas.WaitForAssertion(() => Assert.Contains("09:30 — 18:00", rutas.Find(".shift-day").TextContent));
        Pulsar(rutas, "Publicar horarios validados");
        rutas.WaitForAssertion(() => Assert.Contains("Publicado ·", rutas.Find(".shift-person").TextContent));

        Ir(rutas, "/empresa");
        rutas.WaitForElement("main form");
        await rutas.InvokeAsync(() =>
        {
            rutas.Find("input[autocomplete=organization]").Change("Abarrotes Lupita");
            rutas.Find("input[type=tel]").Change("33 1234 5678");
            return rutas.Find("main form").SubmitAsync();
        });
        rutas.WaitForAssertion(() => Assert.Contains("Cambios guardados y verificados", rutas.Markup));
        // A fresh sign-in renders the company page again, so these values come from what was
        // stored rather than from the edited form.
        var (_, otra) = await portal.Entrar("/empresa");
        otra.WaitForAssertion(() => Assert.Equal(("Abarrotes Lupita", "33 1234 5678"),
            (otra.Find("input[autocomplete=organization]").GetAttribute("value"), otra.Find("input[type=tel]").GetAttribute("value"))));
    }

    [Fact]
    public async Task Un_usuario_necesita_correo_y_lugar_en_el_plan()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        var (_, rutas) = await portal.Entrar("/usuarios");
        await CrearUsuario(rutas, "Sin Correo", "");
        rutas.WaitForAssertion(() => Assert.Equal("Escribe el correo del usuario.", rutas.Find("[role=alert]").TextContent));

        // The host's data is locked while the cap is set to 2 users per branch, as the host may be
        // reading it at the same time.
        lock (portal.Datos) portal.Datos.Empresa.UsuariosPorSucursal = 2;
        var (_, lleno) = await portal.Entrar("/usuarios");
        lleno.WaitForAssertion(() => Assert.Contains("2 de 2 usuarios", lleno.Markup));
        // A full plan disables the create fieldset instead of waiting to refuse a submit.
        Assert.True(lleno.Find("fieldset.user-create").HasAttribute("disabled"));
    }

    /// <summary>
    /// Every user made here gets the password Ana#2026portal, and an empty email is passed through
    /// unchanged to reach the missing-email message.
    /// </summary>
    static Task CrearUsuario(IRenderedComponent<Rutas> rutas, string nombre, string email)
    {
        // The form takes a submit once the list and the capacity have loaded.
        rutas.WaitForAssertion(() => Assert.Contains("usuarios disponibles", rutas.Markup));
        // The returned task completes once the submit handler has run, so callers can await it
        // before checking the page.
        return rutas.InvokeAsync(() =>
        {
            rutas.Find(".user-create input[maxlength='150']").Change(nombre);
            rutas.Find(".user-create input[type=email]").Change(email);
            rutas.Find(".user-create input[type=password]").Change("Ana#2026portal");
            return rutas.Find(".user-create form").SubmitAsync();
        });
    }
}
