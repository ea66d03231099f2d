using System;
using System.IO;
using System.Linq;
using FenvaRen;

namespace FenvaRen.Tests;

// The core as Program and MainWindow join it: a Storage in a fresh folder, a
// StationClock over it, and a Scanner and a Desk over those. The clock's pc and
// elapsed functions read `Time`, so a test moves time by setting it.
sealed class Station
{
    public static readonly DateTime Monday = new(2026, 3, 2);
    public readonly Storage Store;
    public readonly StationClock Clock;
    public readonly Scanner Scanner;
    public readonly Desk Desk;
    public DateTimeOffset Time;
    public TimeSpan Drift;
    readonly DateTimeOffset started;

    public Station(DateTimeOffset? start = null, string? folder = null)
    {
        Time = started = start ?? At(Monday, "08:00");
        Store = new Storage(folder ?? Folder());
        // The pc clock reads Time plus Drift, so tests can move it apart from elapsed time.
        // Elapsed time is measured from the start.
        Clock = new StationClock(Store, () => Time + Drift, () => Time - started);
        Scanner = new Scanner(Store, Clock);
        Desk = new Desk(Store);
    }

    /// <summary>
    /// A fresh folder per Station keeps tests from sharing a database.
    /// </summary>
    public static string Folder() => Path.Combine(Path.GetTempPath(), "fenvaren-" + Guid.NewGuid().ToString("N"));

    public static DateTimeOffset At(DateTime day, string time)
    {
        Assert.True(Attendance.TryTime(time, out var minutes));
        return Attendance.At(day, minutes);
    }

    public Staff Hire(string name, string card, Action<Staff>? change = null, DateTime? effective = null)
    {
        var person = new Staff { Name = name, Effective = effective ?? Monday };
        // `change` runs before saving, so a PIN or Id set in it is stored with the person.
        change?.Invoke(person);
        var setup = Desk.Setup;
        setup.Staff.Add(person);
        // Cards are stored only by Scanner.Digest, so lookups must digest the typed number the
        // same way.
        setup.Cards.Add(new Card { Digest = Scanner.Digest(card), StaffId = person.Id, Active = true, ChangedAt = DateTimeOffset.UtcNow });
        Desk.Save(setup);
        return person;
    }

    public void Set(Action<Setup> change)
    {
        var setup = Desk.Setup;
        change(setup);
        Desk.Save(setup);
    }

    public Feedback Swipe(DateTimeOffset when, string card)
    {
        // Time is set first so the clock reads the swipe moment.
        Time = when;
        return Scanner.Pass(card);
    }

    // A swipe as a person makes it: an early departure is confirmed with a second swipe.
    public Feedback Leave(DateTimeOffset when, string card)
    {
        var answer = Swipe(when, card);
        // 3 s later, the second swipe answers the early-leave question.
        return answer.Title == "هل تغادر الآن؟" ? Swipe(when.AddSeconds(3), card) : answer;
    }

    /// <summary>
    /// By default the row is read two days later at noon, after the day has ended.
    /// </summary>
    public DayRow Row(DateTime day, Staff person, DateTimeOffset? now = null) =>
        Desk.Rows(day, day, now ?? At(day.AddDays(2), "12:00")).Single(r => r.StaffId == person.Id);
}
