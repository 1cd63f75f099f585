using SelneVik.Contracts.Offline;
using SelneVik.Offline;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;

namespace SelneVik.Tests;

/// <summary>
/// Offline operation (001) on a temporary SQLite file, joined as MauiProgram joins it, on a device
/// that reports no connection.
/// </summary>
public sealed class OfflineTests : IDisposable
{
    // Nothing listens on this address, so an online sign-in finds no server.
    private const string Servidor = "http://127.0.0.1:9/", Email = "caja@selnevik.test", Clave = "secreto-123";
    private readonly string ruta = Path.Combine(Path.GetTempPath(), $"pos-{Guid.NewGuid():N}.db");
    private readonly Reloj reloj = new() { Ahora = DateTimeOffset.UtcNow };
    private readonly SqlitePosStore store;
    private readonly LocalAccess local;
    private readonly SesionAcceso sesion = new() { UsuarioId = Guid.NewGuid(), EmpresaId = Guid.NewGuid(), Nombre = "Cajero" };
    private readonly PosSnapshot snapshot;
    private readonly Guid cafe = Guid.NewGuid();

    public OfflineTests()
    {
        store = new SqlitePosStore(ruta, reloj);
        local = new LocalAccess(() => store, new Secretos(), Servidor, reloj, () => true);
        snapshot = new PosSnapshot
        {
            EmpresaId = sesion.EmpresaId!.Value, UsuarioId = sesion.UsuarioId, CajaId = Guid.NewGuid(), AperturaId = Guid.NewGuid(),
            Desde = reloj.Ahora.UtcDateTime.AddMinutes(-1), Hasta = reloj.Ahora.UtcDateTime.AddHours(8),
            Productos = [new ProductoLocal { Id = cafe, Nombre = "Café", Precio = 20m, TasaIva = 0.16m, Existencia = 5m }]
        };
    }

    /// <summary>What an online sign-in and till preparation leave on the device.</summary>
    private async Task Preparar()
    {
        await local.Guardar(Email, Clave, sesion);
        await local.GuardarCaja(sesion, snapshot);
    }

    [Fact]
    public async Task Venta_local_se_guarda_baja_la_existencia_y_sin_red_queda_pendiente()
    {
        await Preparar();
        var api = new PosApiClient(new HttpClient { BaseAddress = new Uri(Servidor) }, local);
        await api.Entrar(Email, Clave);
        var pos = new LocalPos(api, store, Servidor);

        var ticket = await pos.Cobrar(new CobrarVentaRequest
        {
            CajaId = snapshot.CajaId, ClaveIdempotencia = Guid.NewGuid().ToString(),
            Items = [new CarritoItem { ProductoId = cafe, Cantidad = 2m, PrecioUnitario = 20m }],
            Pagos = [new Pago { Forma = "EFECTIVO", Monto = 46.40m, MontoRecibido = 50m }]
        });

        Assert.Equal(46.40m, ticket.Total);
        Assert.Equal(3.60m, ticket.Cambio);
        Assert.Equal(3m, pos.Disponible(cafe));
        // Without a network the upload fails and the sale stays queued.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Sincronizar(true));
        Assert.Equal("PENDIENTE", Assert.Single(pos.Ventas).Estado);
    }

    [Fact]
    public async Task Entrar_sin_conexion_vale_con_la_credencial_dentro_del_permiso_y_no_despues()
    {
        await Preparar();
        reloj.Ahora = reloj.Ahora.AddHours(1);
        Assert.Equal(sesion.UsuarioId, (await local.Entrar(Email, Clave))?.UsuarioId);
        Assert.Null(await local.Entrar(Email, "otra-clave"));

        reloj.Ahora = new DateTimeOffset(snapshot.Hasta, TimeSpan.Zero);
        Assert.Null(await local.Entrar(Email, Clave));
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { ruta, ruta + "-wal", ruta + "-shm" }) File.Delete(f);
    }

    private sealed class Reloj : TimeProvider
    {
        public DateTimeOffset Ahora;
        public override DateTimeOffset GetUtcNow() => Ahora;
    }

    private sealed class Secretos : ILocalSecrets
    {
        private readonly Dictionary<string, string> datos = [];
        public Task<string?> Get(string key) => Task.FromResult(datos.GetValueOrDefault(key));
        public Task Set(string key, string value) { datos[key] = value; return Task.CompletedTask; }
        public Task Remove(string key) { datos.Remove(key); return Task.CompletedTask; }
    }
}
