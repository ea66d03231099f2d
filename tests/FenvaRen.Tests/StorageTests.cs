/*
 * Exercises the hash-chained journal in Storage, imports between stores, password-locked backups
 * and daily copies, and the password and file-locking helpers in Security. One test alters a
 * journal row directly through SQLite, then checks that ValidChain, Cursors and VerifiedEntries
 * all stop before the altered entry. Import and ImportBackup are checked for skipping rows they
 * already have and for refusing altered or conflicting ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FenvaRen;
using Microsoft.Data.Sqlite;
using static FenvaRen.Tests.Station;

namespace FenvaRen.Tests;

public class StorageTests
{
    [Fact]
    public void AlteredJournalRowBreaksTheChainAndStopsTheCursorThere()
    {
        var station = new Station();
        for (var i = 0; i < 3; i++) station.Store.Append("event", new Signal { Code = "device", Details = "n" + i });
        Assert.True(station.Store.ValidChain());
        Assert.Equal(3, station.Store.Cursors()[station.Store.Device]);

        // Pooling=False makes disposing the connection really close attendance.db instead of
        // returning it to a pool.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(station.Store.Folder, "attendance.db") + ";Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "UPDATE journal SET payload=replace(payload,'n1','n9') WHERE number=2";
            command.ExecuteNonQuery();
        }
        Assert.False(station.Store.ValidChain());
        // With entry 2 altered, the device cursor stops at 1 and only the first entry verifies.
        Assert.Equal(1, station.Store.Cursors()[station.Store.Device]);
        Assert.Single(station.Store.VerifiedEntries());
    }

    [Fact]
    public void ImportSkipsIdenticalRowsAndRefusesConflictingOnes()
    {
        var first = new Station();
        first.Store.Append("event", new Signal { Code = "device", Details = "a" });
        var other = new Station();
        // Importing the same rows a second time adds nothing, so both stores end with the same
        // ids.
        other.Store.Import(first.Store.List());
        other.Store.Import(first.Store.List());
        Assert.Equal(first.Store.List().Select(e => e.Id), other.Store.List().Select(e => e.Id));

        var forged = first.Store.List().Single();
        // A payload changed after it was written no longer matches its entry, so Import refuses
        // it.
        forged.Payload = "{}";
        Assert.Equal("سجل غير صالح.", Assert.Throws<InvalidDataException>(() => other.Store.Import(new[] { forged })).Message);

        // A new store is given the first store's device id and then reopened, so its next append
        // takes a sequence number the other store already holds for different data.
        var twin = new Storage(Folder());
        twin.Put("device", first.Store.Device);
        twin = new Storage(twin.Folder);
        twin.Append("event", new Signal { Code = "device", Details = "b" });
        Assert.Equal("تعارض في تسلسل السجل.", Assert.Throws<InvalidDataException>(() => other.Store.Import(twin.List())).Message);
    }

    [Fact]
    public void BackupsRestoreWithTheRightPasswordOnly()
    {
        var site = new Station();
        site.Hire("Hala", "10001");
        site.Swipe(At(Monday, "12:00"), "10001");
        var file = Path.Combine(site.Store.Folder, "copy.moodbackup");
        site.Store.ExportBackup(file, "password1");

        var fresh = new Station();
        // A wrong password fails decryption. The right one returns the number of entries restored,
        // and restoring again adds 0.
        Assert.Throws<CryptographicException>(() => fresh.Store.ImportBackup(file, "wrong-password"));
        Assert.Equal(site.Store.List().Count, fresh.Store.ImportBackup(file, "password1"));
        Assert.Equal(ScanKind.Arrival, fresh.Desk.Scans().Single().Kind);
        // Card digests match after a restore, so swipes in the restored store resolve to the same
        // cards.
        Assert.Equal(site.Scanner.Digest("10001"), fresh.Scanner.Digest("10001"));
        Assert.Equal(0, fresh.Store.ImportBackup(file, "password1"));

        var elsewhere = new Station();
        elsewhere.Hire("Omar", "20002");
        // A store that already has its own setup refuses the backup.
        Assert.Throws<InvalidDataException>(() => elsewhere.Store.ImportBackup(file, "password1"));
    }

    [Fact]
    public void BackupWritesTheDaysCopy()
    {
        var station = new Station();
        station.Store.Append("event", new Signal { Code = "device", Details = "a" });
        station.Store.Backup();
        // The daily copy is named by the UTC date.
        var copy = Path.Combine(station.Store.Folder, "backups", DateTime.UtcNow.ToString("yyyy-MM-dd") + ".db");
        Assert.True(File.Exists(copy));
        using var db = new SqliteConnection("Data Source=" + copy + ";Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT count(*) FROM journal";
        Assert.Equal(1L, command.ExecuteScalar());
    }

    [Fact]
    public void PasswordsMatchOnlyTheirOwnText()
    {
        var hash = Security.Password("كلمة سر 1");
        Assert.True(Security.Matches("كلمة سر 1", hash));
        Assert.False(Security.Matches("كلمة سر 2", hash));
        // An empty password doesn't match the hash.
        Assert.False(Security.Matches("", hash));
        Assert.False(Security.Matches("x", "<SYSTEM_PIN_HASH>"));
    }

    [Fact]
    public void LockedFilesRefuseAWrongPasswordAndAlteredData()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Security.Lock(file, "secret-1", "النص");
        Assert.Equal("النص", Security.Unlock(file, "secret-1"));
        Assert.Throws<CryptographicException>(() => Security.Unlock(file, "secret-2"));

        var text = File.ReadAllText(file);
        var data = text.IndexOf("\"Data\":\"", StringComparison.Ordinal) + 8;
        // Flips the first character of the Data value between A and B, leaving the JSON shape
        // intact.
        File.WriteAllText(file, text.Substring(0, data) + (text[data] == 'A' ? 'B' : 'A') + text.Substring(data + 1));
        Assert.Throws<CryptographicException>(() => Security.Unlock(file, "secret-1"));
        // Text that isn't a locked file fails as bad data rather than as a decryption error.
        File.WriteAllText(file, "not a backup");
        Assert.Throws<InvalidDataException>(() => Security.Unlock(file, "secret-1"));
    }
}
