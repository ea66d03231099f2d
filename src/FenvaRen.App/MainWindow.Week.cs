/*
 * Builds the week attendance page: a heading with week navigation, print and export, then a grid
 * with one column group per worker, a reason prompt for an edit that still lacks one, and a detail
 * card for the picked cell. Every action (saving a typed time, giving a reason, deciding extra
 * time, deleting or restoring a row) goes through Draft into desk.Change inside Act. Afterwards
 * the page is drawn again from fresh rows. The shared field picked (staff id and day) carries the
 * selection across redraws. It decides which row's details appear and which pending reason is
 * asked first.
 */
namespace FenvaRen.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

sealed partial class MainWindow : Window
{
    UIElement WeekPage()
    {
        // Moving to another week clears the selection, so a picked cell from an earlier week
        // cannot linger.
        if (lastWeekSeen != week) { picked = null; lastWeekSeen = week; }
        var rows = desk.Rows(week, week.AddDays(6), Now, true);
        var people = WeekPeople(rows);
        var current = Attendance.Week(Today);
        // The next-week chip is only offered while the shown week is before the current one. The
        // one-day view opens on today for the current week, and on the week's first day otherwise.
        var col = Ui.Stack(Heading($"أسبوع {Attendance.Date(week)} إلى {Attendance.Date(week.AddDays(6))}",
            Ui.Chip("الأسبوع السابق", false, () => { week = week.AddDays(-7); Show("week"); }),
            Ui.Chip("هذا الأسبوع", week == current, () => { week = current; Show("week"); }),
            week < current ? Ui.Chip("الأسبوع التالي", false, () => { week = week.AddDays(7); Show("week"); }) : null,
            Ui.Chip("عرض يوم واحد", false, () => { dayPicked = week == current ? Today : week; dayMode = "day"; Show("day"); }),
            Ui.Button("طباعة", () => PrintWeek(rows, people), "Btn"),
            Ui.Button("تصدير Excel", () => ExportWeek(rows, people), "Btn")));

        // With no workers the grid would have no columns, so an add-worker card takes its place.
        // Its button opens the staff tab of settings before calling AddStaff.
        if (people.Count == 0)
        {
            var add = Ui.Button("إضافة موظف", () => { tab = "staff"; page = "settings"; AddStaff(); }, "Primary");
            add.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(Ui.Card(Ui.Stack(
                Ui.Below(Ui.Text("لا يوجد موظفون في هذا الأسبوع.", 18, "#ECF2F3").With(t => t.TextAlignment = TextAlignment.Center), 14),
                add), 40, "#11171A", "#2C393B"));
            return col;
        }
        col.Children.Add(WeekGrid(rows, people));
        // Only one reason prompt is shown at a time. OrderByDescending on the bool puts the picked
        // row first when it needs a reason; otherwise the first pending row in rows order wins.
        var pending = rows.Where(r => r.NeedsReason).OrderByDescending(r =>
            picked is { } p && r.StaffId == p.StaffId && r.Day == p.Day).FirstOrDefault();
        if (pending != null) col.Children.Add(AskReason(pending));
        // picked can name a row that no longer exists after a change; then no detail card is
        // added.
        var one = picked is { } k ? rows.FirstOrDefault(r => r.StaffId == k.StaffId && r.Day == k.Day) : null;
        if (one != null) col.Children.Add(Details(one));
        col.Children.Add(Ui.Text("«الفرق» هو الزيادة (+) أو النقص (−) عن المطلوب. الأصفر زيادة لم توافق عليها بعد. اكتب الوقت داخل الخانة ثم Enter، أو اضغط الفرق لرؤية التفاصيل.", 14, "#93A1A4"));
        return col;
    }

    // Each worker gets Arrival, Leave and Diff columns under a header that stays in view; 7 day lines and the totals run below.
    UIElement WeekGrid(List<DayRow> rows, List<Staff> people)
    {
        // Rows must be unique per (StaffId, Day): ToDictionary throws on a duplicate key.
        var byCell = rows.ToDictionary(r => (r.StaffId, r.Day));
        Border Box(UIElement child, string fill) => new() { Background = Ui.Brush(fill),
            BorderBrush = Ui.Brush("#0D1315"), BorderThickness = new(0, 0, 0, 1), Child = child };
        void Place(Grid grid, UIElement child, int row, int column, int span)
        {
            grid.Children.Add(child);
            Grid.SetRow(child, row); Grid.SetColumn(child, column); Grid.SetColumnSpan(child, span);
        }

        var head = new Grid();
        var body = new Grid();
        var names = new Grid();
        // head and body share one column layout, so their cells line up: per worker a 6 px spacer
        // and then three equal star columns.
        foreach (var g in new[] { head, body })
            foreach (var p in people)
            {
                g.ColumnDefinitions.Add(new() { Width = new(6) });
                for (var j = 0; j < 3; j++) g.ColumnDefinitions.Add(new());
            }
        head.Background = Ui.Brush("#0D1315");
        head.RowDefinitions.Add(new() { Height = new(58) });
        head.RowDefinitions.Add(new() { Height = new(32) });
        // body and names get 12 rows: 7 day rows of 50 px, then 5 rows of 34 px for the totals. A
        // Summary longer than 5 entries would have no row.
        for (var r = 0; r < 12; r++)
            foreach (var g in new[] { body, names })
                g.RowDefinitions.Add(new() { Height = new(r < 7 ? 50 : 34) });

        for (var p = 0; p < people.Count; p++)
        {
            var person = people[p];
            // Column index skips the spacer: worker 0 uses columns 1–3 and worker 2 uses 9–11
            // (2*4+1 = 9).
            var c = p * 4 + 1;
            var (_, shade, under) = Ui.Hue(person.Color);
            var who = Ui.Stack(Ui.Number(person.Name, 16, "#ECF2F3", true),
                Ui.Number(Ui.Hours(person.Minutes), 13, "#ECF2F3", false));
            foreach (FrameworkElement f in who.Children) f.FlowDirection = FlowDirection.RightToLeft;
            who.VerticalAlignment = VerticalAlignment.Center;
            Place(head, Box(who, shade), 0, c, 3);
            var heads = new[] { "حضور", "انصراف", "الفرق" };
            for (var i = 0; i < 3; i++)
                Place(head, Box(Ui.Number(heads[i], 13, "#ECF2F3", true), shade), 1, c + i, 1);
            for (var d = 0; d < 7; d++)
            {
                // A worker with no row for a day gets one empty box across all three columns.
                if (!byCell.TryGetValue((person.Id, week.AddDays(d)), out var row))
                { Place(body, Box(null, under), d, c, 3); continue; }
                Place(body, Box(TimeCell(row, true, true), under), d, c, 1);
                Place(body, Box(TimeCell(row, false, true), under), d, c + 1, 1);
                var f = Ui.Number(Short(row), 14, ShortTone(row), true);
                // A Diff that starts with a letter is a word rather than a signed number. It is
                // laid out right to left, at 11.5 pt when longer than 8 characters and 13 pt
                // otherwise.
                if (f.Text.Length > 0 && char.IsLetter(f.Text[0]))
                { f.FlowDirection = FlowDirection.RightToLeft; f.FontSize = f.Text.Length > 8 ? 11.5 : 13; }
                // Clicking the Diff selects that row and redraws; the Tag "on" marks the button of
                // the selected cell.
                var b = Ui.Button(f, () => { picked = (row.StaffId, row.Day); Render(); }, "Bare");
                if (picked?.StaffId == row.StaffId && picked?.Day == row.Day) b.Tag = "on";
                AutomationProperties.SetName(b, $"{person.Name} {Ui.Day(row.Day)} {row.Status}");
                Place(body, Box(b, under), d, c + 2, 1);
            }
            var mine = rows.Where(r => r.StaffId == person.Id).ToList();
            var totals = Summary(mine);
            for (var t = 0; t < totals.Length; t++)
            {
                // The third total takes its colour from SumTone, and the fifth is tinted red when
                // it is not "0"; the rest stay plain.
                var tone = t == 2 ? SumTone(mine) : t == 4 && totals[t] != "0" ? "#F2BCC2" : "#ECF2F3";
                Place(body, Box(Ui.Number(totals[t], 15, tone, true), "#1B2427"), 7 + t, c, 3);
            }
        }

        for (var d = 0; d < 7; d++)
        {
            var day = week.AddDays(d);
            // The smallest nonzero required time that day (0 when none) must be at least 720
            // minutes, and some worker must have under 720. For example, a minimum of 720 with one
            // worker at 480 marks the day as a 12-hour day.
            var half = rows.Where(r => r.Day == day && r.Required > 0).Select(r => r.Required).DefaultIfEmpty(0).Min() >= 720
                       && people.Any(x => x.Minutes < 720);
            var tile = Ui.Stack(Ui.Text(Attendance.Days[d], 15, day == Today ? "#A5E9E1" : "#ECF2F3", true),
                Ui.Text(Attendance.Date(day) + (half ? " · 12 س" : ""), 13, half ? "#EDD58F" : "#93A1A4"));
            tile.Margin = new(10, 0, 4, 0); tile.VerticalAlignment = VerticalAlignment.Center;
            Place(names, Box(tile, "#11171A"), d, 0, 1);
        }
        for (var t = 0; t < TotalNames.Length; t++)
        {
            var sum = Ui.At(Ui.Text(TotalNames[t], 14, "#ECF2F3", true), 10);
            Place(names, Box(sum, "#1B2427"), 7 + t, 0, 1);
        }

        // Each worker column group needs at least 165 px. With 3 workers that is 495, so in an 800
        // px viewport the grids stretch to 800, and in a 400 px one they scroll.
        var wanted = people.Count * 165.0;
        var across = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        var above = new ScrollViewer { Content = head, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // The header has its own hidden-bar ScrollViewer and follows the body's horizontal offset,
        // so the two stay aligned.
        across.ScrollChanged += (_, __) => above.ScrollToHorizontalOffset(across.HorizontalOffset);
        across.SizeChanged += (_, e) => { head.Width = body.Width = Math.Max(wanted, e.NewSize.Width); };
        // The wheel is always taken from the inner viewer. With Shift it scrolls sideways;
        // otherwise it is passed to pageScroll, because vertical scrolling is disabled here.
        across.PreviewMouseWheel += (_, e) =>
        { e.Handled = true;
          if (Keyboard.Modifiers == ModifierKeys.Shift) across.ScrollToHorizontalOffset(across.HorizontalOffset - e.Delta);
          else pageScroll.ScrollToVerticalOffset(pageScroll.VerticalOffset - e.Delta); };

        var frame = new Grid();
        frame.ColumnDefinitions.Add(new() { Width = new(118) });
        frame.ColumnDefinitions.Add(new());
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var corner = Box(Ui.At(Ui.Text("اليوم", 15, "#ECF2F3", true), 10), "#11171A");
        names.VerticalAlignment = VerticalAlignment.Top;
        Place(frame, across, 1, 1, 1);
        Place(frame, names, 1, 0, 1);
        // The header and corner sit above the body in z-order, so they cover it when they are
        // shifted down.
        Panel.SetZIndex(above, 2); Panel.SetZIndex(corner, 2);
        Place(frame, corner, 0, 0, 1);
        Place(frame, above, 0, 1, 1);
        var move = new TranslateTransform();
        above.RenderTransform = corner.RenderTransform = move;
        // Keeps the header pinned while the page scrolls. It moves by how far the frame's top has
        // gone above pageScroll, stopping 160 px before the frame's bottom. For example, top =
        // −300 with a height of 800 gives a shift of 300. A frame shorter than 160 px never moves.
        ScrollChangedEventHandler follow = (_, __) =>
        {
            // TranslatePoint needs a common ancestor, so nothing is measured while the frame is
            // outside pageScroll.
            if (!frame.IsDescendantOf(pageScroll)) return;
            var top = frame.TranslatePoint(new(), pageScroll).Y;
            move.Y = Math.Max(0, Math.Min(-top, frame.ActualHeight - 160));
        };
        // The handler lives on pageScroll, so it is removed on Unload; otherwise grids from
        // earlier redraws would keep reacting.
        frame.Loaded += (_, __) => pageScroll.ScrollChanged += follow;
        frame.Unloaded += (_, __) => pageScroll.ScrollChanged -= follow;
        return new Border { BorderBrush = Ui.Brush("#2C393B"), BorderThickness = new(1),
            Margin = new(0, 0, 0, 12), Child = frame };
    }

    /// <summary>
    /// Grid cells show the time with its spaces removed, and an empty string when there is no time.
    /// </summary>
    static string ShortTime(DateTimeOffset? time) => time is { } x ? Attendance.Time(x).Replace(" ", "") : "";

    // A small input. Typing is normal time in the site's clock. Enter saves the whole row:
    // one reason counts for everything changed. Escape puts the saved time back.
    TextBox TimeCell(DayRow row, bool arrival, bool small)
    {
        var value = arrival ? row.Arrival : row.Departure;
        var original = arrival ? row.OriginalArrival : row.OriginalDeparture;
        // The large form shows "—" for a missing time; the small grid form shows nothing.
        var shown = small ? ShortTime(value) : value is { } _ ? Attendance.Time(value) : "—";
        var cell = new TextBox { Text = shown, Tag = row.StaffId + row.Day.ToString("yyyyMMdd") + arrival, TextAlignment = TextAlignment.Center };
        if (small) cell.Style = Ui.Style("Cell");
        else { cell.Width = 116; cell.Margin = new(0, 4, 0, 4); cell.HorizontalAlignment = HorizontalAlignment.Left; }
        // An edited row marks only the side whose time differs from the original, with an amber
        // border (a thick underline in the small form) and a tooltip giving the original.
        if (row.Edited && value != original)
        {
            cell.BorderBrush = Ui.Brush("#E0B84C");
            if (small) cell.BorderThickness = new(0, 0, 0, 3);
            cell.ToolTip = "الوقت الأصلي: " + Attendance.Time(original);
        }
        AutomationProperties.SetName(cell, (arrival ? "حضور " : "انصراف ") + row.Name + " " + Ui.Day(row.Day));
        // On a closed day the cell gets no handlers, so it can never save.
        if (desk.Closed(row.Day)) { cell.IsReadOnly = true; return cell; }
        // done stops a second save. After Enter or Escape, the focus loss caused by the redraw or
        // by leaving must not save again.
        var done = false;
        cell.GotKeyboardFocus += (_, __) => { done = false; cell.SelectAll(); };
        // The first click focuses the cell without placing the caret, so the whole text stays
        // selected and typing replaces it.
        cell.PreviewMouseLeftButtonDown += (_, e) =>
        { if (cell.IsFocused) return; e.Handled = true; cell.Focus(); done = false; };
        // Leaving the cell saves only when the text differs from what was shown.
        cell.LostKeyboardFocus += (_, __) => { if (!done && cell.Text != shown) { done = true; SaveTime(row, arrival, cell.Text); } };
        cell.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { done = true; cell.Text = shown; e.Handled = true; return; }
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            done = true; e.Handled = true;
            SaveTime(row, arrival, cell.Text);
        };
        return cell;
    }

    void SaveTime(DayRow row, bool arrival, string text)
    {
        // Text that cannot be read as a time redraws the page, which throws away what was typed
        // and puts the saved time back.
        if (!Attendance.TryTime(text, out var minute))
        { Say("هذا ليس وقتًا. اكتب مثل 6:05 م أو 18:05.", "bad", false); Render(); return; }
        var time = Attendance.TypedTime(row, arrival, minute);
        // Selecting this row makes the reason prompt and details that follow the save belong to
        // it.
        picked = (row.StaffId, row.Day);
        // The value goes out in the round-trip "O" format. The old shown time is kept as the
        // original, and the reason is left empty so the row asks for one.
        Act(() => desk.Change(Draft(row, arrival ? "arrival" : "departure", time.ToString("O"), null,
            Attendance.Time(arrival ? row.Arrival : row.Departure))), "حُفظ التعديل. اختر السبب.");
    }

    /// <summary>
    /// The author is always the current system login, whatever the caller passes.
    /// </summary>
    Edit Draft(DayRow row, string field, string value, string? reason = null, string? original = null) =>
        new() { StaffId = row.StaffId, Day = row.Day, Field = field, Value = value, Reason = reason,
                Original = original, Author = SystemLogin.Current(store).Name };

    void GiveReason(DayRow row, string reason)
    {
        Act(() =>
        {
            var all = desk.Edits(row.Day, row.StaffId);
            // Takes the latest edit of each of arrival, departure and delete, and keeps those
            // still without a reason. All of them are sent again with this reason and their own
            // value and original. So one choice covers, for example, both an arrival and a
            // departure change.
            var open = new[] { "arrival", "departure", "delete" }.Select(f => all.LastOrDefault(e => e.Field == f))
                .Where(e => e != null && string.IsNullOrWhiteSpace(e.Reason)).ToArray();
            desk.Change(open.Select(e => Draft(row, e.Field, e.Value, reason, e.Original)).ToArray()!);
        }, "حُفظ السبب.");
    }

    UIElement AskReason(DayRow row)
    {
        var reasons = Ui.Row(Ui.At(Ui.Text($"ما سبب تعديل {row.Name} يوم {Ui.Day(row.Day)}؟", 15, "#EDD58F"), bottom: 8, right: 12));
        foreach (var x in Ui.Reasons) reasons.Children.Add(Ui.Chip(x, false, () => GiveReason(row, x)));
        return new Border { Background = Ui.Brush("#382D10"), CornerRadius = new(12),
            Padding = new(14, 10, 14, 2), Margin = new(0, 0, 0, 10), Child = reasons };
    }

    static string ShiftText(DayRow row) => row.Start is { } _ && row.Required != 0
        ? $"الوردية {Attendance.Time(row.Start)} إلى {Attendance.Time(row.End)} · المطلوب {Ui.Hours(row.Required)}"
        : "دون وردية";

    static string EditText(DayRow row)
    {
        if (!row.Edited) return "";
        var parts = new List<string>();
        if (row.Arrival != row.OriginalArrival) parts.Add("الحضور كان " + Attendance.Time(row.OriginalArrival));
        if (row.Departure != row.OriginalDeparture) parts.Add("الانصراف كان " + Attendance.Time(row.OriginalDeparture));
        if (!string.IsNullOrEmpty(row.Reason)) parts.Add(row.Reason);
        if (!string.IsNullOrEmpty(row.Author)) parts.Add(row.Author);
        return string.Join(" · ", parts);
    }

    List<Border> Pills(DayRow row)
    {
        var limits = desk.Setup.Limits;
        // Minutes between departure and shift end: positive when the worker stayed past the end,
        // negative when they left before it. It is 0 unless arrival, departure and end are all
        // present.
        var late = row.Arrival is { } _ && row.Departure is { } gone && row.End is { } end ? (int)(gone - end).TotalMinutes : 0;
        var fact = row.Status == "متأخر" ? "متأخر " + Ui.Spell(row.Lateness)
                 : row.Status == "خروج متأخر" ? "خروج متأخر " + Ui.Spell(late)
                 : row.Status == "غادر مبكرًا" ? "غادر مبكرًا " + Ui.Spell(late)
                 : row.Status == "خرج وعاد" ? "خرج وعاد " + Ui.Spell(row.Gap) : row.Status;
        // Complete and present-now get their own tones; leave, rest day and not-started are "off".
        // Late, left early, early arrival, out-and-back and any not-arrived status are "warn";
        // every other status is "bad".
        var tone = row.Status == "مكتمل" ? "ok" : row.Status == "موجود الآن" ? "now"
                 : row.Status is "إجازة" or "يوم راحة" or "لم يبدأ" ? "off"
                 : row.Status is "متأخر" or "غادر مبكرًا" or "حضور مبكر" or "خرج وعاد" || row.Status.StartsWith("لم يحضر") ? "warn" : "bad";
        var pills = new List<Border> { Ui.Pill(fact, tone) };
        // Extra pills repeat facts that the status pill does not already state. For example,
        // lateness beyond the grace limit is shown on a row whose status is something else, once
        // the worker has left.
        if (row.Status != "متأخر" && row.Lateness > limits.LateGraceMinutes && row.Departure is { } _)
            pills.Add(Ui.Pill("متأخر " + Ui.Spell(row.Lateness), "warn"));
        if (row.Gap > 0 && row.Status != "خرج وعاد") pills.Add(Ui.Pill("خرج وعاد " + Ui.Spell(row.Gap), "warn"));
        if (row.Repeats >= limits.RepeatReview) pills.Add(Ui.Pill(row.Repeats + " مسحات مكررة", "warn"));
        if (row.PendingExtra) pills.Add(Ui.Pill("زيادة " + Ui.Spell(row.Extra) + " تنتظر قرارك", "warn"));
        if (row.ApprovedExtra) pills.Add(Ui.Pill("زيادة " + Ui.Spell(row.Extra) + " محتسبة", "ok"));
        return pills;
    }

    void Extra(DayRow row, bool yes) => Act(() =>
    {
        var change = Draft(row, "extra", yes ? "approved" : "refused");
        // The decision carries the row's extra-time evidence with it.
        change.Evidence = row.ExtraEvidence;
        desk.Change(change);
    }, yes ? "احتُسبت الزيادة." : "لم تُحتسب الزيادة.");

    /// <summary>
    /// Closes a day with no departure scan at the shift end. Actions offers this only when End has
    /// a value.
    /// </summary>
    void CountUntilEnd(DayRow row) => Act(() => desk.Change(
        Draft(row, "departure", row.End!.Value.ToString("O"), "نسي المسح", "—")),
        $"احتُسب اليوم حتى {Attendance.Time(row.End)}.");

    void CountAsZero(DayRow row) =>
        Act(() => desk.Change(Draft(row, "missing", "zero", "قرار المدير")), "بقي اليوم بلا احتساب.");

    List<Button> Actions(DayRow row, bool compact)
    {
        var actions = new List<Button>();
        // A closed day offers no actions at all.
        if (desk.Closed(row.Day)) return actions;
        // A pending extra gets both approve and refuse. A decided extra gets one button that flips
        // the current decision.
        if (row.PendingExtra)
        {
            actions.Add(Ui.Button(compact ? "احتساب" : "احتساب " + Ui.Spell(row.Extra), () => Extra(row, true), "Primary"));
            actions.Add(Ui.Button(compact ? "رفض" : "عدم الاحتساب", () => Extra(row, false), "Btn"));
        }
        else if (row.Extra > 0)
            actions.Add(Ui.Button(row.ApprovedExtra ? "إلغاء الاحتساب" : "احتساب " + Ui.Spell(row.Extra),
                () => Extra(row, !row.ApprovedExtra), "Btn"));
        if (row.Status == "لم يسجل الانصراف" && row.End is { } _)
        {
            actions.Add(Ui.Button($"احتساب حتى {Attendance.Time(row.End)}", () => CountUntilEnd(row), "Primary"));
            actions.Add(Ui.Button("بلا احتساب", () => CountAsZero(row), "Btn"));
        }
        // Deleting uses Twice with a key built from staff id and day ticks, so each row's delete
        // needs its own confirmation.
        if (row.Present) actions.Add(Twice("delete" + row.StaffId + row.Day.Ticks, "حذف", "تأكيد الحذف",
            () => DeleteRow(row), "Danger"));
        else if (row.Edited && row.OriginalArrival is { } _)
            actions.Add(Ui.Button("استعادة السجل", () => Act(() =>
                desk.Change(Draft(row, "delete", "no", "خطأ في التسجيل")), "استُعيد السجل."), "Btn"));
        return actions;
    }

    /// <summary>
    /// The deleted times are kept as the original text of the edit, and no reason is given, so the
    /// row then asks for one.
    /// </summary>
    void DeleteRow(DayRow row) => Act(() => desk.Change(
        Draft(row, "delete", "yes", null, Attendance.Time(row.Arrival) + " – " + Attendance.Time(row.Departure))),
        $"حُذف سجل {row.Name}. بقي المسح الأصلي محفوظًا. اختر السبب.");

    /// <summary>
    /// Shift, status pills, any edit note and the full action buttons are laid out in one wrapping
    /// row inside a card.
    /// </summary>
    UIElement Details(DayRow row)
    {
        var col = Ui.Row(Ui.At(Ui.Text(row.Name + "، " + Ui.Day(row.Day), 16, "#ECF2F3", true), bottom: 8, right: 14),
            Ui.At(Ui.Text(ShiftText(row), 15, "#93A1A4"), bottom: 8, right: 14));
        foreach (var p in Pills(row)) col.Children.Add(Ui.At(p, bottom: 8, right: 8));
        var changed = EditText(row);
        if (changed.Length > 0) col.Children.Add(Ui.At(Ui.Text(changed, 14, "#EDD58F"), bottom: 8, right: 14));
        foreach (var b in Actions(row, false)) col.Children.Add(b);
        return Ui.Card(col, 14, "#11171A", "#2C393B");
    }
}
