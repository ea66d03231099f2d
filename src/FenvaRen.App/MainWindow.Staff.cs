/*
 * Builds the staff tab: a list of staff on one side and an editor for the picked person on the
 * other, together with card linking, PIN entry and helpers that describe and aim rules. Staff
 * records are versioned by their Effective date, so every view first reduces them to the latest
 * record per Id. Edits go through ChangeStaff, ChangeLook or Act, and each screen change calls
 * Render to rebuild the tab. The window fields staffPicked, confirm, codeOpen, linking and
 * linkingUntil carry UI state between renders. CardLine sets linking, and LinkScanned needs
 * linking to be non-null when a scan arrives.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Math;

namespace FenvaRen.App;

sealed partial class MainWindow
{
    UIElement StaffTab()
    {
        var setup = desk.Setup;
        // Keeps only the newest record for each Id, then lists active people before removed ones
        // and sorts by name. For example, records for one Id dated Monday and Wednesday show only
        // Wednesday's.
        var shown = setup.Staff
            .GroupBy(s => s.Id).Select(g => g.OrderBy(s => s.Effective).Last())
            .OrderByDescending(s => s.Active)
            .ThenBy(s => s.Name).ToList();
        // Falls back to the first shown person when the pick is null or no longer listed. If the
        // list is empty, the pick becomes null and no editor is added below.
        if (shown.All(p => p.Id != staffPicked))
            staffPicked = shown.FirstOrDefault()?.Id;

        var add = Ui.Button("إضافة موظف", AddStaff, "Primary");
        add.Margin = new Thickness(0, 0, 0, 8);
        var list = Ui.Stack(add);
        foreach (var person in shown)
        {
            var label = Ui.Stack(
                Ui.Text(person.Name, 16, person.Id == staffPicked ? "#A5E9E1" : "#ECF2F3", true),
                Ui.Text(Ui.Hours(person.Minutes) + " · " + StartName(person.StartsAt), 14, "#93A1A4"));
            var scanned = setup.Cards.Any(c => c.StaffId == person.Id && c.Active);
            var mark = !person.Active ? Ui.Pill("مُزال", "off")
                : scanned ? Ui.Pill("فعّال", "ok") : Ui.Pill("بلا بطاقة", "warn");
            var chip = Ui.Chip(Ui.Ends(label, Ui.At(mark, left: 8)), person.Id == staffPicked, () =>
            {
                // Clears the removal confirmation, PIN entry and card linking, so none of that
                // state carries over into another person's editor.
                staffPicked = person.Id; confirm = null; codeOpen = false; linking = null; Render();
            });
            chip.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            chip.MinHeight = 58;
            chip.Margin = new Thickness(0, 0, 0, 8);
            list.Children.Add(chip);
        }
        var columns = new Grid();
        // Sets up three columns: the list, an 18-pixel gap, and the editor, which gets 1.9 times
        // the list's share of the remaining width.
        columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 260 });
        columns.ColumnDefinitions.Add(new() { Width = new(18) });
        columns.ColumnDefinitions.Add(new() { Width = new(1.9, GridUnitType.Star) });
        columns.Children.Add(list);

        var chosen = shown.FirstOrDefault(p => p.Id == staffPicked);
        if (chosen is not null)
        {
            FrameworkElement editor = StaffEditor(setup, chosen);
            Grid.SetColumn(editor, 2);
            columns.Children.Add(editor);
        }
        return columns;
    }

    /// <summary>
    /// A null start means a flexible start. Otherwise the label comes from the preset with the same
    /// minute value, and falls back to the clock text when that Name is null.
    /// </summary>
    static string StartName(int? start) => start is null ? "بداية مرنة"
        : Presets.FirstOrDefault(p => p.Minutes == start.Value).Name ?? "من " + Ui.Clock(start.Value);

    FrameworkElement StaffEditor(Setup setup, Staff person)
    {
        var id = person.Id;
        var name = new TextBox { Text = person.Name, Tag = "name" + id, MaxLength = 40 };
        // Saves only a trimmed, non-empty name that differs from the current one. The change is
        // queued on the Dispatcher, so it runs after the focus event has finished instead of
        // inside it.
        name.LostKeyboardFocus += (_, _) =>
        {
            var value = name.Text.Trim();
            if (value.Length > 0 && value != person.Name)
                Dispatcher.BeginInvoke(() => ChangeLook(id, s => s.Name = value));
        };
        // Pressing Enter clears focus, which raises LostKeyboardFocus and so saves the name.
        name.KeyDown += (_, e) => { if (e.Key == Key.Return) Keyboard.ClearFocus(); };
        // Selects the default new-staff name on focus, so typing replaces it.
        name.GotKeyboardFocus += (_, _) => { if (name.Text == "موظف جديد") name.SelectAll(); };

        var minutesRow = Ui.Row();
        // Shows quick picks for 8, 9, 10 and 12 hours. The matching chip is drawn as selected.
        foreach (var minutes in new[] { 480, 540, 600, 720 })
            minutesRow.Children.Add(Ui.Chip(Ui.Hours(minutes), person.Minutes == minutes,
                () => ChangeStaff(id, s => s.Minutes = minutes, "حُفظ.")));
        // Each step moves the day length by 30 minutes, kept between 60 and 1080. At 60, pressing
        // minus leaves it at 60.
        minutesRow.Children.Add(Ui.Stepper(Ui.Hours(person.Minutes),
            () => ChangeStaff(id, s => s.Minutes = Max(60, s.Minutes - 30), "حُفظ."),
            () => ChangeStaff(id, s => s.Minutes = Min(18 * 60, s.Minutes + 30), "حُفظ.")));

        var usual = Ui.Row(
            Ui.Chip("مرنة", person.StartsAt is null, () => ChangeStaff(id, s => s.StartsAt = null, "حُفظ.")));
        foreach (var (label, start) in Presets)
            usual.Children.Add(Ui.Chip(label + " " + Ui.Clock(start), person.StartsAt == start,
                () => ChangeStaff(id, s => s.StartsAt = start, "حُفظ.")));
        // Steppers appear only when a fixed start is set. Adding 1410 (1440 minus 30) and taking
        // mod 1440 steps back half an hour with wrap-around: 0 becomes 1410, which is 23:30.
        // Stepping forward from 1425 gives 15.
        if (person.StartsAt is { } set)
            usual.Children.Add(Ui.Stepper(Ui.Clock(set),
                () => ChangeStaff(id, s => s.StartsAt = s.StartsAt is { } x ? (x + 1410) % 1440 : null, "حُفظ."),
                () => ChangeStaff(id, s => s.StartsAt = s.StartsAt is { } x ? (x + 30) % 1440 : null, "حُفظ.")));

        // The button IS its colour — no name to
        // read, nothing to misspell — and the one that is set wears a
        // white ring on top of its own colour.
        var appearance = Ui.Row();
        foreach (var hue in Ui.Hues)
        {
            var swatch = Ui.Chip("", false, () => ChangeLook(id, s => s.Color = hue.Hex));
            swatch.Background = Ui.Brush(hue.Hex);
            swatch.BorderThickness = new Thickness(3);
            swatch.BorderBrush = Ui.Brush(Ui.Hue(person.Color).Hex == hue.Hex ? "#ECF2F3" : hue.Hex);
            // The swatch has no text, so its hue name is given to accessibility tools here.
            AutomationProperties.SetName(swatch, hue.Name);
            appearance.Children.Add(swatch);
        }

        var off = Ui.Row();
        // DaysOff is a bitmask in which bit i stands for Attendance.Days[i]. Each chip flips its
        // own bit with XOR. For example, day 2 uses bit value 4.
        for (var day = 0; day < 7; day++)
        {
            var bit = 1 << day;
            off.Children.Add(Ui.Chip(Attendance.Days[day], (person.DaysOff & bit) != 0,
                () => ChangeStaff(id, s => s.DaysOff ^= bit, "حُفظ.")));
        }

        var editor = Ui.Stack(
            Group("الاسم", name),
            Group("ساعات اليوم العادي", minutesRow),
            Group("الوردية المعتادة", usual,
                Ui.Text("تُستخدم لملء لوحة الورديات بضغطة واحدة. «مرنة»: يبدأ العد من أول مسح.", 14, "#93A1A4")),
            Group("لون جدوله", appearance),
            Group("أيام الإجازة الأسبوعية", off),
            new Border { Height = 1, Background = Ui.Brush("#20292B"), Margin = new Thickness(0, 0, 0, 14) },
            CardLine(setup, person));

        // The PIN line is shown only for active staff, and only while the limits require a PIN.
        if (person.Active && desk.Setup.Limits.RequirePin)
            editor.Children.Add(CodeLine(person));

        // What his normal day comes to, once the rules are applied.
        var days = Ui.Row();
        for (var i = 0; i < 7; i++)
        {
            var start = Attendance.Week(Today);
            var date = start.AddDays(i);
            // Resolves each day against a Setup that carries only this setup's Rules and Limits,
            // passing the person record directly.
            var work = Attendance.Resolve(new Setup { Rules = setup.Rules, Limits = setup.Limits }, person,
                date, null);
            var title = Attendance.Days[i] + " " + (work.Off
                ? (work.Leave ? "إجازة" : "راحة")
                : Ui.Spell(work.Required));
            // Off days use the "off" tone. Working days whose required minutes differ from the
            // person's normal day are marked "warn", and all other days "now".
            var tone = work.Off ? "off" : work.Required != person.Minutes ? "warn" : "now";
            days.Children.Add(Ui.At(Ui.Pill(title, tone), right: 8, bottom: 8));
        }
        editor.Children.Add(new Border
        {
            Background = Ui.Brush("#0D1315"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 4), Margin = new Thickness(0, 4, 0, 16),
            Child = Ui.Stack(Ui.Below(Ui.Text("أسبوع هذا الموظف بعد تطبيق القواعد", 14, "#93A1A4"), 8), days),
        });

        // Removal needs a second press through Twice, keyed "remove" plus the id. While confirm
        // holds that key, the hint beside the button explains what will happen.
        if (person.Active)
            editor.Children.Add(Ui.Row(
                Twice("remove" + id, "إزالة الموظف", "نعم، أزل " + person.Name, () => Act(() =>
                {
                    // Taking someone off today does not rewrite yesterday:
                    // what was true on the day keeps its line, and the
                    // removal begins today.
                    var s = desk.Setup;
                    // Finds the newest record for this person.
                    var latest = s.Staff.Where(x => x.Id == id).OrderBy(x => x.Effective).Last();
                    // When that record is older than today, a copy made by a JSON round trip is
                    // dated today and appended. Earlier records therefore keep Active true. A
                    // record already dated today is edited in place.
                    if (latest.Effective.Date < Today)
                    {
                        latest = System.Text.Json.JsonSerializer.Deserialize<Staff>(
                            System.Text.Json.JsonSerializer.Serialize(latest))!;
                        latest.Effective = Today;
                        s.Staff.Add(latest);
                    }
                    latest.Active = false;
                    // Stops the person's cards in the same Setup before it is saved, so the
                    // removal and the card stop are stored together.
                    StopCards(s, id);
                    desk.Save(s);
                }, "أُزيل " + person.Name + " وأوقفت بطاقته. بقي سجله في التقارير."), "Danger"),
                Ui.At(Ui.Text(confirm == "remove" + id ? "ستتوقف بطاقته ويبقى سجله في التقارير." : "", 14, "#93A1A4"),
                    left: 4, bottom: 8)));
        else
            editor.Children.Add(Ui.Row(Ui.Button("إعادة الموظف", () =>
                ChangeStaff(id, s => s.Active = true, "أُعيد الموظف. اربط بطاقته من جديد."), "Primary")));

        return Ui.Card(editor);
    }

    static void StopCards(Setup setup, string id)
    {
        // Touches only active cards. Each one is stamped with the UTC time, and CardLine later
        // reads that stamp.
        foreach (var card in setup.Cards.Where(c => c.StaffId == id && c.Active))
        {
            card.Active = false;
            card.ChangedAt = DateTimeOffset.UtcNow;
        }
    }

    UIElement CardLine(Setup setup, Staff person)
    {
        // The active card is the last active one in the list, and its ChangedAt is shown as a
        // local date. Without an active card, the line reads stopped if any card ever existed, and
        // no card otherwise.
        var card = setup.Cards.LastOrDefault(c => c.StaffId == person.Id && c.Active);
        var last = setup.Cards.Where(c => c.StaffId == person.Id)
            .OrderBy(c => c.ChangedAt).LastOrDefault();
        var line = card is not null ? "فعّالة منذ " + Attendance.Date(Attendance.Local(card.ChangedAt).Date)
            : last is not null ? "موقوفة" : "لا توجد بطاقة";
        var status = Ui.Row(Ui.Text("البطاقة: ", 15, "#ECF2F3"),
            Ui.Text(line, 15, card is not null ? "#ABE3C9" : "#EDD58F", true));

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Hides the link and stop buttons for removed staff and while this person's card is being
        // linked. Starting a link records linkingUntil as 60 seconds from now.
        if (person.Active && linking != person.Id)
        {
            actions.Children.Add(Ui.Button(card is null ? "ربط بطاقة" : "استبدال البطاقة",
                () => { linking = person.Id; linkingUntil = DateTime.UtcNow.AddSeconds(60); Render(); },
                card is null ? "Primary" : "Btn"));
            if (card is not null)
                actions.Children.Add(Twice("stop" + person.Id, "إيقاف البطاقة",
                    "تأكيد الإيقاف", () => Act(() =>
                    {
                        var s = desk.Setup;
                        StopCards(s, person.Id);
                        desk.Save(s);
                    }, "أوقفت البطاقة."), "Danger"));
        }

        var panel = Ui.Stack(Ui.Below(Ui.Ends(status, actions), 8));
        if (linking == person.Id)
        {
            // When no reader is present yet, the prompt says that scanning the card will select
            // one.
            var ready = reader?.Present == true;
            panel.Children.Add(new Border
            {
                Background = Ui.Brush("#0F3B36"), BorderBrush = Ui.Brush("#1AA697"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12),
                Child = Ui.Ends(
                    Ui.Text("مرّر بطاقة " + person.Name + " على القارئ الآن." +
                        (ready ? "" : " القارئ غير محدد بعد، ومسح البطاقة سيختاره."),
                        16, "#A5E9E1", true),
                    Extras.With(Ui.Button("إلغاء", () => { linking = null; Render(); }, "Btn"),
                        b => b.Margin = new Thickness(8, 0, 0, 0))),
            });
        }
        return panel;
    }

    void LinkScanned(string? number)
    {
        // Relies on linking being set. An unreadable scan leaves linking in place, so the card can
        // be passed again.
        var id = linking!;
        if (number is null)
        {
            Say("قراءة غير صالحة. مرّر البطاقة مرة أخرى.", "bad", false);
            Render();
            return;
        }
        // Clears linking before saving, so later scans are not taken as more links.
        linking = null;
        Sounds.Play("accepted");
        Act(() =>
        {
            var digest = scanner.Digest(number);
            var s = desk.Setup;
            // A digest that is already active for this person or for someone else throws, with a
            // message that names the current holder.
            var taken = s.Cards.LastOrDefault(c => c.Digest == digest && c.Active);
            if (taken is not null && taken.StaffId == id)
                throw new InvalidOperationException("هذه بطاقة الموظف نفسه بالفعل.");
            if (taken is not null)
                throw new InvalidOperationException("هذه البطاقة مستخدمة باسم " +
                    s.Staff.LastOrDefault(x => x.Id == taken.StaffId)?.Name + ".");
            // Stops this person's old cards and removes every record with this digest, active or
            // not, before adding the new one. Each digest therefore appears at most once.
            StopCards(s, id);
            s.Cards.RemoveAll(c => c.Digest == digest);
            s.Cards.Add(new Card { StaffId = id, Digest = digest, Active = true, ChangedAt = DateTimeOffset.UtcNow });
            desk.Save(s);
        }, "رُبطت البطاقة.");
    }

    UIElement CodeLine(Staff person)
    {
        var row = Ui.Row(Ui.At(Ui.Text("الرمز الشخصي: " + (person.Pin is null ? "غير محدد" : "محدد"), 15, "#ECF2F3"), right: 12, bottom: 8));
        if (!codeOpen)
        {
            row.Children.Add(Ui.Button(person.Pin is null ? "تحديد الرمز" : "تغيير الرمز",
                () => { codeOpen = true; Render(); }, "Btn"));
            return row;
        }
        var code = new PasswordBox { Width = 160, Margin = new Thickness(0, 0, 8, 8), MaxLength = 8,
            FlowDirection = FlowDirection.LeftToRight };
        row.Children.Add(code);
        row.Children.Add(Ui.Button("حفظ الرمز", () =>
        {
            // Requires at least four characters, all ASCII digits. The box's MaxLength of 8 sets
            // the upper limit. The value is passed through Security.Password before it is stored.
            var value = Attendance.Digits(code.Password);
            if (value.Length < 4 || !value.All(ch => ch is >= '0' and <= '9'))
            {
                Say("الرمز من 4 إلى 8 أرقام.", "bad", false);
                Render();
                return;
            }
            codeOpen = false;
            ChangeStaff(person.Id, s => s.Pin = Security.Password(value), "حُفظ الرمز.");
        }, "Primary"));
        row.Children.Add(Ui.Button("إلغاء", () => { codeOpen = false; Render(); }, "Btn"));
        return row;
    }

    // ------------------------------------------------------------
    //  Rules: who and when a rule applies to.
    // ------------------------------------------------------------

    string? WhoName(Setup setup, string? staff, int group) =>
        staff is not null ? setup.Staff.LastOrDefault(s => s.Id == staff)?.Name
            : group > 0 ? "موظفو " + Ui.Hours(group) : "كل الموظفين";

    /// <summary>
    /// 0x7F has all seven day bits set. For example, days = 5 has bits 0 and 2 set and lists
    /// Days[0] and Days[2].
    /// </summary>
    static string DayNames(int days) => days == 0x7F ? "كل الأيام"
        : string.Join("، ", Attendance.Days.Where((_, i) => (days & (1 << i)) != 0));

    /// <summary>
    /// Uses one string code: an empty string means everyone, "#" plus minutes means a day-length
    /// group, and anything else is a staff id. Aim reads the same code.
    /// </summary>
    WrapPanel WhoChips(string value, Action<string> pick)
    {
        // Groups come from the distinct day lengths of active people, in ascending order.
        var grid = Ui.Row(Ui.Chip("كل الموظفين", value == "", () => pick("")));
        var people = desk.People().Where(p => p.Active).ToList();
        foreach (var minutes in people.Select(p => p.Minutes).Distinct().OrderBy(m => m))
            grid.Children.Add(Ui.Chip("موظفو " + Ui.Hours(minutes), value == "#" + minutes, () => pick("#" + minutes)));
        foreach (var person in people)
            grid.Children.Add(Ui.Chip(person.Name, value == person.Id, () => pick(person.Id)));
        return grid;
    }

    /// <summary>
    /// An empty code leaves both targets unset. For example, "#540" sets GroupMinutes to 540.
    /// </summary>
    static void Aim(Rule rule, string who)
    {
        if (who.StartsWith("#")) rule.GroupMinutes = int.Parse(who.Substring(1));
        else if (who.Length > 0) rule.StaffId = who;
    }

    /// <summary>
    /// What a rule can still do. A rule that has expired or been stopped
    /// is history — shown so it can be turned back on, never applied.
    /// </summary>
    bool Live(Rule rule) => rule.Enabled
        && (rule.RetireOn is null || rule.RetireOn.Value.Date > Today)
        && (rule.Through is null || rule.Through.Value.Date >= Today);

    /// <summary>
    /// Ending a rule keeps what has already happened. A rule scheduled to
    /// begin in the future has happened in nothing, so it is simply
    /// switched off; one that has run is stopped from today, from which it
    /// applies to nobody. Setting its own start to today would let a chip
    /// tapped twice erase the day the rule was meant to keep.
    /// </summary>
    void EndRule(Rule rule)
    {
        // A rule that starts today or later is switched off. Every ended rule gets RetireOn set to
        // today, so Live returns false from today on.
        if (rule.From.Date >= Today) rule.Enabled = false;
        rule.RetireOn = Today;
        rule.ChangedAt = DateTimeOffset.UtcNow;
    }
}
