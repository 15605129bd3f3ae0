/*
 * Keeps the app's data in one SQLite file, with every row partitioned by a scope string across
 * three tables: JSON records keyed by kind and id, appended case snapshots, and per-resource
 * cursors. Every public method goes through WithConnection, which admits one caller at a time
 * through a one-slot semaphore and opens a fresh connection on a worker thread. Writes that must
 * land together, such as records with a cursor, a guest-to-account move, or a restore, share one
 * transaction, so a throw leaves earlier data in place. Server uploads flow from queued
 * local-upload rows to a single outbox entry (PrepareUploadAsync) and then to
 * AcknowledgeUploadAsync, which may move a case to the id the server accepted. InitializeAsync
 * creates the tables that the other methods query.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json;
using CaseTracker.Core.Parsing;
using Microsoft.Data.Sqlite;

namespace CaseTracker.Core;

public sealed class CaseRepository
{
    /// <summary>
    /// All serialization here uses these static options, so records are read back with the same
    /// options they were written with. Callers outside the class can reuse the same storage format.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = MonitoringSnapshotSerializer.CreateStorageOptions();
    /// <summary>
    /// One slot, so only one operation per repository instance touches the file at a time. The
    /// semaphore does not coordinate separate instances that point at the same path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The path is normalized to an absolute path so that the equality checks in BackupAsync and
    /// RestoreOwnerAsync compare like with like. The sidecar backup names are built from it.
    /// </summary>
    public CaseRepository(string filePath) => FilePath = Path.GetFullPath(filePath);
    public string FilePath { get; }

    /// <summary>
    /// Runs the action on a newly opened connection while holding the gate and returns its result.
    /// Because the connection is disposed as soon as the action returns, every action materializes
    /// its rows into lists before returning.
    /// </summary>
    private async Task<T> WithConnection<T>(Func<SqliteConnection, T> action, CancellationToken token)
    {
        // The wait happens before the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it did not take.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Task.Run keeps the synchronous ADO.NET calls off the caller's thread. Passing the
            // token cancels the task if cancellation arrives before it starts.
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // Creating the parent directory on every call lets the first use of a new path
                // succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // DefaultTimeout is the command timeout in seconds, so a statement blocked on
                // another writer waits up to 10 seconds before failing.
                var builder = new SqliteConnectionStringBuilder { DataSource = FilePath, DefaultTimeout = 10 };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                return action(connection);
            }, token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public Task InitializeAsync(CancellationToken token = default) => WithConnection(connection =>
    {
        // user_version is 0 on a new file and 2 after initialization, and both pass. A value of 3
        // throws before any DDL runs, so a newer schema is never altered.
        using (var version = connection.CreateCommand()) { version.CommandText = "PRAGMA user_version"; if (Convert.ToInt64(version.ExecuteScalar()) > 2) throw new InvalidDataException("База создана более новой версией CaseTracker. Обновите приложение."); }
        using var command = connection.CreateCommand();
        // Every table and index uses IF NOT EXISTS, so running this again on an initialized file
        // changes nothing. WAL mode is stored in the file, so later connections keep it. The
        // version stamp is set last in the batch.
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA foreign_keys=ON;
CREATE TABLE IF NOT EXISTS records(scope TEXT NOT NULL,kind TEXT NOT NULL,id TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(scope,kind,id));
CREATE TABLE IF NOT EXISTS snapshots(id INTEGER PRIMARY KEY,scope TEXT NOT NULL,case_id TEXT NOT NULL,captured_at TEXT NOT NULL,json TEXT NOT NULL,hash TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_snapshots_case ON snapshots(scope,case_id,id);
CREATE TABLE IF NOT EXISTS cursors(scope TEXT NOT NULL,resource TEXT NOT NULL,cursor TEXT,PRIMARY KEY(scope,resource));
PRAGMA user_version=2;
""";
        command.ExecuteNonQuery();
        return true;
    }, token);

    /// <summary>
    /// Returns every record of one kind in the scope, ordered by id text. A row whose JSON
    /// deserializes to null aborts the whole load instead of returning a partial list.
    /// </summary>
    public Task<List<T>> LoadAsync<T>(string scope, string kind, CancellationToken token = default) =>
        WithConnection(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT json FROM records WHERE scope=$scope AND kind=$kind ORDER BY id";
            command.Parameters.AddWithValue("$scope", scope);
            command.Parameters.AddWithValue("$kind", kind);
            using var reader = command.ExecuteReader();
            var values = new List<T>();
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                var value = System.Text.Json.JsonSerializer.Deserialize<T>(reader.GetString(0), Json)
                    ?? throw new InvalidDataException("Не удалось прочитать сохранённую запись. База не изменена.");
                // Cases pass through StoredCaseSnapshot.Restore before they are returned. Other
                // types are returned exactly as deserialized.
                if (value is TrackedCase trackedCase) StoredCaseSnapshot.Restore(trackedCase);
                values.Add(value);
            }
            return values;
        }, token);

    /// <summary>
    /// A single-record upsert with no snapshot, cursor or deletions. It goes through CommitAsync so
    /// it gets the same transaction and gate.
    /// </summary>
    public Task SaveAsync<T>(string scope, string kind, string id, T value, CancellationToken token = default) =>
        CommitAsync(scope, [new StoredRecord(kind, id, JsonSerializer.Serialize(value, Json))], null, null, null, null, token);

    /// <summary>
    /// Runs, in order and inside one transaction: upserts, deletions with their cascades, an
    /// optional snapshot append and an optional cursor upsert. Deletions run after upserts, so a
    /// (kind, id) that appears in both lists ends up deleted.
    /// </summary>
    public Task CommitAsync(
        string scope,
        IReadOnlyList<StoredRecord> records,
        SnapshotRecord? snapshot = null,
        string? resource = null,
        string? cursor = null,
        IReadOnlyList<(string Kind, string Id)>? deleted = null,
        CancellationToken token = default)
    {
        return WithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            foreach (var record in records)
            {
                token.ThrowIfCancellationRequested();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // An upsert updates the existing row in place, so the row keeps its original
                // rowid. ReadRecords therefore still returns it in first-insert order.
                command.CommandText = "INSERT INTO records(scope,kind,id,json) VALUES($scope,$kind,$id,$json) ON CONFLICT(scope,kind,id) DO UPDATE SET json=excluded.json";
                command.Parameters.AddWithValue("$scope", scope);
                command.Parameters.AddWithValue("$kind", record.Kind);
                command.Parameters.AddWithValue("$id", record.Id);
                command.Parameters.AddWithValue("$json", record.Json);
                command.ExecuteNonQuery();
            }
            // A null deletion list is treated as empty.
            foreach (var removal in deleted ?? [])
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM records WHERE scope=$scope AND kind=$kind AND id=$id";
                command.Parameters.AddWithValue("$scope", scope);
                command.Parameters.AddWithValue("$kind", removal.Kind);
                command.Parameters.AddWithValue("$id", removal.Id);
                command.ExecuteNonQuery();
                // Requests, runs, preferences and conflicts cannot exist alone.
                if (removal.Kind == "case")
                {
                    // Deleting a case also drops its snapshots and any change or check record
                    // whose JSON caseId equals the id. Records without a caseId property are not
                    // matched.
                    using var snapshots = connection.CreateCommand();
                    snapshots.Transaction = transaction;
                    snapshots.CommandText = "DELETE FROM snapshots WHERE scope=$scope AND case_id=$id; DELETE FROM records WHERE scope=$scope AND kind IN ('change','check') AND json_extract(json,'$.caseId')=$id;";
                    snapshots.Parameters.AddWithValue("$scope", scope); snapshots.Parameters.AddWithValue("$id", removal.Id);
                    snapshots.ExecuteNonQuery();
                }
                // Called for every removal. It returns immediately for kinds other than case and
                // observation.
                PurgeDependencies(connection, transaction, scope, removal.Kind, removal.Id);
            }
            // Snapshots are only ever appended here, never replaced. The integer primary key gives
            // each snapshot a new rowid, so later snapshots of the same case sort after earlier
            // ones.
            if (snapshot != null)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO snapshots(scope,case_id,captured_at,json,hash) VALUES($scope,$id,$at,$json,$hash)";
                command.Parameters.AddWithValue("$scope", scope);
                command.Parameters.AddWithValue("$id", snapshot.CaseId.ToString());
                // The "O" format writes round-trip ISO 8601 text with its offset, which
                // DateTimeOffset.Parse reads back in ReadSnapshotsAsync and AdoptGuestAsync.
                command.Parameters.AddWithValue("$at", snapshot.At.ToString("O"));
                command.Parameters.AddWithValue("$json", snapshot.Json);
                command.Parameters.AddWithValue("$hash", snapshot.Hash);
                command.ExecuteNonQuery();
            }
            if (resource != null)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO cursors(scope,resource,cursor) VALUES($scope,$resource,$cursor) ON CONFLICT(scope,resource) DO UPDATE SET cursor=excluded.cursor";
                command.Parameters.AddWithValue("$scope", scope);
                command.Parameters.AddWithValue("$resource", resource);
                // A null cursor is stored as SQL NULL rather than as an empty string.
                command.Parameters.AddWithValue("$cursor", (object?)cursor ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
            // The final cancellation check comes before the commit. If it throws, the transaction
            // is disposed uncommitted and rolls back every step above.
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return true;
        }, token);
    }

    /// <summary>Keeps the time of the last complete sync as the cursor of the "sync" resource.</summary>
    public Task RecordSyncSuccessAsync(string scope, CancellationToken token = default) =>
        CommitAsync(scope, [], resource: "sync", cursor: DateTimeOffset.UtcNow.ToString("O"), token: token);

    /// <summary>
    /// A missing row gives a null scalar, and a NULL cursor gives DBNull, which the as-cast also
    /// turns into null. Callers cannot tell these two cases apart.
    /// </summary>
    public Task<string?> CursorAsync(string scope, string resource, CancellationToken token = default) => WithConnection(connection =>
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT cursor FROM cursors WHERE scope=$scope AND resource=$resource";
        command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$resource", resource);
        return command.ExecuteScalar() as string;
    }, token);

    public Task<string> BackupAsync(string destination, CancellationToken token = default) => WithConnection(connection =>
    {
        var path = Path.GetFullPath(destination);
        // Refuses any existing file, so a backup never overwrites anything, and refuses the
        // working database itself. The comparison ignores case.
        if (File.Exists(path) || string.Equals(path, FilePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Для резервной копии выберите новый файл.");
        // With pooling disabled, the target file is closed when the connection is disposed rather
        // than held open by the pool.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        using var target = new SqliteConnection(builder.ToString()); target.Open();
        // The SQLite online backup copies the whole database, covering every scope, while the gate
        // keeps other operations of this repository out.
        connection.BackupDatabase(target);
        return path;
    }, token);

    public Task<int> SnapshotCountAsync(string scope, Guid id, CancellationToken token = default) => WithConnection(connection =>
    {
        using var command = connection.CreateCommand(); command.CommandText = "SELECT COUNT(*) FROM snapshots WHERE scope=$scope AND case_id=$id";
        command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$id", id.ToString());
        return Convert.ToInt32(command.ExecuteScalar());
    }, token);

    /// <summary>
    /// Rows whose case id or timestamp fail to parse are skipped. In contrast, ReadSnapshotsAsync
    /// uses Parse and would throw on the same row.
    /// </summary>
    public Task<List<SnapshotHeader>> SnapshotHeadersAsync(string scope, CancellationToken token = default) => WithConnection(connection =>
    {
        using var command = connection.CreateCommand(); command.CommandText = "SELECT case_id,captured_at FROM snapshots WHERE scope=$scope ORDER BY id";
        command.Parameters.AddWithValue("$scope", scope); using var reader = command.ExecuteReader();
        var values = new List<SnapshotHeader>();
        while (reader.Read()) { token.ThrowIfCancellationRequested(); if (Guid.TryParse(reader.GetString(0), out var id) && DateTimeOffset.TryParse(reader.GetString(1), out var at)) values.Add(new(scope, id, at)); }
        return values;
    }, token);

    public Task SavePreferenceAsync(string scope, CasePreference preference, CancellationToken token = default) =>
        SavePreferencesAsync(scope, [preference], token);

    /// <summary>
    /// Writes only the preferences whose case exists in the same scope, all in one transaction. For
    /// example, given preferences for cases A and B where only A is stored, only A's preference is
    /// written and B's is skipped without an error.
    /// </summary>
    public Task SavePreferencesAsync(string scope, IReadOnlyList<CasePreference> preferences, CancellationToken token = default) => WithConnection(db =>
    {
        using var transaction = db.BeginTransaction();
        // A preference without its owner would become an invisible SQL leak.
        foreach (var item in preferences)
        {
            token.ThrowIfCancellationRequested();
            using var exists = db.CreateCommand(); exists.Transaction = transaction;
            exists.CommandText = "SELECT 1 FROM records WHERE scope=$scope AND kind='case' AND id=$id";
            exists.Parameters.AddWithValue("$scope", scope); exists.Parameters.AddWithValue("$id", item.CaseId.ToString());
            if (exists.ExecuteScalar() == null) continue;
            Put(db, transaction, scope, Row("case-preference", item.CaseId.ToString(), item));
        }
        transaction.Commit();
        return true;
    }, token);

    public Task<List<SnapshotRecord>> ReadSnapshotsAsync(string scope, Guid id, CancellationToken token = default) => WithConnection(db =>
    {
        // Snapshots are ordered by capture-time text, and rows with the same time fall back to
        // insertion order by id.
        using var command = db.CreateCommand(); command.CommandText = "SELECT captured_at,json,hash FROM snapshots WHERE scope=$scope AND case_id=$id ORDER BY captured_at,id";
        command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$id", id.ToString());
        using var reader = command.ExecuteReader();
        var snapshots = new List<SnapshotRecord>();
        while (reader.Read()) { token.ThrowIfCancellationRequested(); snapshots.Add(new(id, DateTimeOffset.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2))); }
        return snapshots;
    }, token);

    /// <summary>
    /// Replaces one scope of the working file with that scope's content from a backup file; other
    /// scopes are untouched. The source is validated in full, and the working file is copied aside,
    /// before any row is deleted.
    /// </summary>
    public Task RestoreOwnerAsync(string scope, string source, CancellationToken token = default) => WithConnection(db =>
    {
        if (Path.GetFullPath(source).Equals(FilePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Выберите резервную копию, а не рабочую базу.");
        // Read-only mode means a restore never writes to the backup it reads.
        var sourceBuilder = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(source), Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var opened = new SqliteConnection(sourceBuilder.ToString()); opened.Open();
        // quick_check returns the single row "ok" when it finds no problems. Any other first row
        // rejects the file.
        using (var quality = opened.CreateCommand()) { quality.CommandText = "PRAGMA quick_check"; if ((string?)quality.ExecuteScalar() != "ok") throw new InvalidDataException("Резервная копия повреждена."); }
        using (var schemaCommand = opened.CreateCommand()) { schemaCommand.CommandText = "PRAGMA user_version"; if (Convert.ToInt32(schemaCommand.ExecuteScalar()) > 2) throw new InvalidDataException("Копия создана более новой версией приложения."); }
        // A read transaction on the source makes the records, snapshots and cursors below come
        // from one consistent view of the backup.
        using var tx = opened.BeginTransaction();
        var rows = ReadRecords(opened, tx, scope);
        // A backup with no records for this scope is rejected, so a restore can never empty a
        // scope.
        if (rows.Count == 0) throw new InvalidDataException("В копии нет данных выбранного владельца.");
        // Parsing each row only proves that the JSON is well-formed, not that it matches a model.
        // A malformed row throws before the working file is touched.
        foreach (var row in rows) { using var _ = JsonDocument.Parse(row.Json); }
        // The 32-character "N" GUID gives every restore a new sidecar name, so earlier pre-restore
        // copies are never overwritten.
        var safetyPath = FilePath + ".before-restore-" + Guid.NewGuid().ToString("N") + ".sqlite";
        var safetyBuilder = new SqliteConnectionStringBuilder { DataSource = safetyPath, Pooling = false };
        using (var safety = new SqliteConnection(safetyBuilder.ToString()))
        {
            safety.Open();
            // This copy is completed and closed before the replace transaction begins, so it holds
            // the state from before the restore.
            db.BackupDatabase(safety);
        }
        using var replace = db.BeginTransaction();
        // All three tables are cleared for the scope inside the replace transaction, so a later
        // failure rolls the deletions back.
        using var delete = db.CreateCommand(); delete.Transaction = replace; delete.CommandText = "DELETE FROM records WHERE scope=$scope; DELETE FROM snapshots WHERE scope=$scope; DELETE FROM cursors WHERE scope=$scope";
        delete.Parameters.AddWithValue("$scope", scope); delete.ExecuteNonQuery();
        // Because the scope was just emptied, these upserts act as plain inserts in the source's
        // rowid order.
        foreach (var row in rows) { token.ThrowIfCancellationRequested(); Put(db, replace, scope, row); }
        foreach (var table in new[] { "snapshots", "cursors" })
        {
            using var selectCommand = opened.CreateCommand(); selectCommand.Transaction = tx;
            // The snapshot id column is not copied, so the restored snapshots get new ids in the
            // working file.
            var columns = table == "snapshots" ? "scope,case_id,captured_at,json,hash" : "scope,resource,cursor";
            selectCommand.CommandText = $"SELECT {columns} FROM {table} WHERE scope=$scope"; selectCommand.Parameters.AddWithValue("$scope", scope);
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                using var insert = db.CreateCommand(); insert.Transaction = replace;
                // The SQL text is assembled only from the fixed table and column literals above.
                // For snapshots it becomes "INSERT INTO
                // snapshots(scope,case_id,captured_at,json,hash)
                // VALUES($scope,$case_id,$captured_at,$json,$hash)".
                var names = columns.Split(','); insert.CommandText = $"INSERT INTO {table}({columns}) VALUES({string.Join(',', names.Select(n => "$" + n))})";
                // GetValue returns DBNull for a NULL cursor, and binding DBNull writes NULL again,
                // so null cursors survive the copy.
                for (var index = 0; index < names.Length; index++) insert.Parameters.AddWithValue("$" + names[index], reader.GetValue(index));
                insert.ExecuteNonQuery();
            }
        }
        token.ThrowIfCancellationRequested();
        // If anything before this point throws, the replace transaction rolls back and the working
        // file keeps its data, with the sidecar copy left on disk as well.
        replace.Commit();
        return true;
    }, token);

    /// <summary>
    /// Reads the scope's records in rowid order, which is first-insert order, optionally filtered
    /// by kind. It runs on the caller's transaction, so it sees writes made earlier in that same
    /// transaction.
    /// </summary>
    private static List<StoredRecord> ReadRecords(SqliteConnection db, SqliteTransaction tx, string scope, string? kind = null)
    {
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT kind,id,json FROM records WHERE scope=$scope" + (kind == null ? "" : " AND kind=$kind") + " ORDER BY rowid";
        command.Parameters.AddWithValue("$scope", scope); if (kind != null) command.Parameters.AddWithValue("$kind", kind);
        using var reader = command.ExecuteReader(); var result = new List<StoredRecord>();
        while (reader.Read()) result.Add(new StoredRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return result;
    }

    /// <summary>
    /// Inserts or overwrites one record by (scope, kind, id) on the caller's transaction. An
    /// existing row keeps its rowid.
    /// </summary>
    private static void Put(SqliteConnection db, SqliteTransaction tx, string scope, StoredRecord row)
    {
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "INSERT INTO records(scope,kind,id,json) VALUES($scope,$kind,$id,$json) ON CONFLICT(scope,kind,id) DO UPDATE SET json=excluded.json";
        command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$kind", row.Kind); command.Parameters.AddWithValue("$id", row.Id); command.Parameters.AddWithValue("$json", row.Json);
        command.ExecuteNonQuery();
    }
    private static StoredRecord Row<T>(string kind, string id, T value) => new(kind, id, JsonSerializer.Serialize(value, Json));

    /// <summary>
    /// A row whose JSON is the literal null throws. Since every caller is inside an uncommitted
    /// transaction, the throw rolls back that transaction's writes, which is what the message
    /// reports.
    /// </summary>
    private static T Decode<T>(StoredRecord row) => JsonSerializer.Deserialize<T>(row.Json, Json) ?? throw new InvalidDataException("Не удалось прочитать сохранённые данные. База не изменена.");

    /// <summary>
    /// Deleting a row that does not exist has no effect and does not raise an error.
    /// </summary>
    private static void Delete(SqliteConnection db, SqliteTransaction tx, string scope, string kind, string id)
    {
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "DELETE FROM records WHERE scope=$scope AND kind=$kind AND id=$id";
        command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$kind", kind); command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves everything stored under scope "local" into an account scope in one transaction.
    /// Requests are reset to unsent, unsynced cases get upload entries, and snapshots without a
    /// matching check get a reconstructed check row.
    /// </summary>
    public Task AdoptGuestAsync(string accountScope, CancellationToken token = default) => WithConnection(db =>
    {
        // Only scopes that start with the fixed account prefix checked here are accepted as
        // targets.
        if (!accountScope.StartsWith("soltedex:", StringComparison.Ordinal)) throw new ArgumentException("Нужна область аккаунта.");
        using (var any = db.CreateCommand())
        {
            // When no local records or snapshots exist, the method returns without taking a backup
            // or opening a transaction.
            any.CommandText = "SELECT EXISTS(SELECT 1 FROM records WHERE scope='local') OR EXISTS(SELECT 1 FROM snapshots WHERE scope='local')";
            if (Convert.ToInt64(any.ExecuteScalar()) == 0L) return true;
        }
        // The sidecar name is fixed and written only if it is missing, so later adoptions never
        // overwrite the copy taken before the first one.
        var backup = FilePath + ".before-unified.sqlite";
        if (!File.Exists(backup)) { var bb = new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false }; using var target = new SqliteConnection(bb.ToString()); target.Open(); db.BackupDatabase(target); }
        using var tx = db.BeginTransaction();
        // The (kind, id) pairs already in the account scope are collected so collisions can be
        // found before anything is written.
        var local = ReadRecords(db, tx, "local"); var existing = ReadRecords(db, tx, accountScope).Select(r => (r.Kind, r.Id)).ToHashSet();
        // A single collision aborts the whole move before any write. For example, a local case X
        // alongside an account case X throws, and both sets of data stay as they were.
        if (local.Any(r => existing.Contains((r.Kind, r.Id)))) throw new InvalidDataException("Локальные данные содержат занятый идентификатор. Перенос отменён; оба набора сохранены.");
        foreach (var row in local)
        {
            token.ThrowIfCancellationRequested();
            var node = System.Text.Json.Nodes.JsonNode.Parse(row.Json)!.AsObject();
            // Only a top-level scope property is rewritten, and only where one is present. All
            // other properties pass through unchanged.
            if (node.ContainsKey("scope")) node["scope"] = accountScope;
            var migrated = row with { Json = node.ToJsonString() };
            // A moved request is marked as local, inactive, unscheduled and never synced
            // (ServerUsn -1). An existing pending operation id or body is kept; only missing ones
            // are filled in.
            if (row.Kind == "observation")
            {
                var request = Decode<Observation>(migrated);
                request.IsServer = false;
                request.Active = false;
                request.Schedule = 0;
                request.ServerUsn = -1L;
                request.PendingOperationId ??= Guid.NewGuid().ToString();
                request.PendingBodyJson ??= request.ToWire().ToJsonString();
                migrated = Row("observation", row.Id, request);
                foreach (var caseId in request.CaseIds.Distinct())
                    if (!local.Any(r => r.Kind == "relation" && System.Text.Json.Nodes.JsonNode.Parse(r.Json)?["monitoring_request"]?.GetValue<string>() == request.Id.ToString() && System.Text.Json.Nodes.JsonNode.Parse(r.Json)?["monitoring_case"]?.GetValue<string>() == caseId.ToString()))
                    {
                        // For each distinct case of the request that has no local relation linking
                        // the two, this writes a queued relation upload and its relation record.
                        var relation = LocalUpload.Relation(request.Id, caseId);
                        Put(db, tx, accountScope, relation.Record);
                        Put(db, tx, accountScope, new StoredRecord("relation", relation.EntityId.ToString(), relation.Body));
                    }
            }
            else if (row.Kind == "case")
            {
                // Only truly unsynchronized cards get request-safe envelopes.
                // Converting already-synchronized `{data:...}` bodies into raw
                // creation bodies can delete custom fields on replication.
                var tracked = Decode<TrackedCase>(migrated);
                // Only a case with a negative ServerUsn gets a queued upload. Every case row is
                // still copied to the account by the Put at the end of the loop.
                if (tracked.ServerUsn < 0) Put(db, tx, accountScope, LocalUpload.Case(tracked).Record);
            }
            else if (row.Kind == "check")
            {
                var check = Decode<CaseCheck>(migrated);
                // A successful check that has not been published is flagged for publication. Other
                // checks are copied unchanged.
                if (!check.Published && check.Status is CaseCheckStatus.Success)
                    check.PendingPublication = true;
                migrated = Row("check", row.Id, check);
            }
            // Every local row is written to the account scope, in its migrated form where one was
            // built.
            Put(db, tx, accountScope, migrated);
        }
        // Checks are read back from the account scope, so the match below also counts checks that
        // were already in the account before the move.
        var localChecks = ReadRecords(db, tx, accountScope, "check").Select(Decode<CaseCheck>).ToList();
        // Old/unfinished paths could leave a dated snapshot without its check.
        // Recreate the audit row.
        using (var orphanCommand = db.CreateCommand())
        {
            orphanCommand.Transaction = tx;
            orphanCommand.CommandText = "SELECT case_id,captured_at,json FROM snapshots WHERE scope='local' ORDER BY captured_at,id";
            var orphans = new List<(Guid Case, DateTimeOffset At, string Json)>();
            using (var reader = orphanCommand.ExecuteReader()) while (reader.Read()) orphans.Add((Guid.Parse(reader.GetString(0)), DateTimeOffset.Parse(reader.GetString(1)), reader.GetString(2)));
            // A snapshot is orphaned when no check has the same case id and exactly the same
            // SnapshotStoredAt. For example, a local snapshot of case C taken at 10:00 with no
            // such check gets a new check whose start, finish and stored times are all 10:00.
            foreach (var shot in orphans.Where(item => !localChecks.Any(c => c.CaseId == item.Case && c.SnapshotStoredAt == item.At)))
            {
                var check = HistoricalCheck(accountScope, shot.Case, shot.At, shot.Json);
                Put(db, tx, accountScope, Row("check", check.Id.ToString(), check));
            }
            // Snapshots change scope in place and keep their ids. Local records and local cursors
            // are then deleted, so local cursors are not carried over to the account.
            orphanCommand.CommandText = "UPDATE snapshots SET scope=$scope WHERE scope='local'; DELETE FROM records WHERE scope='local'; DELETE FROM cursors WHERE scope='local';";
            orphanCommand.Parameters.AddWithValue("$scope", accountScope); orphanCommand.ExecuteNonQuery();
        }
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    /// <summary>
    /// Builds a successful check from a stored snapshot. CheckedAt comes from the snapshot's
    /// ParsedAt when that parses, and is null otherwise. PendingPublication is set only for scopes
    /// that start with the account prefix.
    /// </summary>
    public static CaseCheck HistoricalCheck(string scope, Guid caseId, DateTimeOffset storedAt, string json)
    {
        var canonical = MonitoringSnapshotSerializer.Deserialize(json, storedAt)?.Canonical;
        return new CaseCheck
        {
            Scope = scope,
            CaseId = caseId,
            StartedAt = storedAt,
            FinishedAt = storedAt,
            CheckedAt = DateTimeOffset.TryParse(canonical?.ParsedAt, out var actual) ? actual : null,
            HistoricalSnapshot = true,
            SnapshotJson = json,
            SnapshotStoredAt = storedAt,
            Status = CaseCheckStatus.Success,
            PendingPublication = scope.StartsWith("soltedex:", StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Returns the operation to send next, keeping at most one outbox entry. An existing entry is
    /// returned as it is. Otherwise the first eligible queued upload is copied into a new outbox
    /// entry, and null means nothing is eligible.
    /// </summary>
    public Task<PendingUpload?> PrepareUploadAsync(string scope, CancellationToken token = default) => WithConnection(db =>
    {
        using var transaction = db.BeginTransaction();
        var pending = ReadRecords(db, transaction, scope, "outbox").Select(Decode<PendingUpload>).FirstOrDefault();
        // Returning here leaves the transaction uncommitted. It had written nothing, so the
        // rollback on dispose changes nothing.
        if (pending != null) return pending;
        var observations = ReadRecords(db, transaction, scope, "observation").Select(Decode<Observation>).ToDictionary(o => o.Id);
        var cases = ReadRecords(db, transaction, scope, "case").Select(Decode<TrackedCase>).ToDictionary(c => c.Id);
        // Cases first, then relations, then runs, then everything else.
        foreach (var record in ReadRecords(db, transaction, scope, "local-upload").Select(Decode<LocalUpload>).OrderBy(f => f.Resource switch { "case" => 0, "relation" => 1, "run" => 2, _ => 3 }))
        {
            token.ThrowIfCancellationRequested();
            var root = System.Text.Json.Nodes.JsonNode.Parse(record.Body)!.AsObject();
            string? requestReference = root["monitoring_request"]?.GetValue<string>();
            // A child that references a request is held back while that request is missing, has no
            // server usn, or still has a pending operation of its own. A reference that is not a
            // GUID makes Guid.Parse throw.
            if (requestReference != null && (!observations.TryGetValue(Guid.Parse(requestReference), out var parent) || parent.ServerUsn < 0 || parent.PendingOperationId != null)) continue;
            string? caseReference = root["monitoring_case"]?.GetValue<string>();
            // Likewise, a child waits for its case to be synced. For example, a relation to a case
            // with ServerUsn -1 is skipped until that case's own upload is acknowledged.
            if (caseReference != null && (!cases.TryGetValue(Guid.Parse(caseReference), out var parentCase) || parentCase.ServerUsn < 0)) continue;
            // Each preparation gets a new operation id, and the outbox entry is committed before
            // it is returned.
            var operation = new PendingUpload(Guid.NewGuid().ToString(), record.Resource, record.EntityId, record.Body);
            Put(db, transaction, scope, Row("outbox", operation.Id, operation));
            transaction.Commit();
            return operation;
        }
        return null;
    }, token);

    /// <summary>
    /// Applies the server's acceptance of an outbox operation. It returns false when the entry is
    /// already gone, for example after a repeated acknowledgement, and throws when the stored body
    /// differs from the one that was sent.
    /// </summary>
    public Task AcknowledgeUploadAsync(string scope, PendingUpload operation, System.Text.Json.JsonElement item, Guid acceptedId, CancellationToken token = default) =>
        WithConnection(db =>
        {
            using var transaction = db.BeginTransaction();
            var stored = ReadRecords(db, transaction, scope, "outbox").FirstOrDefault(r => r.Id == operation.Id);
            if (stored == null) return false;
            if (Decode<PendingUpload>(stored).WireBody != operation.WireBody) throw new InvalidDataException("Исходящая операция изменилась.");
            if (operation.Resource == "case")
            {
                // When the server accepted the case under a different id, every reference to the
                // case is moved to that id before the server copy is mapped onto it.
                if (acceptedId != operation.EntityId) RekeyCase(db, transaction, scope, operation.EntityId, acceptedId);
                var local = ReadRecords(db, transaction, scope, "case").Where(r => r.Id == acceptedId.ToString()).Select(Decode<TrackedCase>).SingleOrDefault()
                    ?? throw new InvalidDataException("Подтверждённое дело больше недоступно.");
                // SoltedexSync.MapCase combines the server item with the local case, and the
                // result replaces the case row.
                var mapped = SoltedexSync.MapCase(item, scope, local);
                Put(db, transaction, scope, Row("case", acceptedId.ToString(), mapped));
            }
            else Put(db, transaction, scope, new StoredRecord(operation.Resource, acceptedId.ToString(), item.GetRawText()));
            // Queue keys have the form resource ":" entity id, for example "relation:" followed by
            // the relation's GUID.
            Delete(db, transaction, scope, "local-upload", operation.Resource + ":" + operation.EntityId);
            Delete(db, transaction, scope, "outbox", operation.Id);
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return true;
        }, token);

    /// <summary>
    /// Moves a case from one id to another across the scope, merging into an existing case with the
    /// target id. Single throws if the source case is missing.
    /// </summary>
    private static void RekeyCase(SqliteConnection db, SqliteTransaction tx, string scope, Guid from, Guid to)
    {
        var rows = ReadRecords(db, tx, scope);
        var old = rows.Where(r => r.Kind == "case" && r.Id == from.ToString()).Select(Decode<TrackedCase>).Single();
        var existing = rows.Where(r => r.Kind == "case" && r.Id == to.ToString()).Select(Decode<TrackedCase>).SingleOrDefault();
        old.Id = to;
        if (existing != null)
        {
            // Merge a legacy local record into an ID already known
            // by a synced request.
            existing.Data = CaseDataMerge.Apply(existing.Data, old.Data, existing.LastSuccessAt);
            // After the merge the case stays hidden only if both copies were hidden. It keeps the
            // earlier AddedAt and the later LastSuccessAt.
            existing.Hidden &= old.Hidden;
            if (old.AddedAt is { } added && (existing.AddedAt == null || existing.AddedAt > added)) existing.AddedAt = added;
            existing.ImportedAt ??= old.ImportedAt;
            if (old.LastSuccessAt is { } oldFresh && (existing.LastSuccessAt == null || oldFresh > existing.LastSuccessAt))
                existing.LastSuccessAt = old.LastSuccessAt;
            old = existing;
        }
        Put(db, tx, scope, Row("case", to.ToString(), old));
        // Preferences for both ids are taken newest first. For example, notes "B" (newer) and "A"
        // with pinned false and true merge into note "B\n\nA", pinned true, and the newer
        // timestamp.
        var duplicatedPreferences = rows.Where(r => r.Kind == "case-preference").Select(Decode<CasePreference>)
            .Where(p => p.CaseId == from || p.CaseId == to).OrderByDescending(p => p.UpdatedAt).ToList();
        if (duplicatedPreferences.Count > 0)
        {
            var note = string.Join("\n\n", duplicatedPreferences.Select(p => p.Note).Where(n => n.Length > 0).Distinct());
            Put(db, tx, scope, Row("case-preference", to.ToString(),
                new CasePreference(to, note, duplicatedPreferences.Any(p => p.Pinned), duplicatedPreferences[0].UpdatedAt)));
            Delete(db, tx, scope, "case-preference", from.ToString());
        }
        Delete(db, tx, scope, "case", from.ToString());
        // The rows list was read before any rekey writes, so these branches work on the original
        // contents. Case rows match none of the branches.
        foreach (var row in rows)
        {
            if (row.Kind == "observation")
            {
                var request = Decode<Observation>(row);
                // The old id is replaced and duplicates are dropped. For example, [A, from, to]
                // becomes [A, to].
                request.CaseIds = [.. request.CaseIds.Select(id => id == from ? to : id).Distinct()];
                Put(db, tx, scope, Row(row.Kind, row.Id, request));
            }
            else if (row.Kind is "check" or "change")
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(row.Json)!.AsObject();
                // Only checks and changes whose caseId is the old id are rewritten.
                if (node["caseId"]?.GetValue<string>() != from.ToString()) continue;
                // A published check references the card's old server ID.
                if (row.Kind == "check" && (node["trackPublicationJson"] != null || node["casePublicationJson"] != null))
                    throw new InvalidDataException("Нельзя менять дело уже отправленной версии карточки.");
                node["caseId"] = to.ToString();
                Put(db, tx, scope, row with { Json = node.ToJsonString() });
            }
            else if (row.Kind == "local-upload")
            {
                var upload = Decode<LocalUpload>(row);
                var node = System.Text.Json.Nodes.JsonNode.Parse(upload.Body)!.AsObject();
                if (node["monitoring_case"]?.GetValue<string>() != from.ToString()) continue;
                node["monitoring_case"] = to.ToString();
                Put(db, tx, scope, (upload with { Body = node.ToJsonString() }).Record);
                // A relation upload also rewrites the relation record, so the queued body and the
                // stored record agree.
                if (upload.Resource == "relation") Put(db, tx, scope, new StoredRecord("relation", upload.EntityId.ToString(), node.ToJsonString()));
            }
            else if (row.Kind == "case-alias")
            {
                var alias = Decode<CaseAlias>(row);
                // Aliases that pointed to the old id now point to the new one, so an alias always
                // resolves in one hop.
                if (alias.To == from) Put(db, tx, scope, Row(row.Kind, row.Id, alias with { To = to }));
            }
            else if (row.Kind == "legal-order")
            {
                var draft = Decode<LegalControlDraft>(row);
                if (draft.CaseIds.Contains(from))
                    Put(db, tx, scope, Row(row.Kind, row.Id, draft with { CaseIds = [.. draft.CaseIds.Select(id => id == from ? to : id).Distinct()] }));
            }
            else if (row.Kind == "legal-control")
            {
                var entry = Decode<LegalControlEntry>(row);
                if (entry.Cases.Contains(from))
                {
                    entry.Cases = [.. entry.Cases.Select(id => id == from ? to : id).Distinct()];
                    Put(db, tx, scope, Row(row.Kind, row.Id, entry));
                }
            }
        }
        // Records that the old id now resolves to the new one.
        Put(db, tx, scope, Row("case-alias", from.ToString(), new CaseAlias(from, to)));
        using var snapshots = db.CreateCommand(); snapshots.Transaction = tx;
        // Snapshots keep their ids and only change the case they belong to.
        snapshots.CommandText = "UPDATE snapshots SET case_id=$to WHERE scope=$scope AND case_id=$from";
        snapshots.Parameters.AddWithValue("$scope", scope); snapshots.Parameters.AddWithValue("$to", to.ToString()); snapshots.Parameters.AddWithValue("$from", from.ToString());
        snapshots.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes or updates records that depend on a deleted case or observation: queued and outbox
    /// uploads of the entity or its children, child relations and runs, case aliases, request case
    /// lists, and legal orders and controls. It then drops the entity's conflict or preference row.
    /// </summary>
    private static void PurgeDependencies(SqliteConnection db, SqliteTransaction tx, string scope, string kind, string id)
    {
        if (kind is not ("case" or "observation")) return;
        // Observations are uploaded under the resource name "request", and cases under "case".
        var localResource = kind == "observation" ? "request" : "case";
        var localParent = kind == "case" ? "monitoring_case" : "monitoring_request";
        foreach (var row in ReadRecords(db, tx, scope))
        {
            if (row.Kind == "local-upload")
            {
                var upload = Decode<LocalUpload>(row);
                var node = System.Text.Json.Nodes.JsonNode.Parse(upload.Body);
                // The upload is removed when it is the deleted entity itself, or when its body
                // names that entity as its parent.
                if ((upload.Resource == localResource && upload.EntityId.ToString() == id) || node?[localParent]?.GetValue<string>() == id)
                    Delete(db, tx, scope, row.Kind, row.Id);
            }
            else if (row.Kind == "outbox")
            {
                var pending = Decode<PendingUpload>(row);
                var node = System.Text.Json.Nodes.JsonNode.Parse(pending.WireBody);
                if ((pending.Resource == localResource && pending.EntityId.ToString() == id) || node?[localParent]?.GetValue<string>() == id)
                    Delete(db, tx, scope, row.Kind, row.Id);
            }
            else if (row.Kind is "relation" or "run")
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(row.Json);
                if (node?[localParent]?.GetValue<string>() == id) Delete(db, tx, scope, row.Kind, row.Id);
            }
            else if (kind == "case" && row.Kind == "case-alias")
            {
                var alias = Decode<CaseAlias>(row);
                if (alias.From.ToString() == id || alias.To.ToString() == id) Delete(db, tx, scope, row.Kind, row.Id);
            }
            else if (kind == "case" && row.Kind == "observation")
            {
                var request = Decode<Observation>(row);
                // RemoveAll returns how many ids it removed, so the request is rewritten only when
                // it actually listed the case.
                if (request.CaseIds.RemoveAll(c => c.ToString() == id) > 0)
                    Put(db, tx, scope, Row(row.Kind, row.Id, request));
            }
            else if (row.Kind == "legal-order")
            {
                var draft = Decode<LegalControlDraft>(row);
                // The whole legal order is deleted when its case list (for a case) or its request
                // list (for an observation) contains the id.
                if ((kind == "case" ? draft.CaseIds : draft.RequestIds).Any(value => value.ToString() == id)) Delete(db, tx, scope, row.Kind, row.Id);
            }
            else if (kind == "case" && row.Kind == "legal-control")
            {
                var entry = Decode<LegalControlEntry>(row);
                // TryParse guards against an id that is not a GUID, in which case no control is
                // deleted.
                if (Guid.TryParse(id, out var caseId) && entry.Cases.Contains(caseId)) Delete(db, tx, scope, row.Kind, row.Id);
            }
        }
        // Each of these deletes has no effect when no matching row exists.
        if (kind == "observation") Delete(db, tx, scope, "server-conflict", id);
        if (kind == "case") Delete(db, tx, scope, "case-preference", id);
    }
}
