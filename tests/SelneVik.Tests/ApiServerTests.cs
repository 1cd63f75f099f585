using SelneVik.ApiServer;
using SelneVik.Contracts.Facturacion;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Shared.Services;

namespace SelneVik.Tests;

/// <summary>
/// PosApiClient against the API server stand-in, started in-process on a free 127.0.0.1 port, joined
/// as MauiProgram joins it (LocalAccess on a temporary SQLite file).
/// </summary>
public sealed class ApiServerTests : IAsyncLifetime
{
    const string Admin = "admin@selnevik.test", AdminPassword = "Admin#2026pos";
    readonly string ruta = Path.Combine(Path.GetTempPath(), $"pos-{Guid.NewGuid():N}.db");
    ServidorApi servidor = null!;
    LocalAccess local = null!;

    public async Task InitializeAsync()
    {
        servidor = await ServidorApi.Iniciar(0);
        var store = new SqlitePosStore(ruta);
        local = new LocalAccess(() => store, new Secretos(), servidor.Direccion.AbsoluteUri, null, () => false);
    }

    public async Task DisposeAsync()
    {
        await servidor.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { ruta, ruta + "-wal", ruta + "-shm" }) File.Delete(f);
    }

    // Built as MauiProgram builds it: base address with a trailing slash and a 30 s timeout.
    PosApiClient Cliente() => new(new HttpClient { BaseAddress = servidor.Direccion, Timeout = TimeSpan.FromSeconds(30) }, local, new ToastService());

    sealed class Secretos : ILocalSecrets
    {
        readonly Dictionary<string, string> datos = [];
        public Task<string?> Get(string key) => Task.FromResult(datos.GetValueOrDefault(key));
        public Task Set(string key, string value) { datos[key] = value; return Task.CompletedTask; }
        public Task Remove(string key) { datos.Remove(key); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Entrar_deja_la_sesion_y_el_token_y_un_rechazo_no_deja_sesion()
    {
        var api = Cliente();
        var rechazo = await Assert.ThrowsAsync<ApiError>(() => api.Entrar(Admin, "otra-contraseña"));
        Assert.Equal("Correo o contraseña incorrectos.", rechazo.Message);
        Assert.Null(api.Sesion);

        await api.Entrar(Admin.ToUpperInvariant(), AdminPassword);
        Assert.NotNull(api.Sesion);
        Assert.False(string.IsNullOrEmpty(api.Sesion!.Token));
        Assert.Equal(api.Sesion.Token, api.RealtimeAccessToken);
        Assert.True(api.Sesion.Permisos["caja.editar"]);
        // The bearer header is accepted: the unpaid company's modules come back, none available.
        var modulos = await api.GetCapacidades();
        Assert.Contains(modulos, m => m.Clave == "POS" && m.IncluidoEnPlan);
        Assert.DoesNotContain(modulos, m => m.Disponible);
    }

    [Fact]
    public async Task Un_error_del_servidor_llega_como_ApiError_y_el_cambio_de_password_cierra_las_sesiones()
    {
        var api = Cliente();
        var otra = Cliente();
        await api.Entrar(Admin, AdminPassword);
        await otra.Entrar(Admin, AdminPassword);

        var error = await Assert.ThrowsAsync<ApiError>(() => api.CambiarPassword("no-es-la-actual", "NuevaClave#2026"));
        Assert.Equal((400, "PASSWORD_INCORRECTA", "La contraseña actual no es correcta."), (error.StatusCode, error.Code, error.Message));
        Assert.NotNull(api.Sesion);

        await api.CambiarPassword(AdminPassword, "NuevaClave#2026");
        Assert.Null(api.Sesion);
        // The other session ended too: its next call is refused and clears it.
        var fuera = await Assert.ThrowsAsync<ApiError>(() => otra.GetCapacidadEmpresa());
        Assert.Equal(401, fuera.StatusCode);
        Assert.Null(otra.Sesion);
        await Assert.ThrowsAsync<ApiError>(() => api.Entrar(Admin, AdminPassword));
        await api.Entrar(Admin, "NuevaClave#2026");
    }

    [Fact]
    public async Task Sin_pago_la_empresa_solo_factura_y_el_cobro_nunca_se_completa()
    {
        var api = Cliente();
        AvisoRestriccionPlan? aviso = null;
        api.RestriccionPlan += a => aviso = a;
        await api.Entrar(Admin, AdminPassword);
        Assert.True(api.Sesion!.SoloFacturacion);

        var error = await Assert.ThrowsAsync<ApiError>(() => api.GetSucursales());
        Assert.Equal("LICENCIA_VENCIDA", error.Code);
        Assert.True(aviso?.LicenciaVencida);
        Assert.False((await api.GetCapacidadEmpresa()).LicenciaVigente);

        var resumen = await api.Suscripcion();
        var plan = (await api.PlanesComerciales()).Single(p => p.Id == resumen.PlanId);
        var enlace = await api.ContratarStripe(new SeleccionSuscripcion { PlanId = plan.Id, TotalConfirmado = plan.PrecioVigente });
        Assert.StartsWith(servidor.Direccion.ToString(), enlace.Url);
        await api.ActualizarSuscripcion();
        Assert.True(api.Sesion!.SoloFacturacion);
        resumen = await api.Suscripcion();
        Assert.Equal(("PENDIENTE", false), (resumen.Estado, resumen.PuedeOperar));
    }

    [Fact]
    public async Task Pagada_por_la_prueba_la_sesion_opera_con_los_modulos_del_plan()
    {
        servidor.Datos.MarcarPagada();
        var api = Cliente();
        await api.Entrar(Admin, AdminPassword);
        Assert.False(api.Sesion!.SoloFacturacion);
        Assert.Single(await api.GetSucursales());
        var modulos = await api.GetCapacidades();
        Assert.True(modulos.Single(m => m.Clave == "RESTAURANTE").Disponible);
        Assert.False(modulos.Single(m => m.Clave == "TURNOS").Disponible);

        servidor.Datos.ContratarModulo("TURNOS");
        Assert.True((await api.RecargarCapacidades()).Single(m => m.Clave == "TURNOS").Disponible);
    }
}
