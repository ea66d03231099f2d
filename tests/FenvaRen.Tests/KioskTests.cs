/*
 * Drives the Scanner through Station.Swipe and checks the recorded scan kinds, the kiosk's
 * feedback and the raised issues. A swipe passes a raw card string, which the Scanner digests and
 * matches against saved cards. The PIN and presence flows take two steps: a swipe or a Presence
 * call opens a question, and a later Pin call or swipe answers it within a time limit. The
 * CardParser tests feed key presses with explicit millisecond stamps. The clock test shifts the pc
 * time through Station.Drift.
 */
using System;
using System.Linq;
using System.Text.Json;
using FenvaRen;
using static FenvaRen.Tests.Station;

namespace FenvaRen.Tests;

public class KioskTests
{
    /// <summary>
    /// Kinds of all recorded scans, in the order they were recorded.
    /// </summary>
    static ScanKind[] Kinds(Station station) => station.Desk.Scans().Select(s => s.Kind).ToArray();

    [Fact]
    public void SwipesRecordArrivalRepeatDepartureAndReturn()
    {
        var station = new Station();
        station.Hire("Hala", "10001");

        // The greeting shows the arrival time, the required 9:00 and the end of the default shift.
        var hello = station.Swipe(At(Monday, "11:55"), "10001");
        Assert.Equal("أهلًا، Hala", hello.Title);
        Assert.Equal("11:55 ص · المطلوب 9:00 · حتى 9:00 م", hello.Details);
        Assert.Equal("تم التسجيل من قبل", station.Swipe(At(Monday, "11:56"), "10001").Title);

        // A swipe well before the end of the shift only asks for confirmation and records nothing.
        // A swipe 1 second later counts as a repeat, one 4 seconds after the question confirms the
        // departure, and the 16:00 swipe after that departure is a return.
        var early = station.Swipe(At(Monday, "15:00"), "10001");
        Assert.Equal("هل تغادر الآن؟", early.Title);
        Assert.Equal("تم التسجيل من قبل", station.Swipe(At(Monday, "15:00").AddSeconds(1), "10001").Title);
        Assert.Equal("مع السلامة", station.Swipe(At(Monday, "15:00").AddSeconds(4), "10001").Title);
        Assert.Equal("عودة إلى الدوام", station.Swipe(At(Monday, "16:00"), "10001").Title);

        Assert.Equal(new[] { ScanKind.Arrival, ScanKind.Repeat, ScanKind.Repeat, ScanKind.Departure, ScanKind.Return }, Kinds(station));
    }

    [Fact]
    public void AConfirmationLaterThanConfirmSecondsAsksAgain()
    {
        var station = new Station();
        station.Hire("Hala", "10001");
        station.Swipe(At(Monday, "12:00"), "10001");
        station.Swipe(At(Monday, "15:00"), "10001");
        // Thirty seconds after the question is too late to confirm, so the kiosk asks again and
        // records no departure.
        Assert.Equal("هل تغادر الآن؟", station.Swipe(At(Monday, "15:00").AddSeconds(30), "10001").Title);
        Assert.DoesNotContain(ScanKind.Departure, Kinds(station));
    }

    [Fact]
    public void UnknownStoppedAndUnreadableCardsAreRefused()
    {
        var station = new Station();
        var gone = station.Hire("Omar", "20002");
        station.Set(s => s.Cards.Single(c => c.StaffId == gone.Id).Active = false);

        Assert.Equal("بطاقة غير معروفة", station.Swipe(At(Monday, "12:00"), "99999").Title);
        var stopped = station.Swipe(At(Monday, "12:01"), "20002");
        Assert.Equal(("البطاقة موقوفة", "refused"), (stopped.Title, stopped.Tone));
        // A reading with letters gets its own title and records no scan, so only Unknown and
        // Stopped appear.
        Assert.Equal("قراءة غير صالحة", station.Swipe(At(Monday, "12:02"), "12ab").Title);
        Assert.Equal(new[] { ScanKind.Unknown, ScanKind.Stopped }, Kinds(station));
    }

    [Fact]
    public void RemovedPersonsCardIsRefusedAsStopped()
    {
        var station = new Station();
        var person = station.Hire("Omar", "20002");
        // A staff version with Active false from Tuesday makes the card stopped on that day, even
        // though the card itself is still active.
        station.Set(s => s.Staff.Add(new Staff { Id = person.Id, Name = "Omar", Effective = Monday.AddDays(1), Active = false }));
        Assert.Equal("البطاقة موقوفة", station.Swipe(At(Monday.AddDays(1), "12:00"), "20002").Title);
        Assert.Equal(new[] { ScanKind.Stopped }, Kinds(station));
    }

    [Fact]
    public void PinIsAskedRefusedWhenWrongAndAcceptedWhenRight()
    {
        var station = new Station();
        station.Hire("Hala", "10001", p => p.Pin = Security.Password("4321"));
        station.Set(s => s.Limits.RequirePin = true);

        var ask = station.Swipe(At(Monday, "12:00"), "10001");
        Assert.Equal(("أدخل رمزك الشخصي", "pin"), (ask.Title, ask.Tone));
        // A wrong PIN records no scan but writes a pin event to the verified journal.
        Assert.Equal("تعذر التحقق من الرمز", station.Scanner.Pin("1111").Title);
        Assert.Contains(station.Store.VerifiedEntries(), e => e.Kind == "event" && JsonSerializer.Deserialize<Signal>(e.Payload)!.Code == "pin");
        Assert.Empty(Kinds(station));

        station.Swipe(At(Monday, "12:01"), "10001");
        // Moving the time 11 seconds past the question makes even the right PIN too late.
        station.Time = station.Time.AddSeconds(11);
        Assert.Equal("تعذر التحقق من الرمز", station.Scanner.Pin("4321").Title);   // answered too late
        station.Swipe(At(Monday, "12:02"), "10001");
        // A PIN in Arabic-Indic digits is accepted and completes the arrival.
        Assert.Equal("أهلًا، Hala", station.Scanner.Pin("٤٣٢١").Title);
        Assert.Equal(new[] { ScanKind.Arrival }, Kinds(station));
    }

    [Fact]
    public void PresenceCheckNamesSomeoneInsideAndTheirSwipeIsPresence()
    {
        var station = new Station();
        station.Hire("Hala", "10001");
        station.Set(s => s.Limits.PresenceCheck = true);
        // With nobody inside, Presence returns no check.
        Assert.Null(station.Scanner.Presence());

        station.Swipe(At(Monday, "12:00"), "10001");
        station.Time = At(Monday, "15:00");
        var check = station.Scanner.Presence();
        Assert.Equal("فحص الوجود", check!.Title);
        Assert.StartsWith("Hala", check.Details);

        // Her swipe after the check is recorded as Presence, not as a departure, so she still
        // reads as present.
        Assert.Equal("تم تأكيد الوجود", station.Swipe(At(Monday, "15:05"), "10001").Title);
        Assert.Equal(new[] { ScanKind.Arrival, ScanKind.Presence }, Kinds(station));
        Assert.Equal("موجود الآن", station.Row(Monday, station.Desk.People(Monday)[0], At(Monday, "15:06")).Status);
    }

    [Fact]
    public void UnansweredPresenceCheckIsLogged()
    {
        var station = new Station();
        station.Hire("Hala", "10001");
        station.Set(s => s.Limits.PresenceCheck = true);
        station.Swipe(At(Monday, "12:00"), "10001");
        station.Time = At(Monday, "15:00");
        station.Scanner.Presence();
        station.Time = At(Monday, "15:11");
        // Calling Presence again 11 minutes after an unanswered check logs the missing answer as
        // an issue.
        station.Scanner.Presence();
        Assert.Contains(station.Desk.Issues(Monday, Monday), i => i.Message == "لم يُجب الموظف عن فحص الوجود.");
    }

    /// <summary>
    /// Presses each digit gap milliseconds apart, starting after 1000, and keeps the last non-null
    /// reading. With enter, it presses key 13 one gap after the last digit and returns that result.
    /// For example, 8 digits at gap 8 put the last digit at 1064.
    /// </summary>
    static CardParser.Reading? Type(CardParser parser, string digits, int gap, bool enter = true)
    {
        long ms = 1000;
        CardParser.Reading? reading = null;
        foreach (var c in digits) reading = parser.Press(c, 0, false, ms += gap) ?? reading;
        return enter ? parser.Press(13, 0, false, ms + gap) : reading;
    }

    [Fact]
    public void CardParserReadsReaderInput()
    {
        var parser = new CardParser();
        // Keys 8 ms apart are read as reader input, and 200 ms apart as hand typing.
        var fast = Type(parser, "0012345678", 8)!;
        Assert.Equal(("0012345678", true), (fast.Number, fast.Machine));

        var slow = Type(parser, "1234567", 200)!;
        Assert.Equal(("1234567", false), (slow.Number, slow.Machine));

        // Num lock off: the keypad sends navigation keys; the scan code tells the digit.
        var keypad = new[] { (35, 0x4F), (40, 0x50), (34, 0x51), (37, 0x4B), (12, 0x4C), (39, 0x4D), (45, 0x52) };
        long ms = 0;
        // Each keypad key with its scan code is held back as a digit, so nothing is returned yet.
        foreach (var (key, scan) in keypad) Assert.Null(parser.Press(key, scan, false, ms += 5));
        Assert.Null(parser.Press(37, 0x4B, true, ms += 5)); // a real arrow key is not a digit
        // Enter returns the seven digits mapped from the scan codes, in order.
        Assert.Equal("1234560", parser.Press(13, 0, false, ms + 5)!.Number);

        // A letter among the digits voids the number.
        var letters = Type(parser, "12A45678", 8)!;
        Assert.Null(letters.Number);
    }

    [Fact]
    public void CardParserFinishesDigitsWithoutEnterAfterSilence()
    {
        var parser = new CardParser();
        // The last digit lands at 1064. Silence of 100 ms doesn't end the reading, but 400 ms
        // finishes it as reader input.
        Assert.Null(Type(parser, "12345678", 8, enter: false));
        Assert.Null(parser.Silence(1064 + 100));
        var reading = parser.Silence(1064 + 400)!;
        Assert.Equal(("12345678", true), (reading.Number, reading.Machine));

        // Five digits ending at 1040 are too few for a card, so silence drops them and leaves
        // nothing pending.
        Assert.Null(Type(parser, "12345", 8, enter: false));
        Assert.Null(parser.Silence(1040 + 500));   // too short for a card
        Assert.Null(parser.Silence(1040 + 1600));
        Assert.False(parser.Pending);
    }

    [Fact]
    public void StationClockAbsorbsDriftLogsJumpsAndAdoptsThePcClock()
    {
        var station = new Station();
        var before = station.Clock.Now;
        station.Drift = TimeSpan.FromSeconds(5);
        // A 5-second drift is absorbed into the station clock.
        station.Clock.Check();
        Assert.Equal(before.AddSeconds(5), station.Clock.Now);

        station.Drift = TimeSpan.FromHours(2);
        // A 2-hour jump is not followed, and it is logged as an issue.
        station.Clock.Check();
        Assert.Equal(before.AddSeconds(5), station.Clock.Now);
        Assert.Contains(station.Desk.Issues(Monday, Monday), i => i.Message.StartsWith("تغيرت ساعة الجهاز إلى"));

        // Adopting the pc clock takes its time as is and logs that decision.
        station.Clock.UsePcClock();
        Assert.Equal(station.Clock.PcTime, station.Clock.Now);
        Assert.Contains(station.Desk.Issues(Monday, Monday), i => i.Message == "اعتمد المدير ساعة الجهاز.");
    }
}
