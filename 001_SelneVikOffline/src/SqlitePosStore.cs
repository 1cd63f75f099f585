/*
 * Keeps a point-of-sale terminal's offline state in one local SQLite file, with every table keyed
 * by an owner string: the prepared snapshot, the last accepted clock reading, queued sales, held
 * carts, restaurant accounts and cash-register operations. Preparar installs a snapshot only while
 * that owner has nothing unsynced. After that, CobrarNucleo and GuardarCaja check the snapshot's
 * time window and the stored clock, then queue rows as PENDIENTE inside a single transaction.
 * Callers read the queues back and report outcomes through Resultado, ConfirmarCaja or ErrorCaja,
 * which move rows to SINCRONIZADA or CONFLICTO. Every public method opens its own connection
 * through Open, so no connection or transaction is shared between calls.
 */
using System.Text.Json;
using SelneVik.Contracts;
using SelneVik.Contracts.Offline;
using SelneVik.Shared.Dto;
using Microsoft.Data.Sqlite;

namespace SelneVik.Offline;

/// <summary>
/// The constructor creates or upgrades the schema, so every other method assumes the tables already
/// exist.
/// </summary>
public sealed class SqlitePosStore
{
    /// <summary>
    /// Built once in the constructor. Open creates a fresh connection from it on every call.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Source of "now" for GuardarCaja, CobrarNucleo and the public GuardarCuentaRestaurante. It
    /// falls back to the system clock, so a fake TimeProvider can drive the time checks.
    /// </summary>
    private readonly TimeProvider clock;
    /// <summary>
    /// Only deserialization uses these options. Every Serialize call uses the defaults, so the
    /// stored JSON keeps declared property casing, and the duplicate-request comparisons in
    /// CobrarNucleo and GuardarProductoTemporal compare like with like.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// With pendientes true, synced rows are left out, so PENDIENTE and CONFLICTO operations come
    /// back. With false, every operation for the owner is returned.
    /// </summary>
    public List<CajaLocalOperacion> OperacionesCaja(string owner, bool pendientes = true)
    {
        using var c = Open(); using var q = c.CreateCommand();
        // rowid order is insertion order, so operations replay in the order GuardarCaja queued
        // them.
        q.CommandText = "SELECT json FROM cash_operations WHERE owner=$o" + (pendientes ? " AND state<>'SINCRONIZADA'" : "") + " ORDER BY rowid";
        q.Parameters.AddWithValue("$o", owner); using var r = q.ExecuteReader(); var l = new List<CajaLocalOperacion>(); while (r.Read()) l.Add(JsonSerializer.Deserialize<CajaLocalOperacion>(r.GetString(0), Json)!);
        return l;
    }

    /// <summary>
    /// Returns only rows that still carry an error. ConfirmarCaja clears the error, so a confirmed
    /// operation drops out of this list.
    /// </summary>
    public List<string> AvisosCaja(string owner)
    {
        using var c = Open(); using var q = c.CreateCommand();
        q.CommandText = "SELECT error FROM cash_operations WHERE owner=$o AND error IS NOT NULL ORDER BY rowid";
        q.Parameters.AddWithValue("$o", owner); using var r = q.ExecuteReader(); var l = new List<string>(); while (r.Read()) l.Add(r.GetString(0));
        return l;
    }

    /// <summary>
    /// The id must be formatted with "N" (32 hex digits, no hyphens) to match the key GuardarCaja
    /// wrote. An unknown id updates nothing and raises no error.
    /// </summary>
    public void ConfirmarCaja(string owner, Guid id)
    {
        using var c = Open(); using var q = c.CreateCommand();
        q.CommandText = "UPDATE cash_operations SET state='SINCRONIZADA',error=NULL WHERE owner=$o AND id=$id";
        q.Parameters.AddWithValue("$o", owner); q.Parameters.AddWithValue("$id", id.ToString("N")); q.ExecuteNonQuery();
    }

    /// <summary>
    /// A CONFLICTO row is still not SINCRONIZADA, so it keeps blocking Preparar and Finalizar until
    /// it is confirmed.
    /// </summary>
    public void ErrorCaja(string owner, Guid id, string error)
    {
        using var c = Open(); using var q = c.CreateCommand();
        q.CommandText = "UPDATE cash_operations SET state='CONFLICTO',error=$e WHERE owner=$o AND id=$id";
        q.Parameters.AddWithValue("$o", owner); q.Parameters.AddWithValue("$id", id.ToString("N")); q.Parameters.AddWithValue("$e", error); q.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks the shift, appends the operation and possibly replaces the snapshot, all in one
    /// transaction. Any throw disposes the transaction uncommitted, so nothing is written.
    /// </summary>
    public void GuardarCaja(string owner, CajaLocalOperacion operacion, PosSnapshot? nuevoSnapshot)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "SELECT json FROM snapshots WHERE owner=$o";
        cmd.Parameters.AddWithValue("$o", owner);
        var json = cmd.ExecuteScalar() as string;
        // No snapshot row means the owner was never prepared online.
        if (json is null) throw new InvalidOperationException("Prepara la caja con conexión antes de operar localmente.");
        var actual = JsonSerializer.Deserialize<PosSnapshot>(json, Json)!;
        var now = clock.GetUtcNow().UtcDateTime;
        var reloj = LeerReloj(db, tx, owner);
        // Three checks apply. Now must fall no more than 5 minutes before Desde, and before the
        // end that PermisoSinConexion.Hasta computes. It also must not fall more than 5 minutes
        // behind the stored clock. Example: with a stored clock of 12:00, 11:56 passes and 11:54
        // throws.
        if (now < actual.Desde.AddMinutes(-5) || now >= PermisoSinConexion.Hasta(actual.Desde, actual.Hasta) || (reloj is not null && now < reloj.Value.AddMinutes(-5)))
            throw new InvalidOperationException("La autorización local venció o el reloj del equipo cambió.");
        // The operation's own date may run at most 5 minutes ahead of now.
        if (operacion.CajaId != actual.CajaId || operacion.Fecha > now.AddMinutes(5))
            throw new InvalidOperationException("La caja o la fecha no corresponde al turno preparado.");
        // Opening requires the current snapshot to be locally closed. It also needs a replacement
        // snapshot whose Id and AperturaId match the operation, and an amount of zero or more.
        if (operacion.Tipo == "ABRIR")
        {
            if (!actual.CajaCerradaLocal || nuevoSnapshot is null || nuevoSnapshot.Id != operacion.SnapshotId || nuevoSnapshot.AperturaId != operacion.AperturaId || operacion.Monto < 0)
                throw new InvalidOperationException("La caja no está preparada para una apertura local.");
        }
        else
        {
            // Every other type needs an open local shift whose AperturaId and snapshot Id match
            // the operation.
            if (actual.CajaCerradaLocal || actual.AperturaId != operacion.AperturaId || actual.Id != operacion.SnapshotId)
                throw new InvalidOperationException("La caja no tiene un turno local abierto.");
            // Closing is refused while any account of this snapshot is in a state other than
            // CERRADA or CANCELADA. The accounts are read through a separate connection.
            if (operacion.Tipo == "CERRAR" && CuentasRestaurante(owner).Any(x => x.SnapshotId == actual.Id && x.Cuenta.Estado is not "CERRADA" and not "CANCELADA"))
                throw new InvalidOperationException("Cobra o cierra las cuentas abiertas antes de cerrar caja.");
        }
        using (var i = db.CreateCommand())
        {
            i.Transaction = tx;
            // Reusing an operation id for the same owner breaks the primary key, and the whole
            // transaction is dropped.
            i.CommandText = "INSERT INTO cash_operations(owner,id,json,state) VALUES($o,$id,$j,'PENDIENTE')";
            i.Parameters.AddWithValue("$o", owner); i.Parameters.AddWithValue("$id", operacion.Id.ToString("N"));
            i.Parameters.AddWithValue("$j", JsonSerializer.Serialize(operacion));
            i.ExecuteNonQuery();
        }
        // ABRIR stores the new snapshot. CERRAR without a new snapshot sets CajaCerradaLocal on
        // the current one, which blocks further sales. Other types that pass null leave the
        // snapshot untouched.
        if (nuevoSnapshot is not null || operacion.Tipo == "CERRAR")
        {
            using var u = db.CreateCommand(); u.Transaction = tx;
            u.CommandText = "UPDATE snapshots SET json=$j WHERE owner=$o";
            u.Parameters.AddWithValue("$o", owner);
            if (nuevoSnapshot is null) actual.CajaCerradaLocal = true;
            u.Parameters.AddWithValue("$j", JsonSerializer.Serialize(nuevoSnapshot ?? actual));
            u.ExecuteNonQuery();
        }
        // Stores now, as checked above, as the last accepted time. The commit publishes the
        // operation, the snapshot and the clock together.
        GuardarReloj(db, tx, owner, now); tx.Commit();
    }

    /// <summary>
    /// Throws if the file carries a schema version above 2. Otherwise it runs the idempotent
    /// creation script, so opening an existing version 2 file changes nothing.
    /// </summary>
    public SqlitePosStore(string path, TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        // GetFullPath resolves relative paths first. Creating a directory that already exists is a
        // no-op.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // ReadWriteCreate creates the database file if it is missing. DefaultTimeout is the
        // command timeout in seconds.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 10
        }.ToString();
        using var db = Open();
        using (var version = db.CreateCommand())
        {
            version.CommandText = "PRAGMA user_version";
            // user_version is 0 on a new file, and 2 after this script has run once.
            if ((long)version.ExecuteScalar()! > 2)
                throw new InvalidOperationException("La base local pertenece a una versión más reciente del POS. Actualiza la aplicación.");
        }
        using var cmd = db.CreateCommand();
        // WAL mode is stored in the file itself, while CREATE TABLE IF NOT EXISTS makes re-running
        // harmless. Every table's key starts with owner, so one file can hold several owners side
        // by side.
        cmd.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS snapshots(owner TEXT PRIMARY KEY, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS offline_clock(owner TEXT PRIMARY KEY, last_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_accounts(owner TEXT NOT NULL,id TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(owner,id));
CREATE TABLE IF NOT EXISTS sales(owner TEXT NOT NULL, id TEXT NOT NULL, request TEXT NOT NULL, ticket TEXT NOT NULL,
  state TEXT NOT NULL, error TEXT, serverTicket TEXT, PRIMARY KEY(owner,id));
CREATE TABLE IF NOT EXISTS held_sales(owner TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL, updated_utc TEXT NOT NULL, PRIMARY KEY(owner,id));
CREATE TABLE IF NOT EXISTS cash_operations(owner TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL, state TEXT NOT NULL, error TEXT, PRIMARY KEY(owner,id));
PRAGMA user_version=2;
""";
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        // La cola se conserva hasta que la API confirma la venta o rechaza el lote.
        // Un corte eléctrico o cambio inesperado de corriente puede perder escrituras recientes.
        using var cmd = db.CreateCommand();
        // synchronous=FULL makes each commit wait for the disk sync. busy_timeout makes a locked
        // database wait up to 10 s instead of failing at once.
        cmd.CommandText = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=10000;";
        cmd.ExecuteNonQuery();
        return db;
    }

    /// <summary>
    /// Returns null when the owner has no prepared snapshot.
    /// </summary>
    public PosSnapshot? Snapshot(string owner)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM snapshots WHERE owner=$owner";
        cmd.Parameters.AddWithValue("$owner", owner);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<PosSnapshot>(json, Json) : null;
    }

    /// <summary>
    /// tx is optional so the read can join a caller's transaction or run on its own. The "O"
    /// round-trip parse keeps the UTC kind that GuardarReloj wrote.
    /// </summary>
    private static DateTime? LeerReloj(SqliteConnection db, SqliteTransaction? tx, string owner)
    {
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "SELECT last_utc FROM offline_clock WHERE owner=$o";
        cmd.Parameters.AddWithValue("$o", owner);
        return cmd.ExecuteScalar() is string value
            ? DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind) : null;
    }

    /// <summary>
    /// An upsert keeps exactly one clock row per owner. The value is written in round-trip "O"
    /// format for LeerReloj.
    /// </summary>
    private static void GuardarReloj(SqliteConnection db, SqliteTransaction tx, string owner, DateTime now)
    {
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO offline_clock(owner,last_utc) VALUES($o,$t) ON CONFLICT(owner) DO UPDATE SET last_utc=$t";
        cmd.Parameters.AddWithValue("$o", owner); cmd.Parameters.AddWithValue("$t", now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Read-only check with the same 5-minute tolerance. No stored reading counts as valid.
    /// Example: with 10:00 stored, 09:56 is valid and 09:54 is not.
    /// </summary>
    public bool RelojValido(string owner, DateTime now)
    {
        using var db = Open(); var ultimo = LeerReloj(db, null, owner);
        return ultimo is null || now >= ultimo.Value.AddMinutes(-5);
    }

    /// <summary>
    /// Throws when now is more than 5 minutes behind the stored reading. Otherwise it keeps the
    /// later of the two values, so a small backward step leaves the stored reading unchanged.
    /// </summary>
    public void RegistrarUso(string owner, DateTime now)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var ultimo = LeerReloj(db, tx, owner);
        if (ultimo is not null && now < ultimo.Value.AddMinutes(-5))
            throw new InvalidOperationException("La fecha del equipo retrocedió. Corrígela y valida el turno con internet.");
        // Nunca retrocede la fecha aceptada. La menor tolerancia de ±5 min es solo para la sesión actual.
        GuardarReloj(db, tx, owner, ultimo is { } value && value > now ? value : now);
        tx.Commit();
    }

    /// <summary>
    /// Includes synced sales. error and serverTicket stay null until Resultado fills them.
    /// </summary>
    public List<VentaGuardada> Ventas(string owner)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT request,ticket,state,error,serverTicket FROM sales WHERE owner=$owner ORDER BY rowid";
        cmd.Parameters.AddWithValue("$owner", owner);
        using var r = cmd.ExecuteReader(); var list = new List<VentaGuardada>();
        while (r.Read()) list.Add(new VentaGuardada(JsonSerializer.Deserialize<VentaLocal>(r.GetString(0), Json)!,
            JsonSerializer.Deserialize<Ticket>(r.GetString(1), Json)!, r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? null : JsonSerializer.Deserialize<Ticket>(r.GetString(4), Json)));
        return list;
    }

    /// <summary>
    /// The updated_utc values are UTC round-trip strings of equal width, so ordering them as text
    /// is chronological and puts the newest cart first.
    /// </summary>
    public List<CuentaEsperaLocal> CuentasEnEspera(string owner)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM held_sales WHERE owner=$owner ORDER BY updated_utc DESC";
        cmd.Parameters.AddWithValue("$owner", owner);
        using var r = cmd.ExecuteReader(); var list = new List<CuentaEsperaLocal>();
        while (r.Read()) list.Add(JsonSerializer.Deserialize<CuentaEsperaLocal>(r.GetString(0), Json)!);
        return list;
    }

    /// <summary>
    /// Saving an existing id replaces its JSON and refreshes updated_utc, which moves it to the top
    /// of CuentasEnEspera.
    /// </summary>
    public void GuardarCuentaEnEspera(string owner, CuentaEsperaLocal cuenta)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO held_sales(owner,id,json,updated_utc) VALUES($owner,$id,$json,$updated) ON CONFLICT(owner,id) DO UPDATE SET json=$json,updated_utc=$updated";
        cmd.Parameters.AddWithValue("$owner", owner); cmd.Parameters.AddWithValue("$id", cuenta.Id.ToString("N"));
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(cuenta)); cmd.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The id uses the "N" format, matching GuardarCuentaEnEspera.
    /// </summary>
    public void EliminarCuentaEnEspera(string owner, Guid id)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM held_sales WHERE owner=$owner AND id=$id";
        cmd.Parameters.AddWithValue("$owner", owner); cmd.Parameters.AddWithValue("$id", id.ToString("N"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Replacing the snapshot requires that no sale, cash operation or restaurant account for the
    /// owner is waiting to sync. All three checks and the writes share one transaction.
    /// </summary>
    public void Preparar(string owner, PosSnapshot snapshot)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using (var pending = db.CreateCommand())
        {
            pending.Transaction = tx;
            pending.CommandText = "SELECT COUNT(*) FROM sales WHERE owner=$o AND state<>'SINCRONIZADA'";
            pending.Parameters.AddWithValue("$o", owner);
            if ((long)pending.ExecuteScalar()! > 0)
                throw new InvalidOperationException("Sincroniza o resuelve las ventas pendientes antes de cambiar el catálogo o la caja.");
        }
        using (var caja = db.CreateCommand())
        {
            caja.Transaction = tx;
            caja.CommandText = "SELECT COUNT(*) FROM cash_operations WHERE owner=$o AND state<>'SINCRONIZADA'";
            caja.Parameters.AddWithValue("$o", owner);
            if ((long)caja.ExecuteScalar()! > 0)
                throw new InvalidOperationException("Sincroniza las operaciones de caja antes de reemplazar la preparación local.");
        }
        using (var restaurante = db.CreateCommand())
        {
            restaurante.Transaction = tx;
            // json_extract reads the declared property name from the stored JSON. A row with no
            // such field yields NULL, and NULL <> 'SINCRONIZADA' is not true, so that row is not
            // counted.
            restaurante.CommandText = "SELECT COUNT(*) FROM restaurant_accounts WHERE owner=$o AND json_extract(json,'$.EstadoSincronizacion')<>'SINCRONIZADA'";
            restaurante.Parameters.AddWithValue("$o", owner);
            if ((long)restaurante.ExecuteScalar()! > 0)
                throw new InvalidOperationException("Sincroniza las cuentas de Restaurante antes de actualizar el turno.");
        }
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO snapshots(owner,json) VALUES($o,$j) ON CONFLICT(owner) DO UPDATE SET json=$j";
        cmd.Parameters.AddWithValue("$o", owner); cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(snapshot));
        cmd.ExecuteNonQuery();
        // If the snapshot has no Restaurante part, the existing account rows are kept as they are.
        if (snapshot.Restaurante is not null)
        {
            using var delete = db.CreateCommand(); delete.Transaction = tx;
            delete.CommandText = "DELETE FROM restaurant_accounts WHERE owner=$o";
            delete.Parameters.AddWithValue("$o", owner); delete.ExecuteNonQuery();
            // Each server account is stored as SINCRONIZADA, with UltimoCambio set to Desde and
            // HuellaBase set to the result of HuellaCuentaRestaurante.Calcular at preparation
            // time.
            foreach (var cuenta in snapshot.Restaurante.Cuentas)
                GuardarCuentaRestaurante(db, tx, owner, new CuentaRestauranteLocal
                {
                    SnapshotId = snapshot.Id, Cuenta = cuenta,
                    HuellaBase = HuellaCuentaRestaurante.Calcular(cuenta), UltimoCambio = snapshot.Desde,
                    EstadoSincronizacion = "SINCRONIZADA"
                });
        }
        // Overwrites the stored clock with Desde even if the old value was later. Later time
        // checks measure against this value.
        GuardarReloj(db, tx, owner, snapshot.Desde);
        tx.Commit();
    }

    /// <summary>
    /// An empty list returns before opening the database, and a missing snapshot commits without
    /// writing. Products not listed keep their URL, and listed ids missing from the catalog are
    /// ignored.
    /// </summary>
    public void ActualizarImagenes(string owner, IReadOnlyCollection<ProductoImagenLocal> imagenes)
    {
        if (imagenes.Count == 0) return;
        using var db = Open(); using var tx = db.BeginTransaction();
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT json FROM snapshots WHERE owner=$o";
        read.Parameters.AddWithValue("$o", owner);
        if (read.ExecuteScalar() is not string json) { tx.Commit(); return; }
        var snapshot = JsonSerializer.Deserialize<PosSnapshot>(json, Json)!;
        // ToDictionary throws if the input repeats a product id.
        var urls = imagenes.ToDictionary(x => x.Id, x => x.ImagenUrl);
        foreach (var producto in snapshot.Productos)
            if (urls.TryGetValue(producto.Id, out var url)) producto.ImagenUrl = url;
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE snapshots SET json=$j WHERE owner=$o";
        write.Parameters.AddWithValue("$j", JsonSerializer.Serialize(snapshot));
        write.Parameters.AddWithValue("$o", owner);
        write.ExecuteNonQuery(); tx.Commit();
    }

    /// <summary>
    /// Plain counter sale with no restaurant account to save. CobrarRestaurante passes the account
    /// so it is written in the same transaction as the sale.
    /// </summary>
    public Ticket Cobrar(string owner, VentaLocal venta) => CobrarNucleo(owner, venta, null);

    internal Ticket CobrarRestaurante(string owner, VentaLocal venta, CuentaRestauranteLocal cuenta)
        => CobrarNucleo(owner, venta, cuenta);

    /// <summary>
    /// Returns the stored ticket for a repeated request. Otherwise it checks the snapshot and time
    /// window, prices the cart, checks local stock, then queues the sale and its ticket as
    /// PENDIENTE.
    /// </summary>
    private Ticket CobrarNucleo(string owner, VentaLocal venta, CuentaRestauranteLocal? restaurante)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using (var exists = db.CreateCommand())
        {
            exists.Transaction = tx;
            exists.CommandText = "SELECT request,ticket FROM sales WHERE owner=$o AND id=$id";
            // Sales are keyed by the default hyphenated Guid format, unlike cash operations and
            // held carts, which use "N".
            exists.Parameters.AddWithValue("$o", owner); exists.Parameters.AddWithValue("$id", venta.Id.ToString());
            using var duplicate = exists.ExecuteReader();
            if (duplicate.Read())
            {
                // A retry with byte-identical request JSON returns the original ticket without any
                // new checks. A different payload under the same id throws.
                if (duplicate.GetString(0) != JsonSerializer.Serialize(venta))
                    throw new InvalidOperationException("La venta ya se guardó con otros datos.");
                return JsonSerializer.Deserialize<Ticket>(duplicate.GetString(1), Json)!;
            }
        }
        PosSnapshot snapshot;
        using (var getSnapshot = db.CreateCommand())
        {
            getSnapshot.Transaction = tx;
            getSnapshot.CommandText = "SELECT json FROM snapshots WHERE owner=$o";
            getSnapshot.Parameters.AddWithValue("$o", owner);
            snapshot = JsonSerializer.Deserialize<PosSnapshot>((string?)getSnapshot.ExecuteScalar() ?? throw new InvalidOperationException("Prepara la caja con internet antes de vender."), Json)!;
        }
        if (snapshot.CajaCerradaLocal)
            throw new InvalidOperationException("La caja está cerrada. Abre un turno antes de vender.");
        // Base prices are applied only to the snapshot read here in memory. This copy is never
        // written back.
        if (venta.ComandaId is { } comandaId)
            HuellaCuentaRestaurante.AplicarPreciosBase(snapshot, comandaId);
        var now = clock.GetUtcNow().UtcDateTime;
        var hasta = PermisoSinConexion.Hasta(snapshot.Desde, snapshot.Hasta);
        var ultimoReloj = LeerReloj(db, tx, owner);
        // The sale date must lie in [Desde, hasta) and be at most 5 minutes ahead of now. Example:
        // with Desde 08:00 and now 10:00, a date of 07:59 or 10:06 throws.
        if (now < snapshot.Desde.AddMinutes(-5) || now >= hasta ||
            venta.Fecha < snapshot.Desde || venta.Fecha >= hasta || venta.Fecha > now.AddMinutes(5) ||
            ultimoReloj is not null && now < ultimoReloj.Value.AddMinutes(-5))
            throw new InvalidOperationException("La autorización local venció o la fecha del equipo cambió. Conecta el POS para preparar nuevamente el turno.");
        // Totals use the original cart. Later steps work on the merged lines.
        var totals = CalculoLocal.Calcular(snapshot, venta);
        // Los GUID distintos de las pantallas deben descontar inventario una sola vez.
        var items = CalculoLocal.UnirRenglonesRepetidos(snapshot, venta);
        // Courtesy lines are left out of promotions. A line without its own price falls back to
        // the catalog price. First throws if a product id is not in the snapshot.
        var promoDiscounts = CalculoLocal.CalcularDescuentos(snapshot,
            items.Where(i => !i.Cortesia).Select(i =>
            {
                var p = snapshot.Productos.First(x => x.Id == i.ProductoId);
                return new LineaCalculoPromo(i.ProductoId, i.Cantidad, i.PrecioUnitario ?? p.Precio, p.TasaIva);
            }).ToList(), venta.Fecha);
        // Holds one promotion amount per merged line, indexed in step with items, and the zip on
        // the next line depends on that order.
        decimal[] promoPorRenglon = CalculoLocal.RepartirPromociones(snapshot, items, promoDiscounts);
        var lines = items.Select((i, indice) => (i, snapshot.Productos.First(x => x.Id == i.ProductoId), promoPorRenglon[indice])).ToList();
        using var read = db.CreateCommand(); read.Transaction = tx;
        // Reads every stored sale for the owner, synced or not, but only those made against the
        // current snapshot count as consumed.
        read.CommandText = "SELECT request FROM sales WHERE owner=$o";
        read.Parameters.AddWithValue("$o", owner);
        var consumido = new List<(Guid ProductoId, decimal Cantidad)>();
        using (var sales = read.ExecuteReader())
            while (sales.Read())
            {
                var anterior = JsonSerializer.Deserialize<VentaLocal>(sales.GetString(0), Json)!;
                if (anterior.SnapshotId == snapshot.Id)
                    consumido.AddRange(anterior.Items.Select(i => (i.ProductoId, i.Cantidad)));
            }
        // Also reserves stock for other open accounts of this snapshot. The account being charged
        // is excluded because its lines already arrive in venta, and cancelled lines are excluded
        // too.
        var enCursoCuentas = CuentasRestaurante(owner)
            .Where(x => x.SnapshotId == snapshot.Id && x.Cuenta.Id != venta.ComandaId &&
                x.Cuenta.Estado is not "CERRADA" and not "CANCELADA")
            .SelectMany(x => x.Cuenta.Lineas).Where(x => x.Estado != "CANCELADO")
            .Select(x => (x.ProductoId, x.Cantidad));
        // A missing key counts as zero. Example: stock 10, already used 7, this sale needs 4, and
        // 10 − 7 = 3 < 4, so the sale throws.
        var requeridoNuevo = InventarioLocal.Requeridos(snapshot, consumido.Concat(enCursoCuentas));
        var requeridoVenta = InventarioLocal.Requeridos(snapshot, venta.Items.Select(i => (i.ProductoId, i.Cantidad)));
        var existencias = InventarioLocal.Stocks(snapshot);
        foreach (var requerido in requeridoVenta)
            if (existencias.GetValueOrDefault(requerido.Key) - requeridoNuevo.GetValueOrDefault(requerido.Key) < requerido.Value)
                throw new InvalidOperationException("Existencia local insuficiente de producto o ingrediente. Revisa las cantidades del carrito.");
        // With no explicit payments, one payment of the whole total in venta.Forma is assumed,
        // using venta.Recibido as the amount received.
        var pagos = venta.Pagos.Count > 0 ? venta.Pagos : [new PagoLocal { Forma = venta.Forma, Monto = totals.Total, MontoRecibido = venta.Recibido }];
        // Two or more payments are summarised as MIXTO. Otherwise the single payment's form is
        // used.
        var formaResumen = pagos.Count > 1 ? "MIXTO" : pagos[0].Forma;
        // Only EFECTIVO payments give change, rounded to cents away from zero. Example: 200
        // received for a 185.50 cash payment gives 14.50. The folio is "L-" plus the 32-digit "N"
        // form of the sale id.
        var ticket = new Ticket
        {
            VentaId = venta.Id, Folio = "L-" + venta.Id.ToString("N"),
            Propina = venta.Propina,
            ModoPrueba = snapshot.ModoPrueba,
            Empresa = snapshot.Empresa, RfcEmpresa = snapshot.Rfc, LogotipoUrl = snapshot.LogotipoUrl,
            DireccionEmpresa = snapshot.DireccionEmpresa, TelefonoEmpresa = snapshot.TelefonoEmpresa,
            DireccionSucursal = snapshot.DireccionSucursal,
            MensajeTicket = snapshot.MensajeTicket, PieTicket = snapshot.PieTicket,
            Sucursal = snapshot.Sucursal, Cajero = snapshot.Cajero, Fecha = venta.Fecha,
            Subtotal = totals.Subtotal, Impuestos = totals.Impuesto, Total = totals.Total, Descuento = totals.Descuento,
            FormaPago = formaResumen, PagoRecibido = pagos.Sum(p => p.MontoRecibido),
            Cambio = Math.Round(pagos.Where(p => p.Forma == "EFECTIVO").Sum(p => p.MontoRecibido - p.Monto), 2, MidpointRounding.AwayFromZero),
            Pagos = [.. pagos.Select(p => new TicketPago { Forma = p.Forma, Monto = p.Monto })],
            Lineas = [.. lines.Select(x =>
            {
                // A per-line price override wins over the catalog price.
                var precio = x.i.PrecioUnitario ?? x.Item2.Precio;
                var descuentoPromo = x.Item3;
                // Example: 3 × 12.50 = 37.50, minus a 5.00 promotion and a 2.50 line discount,
                // leaves 30.00. A rate of 0.16 then adds 4.80, for an Importe of 34.80. The base
                // never goes below zero.
                var base_ = Math.Max(0m, Math.Round(x.i.Cantidad * precio, 2) - descuentoPromo - x.i.Descuento);
                var impuesto = Math.Round(base_ * x.Item2.TasaIva, 2);
                // PromoLabel solo informa; el descuento ya afectó totales y fiscalidad.
                var promo = descuentoPromo > 0
                    ? promoDiscounts.GetValueOrDefault(x.i.ProductoId)?.Nombre
                    : null;
                // A courtesy label counts comped units as the discount divided by the price,
                // capped at the quantity. Example: a price of 20, quantity 3 and a discount of 40
                // give "2 de 3". IvaCortesia is the tax on base plus discount, minus the tax
                // actually charged.
                return new TicketLinea
                {
                    Producto = x.Item2.Nombre, UnidadMedida = x.Item2.UnidadMedida, Cantidad = x.i.Cantidad, Precio = precio,
                    Descuento = descuentoPromo + x.i.Descuento,
                    Promocion = x.i.Cortesia
                        ? $"Cortesía · {(precio > 0 ? Math.Min(x.i.Cantidad, x.i.Descuento / precio) : x.i.Cantidad):0.####} de {x.i.Cantidad:0.####}"
                        : promo ?? (x.i.Descuento > 0 ? "Descuento de cuenta" : null),
                    // La cortesía informa el IVA que excluyó; el renglón sigue cobrado en cero.
                    IvaCortesia = x.i.Cortesia && x.i.Descuento > 0
                        ? Math.Round((base_ + x.i.Descuento) * x.Item2.TasaIva, 2) - impuesto : null,
                    // Igual que el servidor: la línea usa el IVA redondeado antes de sumar.
                    Importe = base_ + impuesto
                };
            })],
            ImpuestosPorTasa = [.. lines.GroupBy(f => f.Item2.TasaIva).OrderBy(g => g.Key).Select(g => new TicketImpuesto
            {
                TasaIva = g.Key,
                // Cada partida se redondea antes de sumar (normativa de redondeo por concepto).
                Importe = g.Sum(f =>
                {
                    // Repeats the line's base formula, so each rate's total equals the sum of the
                    // rounded line taxes printed above.
                    var precio = f.i.PrecioUnitario ?? f.Item2.Precio;
                    var neta = Math.Max(0m, Math.Round(f.i.Cantidad * precio, 2) - f.Item3 - f.i.Descuento);
                    return Math.Round(neta * f.Item2.TasaIva, 2);
                })
            })]
        };
        // The insert, the clock update (the later of the stored reading and now) and the optional
        // account save all commit together with the sale.
        using (var insert = db.CreateCommand())
        {
            insert.Transaction = tx;
            insert.CommandText = "INSERT INTO sales(owner,id,request,ticket,state) VALUES($o,$id,$r,$t,'PENDIENTE')";
            insert.Parameters.AddWithValue("$o", owner); insert.Parameters.AddWithValue("$id", venta.Id.ToString());
            insert.Parameters.AddWithValue("$r", JsonSerializer.Serialize(venta)); insert.Parameters.AddWithValue("$t", JsonSerializer.Serialize(ticket));
            insert.ExecuteNonQuery();
            GuardarReloj(db, tx, owner, ultimoReloj is { } value && value > now ? value : now);
            if (restaurante is not null) GuardarCuentaRestaurante(db, tx, owner, restaurante);
        }
        tx.Commit(); return ticket;
    }

    /// <summary>
    /// A non-null ticket marks the sale SINCRONIZADA and stores the server ticket. A null ticket
    /// marks it CONFLICTO with the error. Rows that are already synced are never changed.
    /// </summary>
    public void Resultado(string owner, Guid id, Ticket? ticket, string? error)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "UPDATE sales SET state=$s,error=$e,serverTicket=$t WHERE owner=$o AND id=$id AND state<>'SINCRONIZADA'";
        cmd.Parameters.AddWithValue("$s", ticket is null ? "CONFLICTO" : "SINCRONIZADA");
        cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", ticket is null ? DBNull.Value : JsonSerializer.Serialize(ticket));
        cmd.Parameters.AddWithValue("$o", owner); cmd.Parameters.AddWithValue("$id", id.ToString()); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Synced sales cannot be removed. Deleting a pending one also frees its stock, because
    /// CobrarNucleo sums the stored sales.
    /// </summary>
    public void EliminarVentaLocal(string owner, Guid id)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM sales WHERE owner=$o AND id=$id AND state<>'SINCRONIZADA'";
        cmd.Parameters.AddWithValue("$o", owner); cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the snapshot only if the owner has no unsynced sales or cash operations. Otherwise
    /// it silently does nothing. Restaurant accounts are not checked.
    /// </summary>
    public void Finalizar(string owner)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM snapshots WHERE owner=$o AND NOT EXISTS(SELECT 1 FROM sales WHERE owner=$o AND state<>'SINCRONIZADA') AND NOT EXISTS(SELECT 1 FROM cash_operations WHERE owner=$o AND state<>'SINCRONIZADA')";
        cmd.Parameters.AddWithValue("$o", owner); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Compares by substr instead of LIKE, so '%' or '_' in the prefix match literally. Example:
    /// prefix "ab" matches the owners "ab" and "ab-1".
    /// </summary>
    public bool PendientesEmpresa(string prefix)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sales WHERE substr(owner,1,length($p))=$p AND state<>'SINCRONIZADA')";
        cmd.Parameters.AddWithValue("$p", prefix); return (long)cmd.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Only unsynced sales block this. When none exist, every snapshot under the prefix is dropped,
    /// so sales throw until Preparar runs again.
    /// </summary>
    public void InvalidarInventarioEmpresa(string prefix)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using var pending = db.CreateCommand(); pending.Transaction = tx;
        pending.Parameters.AddWithValue("$p", prefix);
        pending.CommandText = "SELECT EXISTS(SELECT 1 FROM sales WHERE substr(owner,1,length($p))=$p AND state<>'SINCRONIZADA')";
        if ((long)pending.ExecuteScalar()! != 0) throw new InvalidOperationException("Hay ventas pendientes de esta empresa en el equipo. Sincronízalas antes de modificar inventario.");
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM snapshots WHERE substr(owner,1,length($p))=$p"; cmd.Parameters.AddWithValue("$p", prefix); cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Accounts are keyed by Cuenta.Id in the default Guid format, so saving the same account again
    /// overwrites it.
    /// </summary>
    private static void GuardarCuentaRestaurante(SqliteConnection db, SqliteTransaction tx, string owner, CuentaRestauranteLocal cuenta)
    {
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO restaurant_accounts(owner,id,json) VALUES($o,$id,$j) ON CONFLICT(owner,id) DO UPDATE SET json=$j";
        cmd.Parameters.AddWithValue("$o", owner);
        cmd.Parameters.AddWithValue("$id", cuenta.Cuenta.Id.ToString());
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(cuenta));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// No ORDER BY is given, so callers must not rely on the row order.
    /// </summary>
    public List<CuentaRestauranteLocal> CuentasRestaurante(string owner)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM restaurant_accounts WHERE owner=$o";
        cmd.Parameters.AddWithValue("$o", owner);
        using var reader = cmd.ExecuteReader(); var list = new List<CuentaRestauranteLocal>();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<CuentaRestauranteLocal>(reader.GetString(0), Json)!);
        return list;
    }

    /// <summary>
    /// RegistrarUso may throw on a clock that went backward. It commits separately, so the clock
    /// can advance even if the account save below fails.
    /// </summary>
    public void GuardarCuentaRestaurante(string owner, CuentaRestauranteLocal cuenta)
    {
        RegistrarUso(owner, clock.GetUtcNow().UtcDateTime);
        using var db = Open(); using var tx = db.BeginTransaction();
        GuardarCuentaRestaurante(db, tx, owner, cuenta); tx.Commit();
    }

    /// <summary>
    /// Adding a product is idempotent by id. The same product serialized identically is accepted
    /// unchanged, while the same id with different content throws. SingleOrDefault also throws if
    /// the catalog already repeats the id.
    /// </summary>
    public void GuardarProductoTemporal(string owner, ProductoLocal producto)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT json FROM snapshots WHERE owner=$o";
        read.Parameters.AddWithValue("$o", owner);
        var snapshot = JsonSerializer.Deserialize<PosSnapshot>((string?)read.ExecuteScalar() ?? throw new InvalidOperationException("Prepara Restaurante antes de crear productos."), Json)!;
        var actual = snapshot.Productos.SingleOrDefault(x => x.Id == producto.Id);
        if (actual is not null && JsonSerializer.Serialize(actual) != JsonSerializer.Serialize(producto))
            throw new InvalidOperationException("La operación ya creó otro producto.");
        if (actual is null) snapshot.Productos.Add(producto);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE snapshots SET json=$j WHERE owner=$o";
        write.Parameters.AddWithValue("$j", JsonSerializer.Serialize(snapshot));
        write.Parameters.AddWithValue("$o", owner);
        write.ExecuteNonQuery(); tx.Commit();
    }

    /// <summary>
    /// Uses the same default Guid format as GuardarCuentaRestaurante. A missing id deletes nothing.
    /// </summary>
    public void EliminarCuentaRestaurante(string owner, Guid cuentaId)
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM restaurant_accounts WHERE owner=$o AND id=$id";
        cmd.Parameters.AddWithValue("$o", owner);
        cmd.Parameters.AddWithValue("$id", cuentaId.ToString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks the parsed sync state of each account before calling Preparar, which runs its own
    /// json_extract check again inside its transaction.
    /// </summary>
    public void PrepararRestaurante(string owner, PosSnapshot snapshot)
    {
        if (CuentasRestaurante(owner).Any(x => x.EstadoSincronizacion != "SINCRONIZADA"))
            throw new InvalidOperationException("Sincroniza las cuentas locales antes de actualizar la preparación.");
        Preparar(owner, snapshot);
    }
}
