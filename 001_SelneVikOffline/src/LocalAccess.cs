/*
 * Answers point-of-sale requests on the device from a prepared snapshot kept in SqlitePosStore,
 * and keeps an offline login for each user. CajaLocal and RestauranteLocal take a relative URL, a
 * body and an HTTP method. They return JSON in the server's shapes, return null when they have no
 * local answer, and throw InvalidOperationException with a user-facing message when they refuse.
 * Guardar stores a PBKDF2 hash together with the session, GuardarCaja and GuardarRestaurante store
 * a snapshot and extend that credential, and Entrar checks the password, the snapshot window and
 * the clock. Records are keyed by an owner string of server, company and user, and two semaphores
 * serialize cash and restaurant changes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelneVik.Shared.Clients;
using SelneVik.Shared.Dto;
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;

namespace SelneVik.Offline;

/// <summary>
/// The factory is only wrapped here, and the store is opened on first use through almacen.
/// sinConexion is an optional connectivity probe. server prefixes every owner key and every login
/// key, so the same user on two servers gets separate credentials and separate local data.
/// </summary>
public sealed class LocalAccess(Func<SqlitePosStore> factory, ILocalSecrets secrets, string server, TimeProvider? clock = null, Func<bool>? sinConexion = null) : ILocalAccess
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the factory at most once, on the first read of store,
    /// so constructing LocalAccess does not open the database.
    /// </summary>
    private readonly Lazy<SqlitePosStore> almacen = new(factory);
    /// <summary>
    /// Every expiry check, clock-rollback check and timestamp below reads UTC from this provider,
    /// so tests can inject their own clock.
    /// </summary>
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private SqlitePosStore store => almacen.Value;
    /// <summary>
    /// Overload for a store that is already open. The lambda returns that same instance, and no
    /// custom clock or connectivity probe is set.
    /// </summary>
    public LocalAccess(SqlitePosStore store, ILocalSecrets secrets, string server) : this(() => store, secrets, server) { }
    /// <summary>
    /// cajaGate serializes CajaLocal. restauranteGate serializes RestauranteLocal, ErrorRestaurante
    /// and ConfirmarRestaurante. Each starts with a count of 1, so only one caller runs at a time,
    /// and each is released in a finally block. Read-only helpers such as CajaPendiente or
    /// AvisosRestaurante run without a gate.
    /// </summary>
    private readonly SemaphoreSlim cajaGate = new(1, 1), restauranteGate = new(1, 1);
    /// <summary>
    /// Cash JSON matches property names case-insensitively, so request bodies may use any casing.
    /// </summary>
    private static readonly JsonSerializerOptions CajaJson = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The restaurant options also write and read enums as their names rather than numbers.
    /// Restaurant DTOs therefore go through RJ and RestaurantJson so they round-trip with the same
    /// representation.
    /// </summary>
    private static readonly JsonSerializerOptions RestaurantJson = new() { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    internal static string J(object? value) => JsonSerializer.Serialize(value, CajaJson);
    internal static string RJ(object? value) => JsonSerializer.Serialize(value, RestaurantJson);
    /// <summary>
    /// Stored as JSON in ILocalSecrets with default serializer options. Salt and Hash are Base64.
    /// Expira bounds offline login. UltimoUso is the latest successful use and is never moved
    /// backwards, which lets a clock set to an earlier time be detected.
    /// </summary>
    private sealed record Credential(string Salt, string Hash, SesionAcceso Session, DateTime Expira, DateTime UltimoUso);
    /// <summary>
    /// Removes a trailing slash from the absolute URI, so the server written with or without a
    /// final '/' gives the same key. new Uri throws UriFormatException for a relative or malformed
    /// string.
    /// </summary>
    private static string ServerKey(string server) => new Uri(server).AbsoluteUri.TrimEnd('/');
    /// <summary>
    /// The owner key is "{server}/{EmpresaId}/{UsuarioId}". The first two segments followed by '/'
    /// form the company prefix that AntesMutacion passes to PendientesEmpresa and
    /// InvalidarInventarioEmpresa.
    /// </summary>
    public static string Owner(string server, SesionAcceso session)
        => $"{ServerKey(server)}/{session.EmpresaId}/{session.UsuarioId}";
    /// <summary>
    /// False when no probe was supplied, and also when the probe returns false.
    /// </summary>
    public bool SinConexion => sinConexion?.Invoke() == true;
    /// <summary>
    /// True when the store returns at least one operation for this owner with the flag set to true.
    /// ResumenCajaLocal reads the same operations with the flag false.
    /// </summary>
    public bool CajaPendiente(SesionAcceso sesion) => store.OperacionesCaja(Owner(server, sesion), true).Count > 0;
    public List<CajaLocalOperacion> OperacionesCajaPendientes(SesionAcceso sesion)
        => store.OperacionesCaja(Owner(server, sesion), true);
    public List<string> AvisosCaja(SesionAcceso sesion) => store.AvisosCaja(Owner(server, sesion));
    /// <summary>
    /// A snapshot counts as prepared when its register is closed locally, or it carries an initial
    /// summary, or it has an authorization base id. For an existing snapshot this is exactly the
    /// negation of cierrePendiente in CajaLocal, so only prepared snapshots may have cash managed
    /// locally.
    /// </summary>
    public bool CajaPreparada(SesionAcceso sesion)
    {
        var snap = store.Snapshot(Owner(server, sesion));
        return snap is not null && (snap.CajaCerradaLocal || snap.ResumenCajaInicial is not null || snap.AutorizacionBaseId.HasValue);
    }
    /// <summary>
    /// Stores the snapshot for this owner, then moves the stored offline credential's expiry to the
    /// snapshot's permission window. RenovarPermisoLocal throws if the snapshot belongs to another
    /// user or company.
    /// </summary>
    public async Task GuardarCaja(SesionAcceso sesion, PosSnapshot snapshot)
    {
        store.Preparar(Owner(server, sesion), snapshot);
        await RenovarPermisoLocal(sesion, snapshot);
    }
    /// <summary>
    /// Serves offline cash requests against the owner's snapshot under cajaGate. GET returns the
    /// branch, the register and the running summary. POST opens a turn, records a movement, takes a
    /// cut or closes. Opening replaces the snapshot with a new one, while the other POSTs only
    /// append a CajaLocalOperacion, so every summary is recomputed from stored sales and
    /// operations.
    /// </summary>
    public async Task<string?> CajaLocal(string url, string? body, string metodo, SesionAcceso sesion)
    {
        // The dummy host lets a relative URL be parsed. AbsolutePath drops the query string and
        // the trailing slash is trimmed, so "api/caja/resumen/{id}/?x=1" becomes
        // "/api/caja/resumen/{id}".
        var path = new Uri($"https://local/{url}").AbsolutePath.TrimEnd('/');
        // && binds tighter than ||. Null is returned for any /api/caja/local/ path, and for any
        // path that is neither one of the two structure endpoints nor under /api/caja/. These
        // prefix tests ignore case, but the exact path comparisons further down are
        // case-sensitive.
        if (path.StartsWith("/api/caja/local/", StringComparison.OrdinalIgnoreCase)
            || path is not ("/api/estructura/cajas" or "/api/estructura/sucursales") && !path.StartsWith("/api/caja/", StringComparison.OrdinalIgnoreCase))
            return null;
        var owner = Owner(server, sesion);
        await cajaGate.WaitAsync();
        try
        {
            var snapshot = store.Snapshot(owner);
            // When no snapshot has been prepared for this user, the method gives no local answer
            // instead of raising an error.
            if (snapshot is null) return null;
            var now = clock.GetUtcNow().UtcDateTime;
            // An open snapshot with no initial summary and no authorization base has no starting
            // point for a cash balance. The GET summary and every POST therefore refuse it.
            var cierrePendiente = !snapshot.CajaCerradaLocal && snapshot.ResumenCajaInicial is null && !snapshot.AutorizacionBaseId.HasValue;
            if (metodo == "GET")
            {
                // Only the prepared branch is reported, marked as principal and active.
                if (path == "/api/estructura/sucursales") return J(new[] { new { Id = snapshot.SucursalId, Nombre = snapshot.Sucursal, EsPrincipal = true, Activa = true } });
                // Only the prepared register is reported. Its Estatus follows CajaCerradaLocal.
                if (path == "/api/estructura/cajas") return J(new[] { new CajaInfo { Id = snapshot.CajaId, SucursalId = snapshot.SucursalId, Nombre = snapshot.Caja, Activa = true, Estatus = snapshot.CajaCerradaLocal ? "CERRADA" : "ABIERTA" } });
                // The summary is served only for this register's id and only while its turn is
                // open. A closed register's summary and any other GET under /api/caja/ return
                // null.
                return path == $"/api/caja/resumen/{snapshot.CajaId}" && !snapshot.CajaCerradaLocal
                    ? cierrePendiente
                        ? throw new InvalidOperationException("Actualiza la preparación de esta caja con internet antes de gestionar efectivo sin conexión.")
                        : J(ResumenCajaLocal(owner, snapshot))
                    : null;
            }
            // POST requires PuedeGestionarCaja, EsAdminPlataforma, or a "caja.editar" permission
            // that is true. A missing entry or a false value denies. Any method other than GET or
            // POST also throws here.
            if (metodo != "POST" || (!sesion.PuedeGestionarCaja && !sesion.EsAdminPlataforma && !(sesion.Permisos.TryGetValue("caja.editar", out var puedeEditar) && puedeEditar)))
                throw new InvalidOperationException("No tienes permiso para gestionar esta caja localmente.");
            if (cierrePendiente)
                throw new InvalidOperationException("Actualiza la preparación de esta caja con internet antes de gestionar efectivo sin conexión.");
            // A null body becomes an empty object, so a required field read through Prop then
            // throws.
            using var document = JsonDocument.Parse(body ?? "{}");
            var root = document.RootElement;
            // Prop matches the key without regard to case. First throws InvalidOperationException
            // when the key is absent, and EnumerateObject throws if the body is not a JSON object.
            // GetGuid and GetDecimal throw when the value has the wrong type.
            JsonElement Prop(string clave) => root.EnumerateObject().First(x => x.Name.Equals(clave, StringComparison.OrdinalIgnoreCase)).Value;
            Guid CajaId() => Prop("cajaId").GetGuid();
            decimal Dec(string clave) => Prop(clave).GetDecimal();
            // Returns null for a missing key, because the default JsonProperty has an Undefined
            // value, and for any non-string value. Optional notes therefore never throw.
            string? Str(string clave)
            {
                var value = root.EnumerateObject().FirstOrDefault(x => x.Name.Equals(clave, StringComparison.OrdinalIgnoreCase)).Value;
                return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            }
            // Stamps an operation with the current snapshot's ids. AutorizacionBaseId falls back
            // to the snapshot's own id when the snapshot is the first of its chain.
            CajaLocalOperacion Op(string tipo, decimal monto = 0, string? nota = null) => new()
            { Tipo = tipo, Monto = monto, Nota = nota, CajaId = snapshot.CajaId, SnapshotId = snapshot.Id, AperturaId = snapshot.AperturaId, AutorizacionBaseId = snapshot.AutorizacionBaseId ?? snapshot.Id, Fecha = now };
            // Only sales tied to this snapshot count here, and sales marked CONFLICTO are
            // excluded.
            IEnumerable<VentaGuardada> Ventas() => store.Ventas(owner).Where(x => x.Venta.SnapshotId == snapshot.Id && x.Estado != "CONFLICTO");
            if (path == "/api/caja/abrir")
            {
                // A turn can be opened only on the prepared register and only after that register
                // was closed locally.
                if (CajaId() != snapshot.CajaId || !snapshot.CajaCerradaLocal) throw new InvalidOperationException("La caja no está cerrada en este equipo.");
                var fondo = Dec("fondoInicial");
                // Zero is an accepted opening fund. The field is required, so omitting it throws
                // from Prop.
                if (fondo < 0) throw new InvalidOperationException("El fondo inicial no puede ser negativo.");
                // Serializing and then deserializing makes a deep copy. The old snapshot object
                // keeps its values while the copy becomes the new turn.
                var siguiente = JsonSerializer.Deserialize<PosSnapshot>(JsonSerializer.Serialize(snapshot, CajaJson), CajaJson)!;
                // Fresh snapshot and opening ids keep this turn's sales and operations apart from
                // the previous turn's. AutorizacionBaseId keeps pointing at the first snapshot of
                // the chain.
                siguiente.Id = Guid.NewGuid();
                siguiente.AperturaId = Guid.NewGuid();
                siguiente.AutorizacionBaseId = snapshot.AutorizacionBaseId ?? snapshot.Id;
                siguiente.CajaCerradaLocal = false;
                siguiente.Desde = now;
                siguiente.FondoInicialCaja = fondo;
                // A six-digit turn code from 100000 to 999999 is drawn from a cryptographic random
                // source and formatted with the invariant culture. ValidarCodigoTurno later
                // compares it to authorize cancelling items already sent to the kitchen.
                siguiente.CodigoAutorizacionCaja = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Clearing the initial summary makes ResumenCajaLocal start from FondoInicialCaja
                // and count only the new turn's own activity.
                siguiente.ResumenCajaInicial = null;
                // Stock for the new turn is the previous stock minus what this snapshot's
                // non-conflict sales consumed, floored at zero. A stock of 10 with 3 sold gives 7,
                // and with 12 sold gives 0. Products that have ingredients are updated on each
                // ingredient rather than on the product itself.
                var ventasPorProducto = Ventas().SelectMany(x => x.Venta.Items).Select(x => (x.ProductoId, x.Cantidad));
                var consumo = InventarioLocal.Requeridos(snapshot, ventasPorProducto);
                var stocksOrigen = InventarioLocal.Stocks(snapshot);
                foreach (var p in siguiente.Productos)
                {
                    if (p.Ingredientes is null)
                        p.Existencia = Math.Max(0, stocksOrigen.GetValueOrDefault(p.Id) - consumo.GetValueOrDefault(p.Id));
                    else
                        foreach (var ingrediente in p.Ingredientes)
                            ingrediente.Existencia = Math.Max(0, stocksOrigen.GetValueOrDefault(ingrediente.ProductoId) - consumo.GetValueOrDefault(ingrediente.ProductoId));
                }
                // Restaurant accounts do not carry over to the new turn. Every table is reset to
                // free, with no account, no diners, a zero total and no opening time.
                if (siguiente.Restaurante is not null)
                {
                    siguiente.Restaurante.Cuentas.Clear();
                    siguiente.Restaurante.Mesas = siguiente.Restaurante.Mesas.Select(m => m with { Estado = "LIBRE", ComandaId = null, Cubiertos = 0, Total = 0, AbiertaEn = null }).ToList();
                }
                var op = new CajaLocalOperacion
                {
                    Tipo = "ABRIR", Monto = fondo, Nota = Str("notas"), CajaId = siguiente.CajaId, SnapshotId = siguiente.Id, AperturaId = siguiente.AperturaId,
                    AutorizacionBaseId = siguiente.AutorizacionBaseId!.Value, Fecha = now, CodigoAutorizacion = siguiente.CodigoAutorizacionCaja
                };
                // The opening operation and the new snapshot are saved in one call. The response
                // is the fresh summary of the new turn.
                store.GuardarCaja(owner, op, siguiente);
                return J(ResumenCajaLocal(owner, siguiente));
            }
            // A cut for another register id returns null. Every other POST must name this register
            // in cajaId.
            if (path.StartsWith("/api/caja/corte/"))
            {
                if (path != $"/api/caja/corte/{snapshot.CajaId}") return null;
            }
            else if (CajaId() != snapshot.CajaId)
                throw new InvalidOperationException("La caja seleccionada no corresponde al turno local.");
            // Movements, cuts and closes all need an open turn.
            if (snapshot.CajaCerradaLocal) throw new InvalidOperationException("La caja no tiene turno local abierto.");
            if (path == "/api/caja/movimiento")
            {
                // The type is upper-cased, so "retiro" is accepted. The amount must be strictly
                // positive.
                var tipo = Prop("tipo").GetString()?.ToUpperInvariant();
                var monto = Dec("monto");
                if (tipo is not ("ENTRADA" or "RETIRO") || monto <= 0) throw new InvalidOperationException("Movimiento de caja inválido.");
                // A withdrawal may take at most the expected cash. With 850 expected, 850 is
                // allowed and 850.01 is refused.
                if (tipo == "RETIRO" && monto > ResumenCajaLocal(owner, snapshot).EfectivoEsperado)
                    throw new InvalidOperationException("El retiro excede el efectivo disponible.");
                store.GuardarCaja(owner, Op(tipo, monto, Str("nota")), null);
                return J(ResumenCajaLocal(owner, snapshot));
            }
            if (path == $"/api/caja/corte/{snapshot.CajaId}")
            {
                // The summary is computed before the CORTE operation is stored, and a cut records
                // no amount. The returned figures are therefore those at the moment of the cut.
                var resumen = ResumenCajaLocal(owner, snapshot);
                store.GuardarCaja(owner, Op("CORTE"), null);
                return J(resumen);
            }
            if (path == "/api/caja/cerrar")
            {
                // efectivoContado is required, and zero is allowed.
                var contado = Dec("efectivoContado");
                if (contado < 0) throw new InvalidOperationException("El efectivo contado no puede ser negativo.");
                // The summary is taken before CERRAR is stored. Diferencia is counted minus
                // expected, so counting 1480 against 1500 gives -20. The CierreDiario gets a fresh
                // id and is returned; this method itself stores only the CERRAR operation.
                var resumen = ResumenCajaLocal(owner, snapshot);
                store.GuardarCaja(owner, Op("CERRAR", contado, Str("notas")), null);
                return J(new CierreDiario
                {
                    Id = Guid.NewGuid(), Caja = snapshot.Caja, Sucursal = snapshot.Sucursal, FechaCierre = now,
                    FondoInicial = resumen.FondoInicial, VentasEfectivo = resumen.VentasEfectivo,
                    EntradasEfectivo = resumen.EntradasEfectivo, RetirosEfectivo = resumen.RetirosEfectivo,
                    EfectivoEsperado = resumen.EfectivoEsperado, EfectivoContado = contado,
                    Diferencia = contado - resumen.EfectivoEsperado, Notas = Str("notas")
                });
            }
            // Any other POST path under /api/caja/ has no local handler.
            return null;
        }
        finally { cajaGate.Release(); }
    }
    /// <summary>
    /// Builds the running summary as the snapshot's initial summary, when the server supplied one,
    /// plus everything recorded locally for this snapshot. Without an initial summary, the base is
    /// FondoInicialCaja with all other totals at zero.
    /// </summary>
    private ResumenCaja ResumenCajaLocal(string owner, PosSnapshot snapshot)
    {
        var apertura = snapshot.ResumenCajaInicial;
        var ventas = store.Ventas(owner).Where(x => x.Venta.SnapshotId == snapshot.Id && x.Estado != "CONFLICTO").ToList();
        var pagos = ventas.SelectMany(x => x.Ticket.Pagos).ToList();
        // Operations are read with the flag false and then narrowed to this snapshot.
        var operaciones = store.OperacionesCaja(owner, false).Where(x => x.SnapshotId == snapshot.Id).ToList();
        var entradas = operaciones.Where(x => x.Tipo == "ENTRADA").Sum(x => x.Monto);
        var retiros = operaciones.Where(x => x.Tipo == "RETIRO").Sum(x => x.Monto);
        // Payment forms are matched by exact upper-case names. Any form other than EFECTIVO,
        // TARJETA or TRANSFERENCIA is added to OtrosPagos.
        var efectivoVentas = pagos.Where(x => x.Forma == "EFECTIVO").Sum(x => x.Monto);
        var fondo = apertura?.FondoInicial ?? snapshot.FondoInicialCaja;
        var propinasPorForma = new Dictionary<string, decimal>();
        // Each sale's tip is split over its positive payments in proportion to amount, rounded to
        // cents, and the last payment takes the remainder so the parts add up exactly. A tip of 10
        // over EFECTIVO 30 and TARJETA 70 gives 3.00 cash and 7.00 card. A tip of 1 over three
        // payments of 10 gives 0.33, 0.33 and 0.34. Negative tips count as zero.
        foreach (var venta in ventas)
        {
            var propina = Math.Max(0, venta.Venta.Propina); if (propina <= 0) continue;
            var pagosPositivos = venta.Ticket.Pagos.Where(x => x.Monto > 0).ToList();
            var recibido = pagosPositivos.Sum(x => x.Monto); if (recibido <= 0) continue;
            decimal restante = 0;
            for (var i = 0; i < pagosPositivos.Count; i++)
            {
                var parte = i == pagosPositivos.Count - 1 ? propina - restante : Math.Round(propina * pagosPositivos[i].Monto / recibido, 2, MidpointRounding.AwayFromZero);
                restante += parte;
                propinasPorForma[pagosPositivos[i].Forma] = propinasPorForma.GetValueOrDefault(pagosPositivos[i].Forma) + parte;
            }
        }
        // Expected cash is the base plus cash payments plus entries minus withdrawals. The base is
        // the initial summary's expected cash, or the fund when there is no initial summary. A
        // fund of 500, cash sales of 300, an entry of 100 and a withdrawal of 50 give 850. Every
        // other field adds the initial summary's figure, or zero, to the local totals.
        return new ResumenCaja
        {
            AperturaCajaId = snapshot.AperturaId, CajaId = snapshot.CajaId, Caja = snapshot.Caja,
            FechaApertura = apertura?.FechaApertura ?? snapshot.Desde, FondoInicial = fondo,
            VentasEfectivo = (apertura?.VentasEfectivo ?? 0) + efectivoVentas,
            VentasTarjeta = (apertura?.VentasTarjeta ?? 0) + pagos.Where(x => x.Forma == "TARJETA").Sum(x => x.Monto),
            VentasTransferencia = (apertura?.VentasTransferencia ?? 0) + pagos.Where(x => x.Forma == "TRANSFERENCIA").Sum(x => x.Monto),
            OtrosPagos = (apertura?.OtrosPagos ?? 0) + pagos.Where(x => x.Forma is not ("EFECTIVO" or "TARJETA" or "TRANSFERENCIA")).Sum(x => x.Monto),
            EntradasEfectivo = (apertura?.EntradasEfectivo ?? 0) + entradas, RetirosEfectivo = (apertura?.RetirosEfectivo ?? 0) + retiros,
            EfectivoEsperado = (apertura?.EfectivoEsperado ?? fondo) + efectivoVentas + entradas - retiros,
            TicketsVendidos = (apertura?.TicketsVendidos ?? 0) + ventas.Count, CodigoAutorizacion = apertura?.CodigoAutorizacion ?? snapshot.CodigoAutorizacionCaja,
            PropinasCobradas = (apertura?.PropinasCobradas ?? 0) + ventas.Sum(x => Math.Max(0, x.Venta.Propina)),
            PropinasEfectivo = (apertura?.PropinasEfectivo ?? 0) + propinasPorForma.GetValueOrDefault("EFECTIVO"),
            PropinasTarjeta = (apertura?.PropinasTarjeta ?? 0) + propinasPorForma.GetValueOrDefault("TARJETA"),
            PropinasTransferencia = (apertura?.PropinasTransferencia ?? 0) + propinasPorForma.GetValueOrDefault("TRANSFERENCIA")
        };
    }
    /// <summary>
    /// Returns the stored session, or null without throwing. Null is returned when no credential
    /// exists for the email, the password is over 128 characters, no snapshot exists, the snapshot
    /// window or the credential has expired, the clock reads before the allowed start, the store
    /// rejects the clock, or the hash differs.
    /// </summary>
    public async Task<SesionAcceso?> Entrar(string email, string password)
    {
        var raw = await secrets.Get(Key(email));
        // Capping the password length before PBKDF2 bounds the hashing cost of a single attempt.
        if (raw is null || password.Length > 128) return null;
        var credential = JsonSerializer.Deserialize<Credential>(raw)!;
        var owner = Owner(server, credential.Session);
        var snapshot = store.Snapshot(owner);
        var now = clock.GetUtcNow().UtcDateTime;
        // The 5-minute tolerance absorbs small clock drift. A clock set back further than that,
        // before snapshot.Desde or before the last successful use, refuses the login.
        if (snapshot is null || now >= PermisoSinConexion.Hasta(snapshot.Desde, snapshot.Hasta) || now >= credential.Expira
            || now < snapshot.Desde.AddMinutes(-5) || now < credential.UltimoUso.AddMinutes(-5)
            || !store.RelojValido(owner, now)) return null;
        var salt = Convert.FromBase64String(credential.Salt);
        var expected = Convert.FromBase64String(credential.Hash);
        // Uses the same parameters as Guardar: PBKDF2 with HMAC-SHA256, 210000 iterations and a
        // 32-byte output. FixedTimeEquals compares the two hashes without exiting early.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected)) return null;
        // On success, the use is recorded in the store and UltimoUso only moves forward, so a
        // later rollback of the clock is caught against it.
        store.RegistrarUso(owner, now);
        await secrets.Set(Key(email), JsonSerializer.Serialize(credential with { UltimoUso = now > credential.UltimoUso ? now : credential.UltimoUso }));
        return credential.Session;
    }
    /// <summary>
    /// The "pos-user-{id}" entry written by Guardar holds the login key. This removes the
    /// credential stored under that key.
    /// </summary>
    public async Task Invalidar(SesionAcceso sesion)
    {
        var key = await secrets.Get("pos-user-" + sesion.UsuarioId);
        if (key is not null) await secrets.Remove(key);
    }
    /// <summary>
    /// Throws when the snapshot belongs to another user or company. Does nothing when no credential
    /// is stored for the user or the stored session belongs elsewhere. Otherwise Expira is set to
    /// the snapshot's permission end and UltimoUso only moves forward.
    /// </summary>
    public async Task RenovarPermisoLocal(SesionAcceso sesion, PosSnapshot snapshot)
    {
        if (snapshot.UsuarioId != sesion.UsuarioId || snapshot.EmpresaId != sesion.EmpresaId)
            throw new InvalidOperationException("El permiso pertenece a otra sesión.");
        var key = await secrets.Get($"pos-user-{sesion.UsuarioId}");
        if (key is null) return;
        var raw = await secrets.Get(key);
        if (raw is null) return;
        var c = JsonSerializer.Deserialize<Credential>(raw)!;
        if (c.Session.EmpresaId != snapshot.EmpresaId || c.Session.UsuarioId != snapshot.UsuarioId) return;
        var now = clock.GetUtcNow().UtcDateTime;
        await secrets.Set(key, JsonSerializer.Serialize(c with { Expira = PermisoSinConexion.Hasta(snapshot.Desde, snapshot.Hasta), UltimoUso = now > c.UltimoUso ? now : c.UltimoUso }));
    }
    /// <summary>
    /// Deletes the stored offline credential for this email, so Entrar returns null for it
    /// afterwards.
    /// </summary>
    public Task Rechazar(string email) => secrets.Remove(Key(email));
    public Task FinalizarTurno(SesionAcceso sesion) { store.Finalizar(Owner(server, sesion)); return Task.CompletedTask; }
    /// <summary>
    /// The URL here has no leading slash. Cash, inventory-adjustment and non-local POS mutations
    /// are blocked while the store reports pending items for any user of this company on this
    /// server. Adjustments, sales and sale discards invalidate the company's local inventory.
    /// Closing the register ends this user's local turn.
    /// </summary>
    public Task AntesMutacion(string url, SesionAcceso? sesion)
    {
        // Without a session or a company id, nothing is checked.
        if (sesion?.EmpresaId is not { } empresa) return Task.CompletedTask;
        if ((url.StartsWith("api/caja/") && !url.StartsWith("api/caja/local/")
            || url == "api/inventario/ajuste"
            || url.StartsWith("api/pos/") && !url.StartsWith("api/pos/local/"))
            && store.PendientesEmpresa($"{ServerKey(server)}/{sesion.EmpresaId}/"))
            throw new InvalidOperationException("Hay ventas locales pendientes. Sincronízalas antes de cerrar, modificar la caja o cancelar ventas.");
        if (url == "api/inventario/ajuste" || url == "api/point/ventas" || url.StartsWith("api/point/ventas/") && url.EndsWith("/descartar"))
            store.InvalidarInventarioEmpresa($"{ServerKey(server)}/{sesion.EmpresaId}/");
        // Only the exact close URL finalizes the local turn, and only for this user.
        if (url == "api/caja/cerrar") store.Finalizar(Owner(server, sesion));
        return Task.CompletedTask;
    }
    public bool RestaurantePreparado(SesionAcceso s) =>
        store.Snapshot(Owner(server, s))?.Restaurante is not null;
    /// <summary>
    /// A null PosHabilitado counts as enabled. A missing snapshot gives false.
    /// </summary>
    public bool PosPreparado(SesionAcceso s) =>
        store.Snapshot(Owner(server, s)) is { PosHabilitado: null or true };
    /// <summary>
    /// Any account not SINCRONIZADA counts as pending, which includes both PENDIENTE and CONFLICTO.
    /// </summary>
    public bool RestaurantePendiente(SesionAcceso s) =>
        store.CuentasRestaurante(Owner(server, s)).Any(x => x.EstadoSincronizacion != "SINCRONIZADA");
    public bool AjustesSinAprobacion(SesionAcceso s) =>
        store.Snapshot(Owner(server, s))?.AjustesSinAprobacion == true;
    /// <summary>
    /// Same order as GuardarCaja: the restaurant snapshot is stored first, then the credential's
    /// expiry is extended.
    /// </summary>
    public async Task GuardarRestaurante(SesionAcceso s, PosSnapshot snapshot)
    {
        store.PrepararRestaurante(Owner(server, s), snapshot);
        await RenovarPermisoLocal(s, snapshot);
    }
    /// <summary>
    /// Each message is labelled with the table name, or "Para llevar" when the account has no
    /// table.
    /// </summary>
    public List<string> AvisosRestaurante(SesionAcceso s) =>
        store.CuentasRestaurante(Owner(server, s)).Where(x => x.Error is not null)
            .Select(x => $"{x.Cuenta.Mesa ?? "Para llevar"}: {x.Error}").ToList();
    /// <summary>
    /// Unsynchronized accounts are ordered oldest change first.
    /// </summary>
    public List<CuentaRestauranteLocal> CuentasRestaurantePendientes(SesionAcceso s) =>
        store.CuentasRestaurante(Owner(server, s)).Where(x => x.EstadoSincronizacion != "SINCRONIZADA")
            .OrderBy(x => x.UltimoCambio).ToList();
    /// <summary>
    /// Under the restaurant gate, the stored account is compared with the copy that was sent. If it
    /// changed since then, the error refers to an outdated version, so it is cleared and the
    /// account is queued again as PENDIENTE. Otherwise the message is kept and the account becomes
    /// CONFLICTO. An account that is no longer stored is ignored.
    /// </summary>
    public async Task ErrorRestaurante(SesionAcceso s, CuentaRestauranteLocal cuenta, string mensaje)
    {
        await restauranteGate.WaitAsync();
        try
        {
            var owner = Owner(server, s);
            var actual = store.CuentasRestaurante(owner).SingleOrDefault(x => x.Cuenta.Id == cuenta.Cuenta.Id);
            if (actual is null) return;
            if (actual.UltimoCambio != cuenta.UltimoCambio)
            {
                actual.EstadoSincronizacion = "PENDIENTE";
                actual.Error = null;
            }
            else
            {
                actual.Error = mensaje;
                actual.EstadoSincronizacion = "CONFLICTO";
            }
            store.GuardarCuentaRestaurante(owner, actual);
        }
        finally { restauranteGate.Release(); }
    }
    /// <summary>
    /// Deletion is allowed only for conflicting accounts with no sale and a zero total, so no
    /// charged or valued data is dropped.
    /// </summary>
    public Task EliminarCuentaRestaurante(SesionAcceso s, CuentaRestauranteLocal cuenta)
    {
        if (cuenta.EstadoSincronizacion != "CONFLICTO" || cuenta.Venta is not null || cuenta.Cuenta.Total != 0)
            throw new InvalidOperationException("Solo se pueden eliminar cuentas en conflicto sin venta y con importe cero.");
        store.EliminarCuentaRestaurante(Owner(server, s), cuenta.Cuenta.Id);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Discarding also deletes the local sale tied to the account, so a conflicting charged account
    /// leaves nothing behind to sync.
    /// </summary>
    public Task DescartarCuentaRestaurante(SesionAcceso s, CuentaRestauranteLocal cuenta)
    {
        if (cuenta.EstadoSincronizacion != "CONFLICTO")
            throw new InvalidOperationException("Solo se pueden descartar cuentas en conflicto.");
        if (cuenta.Venta is not null)
            store.EliminarVentaLocal(Owner(server, s), cuenta.Venta.Id);
        store.EliminarCuentaRestaurante(Owner(server, s), cuenta.Cuenta.Id);
        return Task.CompletedTask;
    }
    /// <summary>
    /// respuesta must contain "cuenta", since GetProperty throws otherwise, and may contain
    /// "ticket". Parsing happens before the gate is taken.
    /// </summary>
    public async Task ConfirmarRestaurante(SesionAcceso s, CuentaRestauranteLocal cuenta, string respuesta)
    {
        using var json = JsonDocument.Parse(respuesta);
        var nueva = JsonSerializer.Deserialize<ComandaDto>(json.RootElement.GetProperty("cuenta"), RestaurantJson)!;
        var owner = Owner(server, s);
        await restauranteGate.WaitAsync();
        try
        {
            // If the account is no longer stored, the copy that was sent is used.
            var actual = store.CuentasRestaurante(owner).SingleOrDefault(x => x.Cuenta.Id == cuenta.Cuenta.Id) ?? cuenta;
            // A server ticket is recorded only when it is non-null and the account had a local
            // sale. Its total must match the local ticket exactly; otherwise the method throws and
            // leaves the sale and the account untouched.
            if (json.RootElement.TryGetProperty("ticket", out var td) && td.ValueKind != JsonValueKind.Null && cuenta.Venta is not null)
            {
                var ticket = JsonSerializer.Deserialize<Ticket>(td, RestaurantJson)!;
                var local = store.Ventas(owner).Single(x => x.Venta.Id == cuenta.Venta.Id);
                if (ticket.Total != local.Ticket.Total) throw new InvalidOperationException("El total confirmado no coincide con el ticket local. Se conserva para revisión.");
                store.Resultado(owner, cuenta.Venta.Id, ticket, null);
            }
            var huella = HuellaCuentaRestaurante.Calcular(nueva);
            // When the account was edited locally after being sent, those edits are kept, the
            // server's fingerprint becomes the new base, and the account stays PENDIENTE for
            // another sync. Otherwise the server copy replaces the local one and is marked
            // SINCRONIZADA.
            if (actual.UltimoCambio != cuenta.UltimoCambio)
            {
                actual.HuellaBase = huella;
                actual.EstadoSincronizacion = "PENDIENTE";
                actual.Error = null;
                store.GuardarCuentaRestaurante(owner, actual);
                return;
            }
            actual.Cuenta = nueva;
            actual.HuellaBase = huella;
            actual.EstadoSincronizacion = "SINCRONIZADA";
            actual.Error = null;
            store.GuardarCuentaRestaurante(owner, actual);
        }
        finally { restauranteGate.Release(); }
    }
    /// <summary>
    /// Serves restaurant requests from the snapshot's restaurant configuration and the accounts
    /// stored for the current snapshot. GETs are answered read-only. POSTs under /api/restaurante/
    /// first pass Vige, then change one account and save it through Guardar, except charging, which
    /// saves through CobrarRestaurante. Anything without a local handler either throws asking for a
    /// connection or returns null.
    /// </summary>
    public async Task<string?> RestauranteLocal(string url, string? body, string metodo, SesionAcceso sesion)
    {
        var owner = Owner(server, sesion);
        var snapshot = store.Snapshot(owner);
        var config = snapshot?.Restaurante;
        // Without a restaurant configuration, there is no local answer. config is non-null only
        // when snapshot is non-null, which is why later uses of snapshot! hold.
        if (config is null) return null;
        var uri = new Uri($"https://local/{url}");
        var path = uri.AbsolutePath;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The query is split on '&' and '='. Values are unescaped but keys are not, and a key
        // without '=' maps to an empty string. A key repeated in the query makes ToDictionary
        // throw ArgumentException.
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x.Length > 1 ? x[1] : ""));
        // A null body is deserialized from "null", which yields null, so any request body that is
        // required but missing throws "Solicitud local incompleta".
        T req<T>() => JsonSerializer.Deserialize<T>(body ?? "null", RestaurantJson) ?? throw new InvalidOperationException("Solicitud local incompleta.");
        // The branch check applies only when sucursalId parses as a Guid. It runs before the gate
        // is taken.
        if (query.TryGetValue("sucursalId", out var urlSucursal) && Guid.TryParse(urlSucursal, out var sucursalPedida)
            && sucursalPedida != snapshot!.SucursalId)
            throw new InvalidOperationException("Solo está disponible la sucursal preparada en este dispositivo.");
        await restauranteGate.WaitAsync();
        try
        {
        // Only accounts of the current snapshot are considered, so accounts from a previous turn
        // never show up.
        var cuentas = store.CuentasRestaurante(owner).Where(x => x.SnapshotId == snapshot!.Id).ToList();
        var now = clock.GetUtcNow().UtcDateTime;
            // Mutations need an open register, a clock inside the permission window with 5 minutes
            // of tolerance, and a clock the store accepts. Pending accounts and sales are left as
            // they are when this throws.
            void Vige()
            {
                if (snapshot!.CajaCerradaLocal) throw new InvalidOperationException("La caja está cerrada. Abre un turno antes de operar.");
                if (now >= PermisoSinConexion.Hasta(snapshot.Desde, snapshot.Hasta) || now < snapshot.Desde.AddMinutes(-5) || !store.RelojValido(owner, now))
                    throw new InvalidOperationException("El permiso local venció o cambió la fecha del equipo. Conecta y valida el turno. Las cuentas y ventas pendientes se conservan.");
            }
            // GETs skip Vige, so data can still be read after the permission expires or the
            // register closes.
            if (metodo == "GET")
            {
                if (path == "/api/estructura/sucursales") return RJ(new[] { new { Id = snapshot!.SucursalId, Nombre = snapshot.Sucursal, EsPrincipal = true, Activa = true } });
                if (path == "/api/estructura/cajas") return RJ(new[] { new { Id = snapshot!.CajaId, SucursalId = snapshot.SucursalId, Nombre = snapshot.Caja, Activa = true, Estatus = snapshot.CajaCerradaLocal ? "CERRADA" : "ABIERTA", AlmacenId = snapshot.AlmacenId } });
                if (path == "/api/perfil-empresa") return RJ(new { Id = snapshot!.EmpresaId, Nombre = snapshot.Empresa, Rfc = snapshot.Rfc, LogotipoUrl = snapshot.LogotipoUrl, Direccion = snapshot.DireccionEmpresa, Telefono = snapshot.TelefonoEmpresa, ModoPrueba = snapshot.ModoPrueba });
                // Adjustment-request lookups by reference answer JSON null.
                if (path.StartsWith("/api/pos/solicitudes-ajuste/referencia/"))
                    return RJ(null);
                if (path == "/api/restaurante/areas") return RJ(config.Areas);
                if (path == "/api/restaurante/mesas") return RJ(config.Mesas.Select(Mesa));
                // Only open accounts are listed, which includes LISTA and EN_COCINA.
                if (path == "/api/restaurante/comandas") return RJ(cuentas.Where(LocalAccess.Abierta).Select(x => x.Cuenta).ToList());
                // QR table orders are not available offline, so the list is always empty.
                if (path == "/api/restaurante/pedidos-mesa-qr") return RJ(new List<ComandaDto>());
                if (path == "/api/restaurante/zonas-cocina") return RJ(config.Zonas);
                if (path.StartsWith("/api/restaurante/zonas-cocina/") && path.EndsWith("/productos")) return RJ(config.Asignaciones);
                if (path.StartsWith("/api/restaurante/seguimiento-cocina/"))
                    return RJ(new SeguimientoCocinaConfig(config.Seguimiento, true, config.PedidosPorComensal, config.ModoAtencion));
                // The QR ordering configuration is reported as disabled.
                if (path.Contains("/ordenes-qr/config/")) return RJ(new CocinaQrConfig(false, null));
                if (path == "/api/restaurante/productos/categorias") return RJ(config.Categorias);
                // For "/api/catalogos/productos/{id}/modificadores", parts[3] is the product id.
                // The groups are returned in Orden order.
                if (path.StartsWith("/api/catalogos/productos/") && path.EndsWith("/modificadores")
                    && Guid.TryParse(parts.Length > 3 ? parts[3] : null, out var productoModificadorId))
                    return RJ(config.Modificadores.Where(x => x.ProductoId == productoModificadorId).OrderBy(x => x.Orden));
                // Product search filters by category branch, favourites and text, sorts, and pages
                // 100 items at a time. Stock is computed after subtracting what sales and open
                // orders have consumed.
                if (path == "/api/restaurante/productos")
                {
                    IEnumerable<ProductoLocal> q = snapshot!.Productos;
                    if (Guid.TryParse(query.GetValueOrDefault("categoriaId"), out var categoriaId))
                    {
                        // The requested category together with its descendants, as computed by
                        // JerarquiaCategorias.Rama, forms the set a product's category must fall
                        // in.
                        var rama = JerarquiaCategorias.Rama(categoriaId, config.Categorias.Select(c => (c.Id, c.CategoriaPadreId)));
                        q = q.Where(x => config.CategoriaProducto.GetValueOrDefault(x.Id) is { } catId && rama.Contains(catId));
                    }
                    if (bool.TryParse(query.GetValueOrDefault("favoritos"), out var favoritos) && favoritos) q = q.Where(x => x.FavoritoPos);
                    var filtro = query.GetValueOrDefault("q") ?? "";
                    // An empty filter matches every product, because Contains("") is always true.
                    q = q.Where(x => x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) || x.CodigoInterno.Contains(filtro, StringComparison.OrdinalIgnoreCase));
                    var ordenCategorias = config.Categorias.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);
                    // Products follow the configured category order. A product with no category,
                    // or one missing from the list, gets int.MaxValue and sorts last. Ties are
                    // broken by name, ignoring case in the current culture, and then by id so the
                    // order is stable.
                    var resultados = q.OrderBy(x => ordenCategorias.GetValueOrDefault(config.CategoriaProducto.GetValueOrDefault(x.Id)!.GetValueOrDefault(), int.MaxValue))
                        .ThenBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Id).ToList();
                    // A page number that is missing, unparsable, zero or negative becomes 1. Page
                    // 3 skips 200 items.
                    var pagina = Math.Max(1, int.TryParse(query.GetValueOrDefault("pagina"), out var pg) ? pg : 1);
                    // Consumption counts all stored sales of this snapshot plus the non-cancelled
                    // lines of open accounts. These feed the available stock reported for each
                    // product.
                    var ventas = store.Ventas(owner).Where(x => x.Venta.SnapshotId == snapshot.Id).SelectMany(x => x.Venta.Items).Select(x => (x.ProductoId, x.Cantidad));
                    var pedidos = cuentas.Where(Abierta).SelectMany(x => x.Cuenta.Lineas).Where(x => x.Estado != "CANCELADO").Select(x => (x.ProductoId, x.Cantidad));
                    var consumo = InventarioLocal.Requeridos(snapshot!, ventas.Concat(pedidos));
                    var stocks = InventarioLocal.Stocks(snapshot!);
                    return RJ(new
                    {
                        Items = resultados.Skip((pagina - 1) * 100).Take(100).Select(p => new BuscarProducto
                        {
                            Id = p.Id, Nombre = p.Nombre, Precio = p.Precio, TasaIva = p.TasaIva, UnidadMedida = p.UnidadMedida,
                            ImagenUrl = p.ImagenUrl, ColorCategoria = p.ColorCategoria, CodigoInterno = p.CodigoInterno,
                            ExistenciaActual = InventarioLocal.Disponible(snapshot!, p.Id, consumo, stocks)
                        }).ToList(),
                        Total = resultados.Count,
                        Page = pagina,
                        PageSize = 100
                    });
                }
                // Both lists are empty when kitchen tracking is off. cocina lists EN_PREPARACION
                // lines of open accounts, and entregas lists LISTO lines of open or CERRADA
                // accounts. The label falls back from table to note to "Para llevar", and the zone
                // name falls back to "Cocina". Modifiers render like "2 × Queso".
                if (path is "/api/restaurante/cocina" or "/api/restaurante/entregas")
                    return RJ(!config.Seguimiento ? new List<CocinaLineaDto>() : cuentas.Where(c => LocalAccess.Abierta(c) || path.EndsWith("entregas") && c.Cuenta.Estado == "CERRADA")
                        .SelectMany(c => c.Cuenta.Lineas.Where(l => l.Estado == (path.EndsWith("entregas") ? "LISTO" : "EN_PREPARACION")).Select(l => new CocinaLineaDto(c.Cuenta.Id, l.Id, c.Cuenta.MesaId, c.Cuenta.Mesa ?? c.Cuenta.Nota ?? "Para llevar", l.Producto, l.Cantidad, l.Nota, l.AgregadoEn, l.Estado, l.ZonaCocinaId, config.Zonas.FirstOrDefault(z => z.Id == l.ZonaCocinaId)?.Nombre ?? "Cocina") { NumeroDiario = c.Cuenta.NumeroDiario, FechaOperativa = c.Cuenta.FechaOperativa, NumeroLocal = c.Cuenta.NumeroLocal, NumeroComensal = l.NumeroComensal, ModificadoresTexto = string.Join(", ", (l.Modificadores ?? []).Select(m => $"{m.Cantidad:0.####} × {m.Nombre}")) })));
                // For "/api/restaurante/comandas/{id}", parts has four entries. local throws when
                // the account is not stored for this snapshot.
                if (parts.Length == 4 && parts[1] == "restaurante" && parts[2] == "comandas" && Guid.TryParse(parts[3], out var comandaId))
                    return RJ(local(comandaId).Cuenta);
                // Any other restaurant GET needs the server, while non-restaurant GETs return
                // null.
                if (path.StartsWith("/api/restaurante/")) throw new InvalidOperationException("Esta consulta requiere conexión al servidor.");
                return null;
            }
            // POSTs outside /api/restaurante/ return null. Every restaurant mutation then passes
            // Vige before any change is made.
            if (!path.StartsWith("/api/restaurante/")) return null;
            Vige();
            // Validates and builds a new account. Diners must be 1 to 100, and an unknown
            // attention type becomes MESA. PERSONA needs a name in nota. A given table must exist
            // in the prepared configuration, and its id is kept only for MESA accounts.
            CuentaRestauranteLocal alta(Guid? mesa, int cubiertos, string? nota, string tipoAtencion = "MESA")
            {
                if (cubiertos is < 1 or > 100) throw new InvalidOperationException("Indica de 1 a 100 cubiertos.");
                tipoAtencion = tipoAtencion is "PERSONA" or "PARA_LLEVAR" or "DELIVERY" or "MOSTRADOR" ? tipoAtencion : "MESA";
                if (tipoAtencion == "PERSONA" && string.IsNullOrWhiteSpace(nota)) throw new InvalidOperationException("Captura el nombre de la persona.");
                var m = mesa is null ? null : config.Mesas.SingleOrDefault(x => x.Id == mesa) ?? throw new InvalidOperationException("Mesa fuera de la preparación local.");
                if (tipoAtencion != "MESA") mesa = null;
                // The table is busy if an open account lists it in MesaIds, or in MesaId when
                // MesaIds is null. It is also refused if the prepared table points to an account
                // that is not stored on this device.
                if (m is not null && (cuentas.Any(x => LocalAccess.Abierta(x) && (x.Cuenta.MesaIds ?? [x.Cuenta.MesaId ?? Guid.Empty]).Contains(m.Id)) || m.ComandaId is { } cid && cuentas.All(x => x.Cuenta.Id != cid)))
                    throw new InvalidOperationException("La mesa está ocupada o su cuenta no está preparada localmente.");
                // The account starts ABIERTA with a zero total and no lines. NumeroLocal is true
                // and MesaIds holds only the table, or is empty.
                return new CuentaRestauranteLocal { SnapshotId = snapshot!.Id, Cuenta = new ComandaDto(Guid.NewGuid(), snapshot.SucursalId, mesa, m?.Nombre, cubiertos, "ABIERTA", now, nota, 0, [], null, mesa is null ? [] : [mesa.Value]) { NumeroLocal = true, TipoAtencion = tipoAtencion }, UltimoCambio = now };
            }
            // Recomputes line amounts. Lines are grouped by product and unit price, and groups
            // that contain a courtesy line are kept out of promotions. Each group's base minus its
            // promotion share, capped at the base, has tax added. That total is spread over the
            // group's lines by quantity, with the last line taking the remainder.
            void CalcularCuenta(CuentaRestauranteLocal c)
            {
                HuellaCuentaRestaurante.AplicarPreciosBase(snapshot!, c.Cuenta.Id);
                var grupos = c.Cuenta.Lineas.GroupBy(x => (x.ProductoId, x.PrecioUnitario)).ToList();
                var cortesiaLineas = c.Cuenta.Cortesias?.Where(x => x.Cantidad > 0).Select(x => x.LineaId).ToHashSet() ?? [];
                var grupoConCortesia = grupos.Select(g => g.Any(l => cortesiaLineas.Contains(l.Id))).ToList();
                var promos = CalculoLocal.CalcularDescuentos(snapshot!,
                    grupos.Where((_, i) => !grupoConCortesia[i])
                        .Select(g => new LineaCalculoPromo(g.Key.ProductoId, g.Sum(x => x.Cantidad), g.Key.PrecioUnitario, g.First().TasaIva)).ToList(), now);
                var repartoBase = CalculadoraPromociones.Repartir(grupos.Select((g, i) => (g.Key.ProductoId, grupoConCortesia[i] ? 0m : Math.Round(g.Sum(x => x.Cantidad * x.PrecioUnitario), 2))).ToList(), promos);
                var lineas = new List<ComandaLineaDto>();
                foreach (var (g, i) in grupos.Select((g, i) => (g, i)))
                {
                    // Worked example: lines of 1 and 2 units at 50 give a base of 150. A promotion
                    // share of 30 leaves 120, and 16% tax adds 19.20 for a total of 139.20. The
                    // first line gets round(139.20 × 1/3, 2) = 46.40 and the last gets 92.80.
                    var baseGrupo = Math.Round(g.Sum(x => x.Cantidad * x.PrecioUnitario), 2);
                    var despuesPromo = baseGrupo - Math.Min(baseGrupo, repartoBase[i]);
                    var totalGrupo = despuesPromo + Math.Round(despuesPromo * g.First().TasaIva, 2);
                    decimal asignado = 0;
                    var lista = g.ToList();
                    for (var j = 0; j < lista.Count; j++)
                    {
                        var l = lista[j];
                        var parte = j == lista.Count - 1 ? totalGrupo - asignado : Math.Round(totalGrupo * l.Cantidad / g.Sum(x => x.Cantidad), 2);
                        asignado += parte;
                        lineas.Add(l with { Importe = parte, PromocionAplicada = repartoBase[i] > 0 ? promos.GetValueOrDefault(l.ProductoId)?.Nombre : null });
                    }
                }
                // The account total is the sum of line amounts, which include tax.
                // DescuentoPromocional is the sum of the promotion shares.
                c.Cuenta = c.Cuenta with { Lineas = lineas, Total = lineas.Sum(x => x.Importe), DescuentoPromocional = repartoBase.Sum() };
            }
            // Adds requested products to an open account, validates them as a whole and then per
            // item, and finishes by recomputing amounts through CalcularCuenta.
            void Agregar(CuentaRestauranteLocal c, List<ComandaProductoRequest> productos)
            {
                if (!Abierta(c)) throw new InvalidOperationException("La cuenta ya está cerrada.");
                // Catalog prices are captured before AplicarPreciosBase and compared after it. Any
                // requested product whose price changed refuses the whole request.
                var preciosPreparados = productos.Select(x => x.ProductoId).Distinct()
                    .Where(id => snapshot!.Productos.Any(p => p.Id == id))
                    .ToDictionary(id => id, id => snapshot!.Productos.Single(p => p.Id == id).Precio);
                HuellaCuentaRestaurante.AplicarPreciosBase(snapshot!, c.Cuenta.Id);
                if (snapshot!.Productos.Any(p => preciosPreparados.TryGetValue(p.Id, out var precio) && p.Precio != precio))
                    throw new InvalidOperationException("El precio de ese producto cambió desde la apertura. Conserva lo ya pedido y valida con conexión antes de añadir más unidades del mismo producto.");
                // From 1 to 100 items per request.
                int k = productos.Count; if (k is < 1 or > 100) throw new InvalidOperationException("Selecciona productos válidos.");
                var abiertas = cuentas.Where(Abierta).SelectMany(x => x.Cuenta.Lineas)
                    .Where(x => x.Estado != "CANCELADO").Select(x => (x.ProductoId, x.Cantidad));
                var pendientes = store.Ventas(owner).Where(x => x.Venta.SnapshotId == snapshot.Id)
                    .SelectMany(x => x.Venta.Items).Select(x => (x.ProductoId, x.Cantidad));
                // Stock is validated once for the whole request, against this snapshot's stored
                // sales, the non-cancelled lines of every open account, and the new items.
                InventarioLocal.Validar(snapshot!, pendientes.Concat(abiertas).Concat(productos.Select(x => (x.ProductoId, x.Cantidad))));
                foreach (var pedido in productos)
                {
                    var p = snapshot!.Productos.SingleOrDefault(x => x.Id == pedido.ProductoId) ?? throw new InvalidOperationException("Producto fuera del catálogo preparado.");
                    // A quantity must be greater than 0, at most 1000000, and have at most four
                    // decimals, so 1.23456 is refused.
                    if (pedido.Cantidad <= 0 || pedido.Cantidad > 1_000_000 || decimal.Round(pedido.Cantidad, 4) != pedido.Cantidad) throw new InvalidOperationException("Cantidad inválida.");
                    // A diner number, when given, must lie between 1 and the account's diner
                    // count.
                    if (pedido.NumeroComensal is { } comensal && (comensal < 1 || comensal > c.Cuenta.Cubiertos))
                        throw new InvalidOperationException("Selecciona un comensal válido de esta cuenta.");
                    var modificadores = pedido.Modificadores ?? [];
                    if (modificadores.Any(x => x.Cantidad <= 0 || x.Cantidad > 1000 || decimal.Round(x.Cantidad, 4) != x.Cantidad))
                        throw new InvalidOperationException("La cantidad de cada opción debe ser positiva y usar hasta cuatro decimales.");
                    var grupos = config.Modificadores.Where(x => x.ProductoId == p.Id && x.Activo).ToList();
                    // Each selected option must belong to one of this product's active modifier
                    // groups.
                    if (modificadores.Any(s => grupos.All(g => g.Opciones.All(o => o.Id != s.OpcionId))))
                        throw new InvalidOperationException("Una opción seleccionada no pertenece a este producto.");
                    // Each group checks the summed quantity of its active selected options. A
                    // mandatory group needs at least 1, and a Maximo of 0 means no upper limit.
                    // With Obligatorio, Minimo 0 and Maximo 2, a total of 0 or of 3 is refused,
                    // while 1 or 2 passes.
                    foreach (var grupo in grupos)
                    {
                        var seleccion = modificadores.Where(s => grupo.Opciones.Any(o => o.Id == s.OpcionId && o.Activa)).Sum(s => s.Cantidad);
                        var minimo = grupo.Obligatorio ? Math.Max(1, grupo.Minimo) : grupo.Minimo;
                        if (seleccion < minimo || grupo.Maximo > 0 && seleccion > grupo.Maximo)
                            throw new InvalidOperationException($"Selecciona entre {minimo} y {grupo.Maximo} opciones en '{grupo.Nombre}'.");
                    }
                    var mods = modificadores.Select(s => { var o = grupos.SelectMany(g => g.Opciones).Single(x => x.Id == s.OpcionId && x.Activa); return new ComandaModificadorDto(o.Id, o.Nombre, s.Cantidad, o.PrecioAdicional); }).ToList();
                    // The unit price adds each selected option's PrecioAdicional once, whatever
                    // the option's quantity.
                    var precio = p.Precio + mods.Sum(x => x.PrecioAdicional);
                    // The kitchen zone comes from the product's first assignment. A product
                    // without one has no zone and never enters the kitchen flow.
                    Guid? zona = config.Asignaciones.FirstOrDefault(x => x.ProductoId == p.Id)?.ZonaCocinaId;
                    // The new line starts PENDIENTE with an amount of 0, and CalcularCuenta fills
                    // in the amount.
                    c.Cuenta.Lineas.Add(new ComandaLineaDto(Guid.NewGuid(), p.Id, p.Nombre, pedido.Cantidad, precio, 0, pedido.Nota, "PENDIENTE", now, p.TasaIva, zona, p.UnidadMedida) { NumeroComensal = pedido.NumeroComensal, Modificadores = mods });
                }
                CalcularCuenta(c);
            }
            // Saves an account. For an open account, Estado is first derived from its kitchen
            // lines; closed or cancelled accounts keep theirs. UltimoCambio is stamped, the
            // account is marked PENDIENTE for sync and any error is cleared.
            void Guardar(CuentaRestauranteLocal c)
            {
                if (Abierta(c))
                {
                    var tieneCocina = c.Cuenta.Lineas.Where(x => x.ZonaCocinaId is not null).ToList();
                    // With tracking on, the state is LISTA when there is at least one kitchen line
                    // and all of them are LISTO or ENTREGADO. It is EN_COCINA when any kitchen
                    // line is EN_PREPARACION, and ABIERTA otherwise. With tracking off, the state
                    // is always ABIERTA.
                    c.Cuenta = c.Cuenta with { Estado = config.Seguimiento
                        ? tieneCocina.Count > 0 && tieneCocina.All(x => x.Estado is "LISTO" or "ENTREGADO") ? "LISTA"
                        : tieneCocina.Any(x => x.Estado == "EN_PREPARACION") ? "EN_COCINA" : "ABIERTA" : "ABIERTA" };
                }
                c.UltimoCambio = now;
                c.EstadoSincronizacion = "PENDIENTE";
                c.Error = null;
                store.GuardarCuentaRestaurante(owner, c);
            }
            // A prepared table that points to an account not stored here is shown unchanged.
            // Otherwise its state, account, diners, total and opening time come from the local
            // open account, or it is shown as free.
            MesaRestauranteDto Mesa(MesaRestauranteDto m)
            {
                if (m.ComandaId is { } cid && cuentas.All(x => x.Cuenta.Id != cid)) return m;
                var actual = cuentas.FirstOrDefault(c => Abierta(c) && (c.Cuenta.MesaIds ?? [c.Cuenta.MesaId ?? Guid.Empty]).Contains(m.Id));
                return m with { Estado = actual is null ? "LIBRE" : "OCUPADA", ComandaId = actual?.Cuenta.Id, Cubiertos = actual?.Cuenta.Cubiertos ?? 0, Total = actual?.Cuenta.Total ?? 0, AbiertaEn = actual?.Cuenta.AbiertaEn };
            }
            CuentaRestauranteLocal local(Guid id)
            {
                var c = cuentas.SingleOrDefault(x => x.Cuenta.Id == id)
                    ?? throw new InvalidOperationException("Cuenta no disponible en este dispositivo.");
                return c;
            }
            // Cancelling a PENDIENTE line needs no code. A configuration value of false, or a true
            // "restaurante.cancelar_producto" permission, also skips the check; a null
            // configuration value still requires it. Otherwise the trimmed code must equal the
            // turn code exactly.
            void ValidarCodigoTurno(ComandaLineaDto linea, string? codigo)
            {
                if (linea.Estado == "PENDIENTE" || config.CancelacionEnviadaRequiereCodigo == false
                    || sesion.Permisos.GetValueOrDefault("restaurante.cancelar_producto")) return;
                if (string.IsNullOrWhiteSpace(codigo) || !string.Equals(snapshot!.CodigoAutorizacionCaja, codigo.Trim(), StringComparison.Ordinal))
                    throw new InvalidOperationException("Captura el código de autorización del turno para cancelar un producto enviado a cocina.");
            }
            // Opens a table account with no products. Its branch must be the prepared one.
            if (path == "/api/restaurante/mesas/abrir")
            {
                var r = req<AbrirMesaRequest>();
                if (r.SucursalId != snapshot!.SucursalId) throw new InvalidOperationException("Sucursal no preparada.");
                var c = alta(r.MesaId, r.Cubiertos, null); Guardar(c); return RJ(c.Cuenta);
            }
            // Creates an account and adds its first products. Nothing is saved if any validation
            // fails.
            if (path == "/api/restaurante/comandas")
            {
                var r = req<CrearComandaRequest>();
                if (r.SucursalId != snapshot!.SucursalId) throw new InvalidOperationException("Sucursal no preparada.");
                var c = alta(r.MesaId, r.Cubiertos, r.Nota, r.TipoAtencion);
                Agregar(c, r.Productos);
                Guardar(c);
                return RJ(c.Cuenta);
            }
            // Paths look like "/api/restaurante/comandas/{id}/{action}[/...]", where parts[3] is
            // the account id and parts[4] the action.
            if (parts.Length >= 5 && parts[2] == "comandas" && Guid.TryParse(parts[3], out var id))
            {
                var c = local(id);
                if (parts[4] == "cobrar")
                {
                    var r = req<CobrarComandaRequest>();
                    // Charging must use the register prepared on this device.
                    if (r.CajaId != snapshot!.CajaId) throw new InvalidOperationException("Usa la caja preparada en este equipo.");
                    // When adjustments need approval and courtesies require a connection, any
                    // account discount, full courtesy, adjustment authorization or existing line
                    // courtesy is refused offline.
                    if (!snapshot.AjustesSinAprobacion && snapshot.CortesiasRequierenConexion is true
                        && (r.DescuentoCuenta > 0 || r.CortesiaCuenta || r.AutorizacionAjusteId is not null || c.Cuenta.Cortesias?.Count > 0))
                        throw new InvalidOperationException("La política de cortesías requiere conexión para validar esta autorización.");
                    // A repeated charge of an already charged account returns the stored ticket.
                    // The payments must match in count, order, form, amount and received amount;
                    // otherwise it throws.
                    if (c.Venta is not null)
                    {
                        var pagos = r.Pagos.Select(x => new PagoLocal { Forma = x.Forma.ToUpperInvariant(), Monto = x.Monto, MontoRecibido = x.MontoRecibido > 0 ? x.MontoRecibido : x.Monto, NumeroComensal = x.NumeroComensal }).ToList();
                        if (c.Venta.Pagos.Count != pagos.Count || !c.Venta.Pagos.Zip(pagos).All(x => x.First.Forma == x.Second.Forma && x.First.Monto == x.Second.Monto && x.First.MontoRecibido == x.Second.MontoRecibido))
                            throw new InvalidOperationException("La cuenta ya fue cobrada con otros pagos. Consulta el ticket local.");
                        return RJ(store.Ventas(owner).Single(x => x.Venta.Id == c.Venta.Id).Ticket);
                    }
                    // When the caller sends the fingerprint it saw, a changed account is refused.
                    if (r.HuellaCuentaEsperada is { } huella && huella != HuellaCuentaRestaurante.Calcular(c.Cuenta))
                        throw new InvalidOperationException("La cuenta local cambió. Actualiza la mesa y verifica los productos antes de cobrar.");
                    if (!Abierta(c) || c.Cuenta.Lineas.Count == 0) throw new InvalidOperationException("La cuenta no tiene productos o ya está cerrada.");
                    // With tracking on, every kitchen line must be LISTO or ENTREGADO. With
                    // tracking off, no kitchen line may still be PENDIENTE. Lines without a zone
                    // never block charging.
                    if (c.Cuenta.Lineas.Any(x => x.ZonaCocinaId is not null && (config.Seguimiento ? x.Estado is not ("LISTO" or "ENTREGADO") : x.Estado == "PENDIENTE")))
                        throw new InvalidOperationException(config.Seguimiento ? "Confirma la preparación antes de cobrar." : "Envía los pendientes a cocina antes de cobrar.");
                    // The tax rate comes from the current catalog, and is 0 when the product is
                    // not there.
                    decimal ImpuestoLinea(ComandaLineaDto l) => snapshot.Productos.FirstOrDefault(p => p.Id == l.ProductoId)?.TasaIva ?? 0;
                    // restante is the account discount, including tax, still to place. A full
                    // courtesy uses decimal.MaxValue so every line is fully discounted.
                    var restante = r.CortesiaCuenta ? decimal.MaxValue : Math.Max(0, r.DescuentoCuenta);
                    var cortesias = c.Cuenta.Cortesias?.GroupBy(x => x.LineaId).ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad)) ?? [];
                    // Each line's discount is stored before tax. With a discount of 58 and a line
                    // of 116 at 16%, desc = round(58/1.16, 2) = 50.00 and restante drops to 58 -
                    // 58.00 = 0. A line with a courtesy instead discounts courtesy quantity × unit
                    // price, capped at the full line, and does not reduce restante.
                    var lineas = c.Cuenta.Lineas.Select(l =>
                    {
                        var completa = Math.Round(l.Cantidad * l.PrecioUnitario, 2);
                        var cortesia = Math.Min(l.Cantidad, cortesias.GetValueOrDefault(l.Id));
                        var sinIva = r.CortesiaCuenta ? completa : Math.Max(0, l.Importe);
                        var desc = r.CortesiaCuenta ? completa : Math.Round(Math.Min(sinIva, restante) / (1 + ImpuestoLinea(l)), 2);
                        if (!r.CortesiaCuenta && cortesia <= 0) restante = Math.Max(0, restante - Math.Round(desc * (1 + ImpuestoLinea(l)), 2));
                        if (cortesia > 0) desc = Math.Round(Math.Min(completa, cortesia * l.PrecioUnitario), 2);
                        return new LineaLocal { ProductoId = l.ProductoId, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario, Descuento = desc, Cortesia = r.CortesiaCuenta || cortesia > 0, MotivoAjuste = r.MotivoAjuste, ModificadoresJson = l.Modificadores.Count == 0 ? null : JsonSerializer.Serialize(l.Modificadores.Select(m => new ComandaModificadorRequest(m.OpcionId, m.Cantidad)), RestaurantJson) };
                    }).ToList();
                    // The tip is rounded to cents, and a negative tip becomes 0.
                    var propina = Math.Round(Math.Max(0, r.Propina), 2);
                    decimal ImporteCortesia(ComandaLineaDto l) =>
                        Math.Min(Math.Max(0, l.Importe), Math.Round(Math.Min(l.Cantidad, cortesias.GetValueOrDefault(l.Id)) * l.PrecioUnitario * (1 + ImpuestoLinea(l)), 2));
                    // Courtesy line amounts, including tax, are taken off the total. The discount
                    // is capped at what remains. The amount due is then the remainder plus the
                    // tip: a total of 232 with a discount of 32 and a tip of 20 gives 220.
                    var totalRestaurante = c.Cuenta.Lineas.Sum(ImporteCortesia);
                    var totalCuenta = r.CortesiaCuenta ? 0m : Math.Max(0, c.Cuenta.Total - totalRestaurante);
                    var descuentoCuenta = r.CortesiaCuenta ? totalCuenta : Math.Min(Math.Max(0, r.DescuentoCuenta), totalCuenta);
                    var aCobrar = Math.Max(0, totalCuenta - descuentoCuenta) + propina;
                    var recibida = r.Pagos.Sum(x => x.Monto);
                    // The payments must equal the amount due within 0.01. No payments at all are
                    // accepted only when the amount due is at most 0.01, as with a full courtesy
                    // and no tip.
                    if (r.Pagos.Count == 0 ? aCobrar > .01m : Math.Abs(recibida - aCobrar) > .01m)
                        throw new InvalidOperationException("Los pagos no coinciden con el total de la cuenta más la propina. Actualiza la cuenta antes de cobrar.");
                    // The sale reuses the account id, so an account has at most one local sale.
                    // Forma is MIXTO for several payments. A received amount of zero or less falls
                    // back to the payment amount.
                    var venta = new VentaLocal { Propina = propina, Id = c.Cuenta.Id, ComandaId = c.Cuenta.Id, SnapshotId = snapshot.Id, Fecha = now, Forma = r.Pagos.Count == 1 ? r.Pagos[0].Forma.ToUpperInvariant() : "MIXTO", Recibido = r.Pagos.Sum(x => x.MontoRecibido > 0 ? x.MontoRecibido : x.Monto), Items = lineas, Pagos = r.Pagos.Select(x => new PagoLocal { Forma = x.Forma.ToUpperInvariant(), Monto = x.Monto, MontoRecibido = x.MontoRecibido > 0 ? x.MontoRecibido : x.Monto, NumeroComensal = x.NumeroComensal }).ToList() };
                    c.Venta = venta;
                    c.Cuenta = c.Cuenta with { Estado = "CERRADA" };
                    c.UltimoCambio = now;
                    c.EstadoSincronizacion = "PENDIENTE";
                    // The sale and the closed, pending account are persisted together, and the
                    // result of CobrarRestaurante is returned as JSON.
                    return RJ(store.CobrarRestaurante(owner, venta, c));
                }
                // A closed account accepts only one change: marking a product ENTREGADO through
                // ".../productos/{lineId}/estado". A cancelled account accepts nothing.
                if (!Abierta(c) && !(c.Cuenta.Estado == "CERRADA" && parts.Length == 7 && parts[4] == "productos" && parts[6] == "estado" && req<ActualizarEstadoComandaRequest>().Estado == "ENTREGADO")) throw new InvalidOperationException("La cuenta ya está cerrada.");
                // Without an idempotency key, the products are always added. With a key, a retry
                // carrying the same product list adds nothing, while the same key with a different
                // list throws.
                if (parts[4] == "productos" && parts.Length == 5)
                {
                    var r = req<AgregarComandaRequest>();
                    if (string.IsNullOrWhiteSpace(r.ClaveIdempotencia))
                        Agregar(c, r.Productos);
                    else
                    {
                        IdempotenciaPedidoRestaurante.Lineas(c.Cuenta.Id, r.ClaveIdempotencia, r.Productos.Count);
                        var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r.Productos, RestaurantJson))));
                        // ParseExact with "N" requires 32 hex digits with no hyphens and throws
                        // FormatException otherwise. Re-formatting makes the stored key
                        // lower-case.
                        var clave = Guid.ParseExact(r.ClaveIdempotencia, "N").ToString("N");
                        if (c.PedidosMoviles.TryGetValue(clave, out var existente))
                        {
                            if (existente != huella) throw new InvalidOperationException("La clave ya pertenece a otro pedido.");
                        }
                        else
                        {
                            Agregar(c, r.Productos);
                            c.PedidosMoviles.Add(clave, huella);
                        }
                    }
                }
                else if (parts[4] == "productos" && parts.Length == 6 && parts[5] == "nuevo-con-iva")
                {
                    // Adds a product that is not in the catalog to this account only. OperacionId
                    // identifies the operation, so a retry with identical data does nothing and
                    // reusing it with different data throws.
                    var r = req<NuevoProductoComandaRequest>();
                    var nombre = r.Nombre?.Trim() ?? "";
                    // The name must be 1 to 120 characters after trimming. The price must be above
                    // 0, at most 1000000, and have at most two decimals.
                    if (r.OperacionId == Guid.Empty || nombre.Length is < 1 or > 120 || r.Precio is <= 0 or > 1_000_000 || decimal.Round(r.Precio, 2) != r.Precio)
                        throw new InvalidOperationException("Escribe un nombre de hasta 120 caracteres y un precio válido con hasta dos decimales.");
                    if (r.NumeroComensal is { } comensal && (comensal < 1 || comensal > c.Cuenta.Cubiertos))
                        throw new InvalidOperationException("Selecciona un comensal válido de esta cuenta.");
                    // Tax is fixed at 16%. A tax-inclusive price is converted with
                    // PrecioProducto.SinIva.
                    var precioSinIva = r.PrecioIncluyeIva ? PrecioProducto.SinIva(r.Precio, .16m) : r.Precio;
                    var codigo = $"CUENTA-{r.OperacionId:N}";
                    if (c.ProductosNuevos.TryGetValue(r.OperacionId, out var anterior))
                    {
                        // Record equality compares every field of the request, with the names
                        // trimmed on both sides.
                        if (anterior with { Nombre = anterior.Nombre.Trim() } != r with { Nombre = nombre })
                            throw new InvalidOperationException("Esta operación ya se usó con otros datos.");
                    }
                    else
                    {
                        // A catalog product with the same name, ignoring case, or the same
                        // generated code blocks creation.
                        if (snapshot!.Productos.Any(p => p.CodigoInterno.Equals(codigo, StringComparison.OrdinalIgnoreCase)
                            || p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("Ya existe un producto con ese nombre o código. Búscalo en el catálogo antes de crear otro.");
                        // The temporary product is added to the in-memory snapshot and stored,
                        // with a stock of 10. Its single line starts PENDIENTE with no kitchen
                        // zone and uses the line id that IdempotenciaPedidoRestaurante.Lineas
                        // returns.
                        var producto = new ProductoLocal { Id = r.OperacionId, CodigoInterno = codigo, Nombre = nombre, Precio = precioSinIva,
                            TasaIva = .16m, Existencia = 10, UnidadMedida = "PZA", CostoUnitario = 0 };
                        snapshot!.Productos.Add(producto);
                        store.GuardarProductoTemporal(owner, producto);
                        c.ProductosNuevos.Add(r.OperacionId, r with { Nombre = nombre });
                        var lineaId = IdempotenciaPedidoRestaurante.Lineas(c.Cuenta.Id, r.OperacionId.ToString("N"), 1).Single();
                        c.Cuenta.Lineas.Add(new ComandaLineaDto(lineaId, producto.Id, producto.Nombre, 1, producto.Precio, 0, null, "PENDIENTE", now, .16m, null, producto.UnidadMedida) { NumeroComensal = r.NumeroComensal });
                        CalcularCuenta(c);
                    }
                }
                else if (parts[4] == "unir-mesas")
                {
                    // Joins tables to an account that already has a table.
                    var r = req<UnirMesasRequest>();
                    if (c.Cuenta.MesaId is not { } actual) throw new InvalidOperationException("La cuenta debe estar asociada a una mesa para unir mesas.");
                    // Empty ids and duplicates are dropped, and the current table goes first when
                    // missing. For a current table A and a request of [B, B, empty], the result is
                    // [A, B].
                    var ids = (r.MesaIds ?? []).Where(x => x != Guid.Empty).Distinct().ToList(); if (!ids.Contains(actual)) ids.Insert(0, actual);
                    // Every table must be prepared on this device and must not belong to another
                    // open account.
                    if (ids.Any(x => config.Mesas.All(m => m.Id != x))) throw new InvalidOperationException("Una o más mesas no están preparadas en este equipo.");
                    if (ids.Any(x => cuentas.Any(o => o.Cuenta.Id != c.Cuenta.Id && LocalAccess.Abierta(o) && (o.Cuenta.MesaIds ?? [o.Cuenta.MesaId ?? Guid.Empty]).Contains(x))))
                        throw new InvalidOperationException("Una de las mesas ya tiene una cuenta abierta en este equipo.");
                    c.Cuenta = c.Cuenta with { MesaIds = ids };
                }
                else if (parts[4] == "separar-mesas")
                {
                    // Splitting keeps only the account's main table. An account without a table is
                    // left as it is.
                    if (c.Cuenta.MesaId is { } actual)
                        c.Cuenta = c.Cuenta with { MesaIds = [actual] };
                }
                else if (parts[4] == "trasladar-mesa")
                {
                    // The destination table must be prepared and free. MesaId, the table name and
                    // MesaIds all move to the destination.
                    var r = req<TrasladarMesaRequest>();
                    if (r.SucursalId != snapshot!.SucursalId) throw new InvalidOperationException("Sucursal no preparada.");
                    var destino = config.Mesas.SingleOrDefault(x => x.Id == r.MesaDestinoId) ?? throw new InvalidOperationException("Mesa destino fuera de la preparación local.");
                    if (cuentas.Any(o => o.Cuenta.Id != c.Cuenta.Id && LocalAccess.Abierta(o) && (o.Cuenta.MesaIds ?? [o.Cuenta.MesaId ?? Guid.Empty]).Contains(destino.Id)))
                        throw new InvalidOperationException("La mesa destino ya tiene una cuenta abierta.");
                    c.Cuenta = c.Cuenta with
                    {
                        MesaId = destino.Id,
                        Mesa = destino.Nombre,
                        MesaIds = [destino.Id]
                    };
                }
                else if (parts[4] == "comensales" && parts.Length == 5)
                {
                    // Adds one diner, up to 100.
                    if (c.Cuenta.Cubiertos >= 100) throw new InvalidOperationException("La cuenta ya alcanzó el máximo de 100 comensales.");
                    c.Cuenta = c.Cuenta with { Cubiertos = c.Cuenta.Cubiertos + 1 };
                }
                else if (parts[4] == "cocina")
                    c.Cuenta = c.Cuenta with
                    {
                        Lineas = c.Cuenta.Lineas.Select(l => l.Estado == "PENDIENTE" && l.ZonaCocinaId is not null
                            ? l with { Estado = config.Seguimiento ? "EN_PREPARACION" : "ENVIADO" } : l).ToList(),
                        Estado = config.Seguimiento ? "EN_COCINA" : "ABIERTA"
                    };
                else if (parts[4] == "productos" && parts.Length == 7)
                {
                    // Guid.Parse throws FormatException for a malformed line id, and Single throws
                    // when the line is not on the account.
                    var pid = Guid.Parse(parts[5]); var l = c.Cuenta.Lineas.Single(x => x.Id == pid);
                    if (parts[6] == "cancelar")
                    {
                        var r = req<QuitarComandaProductoRequest>();
                        // Lines already sent to the kitchen need the turn code, unless the
                        // configuration or a permission waives it.
                        ValidarCodigoTurno(l, r.CodigoTurno);
                        var motivo = r.Motivo?.Trim();
                        // The reason must be 3 to 300 characters after trimming. It stays in
                        // Cancelaciones, keyed by line id, after the line is removed and the
                        // amounts are recomputed.
                        if (motivo is null || motivo.Length is < 3 or > 300) throw new InvalidOperationException("Captura el motivo de cancelación.");
                        c.Cancelaciones[pid] = motivo;
                        c.Cuenta.Lineas.Remove(l);
                        CalcularCuenta(c);
                    }
                    else if (parts[6] == "comensal")
                    {
                        var r = req<ReasignarComensalRequest>();
                        if (r.NumeroComensal is { } comensal && (comensal < 1 || comensal > c.Cuenta.Cubiertos))
                            throw new InvalidOperationException("Selecciona un comensal válido de esta cuenta.");
                        // A null diner number clears the assignment.
                        c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(l)] = l with { NumeroComensal = r.NumeroComensal };
                    }
                    else
                    {
                        var estado = req<ActualizarEstadoComandaRequest>().Estado;
                        // Only EN_PREPARACION to LISTO and LISTO to ENTREGADO are allowed, and
                        // only while kitchen tracking is on.
                        if (config.Seguimiento && ((l.Estado == "EN_PREPARACION" && estado == "LISTO") || (l.Estado == "LISTO" && estado == "ENTREGADO")))
                            c.Cuenta.Lineas[c.Cuenta.Lineas.IndexOf(l)] = l with { Estado = estado };
                        else throw new InvalidOperationException("Transición de cocina no válida.");
                    }
                }
                else if (parts[4] == "liberar-mesa")
                {
                    // Only an empty account can be released. CANCELADA counts as closed, which
                    // frees the table.
                    if (c.Cuenta.Lineas.Count > 0)
                        throw new InvalidOperationException("Solo se libera una cuenta vacía.");
                    c.Cuenta = c.Cuenta with { Estado = "CANCELADA" };
                }
                else throw new InvalidOperationException("Esta operación requiere conexión al servidor.");
                // Every branch that changes the account ends here. Sending to the kitchen moves
                // PENDIENTE lines that have a zone to EN_PREPARACION with tracking on, or to
                // ENVIADO with it off. Guardar then derives the account state, saves it and marks
                // it PENDIENTE.
                Guardar(c);
                return RJ(c.Cuenta);
            }
            // Any other restaurant POST needs the server.
            throw new InvalidOperationException("Esta operación de Restaurante requiere conexión al servidor.");
        }
        finally { restauranteGate.Release(); }
    }
    /// <summary>
    /// Every state except CERRADA and CANCELADA counts as open, including LISTA and EN_COCINA.
    /// </summary>
    internal static bool Abierta(CuentaRestauranteLocal c) => c.Cuenta.Estado is not ("CERRADA" or "CANCELADA");
    /// <summary>
    /// The login key is "pos-login-" followed by the upper-case hex SHA-256 of the server plus the
    /// trimmed, upper-cased email. Case and surrounding spaces in the email therefore map to the
    /// same credential, and different servers never share one.
    /// </summary>
    private string Key(string email) => "pos-login-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server + email.Trim().ToUpperInvariant())));
    public async Task Guardar(string email, string password, SesionAcceso sesion)
    {
        // Platform administrators, and sessions with an empty user id, get no offline credential,
        // so Entrar returns null for them.
        if (sesion.EsAdminPlataforma || sesion.UsuarioId == Guid.Empty) return;
        // A fresh 32-byte random salt is used for each save. PBKDF2 parameters must match those in
        // Entrar.
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
        var now = clock.GetUtcNow().UtcDateTime;
        // The initial expiry comes from PermisoSinConexion.Hasta(now). GuardarCaja and
        // GuardarRestaurante later replace it with the snapshot's window through
        // RenovarPermisoLocal.
        await secrets.Set(Key(email), JsonSerializer.Serialize(new Credential(Convert.ToBase64String(salt), Convert.ToBase64String(hash), sesion, PermisoSinConexion.Hasta(now), now)));
        // Index entry from user id to login key. RenovarPermisoLocal and Invalidar use it to find
        // the credential without knowing the email.
        await secrets.Set("pos-user-" + sesion.UsuarioId, Key(email));
    }
}
