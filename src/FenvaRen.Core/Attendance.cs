/*
 * Computes daily staff attendance from time-clock scans in Cairo local time, where a day runs from
 * 6:00 to 6:00. Group splits one person's scans into work days, using Resolve and End to predict
 * when each shift should be over. Count then pairs a day's in and out scans, applies the latest
 * manual edits, and works out lateness, gaps, counted minutes, extra time and a status. Resolve
 * takes a day board's plan first, then the best matching rule, then the staff record. The other
 * helpers format and parse times, handling Arabic-Indic digits and the morning/evening markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvaRen;

public static class Attendance
{
    /// <summary>
    /// Egyptian Arabic culture, shared by callers for locale-aware formatting.
    /// </summary>
    public static readonly CultureInfo Arabic = new("ar-EG");
    /// <summary>
    /// Day names in Saturday-first order, matching DayIndex, so Days[DayIndex(d)] names the weekday
    /// of d.
    /// </summary>
    public static readonly string[] Days = { "السبت", "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة" };
    /// <summary>The month table's columns after the person's name.</summary>
    public static readonly string[] Totals = { "أيام الحضور", "الغياب", "المطلوب", "مجموع الساعات", "الفرق", "تأخير" };
    /// <summary>
    /// Month names indexed by month minus one, as used by Date.
    /// </summary>
    public static readonly string[] Months = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
    /// <summary>
    /// Shared by every local-time conversion; FindSystemTimeZoneById throws during type
    /// initialisation if the host has no zone with this id.
    /// </summary>
    private static readonly TimeZoneInfo Cairo = TimeZoneInfo.FindSystemTimeZoneById("Egypt Standard Time");

    public static DateTimeOffset Local(DateTimeOffset time) => TimeZoneInfo.ConvertTime(time, Cairo);

    /// <summary>
    /// Builds the Cairo instant for a wall-clock time given as minutes after midnight, for example
    /// 510 gives 8:30. A time skipped by a clock change is moved forward minute by minute to the
    /// first valid time.
    /// </summary>
    public static DateTimeOffset At(DateTime day, int minutes)
    {
        var date = DateTime.SpecifyKind(day.Date.AddMinutes(minutes), DateTimeKind.Unspecified);
        while (Cairo.IsInvalidTime(date)) date = date.AddMinutes(1);
        return new(date, Cairo.GetUtcOffset(date));
    }

    /// <summary>
    /// Maps Saturday to 0 through Friday to 6; Sunday (DayOfWeek 0) becomes 1. The same index gives
    /// the bit position in the rule and staff day masks.
    /// </summary>
    public static int DayIndex(DateTime day) => ((int)day.DayOfWeek + 1) % 7;
    public static DateTime Week(DateTime day) => day.Date.AddDays(-DayIndex(day));

    public static string Date(DateTime day) => $"{day.Day} {Months[day.Month - 1]}";
    /// <summary>
    /// Shows a local time as h:mm followed by the morning marker before noon or the evening marker
    /// otherwise; a null time shows a dash.
    /// </summary>
    public static string Time(DateTimeOffset? time) => time == null ? "—" : Local(time.Value).ToString("h:mm", CultureInfo.InvariantCulture) + (Local(time.Value).Hour < 12 ? " ص" : " م");
    /// <summary>
    /// Always unsigned, so -75 and 75 both give "1:15"; Difference adds the sign, and zero gets
    /// none.
    /// </summary>
    public static string Duration(int minutes) => $"{Math.Abs(minutes) / 60}:{Math.Abs(minutes) % 60:D2}";
    public static string Difference(int minutes) => (minutes == 0 ? "" : minutes < 0 ? "−" : "+") + Duration(minutes);

    /// <summary>
    /// Replaces Arabic-Indic and Extended Arabic-Indic digits with ASCII digits and keeps all other
    /// characters; null gives an empty string.
    /// </summary>
    public static string Digits(string? value)
    {
        var text = new StringBuilder();
        foreach (var character in value ?? "")
            text.Append(character is >= '٠' and <= '٩' ? (char)('0' + character - '٠') : character is >= '۰' and <= '۹' ? (char)('0' + character - '۰') : character);
        return text.ToString();
    }

    /// <summary>
    /// Accepts 1 to 20 digits after digit normalisation and trimming; anything else, including an
    /// empty value, gives null.
    /// </summary>
    public static string? CardNumber(string? value)
    {
        var number = Digits(value).Trim();
        return Regex.IsMatch(number, "^[0-9]{1,20}$") ? number : null;
    }

    /// <summary>
    /// Parses "H:MM" with an optional morning or evening marker into minutes after midnight.
    /// Without a marker the hour may be 0–23; with one it must be 1–12, and 12 maps to 0 or 12. For
    /// example, 3:30 with the evening marker gives 15*60+30 = 930.
    /// </summary>
    public static bool TryTime(string? input, out int minutes)
    {
        var match = Regex.Match(Digits(input).Trim(), @"^([0-9]{1,2}):([0-9]{2})\s*([صم])?$");
        minutes = 0;
        if (!match.Success) return false;
        var hour = int.Parse(match.Groups[1].Value);
        var minute = int.Parse(match.Groups[2].Value);
        var marker = match.Groups[3].Value;
        if (minute >= 60 || hour >= 24 || (marker.Length > 0 && (hour == 0 || hour > 12))) return false;
        if (marker.Length > 0) hour = hour % 12 + (marker == "م" ? 12 : 0);
        minutes = hour * 60 + minute;
        return true;
    }

    /// <summary>
    /// Places a typed time on the calendar for a row. An arrival before 6:00 moves to the next day,
    /// unless the shift itself starts before 6:00 on the row's day. A departure that is not after
    /// the arrival, start, or 6:00 moves to the next day, so arrival 22:00 with typed 02:00 becomes
    /// 02:00 the following day.
    /// </summary>
    public static DateTimeOffset TypedTime(DayRow row, bool arrival, int minutes)
    {
        var time = At(row.Day, minutes);
        if (arrival)
        {
            var late = row.Start != null && Local(row.Start.Value).Date == row.Day.Date && Local(row.Start.Value).Hour < 6;
            return minutes >= 360 || late ? time : At(row.Day.AddDays(1), minutes);
        }
        return time > (row.Arrival ?? row.Start ?? At(row.Day, 360)) ? time : At(row.Day.AddDays(1), minutes);
    }


    /// <summary>
    /// A board with plans for the day overrides everything, and staff missing from all of its plans
    /// are off. Otherwise the matching rule with the highest priority wins: dated rules (Through
    /// set) rank 4, per-staff rules 3, rules for one required-minutes group 2, and general rules 1.
    /// Ties go to the most recently changed rule. Day masks use DayIndex bits.
    /// </summary>
    public static WorkWindow Resolve(Setup setup, Staff staff, DateTime day, DateTimeOffset? first = null)
    {
        var board = setup.Boards.LastOrDefault(b => b.Day.Date == day.Date && b.Plans.Count > 0);
        var plan = board?.Plans.FirstOrDefault(p => p.People.Contains(staff.Id));
        if (board != null && plan == null) return new() { Off = true };
        var mask = 1 << DayIndex(day);
        var rule = setup.Rules
            .Where(r => r.Enabled && r.From.Date <= day.Date
                && (r.RetireOn == null || r.RetireOn.Value.Date > day.Date)
                && (r.Through == null || day.Date <= r.Through.Value.Date)
                && (r.Days & mask) != 0 && (r.StaffId == null || r.StaffId == staff.Id)
                && (r.GroupMinutes == 0 || r.GroupMinutes == staff.Minutes))
            .OrderByDescending(r => r.Through != null ? 4 : r.StaffId == null ? r.GroupMinutes > 0 ? 2 : 1 : 3)
            .ThenByDescending(r => r.ChangedAt)
            .FirstOrDefault();
        // A plan with fixed minutes forces a working day. A dated rule marking leave or zero
        // minutes makes the day off, and the staff's usual days off apply only when there is
        // neither a dated rule nor a board.
        if (plan?.FixedMinutes == null)
        {
            if (rule is { Through: not null } && (rule.Leave || rule.Minutes == 0)) return new() { Off = true, Leave = rule.Leave };
            if (rule is not { Through: not null } && board == null && (staff.DaysOff & mask) != 0) return new() { Off = true };
        }
        // With no planned or staff start time, the start falls back to the first scan, which may
        // itself be null.
        var start = plan?.Start ?? staff.StartsAt;
        return new()
        {
            Start = start != null ? At(day, start.Value) : first,
            Required = plan?.FixedMinutes ?? rule?.Minutes ?? staff.Minutes
        };
    }

    /// <summary>
    /// Scans before 6:00 local belong to the previous day, so 02:30 on the 5th counts toward the
    /// 4th.
    /// </summary>
    public static DateTime ScanDay(DateTimeOffset time)
    {
        var local = Local(time);
        return local.Hour >= 6 ? local.Date : local.Date.AddDays(-1);
    }

    /// <summary>
    /// Walks one person's scans in time order, then PC time, skipping non-punch kinds. It starts a
    /// new bucket when the owning day changes and the scan is past the predicted end plus the
    /// missing-departure margin, or is an arrival with nothing open. It also starts one for an
    /// arrival past that limit on a later calendar date. An overnight shift therefore stays in the
    /// bucket of the day it started.
    /// </summary>
    public static Dictionary<DateTime, List<Scan>> Group(Setup setup, Staff staff, IEnumerable<Scan> input)
    {
        var result = new Dictionary<DateTime, List<Scan>>();
        List<Scan>? current = null;
        var day = DateTime.MinValue;
        var nextDayStart = DateTimeOffset.MinValue;
        var open = false;
        foreach (var scan in input.Where(s => s.StaffId == staff.Id).OrderBy(s => s.Time).ThenBy(s => s.PcTime))
        {
            if (scan.Kind is ScanKind.Unknown or ScanKind.Stopped or ScanKind.Presence) continue;
            var owner = ScanDay(scan.Time);
            if (current == null || (owner != day && (scan.Time > nextDayStart || (!open && scan.Kind == ScanKind.Arrival)))
                || (scan.Kind == ScanKind.Arrival && scan.Time > nextDayStart && Local(scan.Time).Date > day))
            {
                // When the 6:00 rule would keep the scan in the current day but the predicted end
                // has passed, the scan's own calendar date is used as the key instead.
                day = owner == day && scan.Time > nextDayStart ? Local(scan.Time).Date : owner;
                if (!result.TryGetValue(day, out current)) result[day] = current = new();
                // Uses the latest staff record effective on that day, so schedule changes apply
                // from their effective date onward.
                var policy = setup.Staff.Where(s => s.Id == staff.Id && s.Effective <= day).OrderBy(s => s.Effective).LastOrDefault() ?? staff;
                nextDayStart = End(Resolve(setup, policy, day, scan.Time), scan.Time, setup.Limits).AddMinutes(setup.Limits.MissingMinutes);
            }
            current.Add(scan);
            if (scan.Kind is ScanKind.Arrival or ScanKind.Return) open = true; else if (scan.Kind == ScanKind.Departure) open = false;
        }
        return result;
    }

    /// <summary>
    /// With MakeUpLateness set, the end moves later by the lateness. For example, a 9:00 start, a
    /// 9:20 first scan and 480 required minutes end at 17:20 instead of 17:00.
    /// </summary>
    public static DateTimeOffset End(WorkWindow window, DateTimeOffset first, Limits limits)
    {
        var start = window.Start ?? first;
        var extra = limits.MakeUpLateness ? Math.Max(0, Whole(first - start)) : 0;
        return start.AddMinutes(window.Required + extra);
    }

    public static DayRow Count(Setup setup, Staff staff, DateTime day, IEnumerable<Scan> input, IEnumerable<Edit> edits, DateTimeOffset now)
    {
        var all = input.OrderBy(s => s.Time).ToList();
        var scans = all.Where(s => s.Kind is ScanKind.Arrival or ScanKind.Return or ScanKind.Departure).ToList();
        var pairs = new List<(DateTimeOffset arrival, DateTimeOffset departure)>();
        DateTimeOffset? open = null;
        // An arrival or return opens an interval only if none is open, so repeated arrivals keep
        // the earliest. A departure closes only an open interval that began earlier, and a
        // departure with nothing open is dropped.
        foreach (var scan in scans)
        {
            if (scan.Kind == ScanKind.Departure)
            {
                if (open != null && open < scan.Time) pairs.Add((open.Value, scan.Time));
                open = null;
            }
            else if (open == null) open = scan.Time;
        }
        var first = scans.FirstOrDefault(s => s.Kind is ScanKind.Arrival or ScanKind.Return)?.Time;
        // The original departure exists only when every interval was closed.
        DateTimeOffset? originalDeparture = open == null && pairs.Count > 0 ? pairs.Last().departure : null;
        var journal = edits.ToList();
        var arrivalEdit = journal.LastOrDefault(e => e.Field == "arrival");
        var departureEdit = journal.LastOrDefault(e => e.Field == "departure");
        var deleteEdit = journal.LastOrDefault(e => e.Field == "delete");
        var deleted = deleteEdit?.Value == "yes";
        var extraEdit = journal.LastOrDefault(e => e.Field == "extra");
        var missingZero = journal.LastOrDefault(e => e.Field == "missing")?.Value == "zero";
        var arrival = Parsed(arrivalEdit, first);
        var departure = Parsed(departureEdit, originalDeparture);
        if (deleted) departure = arrival = null;
        // Edited times replace the first pair's arrival and the last pair's departure. If a scan
        // was left open after the last pair, the last pair keeps its scanned departure. The open
        // interval is then closed at the edited departure, so the time between is not counted.
        if (arrival != null && departure != null && (arrivalEdit != null || departureEdit != null))
        {
            if (pairs.Count == 0) pairs.Add((arrival.Value, departure.Value));
            else
            {
                pairs[0] = (arrival.Value, pairs[0].departure);
                var last = pairs.Count - 1;
                pairs[last] = (pairs[last].arrival, departure.Value);
                if (open != null && pairs.Count > 0 && open.Value > pairs[last].arrival && open.Value < departure)
                    pairs[last] = (pairs[last].arrival, originalDeparture ?? scans.Last(p => p.Kind == ScanKind.Departure).Time);
                if (open != null && open.Value < departure && open.Value > pairs.Last().departure)
                    pairs.Add((open.Value, departure.Value));
            }
        }
        // The arrival is passed as the first scan, so a schedule without a start time begins at
        // the arrival; with no arrival either, the start falls back to 12:00.
        var rule = Resolve(setup, staff, day, arrival);
        var shiftStart = arrival ?? rule.Start ?? At(day, 720);
        var end = End(rule, arrival ?? shiftStart, setup.Limits);
        var row = new DayRow
        {
            StaffId = staff.Id, Name = staff.Name, Day = day.Date, Arrival = arrival, Departure = departure,
            OriginalArrival = first, OriginalDeparture = originalDeparture,
            Start = rule.Start, End = end, Required = rule.Required,
            Edited = arrivalEdit != null || departureEdit != null || deleted,
            Repeats = all.Count(x => x.Kind == ScanKind.Repeat)
        };
        var meaningful = journal.LastOrDefault(e => e.Field is "arrival" or "departure" or "delete");
        row.Reason = meaningful?.Reason;
        row.Author = meaningful?.Author;
        var deletion = journal.LastOrDefault(e => e.Field == "delete");
        // Only the latest arrival, departure and delete edits need a reason; an older edit without
        // one does not flag the row.
        row.NeedsReason = new[] { arrivalEdit, departureEdit, deletion }.Any(e => e != null && string.IsNullOrWhiteSpace(e.Reason));
        row.Review = row.NeedsReason || row.Repeats >= setup.Limits.RepeatReview;
        var start = rule.Start ?? arrival ?? shiftStart;
        if (rule.Off && arrival == null)
        {
            row.Status = rule.Leave ? "إجازة" : "يوم راحة";
            return row;
        }
        if (arrival == null || departure == null)
        {
            // An absence is decided at the shift end, while a missing departure waits the extra
            // margin. Before that point the status only describes the day so far.
            var due = arrival == null ? end : end.AddMinutes(setup.Limits.MissingMinutes);
            if (missingZero && arrival != null && now >= due) { row.Included = true; row.Status = "لم يسجل الانصراف · بلا احتساب"; }
            else if (now >= due) { row.Included = true; row.Status = arrival == null ? "غائب" : "لم يسجل الانصراف"; row.Review |= arrival != null; }
            else row.Status = arrival != null ? "موجود الآن" : now < start ? "لم يبدأ" : "لم يحضر بعد";
            if (rule.Off && arrival != null) { row.Status = "حضر دون وردية"; row.Review = true; }
            return row;
        }
        row.Included = true;
        if (departure <= arrival) { row.Status = "وقت غير صالح"; row.Review = true; return row; }
        // Pairs are clipped to the span from arrival to departure. Their total is the present
        // time, and Gap is whatever part of the span they leave uncovered.
        var inside = pairs.Select(p => (arrival: Later(p.arrival, arrival.Value), departure: Earlier(p.departure, departure.Value)))
            .Where(p => p.departure > p.arrival).ToList();
        var awayMinutes = inside.Sum(p => Whole(p.departure - p.arrival));
        row.Gap = Math.Max(0, Whole(departure.Value - arrival.Value) - awayMinutes);
        row.Lateness = Math.Max(0, Whole(arrival.Value - start));
        var missedEnd = Math.Max(0, Whole(end - departure.Value));
        var finishedLate = Math.Max(0, Whole(departure.Value - end));
        // Only time inside the scheduled start and end counts. Lateness or early leaving within
        // grace is added back, then capped at Required. For example, a 9:00–17:00 shift with an
        // arrival at 9:10, a departure at 17:00 and a 15-minute grace gives 470 + 10 = 480.
        row.Total = rule.Off ? 0 : inside.Sum(p => Math.Max(0, Whole(Earlier(p.departure, end) - Later(p.arrival, start))));
        if (!rule.Off)
        {
            if (row.Lateness <= setup.Limits.LateGraceMinutes) row.Total += row.Lateness;
            if (missedEnd <= setup.Limits.EarlyGraceMinutes) row.Total += missedEnd;
            row.Total = Math.Min(row.Total, row.Required);
        }
        // Time before the start and after the end counts as extra only beyond its threshold. On an
        // off day, all present time is extra.
        var early = inside.Sum(p => Math.Max(0, Whole(Earlier(p.departure, start) - p.arrival)));
        var late = inside.Sum(p => Math.Max(0, Whole(p.departure - Later(p.arrival, end))));
        if (early <= setup.Limits.EarlyArrivalMinutes) early = 0;
        if (late <= setup.Limits.LateCheckoutMinutes) late = 0;
        row.Extra = rule.Off ? awayMinutes : early + late;
                if (row.Extra > 0)
        {
            // The evidence string encodes the off flag, the shift bounds and every clipped pair.
            // An extra-time approval or refusal applies only while its stored evidence matches, so
            // any change to these values makes the extra time pending again.
            var evidence = string.Join("|", inside.Select(p => $"{p.arrival.UtcDateTime.Ticks}:{p.departure.UtcDateTime.Ticks}"));
            row.ExtraEvidence = Security.Hex(Encoding.UTF8.GetBytes($"{rule.Off}|{start.UtcDateTime.Ticks}|{end.UtcDateTime.Ticks}|{evidence}"));
            var extraReply = extraEdit?.Evidence == row.ExtraEvidence ? extraEdit.Value : null;
            row.PendingExtra = extraReply != "approved" && extraReply != "refused";
            row.ApprovedExtra = extraReply == "approved";
        }
        // Pending or approved extra time is added after the cap, so Total can exceed Required.
        if (row.PendingExtra || row.ApprovedExtra) row.Total += row.Extra;
        row.Review |= row.PendingExtra || (!rule.Off && missedEnd > setup.Limits.EarlyGraceMinutes);
        // The first matching status wins, in this order: off day, late checkout, early leave,
        // lateness, gap, early arrival, complete.
        row.Status = rule.Off ? "حضر دون وردية" : finishedLate > setup.Limits.LateCheckoutMinutes ? "خروج متأخر" :
            missedEnd > setup.Limits.EarlyGraceMinutes ? "غادر مبكرًا" : row.Lateness > setup.Limits.LateGraceMinutes ? "متأخر" :
            row.Gap > 0 ? "خرج وعاد" : early > 0 ? "حضور مبكر" : "مكتمل";
        return row;
    }

    /// <summary>
    /// Without an edit the original value is kept. An edit whose value does not parse clears the
    /// time, not keeps it.
    /// </summary>
    private static DateTimeOffset? Parsed(Edit? edit, DateTimeOffset? original)
    {
        if (edit == null) return original;
        return DateTimeOffset.TryParse(edit.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
    }

    /// <summary>
    /// Floors, so partial minutes are dropped and a span 30 seconds negative becomes -1; callers
    /// clamp negative results with Math.Max.
    /// </summary>
    private static int Whole(TimeSpan span) => (int)Math.Floor(span.TotalMinutes);
    private static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    private static DateTimeOffset Earlier(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
}
