/*
 * Runs a platform administrator's whole session through the example portal host: signing in with
 * the platform account, choosing the seeded company, then working through its modules, Groq key,
 * company data, users, a stamp request and the PAC settings on one rendered Rutas tree. Each step
 * waits for the screen's own message before the next, since actions finish and render
 * asynchronously, and some results are also checked in the host's data. The helpers wrap each
 * field change in WaitForAssertion so it retries until the field has rendered.
 */
using SelneVik.Portal;

namespace SelneVik.Tests;

/// <summary>The platform administration, signed in through Acceso in the example portal host.</summary>
[Collection(nameof(Programa))]
public class PlataformaTests
{
    /// <summary>
    /// Passed to Entrar to sign in as the platform administrator instead of the default user the
    /// other tests get.
    /// </summary>
    const string Plataforma = "plataforma@selnevik.test", PlataformaPassword = "Plataforma#2026";

    /// <summary>
    /// The platform administrator picks the seeded company, has a module change refused, saves, tests
    /// and removes its Groq key, edits its data, creates a user for it, authorises its stamp request
    /// and sees the balance grow, and saves and tests the Facturama settings.
    /// </summary>
    [Fact]
    public async Task La_plataforma_administra_la_empresa_sus_timbres_y_el_pac()
    {
        await using var portal = await PortalEjemplo.Iniciar();
        var (_, p) = await portal.Entrar("/", Plataforma, PlataformaPassword);
        // Retried until the select has rendered; every later step works on the company chosen
        // here.
        p.WaitForAssertion(() => p.Find("select").Change(portal.Datos.Empresa.Id.ToString()));
        // 38 is the seeded balance, the baseline for the authorised request below, which brings it
        // to 138, so 100 stamps are credited.
        p.WaitForAssertion(() => Assert.Contains("Timbres disponibles: 38", p.Find(".timbres-empresa").TextContent));

        p.WaitForAssertion(() => Assert.Contains("Restaurante", p.Find(".company-module-group").TextContent));
        Pulsar(p, "Conceder acceso");
        // The button is answered with this exact message, so the module does not change from this
        // screen.
        p.WaitForAssertion(() => Assert.Equal("Turnos no se concede ni se retira desde aquí: la empresa lo contrata desde su suscripción.", p.Find(".company-modules-error").TextContent));

        Escribir(p, ".groq-company-form input", "gsk_prueba1234");
        Pulsar(p, "Guardar clave");
        // Only the last four characters of the saved key are shown: 1234 from gsk_prueba1234.
        p.WaitForAssertion(() => Assert.Contains("Clave propia · termina en 1234", p.Find(".groq-company").TextContent));
        Pulsar(p, "Probar clave");
        p.WaitForAssertion(() => Assert.Contains("Groq aceptó la clave que termina en 1234.", p.Find(".groq-company").TextContent));
        Pulsar(p, "Quitar clave propia");
        p.WaitForAssertion(() => Assert.Contains("Sin clave propia", p.Find(".groq-company").TextContent));

        Escribir(p, "input[autocomplete=organization]", "Cocina Doña Lupe");
        // The company form is the one holding the organization field; submitting is retried until
        // that form exists.
        p.WaitForAssertion(() => p.FindAll("form").Single(f => f.QuerySelector("input[autocomplete=organization]") != null).Submit());
        p.WaitForAssertion(() => Assert.Contains("Cambios guardados y verificados.", p.Markup));
        // The new name is confirmed in the host's data as well as in the page.
        Assert.Equal("Cocina Doña Lupe", portal.Datos.Empresa.Nombre);

        // The screen itself refuses a user with neither web nor POS access.
        Escribir(p, ".user-create input", "Rosa Mesera");
        Escribir(p, ".user-create input[type=email]", "rosa@selnevik.test");
        Marcar(p, "Acceso al Portal Web", false);
        Marcar(p, "Acceso al POS de escritorio", false);
        Escribir(p, ".user-create input[type=password]", "Rosa#2026mesera");
        p.WaitForAssertion(() => p.Find(".user-create form").Submit());
        p.WaitForAssertion(() => Assert.Equal("Habilita al menos un acceso.", p.Find(".users-page [role=alert]").TextContent));
        // One access is enough for the form to accept the user, and the password is set again
        // before the second submit.
        Marcar(p, "Acceso al POS de escritorio", true);
        Escribir(p, ".user-create input[type=password]", "Rosa#2026mesera");
        p.WaitForAssertion(() => p.Find(".user-create form").Submit());
        p.WaitForAssertion(() => Assert.Contains("rosa@selnevik.test", p.Find(".users-page table").TextContent));

        Pulsar(p, "Revisar");
        Escribir(p, ".stamp-dialog input[maxlength]", "SPEI 4471");
        // Escribir passes any value to Change, so the confirmation checkbox is ticked with true.
        Escribir(p, ".stamp-dialog input[type=checkbox]", true);
        Pulsar(p, "Autorizar y acreditar");
        p.WaitForAssertion(() => Assert.Contains("Solicitud autorizada y timbres acreditados.", p.Find(".stamps-admin").TextContent));
        Pulsar(p, "Actualizar saldo");
        p.WaitForAssertion(() => Assert.Contains("Timbres disponibles: 138", p.Find(".timbres-empresa").TextContent));

        // The provider toggle is saved on its own, as its message shows, before the Facturama form
        // is filled in.
        p.WaitForAssertion(() => p.Find(".pac-provider .pac-toggle").Click());
        p.WaitForAssertion(() => Assert.Contains("Configuración de Fiscalisto guardada.", p.Find(".pac-settings").TextContent));
        Escribir(p, ".pac-form input[autocomplete=username]", "pac@selnevik.test");
        Escribir(p, ".pac-form input[type=password]", "Facturama#2026");
        // The value false selects production, which the provider then reports as Producción, and
        // the select still holds false after saving.
        Escribir(p, ".pac-form select", "false");
        p.WaitForAssertion(() => p.Find(".pac-form").Submit());
        p.WaitForAssertion(() => Assert.Contains("Habilitado · Producción", p.Find(".pac-provider").TextContent));
        Assert.Equal("false", p.Find(".pac-form select").GetAttribute("value"));
        Pulsar(p, "Probar");
        p.WaitForAssertion(() => Assert.Contains("Facturama aceptó al usuario pac@selnevik.test. Ambiente: Producción.", p.Find(".pac-settings").TextContent));
    }

    /// <summary>Changes a field once the screen shows it, again if a render replaced it meanwhile.</summary>
    static void Escribir(IRenderedComponent<Rutas> p, string campo, object valor) => p.WaitForAssertion(() => p.Find(campo).Change(valor));

    /// <summary>
    /// Sets the input inside the first label whose text contains the given words, so a label
    /// containing another label's text would be picked instead; retried until that label has
    /// rendered.
    /// </summary>
    static void Marcar(IRenderedComponent<Rutas> p, string etiqueta, bool valor) =>
        p.WaitForAssertion(() => p.FindAll("label").First(l => l.TextContent.Contains(etiqueta)).QuerySelector("input")!.Change(valor));
}
