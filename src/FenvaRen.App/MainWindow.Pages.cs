/*
 * Builds the admin window's pages and the status banner above them. Render rebuilds the
 * navigation, the banner and the current page from the current state, then restores the scroll
 * offset and the focused text field. Act and Say feed the banner: Act runs a change, shows its
 * result or its error and re-renders. Reviews turns flagged attendance rows and device issues into
 * one cached, ordered list that both the nav badge and the review page read. The fields message,
 * confirm, page, rendering, pending and the reviews cache are shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenvaRen.App;

internal sealed partial class MainWindow : Window
{
    void Banner()
    {
        // The banner is cleared first, so a null message leaves it empty.
        banner.Child = null;
        if (message is null) return;
        // Any tone other than "bad" or "warn", including the default "now", gets the teal pair.
        var (background, foreground) = messageTone switch
        {
            "bad" => ("#3C2226", "#F2BCC2"),
            "warn" => ("#382D10", "#EDD58F"),
            _ => ("#0F3B36", "#A5E9E1"),
        };
        // A false result from Undo is turned into an exception so Act shows it in the "bad" tone
        // instead of the success text. The undo flag passed here is false, so the confirmation
        // cannot offer undo again.
        var undo = Ui.Button("تراجع", () => Act(() =>
        {
            if (!desk.Undo()) throw new InvalidOperationException("لا يوجد ما يُتراجع عنه.");
        }, "تم التراجع.", false), "Btn");
        undo.Margin = new Thickness(0);
        // The button stays hidden unless the last Say was called with undo set.
        undo.Visibility = canUndo ? Visibility.Visible : Visibility.Collapsed;
        banner.Child = new Border
        {
            Background = Ui.Brush(background), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(20, 12, 20, 0),
            Child = Ui.Ends(Ui.Text(message, 15, foreground), undo),
        };
    }

    internal void Say(string text, string tone = "now", bool undo = false)
    {
        message = text; messageTone = tone; canUndo = undo;
        // The message deadline is 30 seconds when undo is offered and 10 seconds otherwise.
        messageUntil = DateTime.UtcNow.AddSeconds(undo ? 30 : 10);
    }

    /// <summary>
    /// Any exception from work replaces the message with its text in the "bad" tone. Render runs on
    /// success and on failure alike. When done is null, whatever message work itself set is kept.
    /// </summary>
    void Act(Action work, string done = null, bool undo = false)
    {
        try
        {
            work();
            if (done is not null) Say(done, "now", undo);
        }
        catch (Exception error) { Say(error.Message, "bad"); }
        Render();
    }

    internal void Show(string id)
    {
        page = id;
        // Dropping the pending confirmation keeps a half-pressed Twice button from carrying over
        // to the new page.
        confirm = null;
        Render();
        // A new page starts at its top, not wherever the last one was scrolled.
        pageScroll.ScrollToTop();
    }

    void Refresh()
    {
        if (!signedIn || !adminView.IsVisible) return;
        // Never draw over a field being typed into, or over a press in progress.
        if (Keyboard.FocusedElement is TextBox or PasswordBox || Mouse.LeftButton == MouseButtonState.Pressed)
        {
            // The flag records that a render was skipped; Render clears it when it runs.
            pending = true;
            return;
        }
        Render();
    }

    // First press asks again; the decision lands only on the second. One misread
    // is no longer enough to remove a supervisor or cancel a day.
    Button Twice(string key, string caption, string sure, Action action, string style = "Danger") =>
        confirm == key
            ? Ui.Button(sure, () => { confirm = null; action(); }, "Danger")
            : Ui.Button(caption, () => { confirm = key; Render(); }, style);

    internal void Render()
    {
        // The rendering flag turns away nested calls made while the tree is being rebuilt.
        if (rendering || !signedIn) return;
        rendering = true;
        pending = false;
        renderedMinute = DateTime.UtcNow;
        // The focused element's string Tag is remembered so the TextBox with the same Tag in the
        // rebuilt tree can take focus back.
        var editing = Keyboard.FocusedElement is FrameworkElement focused ? focused.Tag as string : null;
        double scroll = pageScroll.VerticalOffset;
        // The finally block resets the guard even if a page builder throws, so later renders are
        // not blocked.
        try
        {
            // The count comes from the cached list, so the review page built in the same pass
            // reuses it.
            var review = Reviews().Count;
            nav.Children.Clear();
            foreach (var (id, label) in Pages)
            {
                object caption = label;
                if (id.Equals("review") && review > 0)
                    caption = new StackPanel { Orientation = Orientation.Horizontal, Children = { Ui.Text(label, 15, page == id ? "#A5E9E1" : "#C5D0D2"), Ui.At(Ui.Pill(review.ToString(), "warn"), 8, 0, 0, 0) } };
                // The week entry stays highlighted while the day page is open.
                nav.Children.Add(Ui.Button(caption, () => Show(id), page == id || (id == "week" && page == "day") ? "NavOn" : "Nav"));
            }
            States();
            Banner();
            // Any unknown page id falls through to the week page.
            pageScroll.Content = page == "day" ? DayPage() : page == "plan" ? PlanPage()
                : page == "review" ? ReviewPage() : page == "month" ? MonthPage()
                : page == "settings" ? SettingsPage() : WeekPage();
            // The new content is measured before the old offset is applied to it.
            pageScroll.UpdateLayout();
            // Re-rendering does not move a page the reader has opened.
            pageScroll.ScrollToVerticalOffset(scroll);
            if (editing is not null)
                Find(pageScroll, editing)?.Focus();
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Depth-first search over the visual tree that returns the first TextBox whose Tag equals tag,
    /// or null if none matches. Other controls, such as a PasswordBox, are never matched.
    /// </summary>
    static FrameworkElement Find(DependencyObject from, string tag)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(from); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(from, i);
            if (child is TextBox box && box.Tag as string == tag) return box;
            if (Find(child, tag) is { } found) return found;
        }
        return null;
    }

    UIElement Heading(string title, params UIElement[] actions)
    {
        var row = Ui.Row(actions);
        // OfType skips the null entries that callers may pass.
        foreach (var button in actions.OfType<Button>()) button.Margin = new Thickness(8, 0, 0, 8);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return Ui.Below(Ui.Ends(Ui.Text(title, 26, "#ECF2F3", true), row), 10);
    }

    List<ReviewItem> Reviews()
    {
        var entries = store.VerifiedEntries();
        // The cache is used only when the store returned the very same entries object and it is
        // under a minute old. A new entries list rebuilds the cache at once.
        if (reviews is not null && ReferenceEquals(entries, reviewsOf) && DateTime.UtcNow - reviewsAt < TimeSpan.FromMinutes(1))
            return reviews;
        var limits = desk.Setup.Limits;
        DateTime start = FirstDay();
        var computed = desk.Rows(start, Today, Now, true);
        var items = new List<ReviewItem>();

        // Only flagged rows on days that are not closed become items.
        foreach (var row in computed.Where(r => r.Review && !desk.Closed(r.Day)))
        {
            var item = new ReviewItem { Row = row, Name = row.Name, Day = row.Day, Tone = "warn" };
            // Late minutes are departure minus shift end: an end of 17:00 and a departure of 17:45
            // give 45. The value is 0 when either time is missing and negative when the person
            // left before the end.
            int late = row.Departure.HasValue && row.End.HasValue ? (int)(row.Departure.Value - row.End.Value).TotalMinutes : 0;
            // The order of this chain sets priority: a row that needs a reason shows as that, even
            // if it also has pending extra time.
            if (row.NeedsReason)
            {
                item.Kind = "تعديل بلا سبب";
                item.Text = "عُدّل هذا اليوم دون سبب. اختر السبب.";
            }
            else if (row.PendingExtra) // three kinds, not one
            {
                var off = row.Status == "حضر دون وردية";
                var lateCheck = late > limits.LateCheckoutMinutes;
                // Attending without a shift comes first. Otherwise late minutes above the limit
                // mean a late checkout, and anything else is an early arrival. With a limit of 15
                // and 45 late minutes, the row is a late checkout in the "bad" tone.
                item.Kind = off ? "حضر دون وردية" : lateCheck ? "خروج متأخر" : "حضور مبكر";
                item.Tone = lateCheck || off ? "bad" : "warn";
                item.Text = off
                    ? "حضر " + Attendance.Time(row.Arrival) + " وانصرف " + Attendance.Time(row.Departure) + " دون وردية. " + Ui.Spell(row.Extra) + " لم تُحتسب."
                    : lateCheck
                        ? "دوامه ينتهي " + Attendance.Time(row.End) + " ومسح الخروج " + Attendance.Time(row.Departure) + ". الزيادة " + Ui.Spell(row.Extra) + " لم تُحتسب."
                        : "دوامه يبدأ " + Attendance.Time(row.Start) + " ومسح الدخول " + Attendance.Time(row.Arrival) + ". الزيادة " + Ui.Spell(row.Extra) + " لم تُحتسب.";
                var weekStart = Attendance.Week(row.Day);
                // This counts rows for the same person in the same week that carry the
                // late-checkout status. A count of 2 uses the "twice" wording; 3 or more prints
                // the number.
                int repeats = computed.Count(r => r.StaffId == row.StaffId && Attendance.Week(r.Day) == weekStart && r.Status == "خروج متأخر");
                if (lateCheck && repeats > 1)
                    item.Again = "تكرر الخروج المتأخر " + (repeats == 2 ? "مرتين" : repeats + " مرات") + " هذا الأسبوع.";
            }
            else if (row.Status == "لم يسجل الانصراف")
            {
                item.Kind = row.Status; item.Tone = "bad";
                item.Text = "حضر " + Attendance.Time(row.Arrival) + " ولم يمسح عند الخروج. لا يُحتسب اليوم حتى تقرر.";
            }
            else if (row.Status == "حضر دون وردية")
            {
                item.Kind = row.Status; item.Tone = "bad";
                item.Text = "حضر " + Attendance.Time(row.Arrival) + " ولا وردية له في هذا اليوم.";
            }
            else if (row.Status == "وقت غير صالح")
            {
                item.Kind = row.Status; item.Tone = "bad";
                item.Text = "الانصراف " + Attendance.Time(row.Departure) + " قبل الحضور " + Attendance.Time(row.Arrival) + ". صحّح الوقت.";
            }
            else if (row.Status == "بطاقة موقوفة عند المسح")
            {
                item.Kind = "بطاقة موقوفة"; item.Tone = "bad";
                item.Text = "سُجل هذا اليوم ببطاقة كانت موقوفة.";
            }
            else if (row.Repeats >= limits.RepeatReview)
            {
                item.Kind = "مسح مكرر";
                // The first scan plus its repeats: Repeats of 2 reads as 3 scans.
                item.Text = $"مسح {row.Repeats + 1} مرات متتالية. سُجلت المسحة الأولى فقط.";
            }
            else if (row.Status == "غادر مبكرًا")
            {
                item.Kind = row.Status;
                item.Text = "المطلوب " + Ui.Hours(row.Required) + "، والمحتسب " + Ui.Spell(row.Total) + ". خرج " + Attendance.Time(row.Departure) + ".";
            }
            else
            {
                item.Kind = row.Status;
                item.Text = ShiftText(row);
            }
            items.Add(item);
        }
        // The issue window starts at whichever is earlier, FirstDay or 60 days ago, and ends at
        // tomorrow.
        foreach (var issue in desk.Issues(start < Today.AddDays(-60) ? start : Today.AddDays(-60), Today.AddDays(1)))
        {
            // Card alerts are told apart from device alerts only by the opening words of the
            // message.
            var fraud = issue.Message.StartsWith("بطاقة غير") || issue.Message.StartsWith("محاولة") || issue.Message.StartsWith("بطاقتان");
            items.Add(new ReviewItem
            {
                IssueId = issue.Id,
                Day = issue.Day ?? Attendance.Local(issue.At).Date,
                Kind = fraud ? "تنبيه بطاقة" : "تنبيه الجهاز",
                Tone = fraud ? "bad" : "off",
                Name = "",
                Text = issue.Message + (issue.Message.Contains("·") ? "" : " · " + Attendance.Time(issue.At)),
            });
        }
        reviewsOf = entries;
        reviewsAt = DateTime.UtcNow;
        // Rows with a Row sort before device alerts, since false orders before true, and each
        // group is ordered newest day first. The result is also stored as the cache.
        return reviews = items.OrderBy(i => i.Row is null).ThenByDescending(i => i.Day).ToList();
    }

    UIElement ReviewPage()
    {
        var items = Reviews();
        int alerts = items.Count(i => i.Row is null);
        // The bulk chip appears only with more than one alert; a single alert uses its own button.
        var stack = Ui.Stack(Heading("تحتاج مراجعة", alerts > 1 ? Ui.Chip("تم الاطلاع على كل التنبيهات", false, () => Act(() =>
        {
            foreach (var item in items.Where(i => i.Row is null)) desk.Seen(item.IssueId!);
        }, "تمت مراجعة التنبيهات.")) : null));
        if (items.Count == 0)
        {
            stack.Children.Add(Ui.Card(Ui.Text("لا يوجد ما يحتاج قرارك.", 16, "#ABE3C9", false).With(t => t.TextAlignment = TextAlignment.Center), 24, "#153527", "#153527"));
            return stack;
        }
        stack.Children.Add(Ui.Below(Ui.Text($"عدد ما ينتظر قرارك: {items.Count}. لا يُحتسب أي وقت زائد نهائيًا قبل موافقتك.", 15, "#93A1A4", false), 12));
        // Because rows sort first, the 150 cap can hide alerts before it hides attendance rows.
        foreach (var item in items.Take(150))
        {
            var row = item.Row;
            var meta = Ui.Row(Ui.Pill(item.Kind, item.Tone),
                Ui.At(Ui.Text(item.Name, 16, "#ECF2F3", true), 0, 0, item.Name.Length > 0 ? 8 : 0, 0),
                Ui.Text(Attendance.Days[Attendance.DayIndex(item.Day)] + " " + Attendance.Date(item.Day), 15, "#93A1A4", false));
            var text = Ui.Stack(Ui.Below(meta, 4), Ui.Text(item.Text, 15, "#ECF2F3", false),
                item.Again is null ? null! : Ui.Text(item.Again, 14, "#F2BCC2", false));
            text.VerticalAlignment = VerticalAlignment.Center;
            // Wraps instead of growing past the screen, so the text keeps its
            // width when a card carries several buttons.
            var buttons = new WrapPanel { MaxWidth = 560, VerticalAlignment = VerticalAlignment.Center };
            // Every decision runs through Act, so a failure shows in the banner and the page
            // re-renders.
            void Decide(string label, Action action, string style = "Btn") => buttons.Children.Add(Ui.Button(label, () => Act(action), style));

            if (row is null) Decide("تم الاطلاع", () => desk.Seen(item.IssueId!), "Primary");
            else if (item.Kind == "تعديل بلا سبب")
                foreach (var reason in Ui.Reasons) Decide(reason, () =>
                {
                    GiveReason(row, reason);
                    Say("حُفظ سبب واحد لليوم كله.");
                }, "Btn");
            else if (row.PendingExtra)
            {
                Decide("عدم الاحتساب", () => Extra(row, false), "Primary");
                // Act runs inside Decide's own Act here. The inner Say offers undo for 30 seconds
                // and stays because the outer call passes no done text.
                Decide("احتساب " + Ui.Spell(row.Extra), () => Act(() =>
                {
                    Extra(row, true);
                    Say($"احتُسب {Ui.Spell(row.Extra)}. يظهر في الحسابات.", "warn", true);
                }), "Btn");
            }
            else if (row.Status == "لم يسجل الانصراف")
            {
                Decide("احتساب حتى " + Attendance.Time(row.End), () => CountUntilEnd(row), "Primary");
                // EditEntry sets the day-page state first, so Show renders the day page already on
                // this person and day.
                Decide("كتابة الوقت", () => { EditEntry(item, ""); Show("day"); }, "Btn");
                Decide("بلا احتساب", () => CountAsZero(row), "Btn");
            }
            else if (item.Kind == "وقت غير صالح") Decide("تعديل", () => { EditEntry(item, ""); Show("day"); }, "Primary");
            else
            {
                Decide("تم الاطلاع", () => desk.Change(Draft(row, "review", "seen")), "Primary");
                Decide("تعديل", () => { EditEntry(item, ""); Show("day"); });
            }
            stack.Children.Add(Ui.Card(Ui.Ends(text, buttons), 14, "#11171A", "#2C393B"));
        }
        if (items.Count > 150) stack.Children.Add(Ui.Text("يظهر أول 150. تظهر البقية بعد مراجعتها.", 14, "#EDD58F", false));
        return stack;
    }

    // Opens the day page on the item's day and person, where the time is typed.
    void EditEntry(ReviewItem item, string field)
    {
        dayMode = "day";
        dayPicked = item.Day;
        week = Attendance.Week(item.Day);
        // An alert without a row leaves no person selected.
        dayStaff = item.Row?.StaffId;
    }

    /// <summary>
    /// Each Plan and its People list are new, so editing a draft does not change the saved plans.
    /// </summary>
    static List<Plan> Copy(List<Plan> plans) => plans.Select(p =>
        new Plan { Name = p.Name, Start = p.Start, Places = p.Places, FixedMinutes = p.FixedMinutes, People = p.People.ToList() }).ToList();

    /// <summary>
    /// Two lists count as equal when their JSON forms match, which includes the order of plans and
    /// of people.
    /// </summary>
    static bool Same(List<Plan> a, List<Plan> b) =>
        System.Text.Json.JsonSerializer.Serialize(a) == System.Text.Json.JsonSerializer.Serialize(b);

    /// <summary>
    /// If several boards share a date, the last one wins. With no board, an empty list is returned.
    /// </summary>
    List<Plan> SavedPlans(Setup setup, DateTime day) => setup.Boards.LastOrDefault(b => b.Day.Date == day.Date)?.Plans ?? new();

    /// <summary>
    /// An unsaved draft for the day takes precedence over the saved board. The lookup uses the day
    /// value exactly as passed.
    /// </summary>
    List<Plan> Plans(Setup setup, DateTime day) =>
        planDrafts.TryGetValue(day, out var draft) ? draft : SavedPlans(setup, day);

    /// <summary>
    /// Each plan is floored at zero so an overfilled plan does not cancel another's vacancy: 3
    /// places with 1 person gives 2, and 2 places with 4 people gives 0, for a total of 2.
    /// </summary>
    static int Free(IEnumerable<Plan> plans) => plans.Sum(p => Math.Max(0, p.Places - p.People.Count));
}
