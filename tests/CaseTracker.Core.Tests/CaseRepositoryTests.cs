/*
 * Tests CaseRepository on a temporary SQLite file: backup and restore of one owner's data, refusal
 * of unsafe restore targets and of a newer file version, and moving guest data into an account.
 * AddCardAsync commits a case, a successful check and a snapshot in one CommitAsync.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CaseTracker.Core.Tests;

public class CaseRepositoryTests
{
    /// <summary>
    /// Serialized with the repository's own JSON options, so loading reads the rows back as they
    /// were written.
    /// </summary>
    static StoredRecord Row<T>(string kind, Guid id, T value) => new(kind, id.ToString(), JsonSerializer.Serialize(value, CaseRepository.Json));

    static async Task<TrackedCase> AddCardAsync(CaseRepository repo, string scope = "local")
    {
        var card = new TrackedCase { Scope = scope, Title = "Дело 02-1234/2025", Url = CourtPages.CaseUrl };
        card.Data.Case.Number = "02-1234/2025";
        var at = DateTimeOffset.Parse("2025-03-01T10:00:00+03:00");
        var check = new CaseCheck { Scope = scope, CaseId = card.Id, Status = CaseCheckStatus.Success, SnapshotStoredAt = at };
        // The snapshot time matches the check's SnapshotStoredAt, and its hash is h1.
        await repo.CommitAsync(scope, [Row("case", card.Id, card), Row("check", check.Id, check)], new SnapshotRecord(card.Id, at, "{\"v\":1}", "h1"));
        return card;
    }

    /// <summary>
    /// After the case is deleted, no check, preference or snapshot remains. Restoring from the
    /// backup brings them back, snapshots oldest first, but only the card's own preference and not
    /// the one for an unknown id. The live file is first copied aside as cases.db.before-restore-*.
    /// </summary>
    [Fact]
    public async Task CardsSnapshotsAndPreferencesSurviveBackupAndRestore()
    {
        using var db = await TempDb.CreateAsync();
        var card = await AddCardAsync(db.Repo);
        await db.Repo.CommitAsync("local", [], new SnapshotRecord(card.Id, DateTimeOffset.Parse("2025-02-01T10:00:00Z"), "{\"v\":0}", "h0"));
        await db.Repo.SavePreferencesAsync("local", [new CasePreference(card.Id, "Позвонить юристу", true), new CasePreference(Guid.NewGuid(), "чужая")]);
        var backup = await db.Repo.BackupAsync(Path.Combine(db.Folder, "copy.sqlite"));

        await db.Repo.CommitAsync("local", [], deleted: [("case", card.Id.ToString())]);
        Assert.Empty(await db.Repo.LoadAsync<CaseCheck>("local", "check"));
        Assert.Empty(await db.Repo.LoadAsync<CasePreference>("local", "case-preference"));
        Assert.Equal(0, await db.Repo.SnapshotCountAsync("local", card.Id));

        await db.Repo.RestoreOwnerAsync("local", backup);

        Assert.Equal("02-1234/2025", Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case")).Data.Case.Number);
        Assert.Single(await db.Repo.LoadAsync<CaseCheck>("local", "check"));
        var preference = Assert.Single(await db.Repo.LoadAsync<CasePreference>("local", "case-preference"));
        Assert.Equal((card.Id, "Позвонить юристу", true), (preference.CaseId, preference.Note, preference.Pinned));
        Assert.Equal(["h0", "h1"], (await db.Repo.ReadSnapshotsAsync("local", card.Id)).Select(s => s.Hash));
        Assert.Single(Directory.GetFiles(db.Folder, "cases.db.before-restore-*"));
    }

    /// <summary>
    /// Backup refuses a target that already exists, and restore refuses the live file and an owner
    /// absent from the backup. Restoring local reverts the edited title but keeps the account card
    /// added after the backup.
    /// </summary>
    [Fact]
    public async Task RestoreTouchesOnlyTheChosenOwnerAndRefusesEmptyOrWorkingFiles()
    {
        using var db = await TempDb.CreateAsync();
        var local = await AddCardAsync(db.Repo);
        var backup = await db.Repo.BackupAsync(Path.Combine(db.Folder, "copy.sqlite"));
        var account = await AddCardAsync(db.Repo, "soltedex:https://soltedex.test:a");
        await db.Repo.SaveAsync("local", "case", local.Id.ToString(), new TrackedCase { Id = local.Id, Title = "изменено" });

        await Assert.ThrowsAsync<IOException>(() => db.Repo.BackupAsync(backup));
        await Assert.ThrowsAsync<IOException>(() => db.Repo.RestoreOwnerAsync("local", db.Repo.FilePath));
        await Assert.ThrowsAsync<InvalidDataException>(() => db.Repo.RestoreOwnerAsync("demo", backup));
        await db.Repo.RestoreOwnerAsync("local", backup);

        Assert.Equal("Дело 02-1234/2025", Assert.Single(await db.Repo.LoadAsync<TrackedCase>("local", "case")).Title);
        Assert.Equal(account.Id, Assert.Single(await db.Repo.LoadAsync<TrackedCase>(account.Scope, "case")).Id);
    }

    /// <summary>
    /// The file is created outside InitializeAsync with user_version 3. Initializing refuses it and
    /// leaves it as it was, so the later load fails inside SQLite itself.
    /// </summary>
    [Fact]
    public async Task FileOfANewerVersionIsRefusedUntouched()
    {
        using var db = new TempDb();
        Directory.CreateDirectory(db.Folder);
        using (var connection = new SqliteConnection("Data Source=" + db.Repo.FilePath))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version=3";
            command.ExecuteNonQuery();
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => db.Repo.InitializeAsync());
        await Assert.ThrowsAsync<SqliteException>(() => db.Repo.LoadAsync<TrackedCase>("local", "case"));
    }

    /// <summary>
    /// Adopting moves the card, its check and its snapshot to the account scope, marks the check
    /// for publication and queues an upload keyed case:&lt;id&gt;.
    /// </summary>
    [Fact]
    public async Task GuestDataMovesIntoAccountAndQueuesItsUpload()
    {
        using var db = await TempDb.CreateAsync();
        var card = await AddCardAsync(db.Repo);
        const string scope = "soltedex:https://soltedex.test:a";

        await db.Repo.AdoptGuestAsync(scope);

        Assert.Empty(await db.Repo.LoadAsync<TrackedCase>("local", "case"));
        Assert.Equal(scope, Assert.Single(await db.Repo.LoadAsync<TrackedCase>(scope, "case")).Scope);
        Assert.True(Assert.Single(await db.Repo.LoadAsync<CaseCheck>(scope, "check")).PendingPublication);
        Assert.Equal("case:" + card.Id, Assert.Single(await db.Repo.LoadAsync<LocalUpload>(scope, "local-upload")).Key);
        Assert.Equal(1, await db.Repo.SnapshotCountAsync(scope, card.Id));
    }
}
