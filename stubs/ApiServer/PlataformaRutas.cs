// Stand-in API server: the platform administration (api/plataforma/*), for platform-administrator
// sessions only: the companies, a company's branches, modules (read only: no route contracts one),
// own Groq key and stamp balance, the stamp requests and packages, and the stamping providers'
// general settings. The outside services these screens reach (Groq, Facturama, Fiscalisto,
// Ipsofactura) are plain stand-ins here that answer from the saved settings.
using SelneVik.Contracts;
using SelneVik.Contracts.Facturacion;
using SelneVik.Shared.Dto;

namespace SelneVik.ApiServer;

/// <summary>
/// A filter on the whole group checks the caller with EsAdminPlataforma under the DatosApi lock and
/// answers 403 SOLO_PLATAFORMA to anyone else, so no handler runs for a company session. Every
/// handler then runs through Hacer, and routes that take a company id call Empresa first, so an
/// unknown id throws before anything is read or changed. Saved provider keys pass through Llave,
/// where a null result keeps the stored key. Each connection test goes through Faltantes, which
/// names every missing setting in one message joined by "y".
/// </summary>
public static class PlataformaRutas
{
    const string ModeloGroq = "llama-3.3-70b-versatile";

    public static void MapPlataforma(this IEndpointRouteBuilder app)
    {
        var p = app.MapGroup("api/plataforma").AddEndpointFilter(async (contexto, siguiente) =>
        {
            var datos = contexto.HttpContext.RequestServices.GetRequiredService<DatosApi>();
            bool admin;
            lock (datos) admin = datos.EsAdminPlataforma(contexto.HttpContext.Usuario());
            return admin ? await siguiente(contexto)
                : Licencia.Error(StatusCodes.Status403Forbidden, "SOLO_PLATAFORMA", "Esta sección es solo para la administración de la plataforma.");
        });

        p.MapGet("empresas", (DatosApi datos) => Hacer(datos, () => new List<EmpresaInfo> { new()
        {
            Id = datos.Empresa.Id, Nombre = datos.Empresa.Nombre, Rfc = datos.Empresa.Rfc, ModoPrueba = datos.Empresa.ModoPrueba, Activa = true,
            PlanId = datos.Empresa.PlanId, Plan = datos.PlanEmpresa?.Nombre, AccesoHasta = datos.PagadaHasta,
            EstadoPago = datos.LicenciaVigente ? "PAGADO" : "SIN PAGO REGISTRADO", EstadoAcceso = datos.LicenciaVigente ? "VIGENTE" : "SIN LICENCIA"
        } }));
        p.MapGet("empresas/{id:guid}/sucursales", (Guid id, DatosApi datos) => Hacer(datos, () => Empresa(datos, id).Sucursales.ToList()));

        p.MapGet("empresas/{id:guid}/modulos", (Guid id, DatosApi datos) => Hacer(datos, () => Empresa(datos, id).Modulos.Where(m => m.Activo)
            .Select(m => new ModuloEmpresaInfo(m.Id, m.Clave, m.Nombre, m.Descripcion, datos.IncluidoEnPlan(m.Clave), datos.ModulosContratados.Contains(m.Clave), null, null)).ToList()));
        // Modules come with the plan or are contracted by the company itself: no grant from here.
        p.MapPut("empresas/{id:guid}/modulos/{clave}", (Guid id, string clave, DatosApi datos) => Hacer(datos, () =>
        {
            var m = Empresa(datos, id).Modulos.FirstOrDefault(x => string.Equals(x.Clave, clave, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("El módulo no existe.");
            throw new InvalidOperationException($"{m.Nombre} no se concede ni se retira desde aquí: la empresa lo contrata desde su suscripción.");
        }));

        p.MapGet("empresas/{id:guid}/iq/groq", (Guid id, DatosApi datos) => Hacer(datos, () => Groq(Empresa(datos, id))));
        p.MapPut("empresas/{id:guid}/iq/groq", (Guid id, GuardarClaveGroqEmpresa r, DatosApi datos) => Hacer(datos, () =>
        {
            Empresa(datos, id);
            if (string.IsNullOrWhiteSpace(r.ApiKey)) throw new ArgumentException("Escribe la clave de Groq.");
            if (r.ApiKey.Trim().Length > 200) throw new ArgumentException("La clave de Groq no puede pasar de 200 caracteres.");
            datos.ClaveGroq = r.ApiKey.Trim();
            datos.ClaveGroqActualizada = DateTime.UtcNow;
            return Groq(datos);
        }));
        p.MapDelete("empresas/{id:guid}/iq/groq", (Guid id, DatosApi datos) => Hacer(datos, () =>
        {
            Empresa(datos, id).ClaveGroq = null;
            datos.ClaveGroqActualizada = null;
            return Groq(datos);
        }));
        // The Groq stand-in takes a key of its format (gsk_…) and refuses any other.
        p.MapPost("empresas/{id:guid}/iq/groq/probar", (Guid id, DatosApi datos) => Hacer(datos, () =>
        {
            var clave = Empresa(datos, id).ClaveGroq ?? throw new InvalidOperationException("La empresa no tiene clave propia de Groq: guárdala antes de probarla.");
            // Only the gsk_ prefix is checked and no request goes out, so any made-up key with
            // that prefix passes here; the real Groq service accepts only a key it actually issued
            // and that is still active.
            return clave.StartsWith("gsk_", StringComparison.Ordinal)
                ? new GroqConnectionTestResult(true, true, ModeloGroq, $"Groq aceptó la clave que termina en {clave[^4..]}.")
                : new GroqConnectionTestResult(true, false, ModeloGroq, "Groq rechazó la clave: las claves de Groq empiezan con gsk_.");
        }));

        p.MapGet("empresas/{id:guid}/timbres", (Guid id, DatosApi datos) => Hacer(datos, () => Empresa(datos, id).SaldoTimbres()));
        p.MapPost("empresas/{id:guid}/solicitudes-timbres/{solicitud:guid}/resolver", (Guid id, Guid solicitud, ResolverSolicitudTimbresRequest r, DatosApi datos) =>
            Hacer(datos, () => { Empresa(datos, id).ResolverSolicitudTimbres(solicitud, r); return new { }; }));
        p.MapGet("timbres/solicitudes", (string? estado, DatosApi datos) => Hacer(datos, () => datos.SolicitudesTimbres
            .Where(s => estado is null or "TODAS" || s.Estado == estado).OrderByDescending(s => s.CreadoEn)
            .Select(s => new SolicitudTimbresAdminInfo(datos.Empresa.Id, datos.Empresa.Nombre,
                new SolicitudTimbresInfo(s.Id, s.Cantidad, s.Estado, s.NotaCliente, s.NotaAdmin, s.CreadoEn, s.ResueltaEn),
                datos.PaquetesTimbres.FirstOrDefault(x => x.Id == s.PaqueteId))).ToList()));
        p.MapGet("timbres/paquetes", (DatosApi datos) => Hacer(datos, () => datos.PaquetesTimbres.ToList()));
        p.MapPut("timbres/paquetes/{id:guid}", (Guid id, PaqueteTimbresInfo r, DatosApi datos) =>
            Hacer(datos, () => { datos.GuardarPaqueteTimbres(id, r); return new { }; }));

        var c = p.MapGroup("configuracion");
        c.MapGet("pac-facturama", (DatosApi datos) => Hacer(datos, () => new ConfiguracionPacFacturama
        {
            Usuario = datos.Pac.FacturamaUsuario, PasswordConfigurado = datos.Pac.FacturamaPassword != null,
            Configurado = datos.Pac.FacturamaUsuario.Length > 0 && datos.Pac.FacturamaPassword != null, Sandbox = datos.Pac.FacturamaSandbox
        }));
        // An empty password keeps the saved one.
        c.MapPut("pac-facturama", (GuardarConfiguracionPacFacturama r, DatosApi datos) => Hacer(datos, () =>
        {
            if (string.IsNullOrWhiteSpace(r.Usuario) || r.Usuario.Trim().Length > 254) throw new ArgumentException("Escribe el usuario de Facturama (hasta 254 caracteres).");
            if (!string.IsNullOrEmpty(r.Password) && r.Password.Length is < 8 or > 300) throw new ArgumentException("La contraseña de Facturama debe tener entre 8 y 300 caracteres.");
            datos.Pac.FacturamaUsuario = r.Usuario.Trim();
            datos.Pac.FacturamaSandbox = r.Sandbox;
            if (!string.IsNullOrEmpty(r.Password)) datos.Pac.FacturamaPassword = r.Password;
            return new { };
        }));
        c.MapPost("pac-facturama/probar", (DatosApi datos) => Hacer(datos, () =>
        {
            var pac = datos.Pac;
            Faltantes("Facturama", (pac.FacturamaHabilitado, "habilitarlo"), (pac.FacturamaUsuario.Length > 0, "el usuario"), (pac.FacturamaPassword != null, "la contraseña"));
            return new PruebaPacFacturama(true, $"Facturama aceptó al usuario {pac.FacturamaUsuario}.", pac.FacturamaSandbox ? "Pruebas" : "Producción");
        }));

        c.MapGet("pac-fiscalisto", (DatosApi datos) => Hacer(datos, () => new ConfiguracionPacFiscalisto
        {
            TestKeyConfigurada = datos.Pac.FiscalistoTestKey != null, LiveKeyConfigurada = datos.Pac.FiscalistoLiveKey != null,
            FacturamaHabilitado = datos.Pac.FacturamaHabilitado, FiscalistoTestHabilitado = datos.Pac.FiscalistoTestHabilitado, FiscalistoLiveHabilitado = datos.Pac.FiscalistoLiveHabilitado
        }));
        // The three providers' switches travel here; an empty key keeps the saved one.
        c.MapPut("pac-fiscalisto", (GuardarConfiguracionPacFiscalisto r, DatosApi datos) => Hacer(datos, () =>
        {
            var pac = datos.Pac;
            pac.FiscalistoTestKey = Llave(r.TestApiKey, "fk_test_", "de pruebas de Fiscalisto") ?? pac.FiscalistoTestKey;
            pac.FiscalistoLiveKey = Llave(r.LiveApiKey, "fk_live_", "de producción de Fiscalisto") ?? pac.FiscalistoLiveKey;
            (pac.FacturamaHabilitado, pac.FiscalistoTestHabilitado, pac.FiscalistoLiveHabilitado) = (r.FacturamaHabilitado, r.FiscalistoTestHabilitado, r.FiscalistoLiveHabilitado);
            return new { };
        }));
        c.MapPost("pac-fiscalisto/probar/{ambiente}", (string ambiente, DatosApi datos) => Hacer(datos, () => Probar("Fiscalisto", "la llave", ambiente switch
        {
            "test" => (datos.Pac.FiscalistoTestHabilitado, datos.Pac.FiscalistoTestKey, "Pruebas"),
            "live" => (datos.Pac.FiscalistoLiveHabilitado, datos.Pac.FiscalistoLiveKey, "Producción"),
            _ => throw new ArgumentException("El ambiente debe ser test o live.")
        })));

        c.MapGet("ipsofactura", (DatosApi datos) => Hacer(datos, () => new IpsofacturaConfiguracion(datos.Pac.IpsofacturaSandboxHabilitado,
            datos.Pac.IpsofacturaProduccionHabilitado, datos.Pac.IpsofacturaSandboxKey != null, datos.Pac.IpsofacturaProduccionKey != null)));
        c.MapPut("ipsofactura", (GuardarIpsofactura r, DatosApi datos) => Hacer(datos, () =>
        {
            var pac = datos.Pac;
            pac.IpsofacturaSandboxKey = Llave(r.SandboxApiKey, "", "de pruebas de Ipsofactura") ?? pac.IpsofacturaSandboxKey;
            pac.IpsofacturaProduccionKey = Llave(r.ProduccionApiKey, "", "de producción de Ipsofactura") ?? pac.IpsofacturaProduccionKey;
            (pac.IpsofacturaSandboxHabilitado, pac.IpsofacturaProduccionHabilitado) = (r.SandboxHabilitado, r.ProduccionHabilitado);
            return new { };
        }));
        c.MapPost("ipsofactura/probar/{ambiente}", (string ambiente, DatosApi datos) => Hacer(datos, () => Probar("Ipsofactura", "la API key", ambiente switch
        {
            "sandbox" => (datos.Pac.IpsofacturaSandboxHabilitado, datos.Pac.IpsofacturaSandboxKey, "Pruebas"),
            "produccion" => (datos.Pac.IpsofacturaProduccionHabilitado, datos.Pac.IpsofacturaProduccionKey, "Producción"),
            _ => throw new ArgumentException("El ambiente debe ser sandbox o produccion.")
        })));
    }

    /// <summary>The session of a platform administrator: it belongs to no company.</summary>
    public static SesionAcceso Sesion(UsuarioDatos u, string token) =>
        new() { Token = token, UsuarioId = u.Id, Nombre = u.Nombre, Empresa = "Plataforma", EsAdminPlataforma = true };

    /// <summary>The stand-in holds one company: any other id is not found.</summary>
    static DatosApi Empresa(DatosApi datos, Guid id) =>
        id == datos.Empresa.Id ? datos : throw new KeyNotFoundException("La empresa no existe.");

    static EstadoClaveGroqEmpresa Groq(DatosApi datos) =>
        new(datos.ClaveGroq != null, datos.ClaveGroq?[^Math.Min(4, datos.ClaveGroq.Length)..], datos.ClaveGroqActualizada, true, false);

    /// <summary>A provider's connection test stands in for the provider: it refuses while a saved setting is missing.</summary>
    static void Faltantes(string proveedor, params (bool Listo, string Que)[] requisitos)
    {
        var faltan = requisitos.Where(r => !r.Listo).Select(r => r.Que).ToList();
        if (faltan.Count > 0) throw new InvalidOperationException($"Para probar {proveedor} falta {string.Join(" y ", faltan)}.");
    }

    /// <summary>The connection test of one environment of a provider keyed by an API key.</summary>
    static PruebaPacFacturama Probar(string proveedor, string llave, (bool Habilitado, string? Llave, string Nombre) ambiente)
    {
        Faltantes($"{proveedor} ({ambiente.Nombre})", (ambiente.Habilitado, "habilitarlo"), (ambiente.Llave != null, llave));
        return new(true, $"{proveedor} aceptó {llave} que termina en {ambiente.Llave![^4..]}.", ambiente.Nombre);
    }

    /// <summary>A typed key, or null when left empty (the saved one stays).</summary>
    static string? Llave(string? llave, string prefijo, string que)
    {
        if (string.IsNullOrWhiteSpace(llave)) return null;
        llave = llave.Trim();
        if (llave.Length is < 8 or > 300 || !llave.StartsWith(prefijo, StringComparison.Ordinal))
            throw new ArgumentException($"La llave {que} no es válida{(prefijo.Length > 0 ? $": empieza con {prefijo}" : "")}.");
        return llave;
    }

    /// <summary>Like RestauranteRutas.Leer, with a refused value answered as invalid data.</summary>
    static IResult Hacer(DatosApi datos, Func<object?> accion)
    {
        try { return RestauranteRutas.Leer(datos, accion); }
        catch (ArgumentException ex) { return Licencia.Error(StatusCodes.Status400BadRequest, "DATOS_INVALIDOS", ex.Message); }
    }
}
