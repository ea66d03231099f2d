/*
 * Builds the window's shift-planning page and its settings page. The plan page reads the selected
 * day's boards through Plans and draws a strip of the seven days of the shown week, a bar of
 * filled against asked places, one card per board and a side panel of staff not yet placed. Edits
 * change the day's list in place and call Persist, which keeps the list in planDrafts while it
 * differs from the saved boards and then re-renders; Approve writes every pending draft into
 * setup.Boards and saves. Dragging goes through the shared staffPicked field: Token sets it when a
 * drag starts, and the Drop handlers on the cards and the panel read it. Staff edits go through
 * ChangeStaff, which adds a copy dated today when the latest entry is older, while ChangeLook
 * edits every entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenvaRen.App;

// The planning board and the settings screens.
internal sealed partial class MainWindow : Window
{
    private UIElement PlanPage()
    {
        var setup = desk.Setup;
        var plans = Plans(setup, planDay);
        var people = desk.People(planDay).Where(p => p.Active).ToList();
        // Keeps planPick a valid index: with 3 boards and planPick 5 it becomes 2, and with no
        // boards it becomes 0, so code below indexes plans only after checking the count.
        if (planPick >= plans.Count) planPick = Math.Max(0, plans.Count - 1);
        var closed = desk.Closed(planDay);
        var thisWeek = Attendance.Week(Today);
        var shown = Attendance.Week(planDay);

        // The forward chip appears only when the shown week is next week or later; the back chip
        // is always offered.
        var page = Ui.Stack(Heading("لوحة الورديات",
            Ui.Chip("السابق", false, () => Move(-7)),
            Ui.Chip("هذا الأسبوع", shown == thisWeek, () => Jump(thisWeek)),
            Ui.Chip("الأسبوع القادم", shown == thisWeek.AddDays(7), () => Jump(thisWeek.AddDays(7))),
            shown >= thisWeek.AddDays(7) ? Ui.Chip("التالي", false, () => Move(7)) : null));

        var days = new UniformGrid { Columns = 7, Margin = new(0, 0, 0, 4) };
        for (var i = 0; i < 7; i++)
        {
            var day = shown.AddDays(i);
            var dayPlans = Plans(setup, day);
            var hasDraft = planDrafts.ContainsKey(day);
            var spare = Free(dayPlans);
            // Checked in order: no boards and no draft is empty, open places from Free show a
            // shortfall, a pending draft shows unsaved, and anything else is complete.
            var state = dayPlans.Count == 0 && !hasDraft ? "فارغ" : spare > 0 ? $"ناقص {spare}"
                      : hasDraft ? "لم يُحفظ" : "مكتمل";
            var tint = state == "فارغ" ? "#93A1A4" : state == "مكتمل" ? "#ABE3C9" : "#EDD58F";
            var chip = Ui.Chip(
                Ui.Stack(
                    Extras.With(Ui.Text(Ui.Day(day), 15, day == planDay ? "#A5E9E1" : "#ECF2F3", true),
                        t => t.TextAlignment = TextAlignment.Center),
                    Extras.With(Ui.Text(state, 14, tint, false), t => t.TextAlignment = TextAlignment.Center)),
                day == planDay, () => Pick(day));
            chip.MinHeight = 60;
            // Inner gaps of 4 on each side give 8 between neighbouring chips and none at the outer
            // edges.
            chip.Margin = new(i == 0 ? 0 : 4, 0, i == 6 ? 0 : 4, 8);
            days.Children.Add(chip);
        }
        page.Children.Add(days);

        // The day budget: how many places the day asks for against what is really filled.
        var asked = plans.Sum(p => Math.Max(p.Places, p.People.Count));
        var filled = plans.Sum(p => p.People.Count);
        var bar = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center };
        bar.ColumnDefinitions.Add(new() { Width = new(filled, GridUnitType.Star) });
        // The star widths split the bar filled : unfilled, so 4 of 7 gives 4* and 3*; when asked
        // is 0 the second column gets weight 1 so the bar shows empty rather than having no sized
        // columns.
        bar.ColumnDefinitions.Add(new() { Width = new(Math.Max(asked - filled, asked == 0 ? 1 : 0), GridUnitType.Star) });
        var track = new Border { Background = Ui.Brush("#1B2427"), CornerRadius = new(7) };
        Grid.SetColumnSpan(track, 2); bar.Children.Add(track);
        // The fill sits in column 0 by default, on top of the track that spans both columns.
        bar.Children.Add(new Border { Background = Ui.Brush("#1AA697"), CornerRadius = new(7) });
        page.Children.Add(Ui.Below(Ui.Ends(bar, Ui.At(Ui.Text(asked == 0 ? "لا توجد أماكن بعد" : $"{filled} من {asked} أماكن ممتلئة", 15, "#ECF2F3", true), 12, 0, 0, 0)), 14));

        // The boards.
        var board = new UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Top };
        for (var n = 0; n < plans.Count; n++)
        {
            // A per-iteration copy so each handler keeps its own board position.
            var index = n;
            var plan = plans[n];
            var on = n == planPick;

            var name = new TextBox
            {
                Text = plan.Name,
                FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 8, 0),
                Tag = "plan" + n,
            };
            name.LostKeyboardFocus += (_, _) =>
            {
                // The list may have shrunk before focus leaves, for example after a board is
                // deleted, so a stale index is ignored.
                if (index >= plans.Count) return;
                var typed = name.Text.Trim();
                // Blank or unchanged text is not stored; the report refresh runs either way.
                if (typed.Length > 0 && typed != plans[index].Name)
                { plans[index].Name = typed; Persist(planDay, plans); }
                RefreshReport();   // reports and payroll read the board's name.
            };
            // Return clears focus, which raises LostKeyboardFocus and commits the name.
            name.KeyDown += (_, e) => { if (e.Key == Key.Return) Keyboard.ClearFocus(); };

            var pick = Ui.Button(on ? "مختارة" : "اختر", () => { planPick = index; ShowNow(); },
                on ? "Primary" : "Btn");
            pick.Margin = new(0);

            // Minus adds 1410 modulo 1440, which takes 30 minutes off and wraps past midnight: a
            // start of 15 becomes 1425. The chip switches between one fixed length of 210 minutes
            // for everyone and each person's own hours (null).
            var starts = Ui.Row(
                Ui.At(Ui.Text("تبدأ", 15, "#93A1A4", false), 0, 0, 10, 8),
                Ui.Stepper(Ui.Clock(plan.Start),
                    () => { plans[index].Start = (plans[index].Start + 1410) % 1440; Persist(planDay, plans); },
                    () => { plans[index].Start = (plans[index].Start + 30) % 1440; Persist(planDay, plans); }, 90),
                Ui.Chip(plan.FixedMinutes is int f ? "الكل " + Ui.Hours(f) : "ساعات كل موظف",
                    plan.FixedMinutes is not null,
                    () => { plans[index].FixedMinutes = plan.FixedMinutes is null ? 210 : null; Persist(planDay, plans); }));

            // Lowering stops at zero; raising has no upper limit.
            var places = Ui.Row(
                Ui.At(Ui.Text("العدد المطلوب", 15, "#93A1A4", false), 0, 0, 10, 8),
                Ui.Stepper($"{plan.Places}",
                    () => { plans[index].Places = Math.Max(0, plans[index].Places - 1); Persist(planDay, plans); },
                    () => { plans[index].Places++; Persist(planDay, plans); }, 40));

            var seats = Ui.Row();
            foreach (var id in plan.People)
            {
                // Looks first among the day's active staff, then at the last staff entry with that
                // id, so someone no longer active still shows; an id with no entry at all is
                // skipped.
                var whom = people.FirstOrDefault(p => p.Id == id)
                        ?? setup.Staff.LastOrDefault(p => p.Id == id);
                if (whom is null) continue;
                // The end shown is the board's start plus its fixed minutes, or else the person's
                // hours from the rules.
                var minutes = plan.FixedMinutes ?? Hours(setup, whom, plan);
                seats.Children.Add(Token(whom, whom.Name + " حتى " + Ui.Clock(plan.Start + minutes),
                    () => TakeBack(id, planDay, plans)));
            }
            // Dashed placeholders fill the gap between the people placed and the places asked;
            // there are none when the board is full or overfilled.
            for (var i = plan.People.Count; i < plan.Places; i++) seats.Children.Add(EmptyPlace());

            // After removal planPick falls back to 0 if it now points past the end.
            var trash = Ui.Button("حذف الوردية", () =>
            { plans.RemoveAt(index); if (planPick >= plans.Count) planPick = 0; Persist(planDay, plans); }, "Danger");
            trash.HorizontalAlignment = HorizontalAlignment.Left; trash.Margin = new(0);
            var full = plan.People.Count >= plan.Places;
            var card = new Border
            {
                BorderBrush = Ui.Brush(on ? "#22B7A7" : "#2C393B"), BorderThickness = new(2),
                CornerRadius = new(16),
                Background = Ui.Brush(full ? "#102420" : "#11171A"),
                Padding = new(16, 14, 16, 14), Margin = new(0, 0, 12, 12),
                AllowDrop = true,
                Child = Ui.Stack(
                    Ui.Below(Ui.Ends(name, pick), 10), starts, places, seats, trash),
            };
            // The drop reads staffPicked, not the drag data.
            card.Drop += (_, _) => Move(index, planDay, plans);
            board.Children.Add(card);
        }
        // planPick is left one past the old last index, and the clamp at the top of PlanPage
        // brings it back within range on the next render.
        var addPlan = Ui.Button("إضافة وردية", () => { AddPlan(planDay, plans); planPick = plans.Count; ShowNow(); }, "Btn");
        addPlan.MinHeight = 120; addPlan.Margin = new(0, 0, 12, 12);
        board.Children.Add(addPlan);

        // Who is left over.
        var placed = new HashSet<string>(plans.SelectMany(p => p.People));

        Button Wide(string caption, Action action)
        {
            var button = Ui.Button(caption, action, "Btn");
            button.Margin = new(0, 0, 0, 8);
            return button;
        }

        var rest = Ui.Row();
        foreach (var whom in people.Where(p => !placed.Contains(p.Id)))
        {
            // DaysOff is a bit mask indexed by Attendance.DayIndex, and a set bit marks a rest
            // day.
            var resting = (whom.DaysOff & (1 << Attendance.DayIndex(planDay))) != 0;
            // Pressing a left-over name adds the person to the selected board; nothing happens
            // when the day has no boards.
            rest.Children.Add(Token(whom, whom.Name + " · " + (resting ? "يوم راحته" : Ui.Hours(Hours(setup, whom, null))),
                () => { if (plans.Count > 0) { plans[planPick].People.Add(whom.Id); Persist(planDay, plans); } }));
        }
        if (people.Count == 0) rest.Children.Add(Ui.Text("أضف الموظفين من الإعدادات أولًا.", 15, "#EDD58F", false));
        else if (rest.Children.Count == 0) rest.Children.Add(Ui.Text("الجميع في الورديات.", 15, "#ABE3C9", false));

        var filler = Ui.Stack(
            Ui.Below(Ui.Text(plans.Count == 0 ? "أضف وردية أولًا" : "من يحضر «" + plans[planPick].Name + "»؟", 18, "#ECF2F3", true), 6),
            Ui.Below(Ui.Text("اضغط الاسم أو اسحبه إلى الوردية. ضغطة على الاسم داخل الوردية تزيله. من يبقى هنا يكون في راحة.", 15, "#93A1A4", false), 10),
            rest);
        foreach (var warning in Warnings(setup, people, plans))
            filler.Children.Add(Ui.Note(warning, "warn"));

        filler.Children.Add(new Border { Height = 1, Background = Ui.Brush("#2C393B"), Margin = new(0, 6, 0, 12) });
        filler.Children.Add(Wide("املأ بالورديات المعتادة", () => Fill(planDay, plans, people)));
        filler.Children.Add(Wide("مثل اليوم نفسه من الأسبوع الماضي", () => CopyFromLastWeek(planDay, plans, people)));
        filler.Children.Add(Wide("انسخ إلى الأيام الفارغة هذا الأسبوع", () => { StampWeek(setup, planDay); ShowNow(); }));
        // Approve saves every pending day, so the caption says so when more than one day has a
        // draft.
        var save = Ui.Button(planDrafts.Count > 1 ? "موافق، احفظ كل الأيام" : "موافق، احفظ",
            () => Approve(planDay, plans), "Primary");
        // Cancelling drops only this day's draft.
        var cancel = Ui.Button("إلغاء", () => { planDrafts.Remove(planDay); ShowNow(); }, "Btn");
        cancel.Margin = new(8, 0, 0, 0);
        save.Margin = new(0);
        // With no pending drafts, neither action has anything to do.
        save.IsEnabled = cancel.IsEnabled = planDrafts.Count > 0;
        filler.Children.Add(Ui.Ends(save, cancel));

        var panel = Ui.Card(filler, 16, "#11171A", "#2C393B");
        panel.VerticalAlignment = VerticalAlignment.Top; panel.AllowDrop = true;
        // Dropping a name on the panel takes that person off every board of the day.
        panel.Drop += (_, _) => RestoreFrom(staffPicked, planDay, plans);

        var all = new Grid();
        all.ColumnDefinitions.Add(new() { Width = new(2.1, GridUnitType.Star) });
        // This column keeps the default one-star width, so the boards get about twice the space
        // while the panel stays at least 300 wide.
        all.ColumnDefinitions.Add(new() { MinWidth = 300 });
        all.Children.Add(board);
        Grid.SetColumn(panel, 1);
        all.Children.Add(panel);
        page.Children.Add(all);
        return page;
    }

    private void Move(int days) { planDay = planDay.AddDays(days); Render(); }
    private void Jump(DateTime week) { planDay = week; Render(); }
    private void Pick(DateTime day) { planDay = day; Render(); }
    private void ShowNow() => Render();
    private void RefreshReport() => Refresh();

    // A day's changed boards wait in planDrafts until they are approved.
    private void Persist(DateTime day, List<Plan> plans)
    {
        // A list that matches the saved boards again is no longer a draft, which is what turns the
        // save and cancel buttons off.
        if (Same(plans, SavedPlans(desk.Setup, day))) planDrafts.Remove(day); else planDrafts[day] = plans;
        Render();
    }

    private void AddPlan(DateTime day, List<Plan> plans)
    {
        // Stores the draft without rendering; the caller renders afterwards.
        plans.Add(new Plan());
        planDrafts[day] = plans;
    }

    private void TakeBack(string id, DateTime day, List<Plan> plans)
    {
        // Removes the id from every board, so it works whichever board holds the person.
        foreach (var plan in plans) plan.People.Remove(id);
        Persist(day, plans);
    }

    // A name dropped on the panel of who is left.
    private void RestoreFrom(string? id, DateTime day, List<Plan> plans)
    {
        if (id is not null) TakeBack(id, day, plans);
    }

    // A name dropped on a board moves there from any other board of the day.
    private void Move(int index, DateTime day, List<Plan> plans)
    {
        // Nothing happens without a dragged person or when they are already on the target;
        // removing them from the other boards first keeps each person on at most one board.
        if (staffPicked is null || plans[index].People.Contains(staffPicked)) return;
        foreach (var plan in plans) plan.People.Remove(staffPicked);
        plans[index].People.Add(staffPicked);
        Persist(day, plans);
    }

    /// <summary>
    /// The current boards are replaced outright by a fresh list built from usual start times.
    /// </summary>
    private void Fill(DateTime day, List<Plan> plans, List<Staff> people)
    {
        var draft = new List<Plan>();
        FillUsual(desk.Setup, people, draft);
        Persist(day, draft);
    }

    /// <summary>
    /// Takes last week's same day and drops anyone not among today's active staff.
    /// </summary>
    private void CopyFromLastWeek(DateTime day, List<Plan> plans, List<Staff> people) =>
        Persist(day, Keep(Copy(Plans(desk.Setup, day.AddDays(-7))), people));

    // The day's boards go to each day of its week that has none.
    private void StampWeek(Setup setup, DateTime day)
    {
        var plans = Plans(setup, day);
        var first = Attendance.Week(day);
        // Stops at once when the source day has no boards; only days with none get boards, each
        // from its own Copy call.
        for (var i = 0; i < 7 && plans.Count > 0; i++)
            if (Plans(setup, first.AddDays(i)).Count == 0) planDrafts[first.AddDays(i)] = Copy(plans);
    }

    private void Approve(DateTime day, List<Plan> plans) => Act(() =>
    {
        var setup = desk.Setup;
        // Every pending date has its stored boards removed before the draft is added, so each date
        // keeps one board entry.
        foreach (var (date, draft) in planDrafts)
        {
            setup.Boards.RemoveAll(b => b.Day.Date == date.Date);
            setup.Boards.Add(new Board { Day = date, Plans = draft });
        }
        desk.Save(setup);
        planDrafts.Clear();
    }, "حُفظت الورديات.", false);

    // Minutes the rules give a person on one board; none on a day off.
    private int Hours(Setup setup, Staff person, Plan plan)
    {
        // Builds a throwaway setup with the real rules and limits and one board on planDay holding
        // only this person, starting at the plan's start or at noon (720) when plan is null, and
        // asks Attendance.Resolve for the window; a day off yields 0.
        var window = Attendance.Resolve(
            new Setup { Rules = setup.Rules, Limits = setup.Limits,
                        Boards = { new Board { Day = planDay, Plans = new() { new Plan { Start = plan?.Start ?? 12 * 60, People = new() { person.Id } } } } } },
            person, planDay, null);
        return window.Off ? 0 : window.Required;
    }

    // Drops from each board anyone no longer on the staff list.
    private static List<Plan> Keep(List<Plan> plans, List<Staff> people)
    {
        // Keeps only ids that match someone in people.
        foreach (var plan in plans) plan.People.RemoveAll(id => people.All(p => p.Id != id));
        return plans;
    }

    // Puts everyone with a usual start and no rest day on a board starting then.
    private void FillUsual(Setup setup, List<Staff> people, List<Plan> draft)
    {
        // Same day-of-week bit as the rest-day test on the page.
        var mask = 1 << Attendance.DayIndex(planDay);
        foreach (var person in people.Where(p =>
            p.StartsAt is int && (p.DaysOff & mask) == 0))
        {
            // People sharing a usual start share one board, so three people starting at 480 end up
            // on a single board.
            var plan = draft.FirstOrDefault(p => p.Start == person.StartsAt);
            if (plan is null)
            {
                // When no preset matches or its name is null, the board is named after its clock
                // time.
                var preset = Presets.FirstOrDefault(x => x.Minutes == person.StartsAt);
                draft.Add(plan = new Plan
                {
                    Name = preset.Name ?? "وردية " + Ui.Clock(person.StartsAt!.Value),
                    Start = person.StartsAt!.Value, Places = 0,
                });
            }
            plan.People.Add(person.Id);
            // Places starts at 0 and grows with the people added, so a filled board never shows a
            // shortfall: three people give Places 3.
            plan.Places = Math.Max(plan.Places, plan.People.Count);
        }
        // Boards are ordered by start time.
        draft.Sort(static (a, b) => a.Start.CompareTo(b.Start));
    }

    // Rest days worked and less than eight hours between shifts.
    private List<string> Warnings(Setup setup, List<Staff> people, List<Plan> plans)
    {
        var warnings = new List<string>();
        // Saving a past day recomputes its figures, hence the notice.
        if (planDay < Today) warnings.Add("هذا يوم مضى. حفظه يعيد حساب أرقامه.");
        var mask = 1 << Attendance.DayIndex(planDay);
        foreach (var person in people)
        {
            // Only the first board holding the person is checked.
            var plan = plans.FirstOrDefault(p => p.People.Contains(person.Id));
            if (plan is null) continue;
            if ((person.DaysOff & mask) != 0) warnings.Add(person.Name + ": هذا يوم راحته.");
            var start = Attendance.At(planDay, plan.Start);

            var before = Plans(setup, planDay.AddDays(-1)).FirstOrDefault(p => p.People.Contains(person.Id));
            if (before is not null)
            {
                // Yesterday's end is its start plus fixed minutes or the hours Resolve gives for
                // that day: starting at 22:00 with 480 minutes ends at 06:00, so a 12:00 start
                // today leaves 6 hours and warns.
                var end = Attendance.At(planDay.AddDays(-1), before.Start)
                    .AddMinutes(before.FixedMinutes ?? Attendance.Resolve(setup, person, planDay.AddDays(-1), null).Required);
                if (start - end < TimeSpan.FromHours(8))
                    warnings.Add(person.Name + ": أقل من 8 ساعات راحة بعد وردية اليوم السابق.");
            }

            var after = Plans(setup, planDay.AddDays(1)).FirstOrDefault(p => p.People.Contains(person.Id));
            if (after is not null)
            {
                var next = Attendance.At(planDay.AddDays(1), after.Start);
                // Tomorrow's start is measured from today's end, using today's fixed minutes or
                // Hours.
                if (next - start.AddMinutes(plan.FixedMinutes ?? Hours(setup, person, plan)) < TimeSpan.FromHours(8))
                    warnings.Add(person.Name + ": أقل من 8 ساعات راحة قبل وردية اليوم التالي.");
            }
        }
        return warnings;
    }

    // A name button in the person's colour that can also be dragged onto a board.
    private Button Token(Staff person, string caption, Action press)
    {
        var token = Ui.Button(caption, press, "Token");
        token.Background = Ui.Brush(Ui.Hue(person.Color).Hex);
        Point? down = null;
        token.PreviewMouseLeftButtonDown += (_, e) => down = e.GetPosition(this);
        token.PreviewMouseMove += (_, e) =>
        {
            // A drag starts only after the pointer moves 10 units with the button held; clearing
            // down allows one drag per press.
            if (down is null || e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(this) - down.Value).Length < 10) return;
            down = null;
            // Set before DoDragDrop because the drop handlers read it rather than the drag data.
            staffPicked = person.Id;
            DragDrop.DoDragDrop(token, person.Id, DragDropEffects.Move);
        };
        return token;
    }

    private static UIElement EmptyPlace() => new Grid
    {
        Height = 42, Margin = new(0, 0, 8, 8),
        Children =
        {
            new Rectangle
            {
                // A radius of half the 42 height gives rounded ends.
                RadiusX = 21, RadiusY = 21, Stroke = Ui.Brush("#5B6B6F"), StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 3, 2 },
            },
            Ui.At(Ui.Text("مكان فارغ", 15, "#93A1A4", false), 18, 0, 18, 0),
        },
    };

    private UIElement SettingsPage()
    {
        var tabs = Ui.Row();
        // Choosing a tab stores it and shows the settings page again.
        foreach (var (id, label) in Tabs)
            tabs.Children.Add(Ui.Chip(label, tab == id, () => { tab = id; Show("settings"); }));
        // Any tab value not matched here falls back to the staff tab.
        return Ui.Stack(Heading("الإعدادات"), Ui.Below(tabs, 8),
            tab == "hours" ? HoursTab() : tab == "guard" ? GuardTab() : tab == "device" ? DeviceTab() : StaffTab());
    }

    private static UIElement Group(string label, params UIElement[] items)
    {
        var group = Ui.Stack(Ui.Below(Ui.Text(label, 15, "#93A1A4", false), 8));
        // Null items are skipped, so callers can pass items that only sometimes apply.
        foreach (var item in items)
            if (item is not null) group.Children.Add(item);
        return Ui.Below(group, 12);
    }

    private void AddStaff() => Act(() =>
    {
        var setup = desk.Setup;
        // Colours already used by active staff; the new person gets the first unused hue, or, when
        // all are taken, one chosen by the used count modulo the number of hues, so 12 used out of
        // 10 hues picks index 2.
        var used = new HashSet<string>(desk.People(null).Where(p => p.Active).Select(p => p.Color));
        var person = new Staff
        {
            Name = "موظف جديد", Effective = Today,
            Color = Ui.Hues.Select(h => h.Hex).FirstOrDefault(c => !used.Contains(c))
                    ?? Ui.Hues[used.Count % Ui.Hues.Length].Hex,
        };
        setup.Staff.Add(person);
        desk.Save(setup);
        // The new entry becomes the selected person.
        staffPicked = person.Id;
    }, "أُضيف الموظف. اكتب اسمه ثم اربط بطاقته.", false);

    // A change counts from today: an older entry is copied, so past days keep it.
    private void ChangeStaff(string id, Action<Staff> work, string done = "حُفظ.") => Act(() =>
    {
        var setup = desk.Setup;
        // The id must match at least one entry, since Last throws otherwise; the latest Effective
        // entry is the one edited.
        var person = setup.Staff.Where(s => s.Id == id).OrderBy(s => s.Effective).Last();
        if (person.Effective.Date < Today)
        {
            // The JSON round trip gives an independent copy, dated today and appended, so the
            // older entry stays unchanged for past days; an entry already dated today is edited in
            // place, so repeated edits on one day add no further entries.
            person = JsonSerializer.Deserialize<Staff>(JsonSerializer.Serialize(person));
            person.Effective = Today;
            setup.Staff.Add(person);
        }
        work(person);
        desk.Save(setup);
    }, done, false);

    // Looks apply to every entry of the person, past ones too.
    private void ChangeLook(string id, Action<Staff> work) => Act(() =>
    {
        var setup = desk.Setup;
        // Every entry with the id is changed, whatever its date.
        foreach (var person in setup.Staff.Where(s => s.Id == id)) work(person);
        desk.Save(setup);
    }, "حُفظ.", false);
}
