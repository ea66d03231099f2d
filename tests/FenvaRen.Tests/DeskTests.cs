/*
 * Checks how the Desk turns swipes into day rows, how working hours are resolved, and how
 * corrections, month closing, alerts and setup saving behave. Each test builds a fresh Station,
 * saves setup through Hire or Set, feeds swipes through the Scanner, and reads results back as
 * DayRow values from Desk.Rows or as WorkWindow values from Attendance.Resolve. Row judges a day
 * from noon two days later unless a moment is passed, so open days read as finished. Edits go
 * through Desk.Change and show on the next Row call. Sealing a month freezes its rows until the
 * month is reopened with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenvaRen;
using static FenvaRen.Tests.Station;

namespace FenvaRen.Tests;

public class DeskTests
{
    /// <summary>
    /// Hires one person with card 10001, effective Monday, and replays the given swipes on Monday
    /// in order. A true flag goes through Leave, which adds the confirming second swipe when the
    /// kiosk asks about an early departure.
    /// </summary>
    static (Station, Staff) Day(params (string time, bool leave)[] swipes)
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001");
        foreach (var (time, leave) in swipes)
            if (leave) station.Leave(At(Monday, time), "10001"); else station.Swipe(At(Monday, time), "10001");
        return (station, person);
    }

    /// <summary>
    /// With no rules, the day asks for 540 minutes from 12:00 to 21:00. Arriving at 11:58 and
    /// leaving at 21:02 still counts 540, so the four minutes outside the shift add nothing and the
    /// difference is 0.
    /// </summary>
    [Fact]
    public void CompleteDayCountsTheRequiredHours()
    {
        var (station, person) = Day(("11:58", false), ("21:02", true));
        var row = station.Row(Monday, person);
        Assert.Equal(("مكتمل", 540, 540, 0, false), (row.Status, row.Required, row.Total, row.Difference, row.Review));
    }

    /// <summary>
    /// Grace absorbs small misses: arriving at 12:08 or leaving at 20:57 still counts the full 540.
    /// Arriving at 12:20 loses 20 minutes (21:00 − 12:20 = 520), and leaving at 20:00 gives 480 and
    /// a review flag.
    /// </summary>
    [Theory]
    [InlineData("12:20", "21:00", "متأخر", 520, false)]
    [InlineData("12:08", "21:00", "مكتمل", 540, false)]
    [InlineData("12:00", "20:00", "غادر مبكرًا", 480, true)]
    [InlineData("12:00", "20:57", "مكتمل", 540, false)]
    public void LatenessAndEarlyLeavingPastTheirGrace(string arrival, string departure, string status, int total, bool review)
    {
        var (station, person) = Day((arrival, false), (departure, true));
        var row = station.Row(Monday, person);
        Assert.Equal((status, total, review), (row.Status, row.Total, row.Review));
    }

    /// <summary>
    /// Time out between a departure and a return is subtracted. Within the 12:00 shift, 12:00–15:00
    /// is 180 minutes and 16:00–21:00 is 300, so the total is 480 with a 60-minute gap.
    /// </summary>
    [Fact]
    public void OutAndBackCountsOnlyTheTimeInside()
    {
        var (station, person) = Day(("11:58", false), ("15:00", true), ("16:00", false), ("21:00", true));
        var row = station.Row(Monday, person);
        Assert.Equal(("خرج وعاد", 60, 480), (row.Status, row.Gap, row.Total));
    }

    /// <summary>
    /// An arrival with no departure shows as present through 23:59. From midnight on it becomes a
    /// missing departure that still counts in the totals and is flagged for review.
    /// </summary>
    [Fact]
    public void NoDepartureIsFlaggedOnceMissingMinutesHavePassed()
    {
        var (station, person) = Day(("12:00", false));
        Assert.Equal("موجود الآن", station.Row(Monday, person, At(Monday, "23:59")).Status);
        var row = station.Row(Monday, person, At(Monday.AddDays(1), "00:00"));
        Assert.Equal(("لم يسجل الانصراف", true, true), (row.Status, row.Included, row.Review));
    }

    /// <summary>
    /// Day 0 has no swipes and is absent at −540. Day 1 is the person's weekly day off (bit
    /// DayIndex of that date) and is left out of the totals. Day 2 falls inside a one-day leave
    /// rule. On an empty day, the row reads not yet started before 12:00 and not yet arrived after
    /// it.
    /// </summary>
    [Fact]
    public void AbsenceRestDayAndLeave()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001", p => p.DaysOff = 1 << Attendance.DayIndex(Monday.AddDays(1)));
        station.Set(s => s.Rules.Add(new Rule { StaffId = person.Id, From = Monday.AddDays(2), Through = Monday.AddDays(2), Leave = true }));
        Assert.Equal(("غائب", -540), (station.Row(Monday, person).Status, station.Row(Monday, person).Difference));
        Assert.Equal(("يوم راحة", false), (station.Row(Monday.AddDays(1), person).Status, station.Row(Monday.AddDays(1), person).Included));
        Assert.Equal("إجازة", station.Row(Monday.AddDays(2), person).Status);
        Assert.Equal("لم يبدأ", station.Row(Monday, person, At(Monday, "11:00")).Status);
        Assert.Equal("لم يحضر بعد", station.Row(Monday, person, At(Monday, "13:00")).Status);
    }

    /// <summary>
    /// Swiping on a weekly day off gives the no-shift status and a review flag even while the day
    /// is still open. After leaving, all 120 minutes from 12:00 to 14:00 count as extra and wait
    /// for approval.
    /// </summary>
    [Fact]
    public void AttendanceWithNoShiftIsReviewedAndItsTimeWaitsForApproval()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001", p => p.DaysOff = 1 << Attendance.DayIndex(Monday));
        station.Swipe(At(Monday, "12:00"), "10001");
        var open = station.Row(Monday, person, At(Monday, "13:00"));
        Assert.Equal(("حضر دون وردية", true), (open.Status, open.Review));
        station.Leave(At(Monday, "14:00"), "10001");
        var row = station.Row(Monday, person);
        Assert.Equal(("حضر دون وردية", 120, true), (row.Status, row.Extra, row.PendingExtra));
    }

    /// <summary>
    /// Leaving at 22:00 gives 60 minutes of pending extra. An approval that carries the row's
    /// ExtraEvidence raises the total to 600 and clears review, and a later refusal with the same
    /// evidence drops it back to 540. An approval with other evidence doesn't match the day, so the
    /// extra goes back to pending.
    /// </summary>
    [Fact]
    public void OvertimeWaitsThenIsApprovedOrRefusedForTheSameEvidence()
    {
        var (station, person) = Day(("12:00", false), ("22:00", true));
        var row = station.Row(Monday, person);
        Assert.Equal(("خروج متأخر", 60, true, true), (row.Status, row.Extra, row.PendingExtra, row.Review));

        station.Desk.Change(new Edit { StaffId = person.Id, Day = Monday, Field = "extra", Value = "approved", Evidence = row.ExtraEvidence });
        var approved = station.Row(Monday, person);
        Assert.Equal((false, true, 600, false), (approved.PendingExtra, approved.ApprovedExtra, approved.Total, approved.Review));

        station.Desk.Change(new Edit { StaffId = person.Id, Day = Monday, Field = "extra", Value = "refused", Evidence = row.ExtraEvidence });
        var refused = station.Row(Monday, person);
        Assert.Equal((false, false, 540), (refused.PendingExtra, refused.ApprovedExtra, refused.Total));

        station.Desk.Change(new Edit { StaffId = person.Id, Day = Monday, Field = "extra", Value = "approved", Evidence = "other" });
        Assert.True(station.Row(Monday, person).PendingExtra);
    }

    /// <summary>
    /// Five swipes 20 seconds apart make one arrival and four repeats. That many repeats flags the
    /// row for review but keeps the completed status.
    /// </summary>
    [Fact]
    public void RepeatedSwipesPastRepeatReviewAreReviewed()
    {
        var (station, person) = Day();
        for (var i = 0; i < 5; i++) station.Swipe(At(Monday, "12:00").AddSeconds(20 * i), "10001");
        station.Leave(At(Monday, "21:00"), "10001");
        var row = station.Row(Monday, person);
        Assert.Equal((4, true, "مكتمل"), (row.Repeats, row.Review, row.Status));
    }

    // Working hours
    static WorkWindow Hours(Station station, Staff person, DateTime day) =>
        Attendance.Resolve(station.Desk.Setup, station.Desk.People(day).Single(p => p.Id == person.Id), day);

    /// <summary>
    /// A board for a day sets the hours of the people its plans name (start 08:00, 300 fixed
    /// minutes) and marks everyone else off that day. The next day falls back to the default 540.
    /// </summary>
    [Fact]
    public void BoardPlanDecidesTheDayAndLeavesOffWhoeverItDoesNotName()
    {
        var station = new Station();
        var on = station.Hire("Hala", "10001");
        var off = station.Hire("Omar", "20002");
        station.Set(s => s.Boards.Add(new Board { Day = Monday, Plans = { new Plan { Start = 8 * 60, FixedMinutes = 300, People = { on.Id } } } }));
        var planned = Hours(station, on, Monday);
        Assert.Equal((At(Monday, "08:00"), 300, false), (planned.Start!.Value, planned.Required, planned.Off));
        Assert.True(Hours(station, off, Monday).Off);
        Assert.Equal(540, Hours(station, off, Monday.AddDays(1)).Required);
    }

    /// <summary>
    /// A leave range marks both of its days as off and on leave. A rule of 0 minutes makes a plain
    /// day off without leave. A 360-minute rule sets only its own date, so a week later the default
    /// 540 returns.
    /// </summary>
    [Fact]
    public void ExceptionsOnADateRange()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001");
        station.Set(s => s.Rules.AddRange(new[]
        {
            new Rule { StaffId = person.Id, From = Monday, Through = Monday.AddDays(1), Leave = true },
            new Rule { StaffId = person.Id, From = Monday.AddDays(2), Through = Monday.AddDays(2), Minutes = 0 },
            new Rule { StaffId = person.Id, From = Monday.AddDays(3), Through = Monday.AddDays(3), Minutes = 360 },
        }));
        Assert.Equal((true, true), (Hours(station, person, Monday.AddDays(1)).Off, Hours(station, person, Monday.AddDays(1)).Leave));
        Assert.Equal((true, false), (Hours(station, person, Monday.AddDays(2)).Off, Hours(station, person, Monday.AddDays(2)).Leave));
        Assert.Equal(360, Hours(station, person, Monday.AddDays(3)).Required);
        Assert.Equal(540, Hours(station, person, Monday.AddDays(7)).Required);
    }

    /// <summary>
    /// Setting bit DayIndex(Monday) in DaysOff makes Mondays off, while Tuesday keeps 540. The
    /// setup's built-in rule sets Thursday and Friday to 720 minutes.
    /// </summary>
    [Fact]
    public void WeeklyDaysOffAndTheBuiltInThursdayFridayRule()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001", p => p.DaysOff = 1 << Attendance.DayIndex(Monday));
        Assert.True(Hours(station, person, Monday).Off);
        Assert.Equal(540, Hours(station, person, Monday.AddDays(1)).Required);
        Assert.Equal(720, Hours(station, person, Monday.AddDays(3)).Required);   // Thursday
        Assert.Equal(720, Hours(station, person, Monday.AddDays(4)).Required);   // Friday
    }

    /// <summary>
    /// Three Monday rules compete. Hala's own rule gives her 300. Samir has the default 540
    /// minutes, so the rule with GroupMinutes 540 applies to him and gives 420. Omar's 480 doesn't
    /// match that group, so only the rule for everyone reaches him and gives 600.
    /// </summary>
    [Fact]
    public void PersonsRuleWinsOverGroupsOverEveryones()
    {
        var station = new Station();
        var hala = station.Hire("Hala", "10001");
        var omar = station.Hire("Omar", "20002", p => p.Minutes = 480);
        var samir = station.Hire("Samir", "30003");
        var monday = 1 << Attendance.DayIndex(Monday);
        station.Set(s => s.Rules.AddRange(new[]
        {
            new Rule { Days = monday, Minutes = 600 },
            new Rule { Days = monday, GroupMinutes = 540, Minutes = 420 },
            new Rule { Days = monday, StaffId = hala.Id, Minutes = 300 },
        }));
        Assert.Equal(300, Hours(station, hala, Monday).Required);
        Assert.Equal(420, Hours(station, samir, Monday).Required);
        Assert.Equal(600, Hours(station, omar, Monday).Required);
    }

    /// <summary>
    /// RetireOn is exclusive: the 300-minute rule applies the day before and stops on that date
    /// itself, where the default 540 returns.
    /// </summary>
    [Fact]
    public void RetiredRuleCountsBeforeItsDayAndNotFromIt()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001");
        station.Set(s => s.Rules.Add(new Rule { Minutes = 300, RetireOn = Monday.AddDays(1) }));
        Assert.Equal(300, Hours(station, person, Monday).Required);
        Assert.Equal(540, Hours(station, person, Monday.AddDays(1)).Required);
    }

    // Corrections
    static Edit Draft(Staff person, DateTime day, string field, string value, string? reason = null) =>
        new() { StaffId = person.Id, Day = day, Field = field, Value = value, Reason = reason, Author = "Sam" };

    /// <summary>
    /// TryTime reads Arabic-Indic digits with the morning marker as 11:55, and TypedTime places
    /// that on the row's day. Saving it as the arrival keeps the swiped 12:30 as the original. With
    /// no reason given, it flags the row for a reason and for review. The late arrival is gone, so
    /// the day is complete, and a second edit that adds a reason clears both flags.
    /// </summary>
    [Fact]
    public void TypedTimeReplacesTheArrivalKeepsTheOriginalAndAsksForAReason()
    {
        var (station, person) = Day(("12:30", false), ("21:00", true));
        var row = station.Row(Monday, person);
        Assert.True(Attendance.TryTime("١١:٥٥ ص", out var minutes));
        var typed = Attendance.TypedTime(row, true, minutes);
        Assert.Equal(At(Monday, "11:55"), typed);

        station.Desk.Change(Draft(person, Monday, "arrival", typed.ToString("O")));
        var edited = station.Row(Monday, person);
        Assert.Equal((typed, At(Monday, "12:30"), true, true, "مكتمل"), (edited.Arrival!.Value, edited.OriginalArrival!.Value, edited.NeedsReason, edited.Review, edited.Status));

        station.Desk.Change(Draft(person, Monday, "arrival", typed.ToString("O"), "نسي المسح"));
        var reasoned = station.Row(Monday, person);
        Assert.Equal((false, false, "نسي المسح"), (reasoned.NeedsReason, reasoned.Review, reasoned.Reason));

        // After that single Undo, the swiped 12:30 is back and the row no longer counts as edited,
        // and a second Undo has nothing left to revert.
        Assert.True(station.Desk.Undo());   // the reason and the typed time it was given for
        Assert.Equal((At(Monday, "12:30"), false), (station.Row(Monday, person).Arrival!.Value, station.Row(Monday, person).Edited));
        Assert.False(station.Desk.Undo());
    }

    /// <summary>
    /// With a marker, 6:05 in the evening becomes 18:05 and 12:00 in the morning becomes midnight
    /// (0). An hour above 12 with a marker is refused, as are minute 60 and text that isn't a time.
    /// </summary>
    [Theory]
    [InlineData("6:05 م", true, 18 * 60 + 5)]
    [InlineData("18:05", true, 18 * 60 + 5)]
    [InlineData("12:00 ص", true, 0)]
    [InlineData("13:00 م", false, 0)]
    [InlineData("9:60", false, 0)]
    [InlineData("نعم", false, 0)]
    public void TryTimeReadsTypedTimes(string text, bool valid, int expected)
    {
        Assert.Equal(valid, Attendance.TryTime(text, out var minutes));
        if (valid) Assert.Equal(expected, minutes);
    }

    /// <summary>
    /// With an arrival at 18:00, a typed departure of 02:00 falls before the arrival, so TypedTime
    /// moves it to the next morning. A typed 23:00 comes after the arrival and stays on the same
    /// day.
    /// </summary>
    [Fact]
    public void TypedDepartureBeforeTheArrivalFallsOnTheNextMorning()
    {
        var (station, person) = Day(("18:00", false));
        var row = station.Row(Monday, person, At(Monday, "20:00"));
        Assert.Equal(At(Monday.AddDays(1), "02:00"), Attendance.TypedTime(row, false, 120));
        Assert.Equal(At(Monday, "23:00"), Attendance.TypedTime(row, false, 23 * 60));
    }

    /// <summary>
    /// A delete edit with value yes hides the day's swipes, so the row reads absent. A later edit
    /// with value no for the same day brings the completed day back.
    /// </summary>
    [Fact]
    public void DeletedDayAndItsRestoring()
    {
        var (station, person) = Day(("12:00", false), ("21:00", true));
        station.Desk.Change(Draft(person, Monday, "delete", "yes", "خطأ في التسجيل"));
        var deleted = station.Row(Monday, person);
        Assert.Equal((false, "غائب"), (deleted.Present, deleted.Status));
        station.Desk.Change(Draft(person, Monday, "delete", "no", "خطأ في التسجيل"));
        Assert.Equal("مكتمل", station.Row(Monday, person).Status);
    }

    /// <summary>
    /// Deciding a missing departure as zero keeps the missing status with a suffix added, counts 0
    /// minutes and takes the row off the review list.
    /// </summary>
    [Fact]
    public void MissingDepartureCountedAsZero()
    {
        var (station, person) = Day(("12:00", false));
        station.Desk.Change(Draft(person, Monday, "missing", "zero", "قرار المدير"));
        var row = station.Row(Monday, person);
        Assert.Equal(("لم يسجل الانصراف · بلا احتساب", false, 0), (row.Status, row.Review, row.Total));
    }

    /// <summary>
    /// Both review edits go in one Change call. The early-leaving day loses its review flag and
    /// keeps its status, while the next day's missing departure stays under review.
    /// </summary>
    [Fact]
    public void AReviewEditTakesARowOffTheReviewListButNotAMissingDeparture()
    {
        var (station, person) = Day(("12:00", false), ("20:00", true));
        station.Swipe(At(Monday.AddDays(1), "12:00"), "10001");
        station.Desk.Change(Draft(person, Monday, "review", "seen"), Draft(person, Monday.AddDays(1), "review", "seen"));
        Assert.Equal(("غادر مبكرًا", false), (station.Row(Monday, person).Status, station.Row(Monday, person).Review));
        Assert.True(station.Row(Monday.AddDays(1), person).Review);
    }

    /// <summary>
    /// A later staff version with Active false removes the person from its Effective date.
    /// StartedBy is true for every day before that date, including the day before the hire, and
    /// false from that date on.
    /// </summary>
    [Fact]
    public void StartedByIsFalseOnlyForSomeoneRemovedBeforeTheDay()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001");
        station.Set(s => s.Staff.Add(new Staff { Id = person.Id, Name = "Hala", Effective = Monday.AddDays(7), Active = false }));
        Assert.True(station.Desk.StartedBy(person, Monday.AddDays(-1)));
        Assert.True(station.Desk.StartedBy(person, Monday.AddDays(6)));
        Assert.False(station.Desk.StartedBy(person, Monday.AddDays(7)));
    }

    // Closing a month
    [Fact]
    public void ClosingAMonth()
    {
        var station = new Station();
        // The hire takes effect on 30 March, so only 30 and 31 March have rows in the month being
        // closed.
        var person = station.Hire("Hala", "10001", effective: new DateTime(2026, 3, 30));
        station.Swipe(At(new DateTime(2026, 3, 30), "12:00"), "10001");
        var month = new DateTime(2026, 3, 1);

        Assert.Throws<InvalidOperationException>(() => station.Desk.Seal(month, true));    // no departure: still for review
        // Sealing with today's date is refused as well.
        Assert.Throws<InvalidOperationException>(() => station.Desk.Seal(Attendance.Local(DateTimeOffset.UtcNow).Date, true));
        // Deciding the open departure as zero removes the last review flag, and after that the
        // seal succeeds.
        station.Desk.Change(Draft(person, new DateTime(2026, 3, 30), "missing", "zero", "قرار المدير"));
        station.Desk.Seal(month, true);

        Assert.True(station.Desk.Closed(month));
        // Any edit to a day in a closed month throws.
        Assert.Throws<InvalidOperationException>(() => station.Desk.Change(Draft(person, new DateTime(2026, 3, 30), "delete", "yes", "x")));
        // The new rule would set 60 minutes, but the sealed month keeps returning its saved rows.
        station.Set(s => s.Rules.Add(new Rule { Minutes = 60 }));
        Assert.Equal(540, station.Row(new DateTime(2026, 3, 31), person).Required);   // the saved row

        // Reopening needs a reason, and whitespace alone is refused.
        Assert.Throws<InvalidOperationException>(() => station.Desk.Seal(month, false, " "));
        station.Desk.Seal(month, false, "تصحيح");
        Assert.False(station.Desk.Closed(month));
        // Once the month is reopened, its rows are computed again, so the rule added after closing
        // now applies.
        Assert.Equal(60, station.Row(new DateTime(2026, 3, 31), person).Required);
    }

    // Alerts
    [Fact]
    public void IssuesListCardAlertsDeviceEventsLateScansAndPairs()
    {
        var station = new Station();
        var hala = station.Hire("Hala", "10001");
        var omar = station.Hire("Omar", "20002");
        // Turning off Omar's card makes his swipe at 11:01 an attempt with a stopped card.
        station.Set(s => s.Cards.Single(c => c.StaffId == omar.Id).Active = false);
        station.Swipe(At(Monday, "11:00"), "99999");
        station.Swipe(At(Monday, "11:01"), "20002");
        station.Store.Append("event", new Signal { At = At(Monday, "11:02"), Code = "device", Details = "انقطع اتصال قارئ البطاقات." });

        // Issues lists the newest first: the device event at 11:02, then the stopped card at
        // 11:01, then the unknown card at 11:00.
        var issues = station.Desk.Issues(Monday, Monday);
        Assert.Equal(new[] { "انقطع اتصال قارئ البطاقات.", "محاولة ببطاقة موقوفة", "بطاقة غير معروفة" }, issues.Select(i => i.Message));
        // Seen hides one issue by its Id and leaves two. The following day has no issues at all.
        station.Desk.Seen(issues[0].Id);
        Assert.Equal(2, station.Desk.Issues(Monday, Monday).Count);
        Assert.Empty(station.Desk.Issues(Monday.AddDays(1), Monday.AddDays(1)));
    }

    [Fact]
    public void ScanArrivingAfterItsMonthWasClosedIsAnIssue()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001", effective: new DateTime(2026, 3, 31));
        station.Desk.Seal(new DateTime(2026, 3, 1), true);
        // A second Station in its own folder records a scan for 31 March. Importing its journal
        // after March is sealed raises the issue about a scan arriving after closing.
        var late = new Station(folder: Folder());
        late.Store.Append("scan", new Scan { StaffId = person.Id, Kind = ScanKind.Arrival, Time = At(new DateTime(2026, 3, 31), "12:00") });
        station.Store.Import(late.Store.List());
        Assert.Contains(station.Desk.Issues(new DateTime(2026, 3, 31), new DateTime(2026, 3, 31)), i => i.Message.StartsWith("وصل مسح بعد إقفال الشهر"));
    }

    [Fact]
    public void TwoCardsSwipedTogetherOnMoreThanPairDaysOfAWeek()
    {
        var station = new Station();
        station.Hire("Hala", "10001");
        station.Hire("Omar", "20002");
        for (var day = 0; day < 4; day++)
        {
            var date = Monday.AddDays(-2 + day);   // Saturday to Tuesday: one week
            station.Swipe(At(date, "11:50"), "10001");
            station.Swipe(At(date, "11:50").AddSeconds(5), "20002");
            // After three days of the two cards swiping 5 seconds apart there is still no pair
            // issue. The fourth day in the same Saturday-to-Tuesday week raises it.
            if (day == 2) Assert.DoesNotContain(station.Desk.Issues(Monday.AddDays(-2), Monday.AddDays(1)), i => i.Message.StartsWith("بطاقتان"));
        }
        var pair = station.Desk.Issues(Monday.AddDays(-2), Monday.AddDays(1)).Single(i => i.Message.StartsWith("بطاقتان"));
        // The two names may appear in either order.
        Assert.Contains(pair.Message, new[] { "بطاقتان متتاليتان في عدة أيام · Hala · Omar", "بطاقتان متتاليتان في عدة أيام · Omar · Hala" });
        // Marking the pair issue seen hides it from later lists.
        station.Desk.Seen(pair.Id);
        Assert.DoesNotContain(station.Desk.Issues(Monday.AddDays(-2), Monday.AddDays(1)), i => i.Message.StartsWith("بطاقتان"));
    }

    // Setup
    [Fact]
    public void SetupKeepsStaffVersionsCardsRulesBoardsAndLimits()
    {
        var station = new Station();
        var person = station.Hire("Hala", "10001");
        station.Set(s =>
        {
            // A second version of the same person, effective a week later, changes their minutes
            // to 480.
            s.Staff.Add(new Staff { Id = person.Id, Name = "Hala", Minutes = 480, Effective = Monday.AddDays(7) });
            s.Rules.Add(new Rule { Id = "r", Minutes = 300 });
            s.Boards.Add(new Board { Day = Monday, Plans = { new Plan { People = { person.Id } } } });
            s.Limits.RepeatSeconds = 60;
        });

        // People returns the version in force on each day, and nobody before the hire date.
        Assert.Equal(540, station.Desk.People(Monday.AddDays(6)).Single().Minutes);
        Assert.Equal(480, station.Desk.People(Monday.AddDays(7)).Single().Minutes);
        Assert.Empty(station.Desk.People(Monday.AddDays(-1)));
        var setup = station.Desk.Setup;
        // Both staff versions are kept side by side.
        Assert.Equal(2, setup.Staff.Count);
        Assert.Equal(person.Id, setup.Cards.Single().StaffId);
        Assert.Contains(setup.Rules, r => r.Id == "r" && r.Minutes == 300);
        // The built-in Thursday–Friday rule stays in the setup beside the added one.
        Assert.Contains(setup.Rules, r => r.Id == "default-thu-fri");
        Assert.Equal(person.Id, setup.Boards.Single().Plans.Single().People.Single());
        Assert.Equal(60, setup.Limits.RepeatSeconds);

        // Saving the setup exactly as it was read back must add no journal entries.
        var count = station.Store.List().Count;
        station.Desk.Save(station.Desk.Setup);
        Assert.Equal(count, station.Store.List().Count);   // nothing changed, nothing written
    }
}
