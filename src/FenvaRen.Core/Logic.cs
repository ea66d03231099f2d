/*
 * Records card scans at an attendance station and decides what each scan means. StationClock keeps
 * station time as the PC time read at start-up plus a monotonic tick counter, absorbing small PC
 * clock drift and logging larger jumps. Scanner runs Pass and Pin under the clock's lock, hashes
 * the card number with the site key, and classifies each scan as arrival, return, repeat,
 * departure, presence or refusal before appending it to storage. A pending PIN, an early-departure
 * question and a presence check live in Scanner fields between calls, so the meaning of one scan
 * can depend on the previous one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FenvaRen;

public sealed class StationClock
{
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
    private readonly Storage storage;
    /// <summary>
    /// Tick count at construction; the default elapsed function subtracts it to get milliseconds
    /// since start.
    /// </summary>
    private readonly ulong started = GetTickCount64();
    private readonly DateTimeOffset pcStarted;
    private readonly Func<DateTimeOffset> pc;
    private readonly Func<TimeSpan> elapsed;
    private readonly object gate = new();
    /// <summary>
    /// pcOffset is the last observed gap between PC time and counter-based time; shift is the part
    /// of that gap that has been added to Now.
    /// </summary>
    private TimeSpan pcOffset, shift;
    /// <summary>
    /// Set when the PC clock at start-up is more than two minutes behind the stored "alive" stamp.
    /// For example, alive 10:00 and PC 09:50 gives 10:00. A later PC jump reaching that stamp is
    /// then accepted as a correction.
    /// </summary>
    private DateTimeOffset? notBefore;
    public StationClock(Storage storage, Func<DateTimeOffset>? pc = null, Func<TimeSpan>? elapsed = null)
    {
        this.storage = storage; this.pc = pc ?? (() => DateTimeOffset.UtcNow);
        this.elapsed = elapsed ?? (() => TimeSpan.FromMilliseconds(GetTickCount64() - started));
        pcStarted = this.pc();
        if (DateTimeOffset.TryParse(storage.Get("alive"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var alive) && pcStarted < alive.AddMinutes(-2))
            notBefore = alive;
    }
    /// <summary>
    /// Later PC clock changes reach Now only through shift.
    /// </summary>
    public DateTimeOffset Now => pcStarted + elapsed() + shift;
    internal T Serialize<T>(Func<T> work) { lock (gate) return work(); }
    public DateTimeOffset PcTime => pc();
    public void UsePcClock()
    { lock (gate) Take("اعتمد المدير ساعة الجهاز."); }
    void Take(string reason)
    { shift = pcOffset = PcTime - (pcStarted + elapsed()); storage.Append("event", new Signal { At = Now, Code = "clock", Details = reason }); }
    public void Check()
    {
        lock (gate)
        {
            var ordinary = PcTime - (pcStarted + elapsed());
            // change is how far the PC clock moved relative to the counter since the last check.
            var change = ordinary - pcOffset; pcOffset = ordinary;
            if (change == TimeSpan.Zero) return;
            // Drift under 15 s is added to shift. For example, 3 s of drift moves Now by 3 s, but
            // a one-hour jump does not.
            if (change.Duration() < TimeSpan.FromSeconds(15)) { shift += change; return; }
            if (notBefore is not null && PcTime >= notBefore.Value)
            { notBefore = null; Take("صُححت ساعة الجهاز بعد التشغيل."); return; }
            // A large jump is only logged. pcOffset is already updated, so the same jump is not
            // reported twice.
            storage.Append("event", new Signal { At = Now, Code = "clock", Details = "تغيرت ساعة الجهاز إلى " + Attendance.Time(PcTime) + "؛ بقي الوقت على العداد المستمر." });
        }
    }
}

public sealed class Feedback
{
    public string? Title { get; set; }
    public string? Details { get; set; }
    public string? Tone { get; set; }
    public int Seconds { get; set; } = 5;
}

public sealed class Scanner
{
    readonly Storage store; readonly StationClock clock;
    /// <summary>
    /// question and asked hold an early-departure prompt, pendingPin and pinAsked a PIN prompt, and
    /// presentCheck and presenceUntil the staff member being checked for presence.
    /// </summary>
    string? question; DateTimeOffset asked;
    string? pendingPin; DateTimeOffset pinAsked;
    string? presentCheck; DateTimeOffset presenceUntil;
    public Scanner(Storage store, StationClock clock) { this.store = store; this.clock = clock; }
    public string? Digest(string number) => Attendance.CardNumber(number) is { } card ? Security.CardDigest(store.SiteKey(), card) : null;
    public Feedback Pass(string number) => clock.Serialize(() =>
    {
        var card = Attendance.CardNumber(number);
        if (card is null) return Say("قراءة غير صالحة", "", "refused");
        return ScanCard(Security.CardDigest(store.SiteKey(), card), false);
    });
    public Feedback Pin(string pin) => clock.Serialize(() =>
    {
        // The pending digest is cleared first, so each PIN prompt allows only one attempt.
        var digest = pendingPin; pendingPin = null;
        var setup = store.CurrentSetup();
        var card = setup.Cards.LastOrDefault(c => c.Active && c.Digest == digest);
        var person = Latest(setup, card?.StaffId);
        // The 10-second limit matches the Seconds of the PIN prompt that ScanCard returns.
        if (clock.Now - pinAsked > TimeSpan.FromSeconds(10) || person is null || !Security.Matches(Attendance.Digits(pin), person.Pin))
        { store.Append("event", new Signal { At = clock.Now, Code = "pin", Details = "رمز شخصي غير صحيح." }); return Say("تعذر التحقق من الرمز", "", "refused"); }
        return ScanCard(digest!, true);
    });
    public Feedback? Presence()
    {
        var setup = store.CurrentSetup();
        // Returns null while the check is disabled or a presence check is still open. Once the
        // check expires, the unanswered check is logged and a new one is chosen.
        if (!setup.Limits.PresenceCheck || presentCheck is not null && clock.Now < presenceUntil) return null;
        if (presentCheck is not null) store.Append("event", new Signal { At = clock.Now, Code = "presence", Details = "لم يُجب الموظف عن فحص الوجود." });
        // Picks one random staff member whose latest arrival, return or departure in the past 10
        // hours is not a departure.
        var inside = store.VerifiedEntries().Where(e => e.Kind == "scan")
            .Select(e => JsonSerializer.Deserialize<Scan>(e.Payload)!)
            .Where(s => clock.Now - s.Time < TimeSpan.FromHours(10) && (s.Kind is ScanKind.Arrival or ScanKind.Return or ScanKind.Departure))
            .GroupBy(s => s.StaffId!).Select(g => g.OrderBy(x => x.Time).Last()).Where(x => x.Kind != ScanKind.Departure)
            .OrderBy(_ => Guid.NewGuid()).FirstOrDefault();
        presentCheck = inside?.StaffId; if (presentCheck is null) return null;
        presenceUntil = clock.Now.AddMinutes(10);
        return new() { Title = "فحص الوجود", Details = Latest(setup, presentCheck)?.Name + " · مرّر بطاقتك خلال 10 دقائق.", Tone = "ignored", Seconds = 600 };
    }
    private Feedback ScanCard(string digest, bool pinConfirmed)
    {
        // Check runs before Now is read, so drift is folded into this scan's time.
        clock.Check();
        var when = clock.Now;
        var setup = store.CurrentSetup(); var card = setup.Cards.LastOrDefault(c => c.Digest == digest);
        var person = Latest(setup, card?.StaffId);
        if (card is null || !card.Active || person is null || !person.Active)
        { Save(digest, null, card is null ? ScanKind.Unknown : ScanKind.Stopped); return Say(card is null ? "بطاقة غير معروفة" : "البطاقة موقوفة", "", "refused"); }
        if (setup.Limits.RequirePin && !pinConfirmed)
        { pendingPin = digest; pinAsked = when; return new() { Title = "أدخل رمزك الشخصي", Tone = "pin", Seconds = 10 }; }
        if (presentCheck == person.Id && when <= presenceUntil) { presentCheck = null; Save(digest, person.Id, ScanKind.Presence); return Say("تم تأكيد الوجود", person.Name, "accepted"); }
        var entries = store.VerifiedEntries().Where(e => e.Kind == "scan").Select(e => JsonSerializer.Deserialize<Scan>(e.Payload)!);
        var groups = Attendance.Group(setup, person, entries);
        var day = Attendance.ScanDay(when);
        List<Scan>? scans = null;
        // Groups are tried newest key first. A group is taken if its end plus MissingMinutes has
        // not passed and the person has not left, or it is today's group, or its end is still
        // ahead. This lets a shift that started the previous evening continue past midnight.
        foreach (var candidate in groups.OrderByDescending(p => p.Key))
        {
            var firstArrival = candidate.Value.FirstOrDefault(s => s.Kind == ScanKind.Arrival);
            if (firstArrival is null) continue;
            var candidateEnd = Attendance.End(Attendance.Resolve(setup, person, candidate.Key, firstArrival.Time), firstArrival.Time, setup.Limits);
            var candidateLeft = candidate.Value.LastOrDefault(s => s.Kind != ScanKind.Repeat)?.Kind == ScanKind.Departure;
            if (when > candidateEnd.AddMinutes(setup.Limits.MissingMinutes)) continue;
            if (!candidateLeft || day == candidate.Key || when <= candidateEnd) { day = candidate.Key; scans = candidate.Value; break; }
        }
        var last = scans?.LastOrDefault(s => s.Kind != ScanKind.Repeat);
        // With no matching group, the work period starts at this scan.
        DateTimeOffset start = scans?.FirstOrDefault(x => x.Kind == ScanKind.Arrival)?.Time ?? when;
        var rule = Attendance.Resolve(setup, person, day, start);
        var end = Attendance.End(rule, start, setup.Limits);
        // The same card scanned again within ConfirmSeconds of the early-departure question counts
        // as an answer.
        var confirming = question == digest && when - asked <= TimeSpan.FromSeconds(setup.Limits.ConfirmSeconds);
        // At least 2 s must pass, so a double read right after the question counts as a repeat.
        // For example, a rescan 1 s later is a repeat, while 5 s later with ConfirmSeconds 10 is a
        // departure.
        if (confirming && when - asked >= TimeSpan.FromSeconds(2)) { question = null; Save(digest, person.Id, ScanKind.Departure); return Say("مع السلامة", Attendance.Time(start) + " – " + Attendance.Time(when), "accepted"); }
        if (confirming || (last is not null && when - last.Time < TimeSpan.FromSeconds(setup.Limits.RepeatSeconds))) { Save(digest, person.Id, ScanKind.Repeat); return Say("تم التسجيل من قبل", "", "ignored"); }
        // Lateness is truncated to whole minutes and clamped at 0. Planned 08:00 and a scan at
        // 08:07:40 give 7, which counts as late if LateGraceMinutes is 5 and the day is not off.
        if (last is null) { Save(digest, person.Id, ScanKind.Arrival); var late = rule.Start is { } planned ? Math.Max(0, (int)(when - planned).TotalMinutes) : 0; var isLate = late > setup.Limits.LateGraceMinutes && !rule.Off; return Say("أهلًا، " + person.Name, rule.Off ? Attendance.Time(when) + " · دون وردية" : Attendance.Time(when) + " · المطلوب " + Attendance.Duration(rule.Required) + " · حتى " + Attendance.Time(end) + (isLate ? $" · تأخير {late} دقيقة" : ""), isLate ? "ignored" : "accepted"); }
        if (last.Kind == ScanKind.Departure) { Save(digest, person.Id, ScanKind.Return); return Say("عودة إلى الدوام", Attendance.Time(when), "accepted"); }
        // When leaving more than EarlyQuestionMinutes before the end, the station asks first
        // instead of saving anything.
        if (setup.Limits.AskEarly && !rule.Off && when < end.AddMinutes(-setup.Limits.EarlyQuestionMinutes))
        { question = digest; asked = when; return new() { Title = "هل تغادر الآن؟", Details = "مرّر البطاقة مرة أخرى للتأكيد.", Tone = "ignored", Seconds = setup.Limits.ConfirmSeconds }; }
        // Leaving more than LateCheckoutMinutes after the end adds a note that the overtime awaits
        // a manager's decision.
        question = null; Save(digest, person.Id, ScanKind.Departure); return Say("مع السلامة", Attendance.Time(start) + " – " + Attendance.Time(when) + (when > end.AddMinutes(setup.Limits.LateCheckoutMinutes) && !rule.Off ? " · الوقت الزائد بانتظار قرار المدير" : ""), "accepted");
    }
    /// <summary>
    /// Both station time and raw PC time are stored with each scan.
    /// </summary>
    void Save(string digest, string? person, ScanKind kind) => store.Append("scan", new Scan { CardDigest = digest, StaffId = person, Kind = kind, Time = clock.Now, PcTime = clock.PcTime });
    /// <summary>
    /// Among records sharing an id, the one with the latest Effective value wins.
    /// </summary>
    static Staff? Latest(Setup setup, string? id) => setup.Staff.Where(s => s.Id == id).OrderBy(s => s.Effective).LastOrDefault();
    static Feedback Say(string title, string? details = null, string tone = "accepted") => new() { Title = title, Details = details, Tone = tone };
}
