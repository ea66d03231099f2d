using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace FenvaRen {
// Reads staff cards from any keyboard wedge reader.  Card drivers type
// digits fast and finish with Enter, but a person can widen the gaps.
public sealed class CardParser
{
    /// <summary>
    /// More digits than this mark the reading bad rather than cutting it short.
    /// </summary>
    private const int Longest = 20;
    private const int LeastWithoutEnter = 8;
    readonly StringBuilder digits = new StringBuilder();
    bool bad;
    long first;
    /// <summary>
    /// Starting far in the past makes the first gap count as long without overflowing the
    /// subtraction.
    /// </summary>
    long last = long.MinValue / 2, finished = long.MinValue / 2;

    public bool Pending { get { return digits.Length > 0 || bad; } }

    public Reading Press(int key, int scan, bool extended, long ms)
    {
        // A pause over 1.5 s drops a partial reading, so stray typed digits do not prefix a card.
        if (Pending && ms - last > 1500) Clear();
        if (key == 13 || key == 9 || key == 10) // Enter inserted by the reader
        {
            if (!Pending) { finished = long.MinValue / 2; return null; }
            last = ms; return Finish();
        }
        var digit = Digit(key, scan, extended);
        if (digit < 0)
        {
            // Letters spoil the reading, so Enter yields no number. Other non-digit keys leave the
            // state untouched.
            if (key >= 65 && key <= 90) { Begin(ms); bad = true; }
            return null;                          // other keys on a shared keyboard
        }
        Begin(ms);
        if (digits.Length == Longest) bad = true; else digits.Append((char)('0' + digit));
        return null;
    }

    // Some reader software sends the digits and no Enter.
    public Reading Silence(long ms)
    {
        // Meant to be polled. It acts only once 400 ms have passed since the last key.
        if (!Pending || ms - last < 400) return null;
        // Short or spoiled readings are never finished by silence. They wait for Enter or are
        // cleared after 1.5 s.
        if (bad || digits.Length < LeastWithoutEnter)
        {
            if (ms - last > 1500) Clear();        // too short for a card
            return null;
        }
        finished = ms;
        return Finish();
    }

    /// <summary>
    /// first is set only by the first key of a reading.
    /// </summary>
    void Begin(long ms) { if (!Pending) first = ms; last = ms; }

    Reading Finish()
    {
        var count = digits.Length;
        // Machine needs at least 6 digits averaging under 60 ms each. Ten digits in 450 ms is
        // under 600 ms, so it counts as a machine.
        var reading = new Reading
        {
            Number = bad || count == 0 ? null : digits.ToString(),
            Machine = count >= 6 && last - first < count * 60L,
        };
        Clear();
        return reading;
    }

    void Clear() { digits.Clear(); bad = false; }

    static int Digit(int key, int scan, bool extended)
    {
        if (key >= 48 && key <= 57) return key - 48;   // top row
        if (key >= 96 && key <= 105) return key - 96;  // keypad
        if (extended) return -1;                       // arrows and friends
        if (key == 12 || key >= 33 && key <= 40 || key == 45) // num lock off
            switch (scan)
            {
                case 0x52: return 0; case 0x4F: return 1; case 0x50: return 2; case 0x51: return 3; case 0x4B: return 4;
                case 0x4C: return 5; case 0x4D: return 6; case 0x47: return 7; case 0x48: return 8; case 0x49: return 9;
            }
        return -1;
    }

    public sealed class Reading { public string Number { get; set; } public bool Machine { get; set; } }
}

public sealed class Staff
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// 540 minutes is 9 hours.
    /// </summary>
    public int Minutes { get; set; } = 540;                 // minutes of work
    /// <summary>
    /// 12 * 60 is noon.
    /// </summary>
    public int? StartsAt { get; set; } = 12 * 60;           // start time in minutes; null for no time
    public string Color { get; set; } = "#13534E";
    public bool Active { get; set; } = true;
    public int DaysOff { get; set; }
    public DateTime Effective { get; set; }                 // date the schedule takes effect
    public string Pin { get; set; }
}

// Only the hash is kept, never a card number.
public sealed class Card
{
    public string Digest { get; set; }
    public string StaffId { get; set; }
    public bool Active { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
}

public sealed class Rule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string StaffId { get; set; }
    /// <summary>
    /// One bit per weekday. 127 sets the seven low bits.
    /// </summary>
    public int Days { get; set; } = 127;                                // every day
    public int GroupMinutes { get; set; }
    public int Minutes { get; set; } = 720;
    public DateTime From { get; set; }
    public DateTime? Through { get; set; }                  // this day is still kept
    public DateTime? RetireOn { get; set; }                 // this day is not
    public bool Leave { get; set; }                         // a leave period
    public bool Hidden { get; set; }                        // recorded but left out of the counts
    public DateTimeOffset ChangedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool Enabled { get; set; } = true;
}

// One block on the board: its start time and how many places it has.
public sealed class Plan
{
    public string Name { get; set; } = "وردية";
    public int Start { get; set; } = 12 * 60;               // minutes
    public int? FixedMinutes { get; set; }                  // when every instance is the same length
    public int Places { get; set; } = 1;                    // how many instances
    public List<string> People { get; set; } = new List<string>();
}

public sealed class Board
{
    public DateTime Day { get; set; }
    public List<Plan> Plans { get; set; } = new List<Plan>();
}

public sealed class Limits
{
    public int RepeatSeconds { get; set; } = 120;
    public int RepeatReview { get; set; } = 4;
    public bool AskEarly { get; set; } = true;              // an early arrival asks before counting
    public int EarlyQuestionMinutes { get; set; } = 30;
    public int ConfirmSeconds { get; set; } = 10;
    public bool RequirePin { get; set; }
    public bool PresenceCheck { get; set; }
    public int LateCheckoutMinutes { get; set; } = 15;
    public int LateGraceMinutes { get; set; } = 10;          // after the planned start before a card counts as late
    public int EarlyGraceMinutes { get; set; } = 5;
    public int MissingMinutes { get; set; } = 180;
    public int PairSeconds { get; set; } = 15;
    public int PairDays { get; set; } = 3;
    public bool DetectPairs { get; set; } = true;
    public int EarlyArrivalMinutes { get; set; } = 15;
    public bool MakeUpLateness { get; set; }                 // may stay late to make up for being late
}

public sealed class Setup
{
    public List<Staff> Staff { get; set; } = new List<Staff>();
    public List<Card> Cards { get; set; } = new List<Card>();
    [System.Text.Json.Serialization.JsonIgnore]
    public List<Card> CardHistory { get; set; } = new List<Card>();
    /// <summary>
    /// When JSON holds Rules, the list is replaced, and this default rule is not added to it.
    /// </summary>
    public List<Rule> Rules { get; set; } = new List<Rule>
    {
        new Rule { Id = "default-thu-fri", Days = (1 << 5) | (1 << 6), ChangedAt = DateTimeOffset.MinValue },
    };
    public List<Board> Boards { get; set; } = new List<Board>();
    public Limits Limits { get; set; } = new Limits();
    public DateTimeOffset ChangedAt { get; set; }
}

// A hash, the device's time, and the time the machine says.  Never the
// number.
public sealed class Scan
{
    public string StaffId { get; set; }
    public string CardDigest { get; set; }
    public DateTimeOffset Time { get; set; }
    public DateTimeOffset PcTime { get; set; }
    public ScanKind Kind { get; set; }
}

public sealed class WorkWindow
{
    public int Required { get; set; }
    public DateTimeOffset? Start { get; set; }
    public bool Off { get; set; }
    public bool Leave { get; set; }
}

// Every change to a recorded arrival or departure.  The original time is
// kept with it.
public sealed class Edit
{
    public string StaffId { get; set; }
    public DateTime Day { get; set; }
    public string Field { get; set; }          // "arrival" or "departure"
    public string Value { get; set; }          // "HH:mm", or "" to remove it
    public string Original { get; set; }
    public string Reason { get; set; }
    public string Author { get; set; }
    public string Evidence { get; set; }
    public DateTimeOffset At { get; set; }
    public string UndoId { get; set; }
}

public sealed class MonthSeal
{
    public string Month { get; set; }          // "2026-04"
    public bool Closed { get; set; }
    public string Reason { get; set; }
    public List<DayRow> Rows { get; set; }     // exactly what was on screen
    public DateTimeOffset At { get; set; }
    public Dictionary<string, long> Cursors { get; set; }
}

// Everything the person reads at the end of a day, apart from the summary
// of the month.
public sealed class DayRow
{
    public string StaffId { get; set; }
    public string Name { get; set; }
    public DateTime Day { get; set; }
    public DateTimeOffset? Arrival { get; set; }
    public DateTimeOffset? Departure { get; set; }
    public DateTimeOffset? OriginalArrival { get; set; }
    public DateTimeOffset? OriginalDeparture { get; set; }
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    public int Required { get; set; }
    public int Total { get; set; }
    public int Extra { get; set; }
    public string ExtraEvidence { get; set; }
    public int Gap { get; set; }
    public int Lateness { get; set; }
    public int Repeats { get; set; }
    public bool PendingExtra { get; set; }
    public bool ApprovedExtra { get; set; }

    public bool Included { get; set; }
    public bool Present { get { return Arrival != null; } }
    /// <summary>
    /// Absent only for included days with no arrival.
    /// </summary>
    public bool Absent { get { return Included && !Present; } }
    /// <summary>
    /// Zero for days left out. A Total of 500 against a Required of 540 gives -40.
    /// </summary>
    public int Difference { get { return Included ? Total - Required : 0; } }

    public string Status { get; set; }
    public string Reason { get; set; }
    public string Author { get; set; }
    public bool Edited { get; set; }
    public bool Review { get; set; }
    public bool NeedsReason { get; set; }           // a hand-typed day waiting for its reason
}

public sealed class JournalEntry
{
    public string Device { get; set; }
    public long Number { get; set; }
    public string Id { get; set; }
    public string Kind { get; set; }
    public string Payload { get; set; }
    public string Previous { get; set; }
    public string Check { get; set; }
}

// A value with the time it was saved.
public sealed class Saved<T>
{
    public DateTimeOffset At { get; set; }
    public T Value { get; set; }
}

public sealed class Login
{
    public string Name { get; set; }
    public string Hash { get; set; }
}

public sealed class Signal
{
    public DateTimeOffset At { get; set; }
    public string Code { get; set; }
    public string Details { get; set; }
}

public static class Security
{
    public static byte[] Random(int bytes)
    {
        var value = new byte[bytes];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(value);
        return value;
    }

    public static string Hex(byte[] input)
    {
        // Lowercase hex of the SHA-256 of the input, 64 characters.
        using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    public static string CardDigest(string key, string number)
    {
        // The key must be Base64 or this throws. The same key and number always give the same
        // digest, which is how a card is recognised without storing its number.
        using (var hash = new HMACSHA256(Convert.FromBase64String(key)))
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(number))).Replace("-", "").ToLowerInvariant();
    }

    public static string Password(string value)
    {
        // Stored as base64 salt, a dot, then the base64 hash. Matches must use the same 100000
        // iterations and 32 bytes.
        var salt = Random(24);
        using (var derived = new Rfc2898DeriveBytes(value, salt, 100000, HashAlgorithmName.SHA256))
            return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(derived.GetBytes(32));
    }

    public static bool Matches(string value, string encoded)
    {
        // An empty value or stored hash never matches.
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(encoded)) return false;
        var parts = encoded.Split('.');
        if (parts.Length != 2) return false;
        // Malformed Base64 throws instead of returning false.
        using (var derived = new Rfc2898DeriveBytes(value, Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256))
            return Equal(derived.GetBytes(32), Convert.FromBase64String(parts[1]));
    }

    // Time-independent comparison for two equal-length byte arrays.
    public static bool Equal(byte[] first, byte[] second)
    {
        // Only arrays of equal length are compared in constant time. Different lengths return at
        // once.
        if (first.Length != second.Length) return false;
        var difference = 0;
        for (var i = 0; i < first.Length; i++) difference |= first[i] ^ second[i];
        return difference == 0;
    }

    static byte[] Keys(string password, byte[] salt)
    {
        // The first 32 bytes are the AES key and the last 32 the HMAC key. The 200000 iterations
        // differ from Password's.
        using (var derived = new Rfc2898DeriveBytes(password, salt, 200000, HashAlgorithmName.SHA256))
            return derived.GetBytes(64);
    }

    // The tag covers the vector too, so swapping the vector over the data
    // cannot pass as a wrong password.
    static byte[] Tag(byte[] keys, LockedFile file)
    {
        using (var mac = new HMACSHA256(keys.Skip(32).ToArray())) return mac.ComputeHash(file.IV.Concat(file.Data).ToArray());
    }

    sealed class LockedFile
    {
        public byte[] Salt { get; set; }
        public byte[] IV { get; set; }
        public byte[] Data { get; set; }
        public byte[] Tag { get; set; }
    }

    // Writes under another name and replaces, so a crash cannot leave half a file.
    public static void Lock(string path, string password, string text)
    {
        var file = new LockedFile { Salt = Random(24), IV = Random(16) };
        byte[] keys = Keys(password, file.Salt), body = Encoding.UTF8.GetBytes(text);
        using (var aes = Aes.Create())
        using (var cipher = aes.CreateEncryptor(keys.Take(32).ToArray(), file.IV)) file.Data = cipher.TransformFinalBlock(body, 0, body.Length);
        // The tag is computed over the encrypted data, after encryption.
        file.Tag = Tag(keys, file);
        var next = path + ".tmp";
        File.WriteAllText(next, JsonSerializer.Serialize(file), Encoding.UTF8);
        // File.Replace needs the target to exist, so the first save moves instead.
        if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
    }

    public static string Unlock(string path, string password)
    {
        LockedFile file;
        try { file = JsonSerializer.Deserialize<LockedFile>(File.ReadAllText(path)); }
        catch (JsonException) { throw new InvalidDataException("هذا ليس ملف نسخة احتياطية."); }
        if (file == null || file.Salt == null || file.IV == null || file.Data == null || file.Tag == null) throw new InvalidDataException("هذا ليس ملف نسخة احتياطية.");
        byte[] keys = Keys(password, file.Salt);
        // Checked before decrypting, so a wrong password or a damaged file fails here rather than
        // in padding or as garbled text.
        if (!Equal(Tag(keys, file), file.Tag)) throw new CryptographicException("كلمة المرور غير صحيحة، أو الملف تالف.");
        using (var aes = Aes.Create())
        using (var plain = aes.CreateDecryptor(keys.Take(32).ToArray(), file.IV))
            return Encoding.UTF8.GetString(plain.TransformFinalBlock(file.Data, 0, file.Data.Length));
    }
}
}
