/*
 * Keeps an append-only attendance journal in a local SQLite file, with one numbered, hash-linked
 * chain of entries per device, plus a small key/value table for device-local settings and secrets.
 * New entries are written by Append and entries from other devices or backup files by Import,
 * inside transactions that either commit fully or not at all. Readers rebuild the longest unbroken
 * prefix of each device's chain (VerifiedEntries), and CurrentSetup folds those entries into a
 * cached Setup. A lock on gate serialises every public operation, and each call opens its own
 * pooled connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FenvaRen;

/// <summary>
/// التخزين المحلي. كل جهاز يكتب سجلاً مرقماً بتسلسله (هاش يحتوي سابقه = شهادة عدم حذف).
/// قاعدة واحدة، وسجل واحد، وسلسلة واحدة لكل جهاز. عند التعديل نضيف سجلاً جديداً
/// بدل أن نعود لنكتب عليه.
/// </summary>
public sealed class Storage
{
  public string Folder { get; }
  public string Device { get; }
  readonly string connection;
  readonly SqliteConnection watch;
  private readonly object gate = new();
  /// <summary>
  /// Paired with verified: the data_version seen when that list was last rebuilt.
  /// </summary>
  private long version = -1;
  private List<JournalEntry>? verified;
  /// <summary>
  /// Setup serialised to JSON; null means the next CurrentSetup call rebuilds it from the verified
  /// entries.
  /// </summary>
  private string? setupText;
  /// <summary>
  /// Every card value in At-then-Number order, rebuilt alongside setupText.
  /// </summary>
  private List<Card>? history;

  public Storage(string folder)
  {
    SQLitePCL.Batteries_V2.Init();
    Folder = folder;
    Directory.CreateDirectory(folder);

    connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "attendance.db") }.ToString();

    // The schema is created before the watch connection opens, and WAL mode is stored in the file
    // itself, so later connections share it.
    using var db = Open();
    Run(db, null,
        """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS local(key TEXT PRIMARY KEY,value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS journal(device TEXT NOT NULL,number INTEGER NOT NULL,
            id TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,payload TEXT NOT NULL,previous TEXT NOT NULL,check_value TEXT NOT NULL,
            PRIMARY KEY(device,number));
        """);
    watch = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "attendance.db"), Pooling = false }.ToString());
    watch.Open();
    // The device id is generated once and stored in the local table, so every later run signs its
    // entries with the same chain key.
    Device = Get("device") ?? Guid.NewGuid().ToString("N");
    if (Get("device") is null)
    {
      Put("device", Device);
    }
  }

  /// <summary>مجلد التطبيق، مفصولاً حسب الدور</summary>
  public static string AppFolder(string role) => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenvaRen", role);

  // ----------------------------------------------------------------- محلي

  public string? Get(string key)
  {
    lock (gate)
    {
      using var db = Open();
      using var command = Command(db, null, "SELECT value FROM local WHERE key=$k", ("$k", key));
      return command.ExecuteScalar() as string;
    }
  }

  public void Put(string key, string value)
  {
    lock (gate)
    {
      using var db = Open();
      Run(db, null, "INSERT INTO local(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
          ("$k", key), ("$v", value ?? ""));
    }
  }

  /// <summary>سر محفوظ مشفراً على هذا الجهاز</summary>
  public string? Secret(string name)
  {
    var text = Get(name);
    // A missing or empty stored value reads as no secret. Otherwise the text is Base64 of DPAPI
    // data bound to the current Windows user, so another user cannot read it.
    return string.IsNullOrEmpty(text)
        ? null
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
  }

  /// <summary>
  /// An empty value is stored as an empty string, which Secret then returns as null.
  /// </summary>
  public void SetSecret(string name, string value) => Put(name,
      string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));

  // ----------------------------------------------------------------- السجل

  public long LastNumber
  {
    get
    {
      lock (gate)
      {
        using var db = Open();
        // COALESCE makes a device with no entries report 0, so its first entry is numbered 1.
        using var command = Command(db, null, "SELECT COALESCE(MAX(number),0) FROM journal WHERE device=$d",
            ("$d", Device));
        return (long)command.ExecuteScalar()!;
      }
    }
  }

  /// <summary>سجل جديد من هذا الجهاز، برقمه التالي وهاشه.</summary>
  public JournalEntry Append<T>(string kind, T payload)
      => Append(new[] { (kind, JsonSerializer.Serialize(payload)) }).Single();

  /// <summary>سجلات متتالية في معاملة واحدة، فلا تُكتب جزئياً</summary>
  public List<JournalEntry> Append(IEnumerable<(string kind, string payload)> records)
  {
    lock (gate)
    {
      using var db = Open();
      using var tx = db.BeginTransaction();
      // The tail is read inside the same transaction as the inserts, so the numbering cannot
      // interleave with another write. If the last entry is 5 with check X, two records become 6
      // (previous X) and 7 (previous is 6's check).
      var last = Read(db, tx, "WHERE device=$d ORDER BY number DESC LIMIT 1", ("$d", Device)).SingleOrDefault();
      var number = last?.Number ?? 0;
      // The first entry of a chain links to an empty string, the same starting value that Cursors
      // and ReadVerified expect.
      var previous = last?.Check ?? "";
      var entries = new List<JournalEntry>();
      foreach (var record in records)
      {
        var entry = new JournalEntry { Device = Device, Number = ++number, Id = Guid.NewGuid().ToString("N"),
            Kind = record.kind, Payload = record.payload, Previous = previous };
        entry.Check = Digest(entry);
        Insert(db, tx, entry);
        previous = entry.Check;
        entries.Add(entry);
      }
      tx.Commit();
      return entries;
    }
  }

  public List<JournalEntry> List()
  {
    lock (gate)
    {
      using var db = Open();
      return Read(db, null, "ORDER BY device,number");
    }
  }

  /// <summary>استلام سجلات قادمة من الخارج.
  /// السطر المكرر مطابقاً يُتجاهل، والمختلف تعارض.</summary>
  public void Import(IEnumerable<JournalEntry> entries)
  {
    lock (gate)
    {
      using var db = Open();
      using var tx = db.BeginTransaction();
      foreach (var entry in entries)
      {
        // Each entry must carry a check that matches its own fields. Links to earlier entries are
        // not checked here; Cursors and ReadVerified find any break later.
        if (entry.Number < 1 || string.IsNullOrWhiteSpace(entry.Device) || entry.Check != Digest(entry))
        {
          throw new InvalidDataException("سجل غير صالح.");
        }
        // Matching by id or by (device, number) catches both a reused id and a different entry
        // placed in an occupied slot.
        var existing = Read(db, tx, "WHERE id=$i OR (device=$d AND number=$n)",
            ("$i", entry.Id), ("$d", entry.Device), ("$n", entry.Number));
        if (existing.Count > 0)
        {
          // Only an exact duplicate is skipped. Any other match throws before Commit, so disposing
          // the transaction rolls back every entry in the batch.
          if (existing.Count != 1 || existing[0].Check != entry.Check || existing[0].Id != entry.Id)
          {
            throw new InvalidDataException("تعارض في تسلسل السجل.");
          }
          continue;
        }
        Insert(db, tx, entry);
      }
      tx.Commit();
    }
  }

  /// <summary>أين تنتهي كل سلسلة متصلة من أولها.
  /// ما بعد الانقطاع ليس موضع ثقة.</summary>
  public Dictionary<string, long> Cursors() => List().GroupBy(e => e.Device).ToDictionary(g => g.Key, g =>
  {
    long number = 0;
    string previous = "";
    foreach (var entry in g)
    {
      // Stops at the first gap, broken link or bad check. For numbers 1, 2, 4 the result is 2,
      // even if entry 4 is valid on its own.
      if (entry.Number != number + 1 || entry.Previous != previous || entry.Check != Digest(entry))
      {
        break;
      }
      number = entry.Number;
      previous = entry.Check;
    }
    return number;
  });

  /// <summary>كل سلسلة متصلة من أولها، مع هاشها</summary>
  public bool ValidChain()
  {
    var cursors = Cursors();
    // True only when no device has entries after a break in its chain.
    return List().GroupBy(e => e.Device).All(g => cursors[g.Key] == g.Max(e => e.Number));
  }

  /// <summary>السلاسل المتصلة من أولها لكل جهاز، تُعاد قراءتها عند تغيّر القاعدة فقط</summary>
  public List<JournalEntry> VerifiedEntries()
  {
    lock (gate)
    {
      // Reading data_version is cheap, so the full chain check runs only after some other
      // connection has committed a change.
      using var command = Command(watch, null, "PRAGMA data_version");
      var version = (long)command.ExecuteScalar()!;
      if (this.verified is null || version != this.version)
      {
        verified = ReadVerified();
        this.version = version;
        // Clearing setupText makes CurrentSetup rebuild from the new verified list.
        setupText = null;
      }
      return verified;
    }
  }

  List<JournalEntry> ReadVerified()
  {
    var entries = List();
    var verified = new List<JournalEntry>();
    foreach (var device in entries.GroupBy(x => x.Device))
    {
      long number = 0;
      string previous = "";
      foreach (var entry in device)
      {
        // Same prefix rule as Cursors, but it gathers the entries themselves.
        if (entry.Number != ++number || entry.Previous != previous)
        {
          break;
        }
        if (entry.Check != Digest(entry))
        {
          break;
        }
        verified.Add(entry);
        previous = entry.Check;
      }
    }
    return verified;
  }

  /// <summary>نسخة الإعداد الحالية. مع كل تعديل تكون الذاكرة فارغة مرة واحدة، ثم يُستعمل النص المحفوظ حتى الإدخال التالي</summary>
  public Setup CurrentSetup()
  {
    lock (gate)
    {
      var entries = VerifiedEntries();
      if (setupText is null)
      {
        var setup = new Setup();
        // Each kind is ordered by its saved At time, with the entry number breaking ties, so
        // Last() in each grouping below picks the latest change.
        List<Saved<Staff>> staffList(string kind) => entries.Where(e => e.Kind == kind).Select(e => new { e.Number, Value = JsonSerializer.Deserialize<Saved<Staff>>(e.Payload)! })
            .OrderBy(x => x.Value.At).ThenBy(x => x.Number).Select(x => x.Value).ToList();
        List<Saved<Card>> cardList(string kind) => entries.Where(e => e.Kind == kind).Select(e => new { e.Number, Value = JsonSerializer.Deserialize<Saved<Card>>(e.Payload)! })
            .OrderBy(x => x.Value.At).ThenBy(x => x.Number).Select(x => x.Value).ToList();
        List<Saved<Rule>> ruleList(string kind) => entries.Where(e => e.Kind == kind).Select(e => new { e.Number, Value = JsonSerializer.Deserialize<Saved<Rule>>(e.Payload)! })
            .OrderBy(x => x.Value.At).ThenBy(x => x.Number).Select(x => x.Value).ToList();
        List<Saved<Board>> boardList(string kind) => entries.Where(e => e.Kind == kind).Select(e => new { e.Number, Value = JsonSerializer.Deserialize<Saved<Board>>(e.Payload)! })
            .OrderBy(x => x.Value.At).ThenBy(x => x.Number).Select(x => x.Value).ToList();
        List<Saved<Limits>> limitList(string kind) => entries.Where(e => e.Kind == kind).Select(e => new { e.Number, Value = JsonSerializer.Deserialize<Saved<Limits>>(e.Payload)! })
            .OrderBy(x => x.Value.At).ThenBy(x => x.Number).Select(x => x.Value).ToList();

        var staff = staffList("staff");
        var cards = cardList("card");
        var rules = ruleList("rule");
        var boards = boardList("board");
        var limits = limitList("limits");
        // Staff changes are kept per person and per effective day, so one person can have several
        // dated versions.
        setup.Staff = staff.GroupBy(s => (s.Value.Id, s.Value.Effective.Date)).Select(g => g.Last().Value).ToList();
        setup.Cards = cards.GroupBy(c => c.Value.Digest).Select(g => g.Last().Value).ToList();
        history = cards.Select(c => c.Value).ToList();
        var changed = rules.GroupBy(x => x.Value.Id).ToDictionary(g => g.Key, g => g.Last().Value);
        // Rules start from the defaults in a new Setup, and a saved rule replaces the default with
        // the same id.
        setup.Rules = setup.Rules.Where(x => !changed.ContainsKey(x.Id)).Concat(changed.Values).ToList();
        setup.Boards = boards.GroupBy(b => b.Value.Day.Date).Select(g => g.Last().Value).ToList();
        if (limits.Count > 0)
        {
          setup.Limits = limits.Last().Value;
        }

        // With no setup entries at all, ChangedAt is DateTimeOffset.MinValue.
        setup.ChangedAt = staff.Select(x => x.At)
            .Concat(cards.Select(x => x.At))
            .Concat(rules.Select(x => x.At))
            .Concat(boards.Select(x => x.At))
            .Concat(limits.Select(x => x.At))
            .DefaultIfEmpty(DateTimeOffset.MinValue).Max();

        setupText = JsonSerializer.Serialize(setup);
      }
      // Every call deserialises a fresh copy, so a caller who edits the result does not change the
      // cache. CardHistory is attached afterwards as the same cached list.
      var result = JsonSerializer.Deserialize<Setup>(setupText!)!;
      result.CardHistory = history!;
      return result;
    }
  }

  /// <summary>
  /// The login with the latest At wins, whichever device recorded it.
  /// </summary>
  public Login? CurrentLogin() => VerifiedEntries().Where(e => e.Kind == "login")
      .Select(e => JsonSerializer.Deserialize<Saved<Login>>(e.Payload)!).OrderBy(x => x.At).LastOrDefault()?.Value;

  /// <summary>مفتاح هذا الموقع. يُولَّد مرة واحدة ويُحفظ مشفراً</summary>
  public string SiteKey()
  {
    // Secret and SetSecret take gate again, which works because a Monitor lock is re-entrant.
    // Holding it here stops two callers from each generating a key.
    lock (gate)
    {
      var key = Secret("site-key");
      if (key is null)
      {
        SetSecret("site-key", key = Convert.ToBase64String(Security.Random(32)));
      }
      return key;
    }
  }

  // ----------------------------------------------------------------- النسخ

  /// <summary>نسخة يومية من القاعدة، ويُحتفظ بآخر ثلاثين نسخة</summary>
  public void Backup()
  {
    lock (gate)
    {
      var folder = Path.Combine(Folder, "backups");
      Directory.CreateDirectory(folder);
      // One file per UTC day, so later calls on the same day return without copying.
      var file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".db");
      if (File.Exists(file))
      {
        return;
      }

      // Pooling=false حتى يُغلق الملف فعلاً قبل نقله
      using (var db = Open())
      using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file + ".tmp", Pooling = false }.ToString()))
      {
        destination.Open();
        db.BackupDatabase(destination);
      }
      // The copy is written under a .tmp name and renamed only when complete, so a backup with the
      // final name is never partial.
      File.Move(file + ".tmp", file);

      // الثلاثون الأحدث، والتاريخ في أسماء الملفات يجعل الترتيب الحرفي زمنياً
      foreach (var old in Directory.GetFiles(folder, "*.db").OrderByDescending(x => x).Skip(30))
      {
        File.Delete(old);
      }
    }
  }

  public void ExportBackup(string file, string password) => Security.Lock(file, password,
      JsonSerializer.Serialize(new BackupFile { SiteKey = SiteKey(), Entries = List() }));

  public sealed class BackupFile
  {
    public string SiteKey { get; set; }
    public List<JournalEntry> Entries { get; set; }
  }

  /// <summary>دمج مع نسخة. كل سجل يدخل بالهاش الذي أُعطي له، ولا يُعاد ترقيمه</summary>
  public int ImportBackup(string file, string password)
  {
    // Decryption and parsing happen before taking the lock. A wrong password fails here, before
    // anything is written.
    var backup = JsonSerializer.Deserialize<BackupFile>(Security.Unlock(file, password))!;
    lock (gate)
    {
      var before = List();
      // A different site key is accepted only while this database has no card entries.
      if (backup.SiteKey != SiteKey() && before.Any(e => e.Kind == "card"))
      {
        // البطاقات الموجودة مرتبطة بمفتاح هذا الموقع، فلا يُستبدل المفتاح وعليها بطاقات
        throw new InvalidDataException("على هذا الجهاز بطاقات مرتبطة من مكان آخر، فلا يمكن دمج النسخة معها.");
      }
      Import(backup.Entries);
      // The key is replaced only after Import succeeds, so a rejected batch leaves the old key.
      SetSecret("site-key", backup.SiteKey);
      // Counts entries that were new here. With 10 entries in the backup and 4 already present by
      // id, it returns 6.
      return backup.Entries.Count - before.Count(e => backup.Entries.Any(x => x.Id == e.Id));
    }
  }

  // ----------------------------------------------------------------- داخلي

  SqliteConnection Open()
  {
    var db = new SqliteConnection(connection);
    db.Open();
    // These settings apply per connection, so they are set on every open. Writers wait up to 5000
    // ms for a lock instead of failing at once.
    Run(db, null, "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
    return db;
  }

  /// <summary>
  /// Values are positional and must follow the column order in the CREATE TABLE.
  /// </summary>
  static void Insert(SqliteConnection db, SqliteTransaction tx, JournalEntry e) => Run(db, tx, "INSERT INTO journal VALUES($d,$n,$i,$k,$p,$prev,$c)",
      ("$d", e.Device), ("$n", e.Number), ("$i", e.Id), ("$k", e.Kind), ("$p", e.Payload), ("$prev", e.Previous), ("$c", e.Check));

  /// <summary>بصمة السجل. كل جزء بطوله قبله، فلا يقع تصادم بين قيم مختلفة</summary>
  static string Digest(JournalEntry e) => Security.Hex(Encoding.UTF8.GetBytes(string.Concat(
      new[] { e.Device, e.Number.ToString(CultureInfo.InvariantCulture), e.Id, e.Kind, e.Payload, e.Previous }
          .Select(field => (field?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + ":" + field))));

  static List<JournalEntry> Read(SqliteConnection db, SqliteTransaction? tx, string where, params (string name, object value)[] values)
  {
    // The caller's fragment is appended as raw SQL, and values go only through parameters.
    using var command = Command(db, tx, "SELECT device,number,id,kind,payload,previous,check_value FROM journal " + where, values);
    using var reader = command.ExecuteReader();
    var list = new List<JournalEntry>();
    while (reader.Read())
    {
      list.Add(new JournalEntry
      {
        Device = reader.GetString(0), Number = reader.GetInt64(1), Id = reader.GetString(2),
        Kind = reader.GetString(3), Payload = reader.GetString(4), Previous = reader.GetString(5), Check = reader.GetString(6),
      });
    }
    return list;
  }

  static void Run(SqliteConnection db, SqliteTransaction? tx, string sql, params (string name, object value)[] values)
  {
    using var command = Command(db, tx, sql, values);
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// The caller disposes the returned command.
  /// </summary>
  static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string name, object value)[] values)
  {
    var command = db.CreateCommand();
    command.Transaction = tx;
    command.CommandText = sql;
    foreach (var (name, value) in values)
    {
      command.Parameters.AddWithValue(name, value);
    }
    return command;
  }
}
