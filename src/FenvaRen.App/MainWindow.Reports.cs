/*
 * Builds the attendance report pages and their Excel exports. DayPage turns the current view mode
 * into a date span through DaySpan, loads rows from desk.Rows and draws them as a grid. MonthPage
 * groups the month's rows per staff member into totals and lets the month be closed or reopened.
 * Every chip and button handler changes the view-state fields and then calls Render, so the page
 * is rebuilt from those fields each time. Each export hands a fill callback to SaveExcel, which
 * asks for a file, builds a right-to-left sheet and saves it inside Act.
 */
namespace FenvaRen.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;

internal sealed partial class MainWindow : Window
{
  /// <summary>
  /// Caps how many rows DayPage draws. ExportRows still receives the full list, so the Excel file
  /// holds every row.
  /// </summary>
  private const int MostRows = 250;
  /// <summary>
  /// Anchor day for the day view. The week handlers set it to the week's first day, and DaySpan
  /// derives the week from it.
  /// </summary>
  private DateTime dayPicked = DateTime.Today;
  /// <summary>
  /// rangeFrom and rangeTo are read only in "range" mode. They are seeded from the current span
  /// when that mode is chosen.
  /// </summary>
  private DateTime rangeFrom;
  private DateTime rangeTo;
  private DateTime monthShown;
  /// <summary>
  /// Staff filter for DayPage, where null means every person.
  /// </summary>
  private string? dayStaff;
  /// <summary>
  /// Shows the manual-entry card, which only appears in day mode. AddManual clears it once an
  /// arrival is added.
  /// </summary>
  private bool adding;
  private readonly Storage store;
  private readonly StationClock clock;
  private readonly AppUpdates updates;
  private readonly Scanner scanner;
  private readonly Desk desk;
  private readonly bool demo;
  private RawReader? reader;
  private string? readerProblem;
  private ToastWindow? toast;
  private DateTimeOffset until;
  private DateTimeOffset nextPresence;
  private Grid scanView = null!, loginView = null!, adminView = null!;
  private int wrong;
  private DateTime lockedUntil;
  private bool signedIn;
  private string message = "سجل المدير بالكود لتسجيل الحضور.", messageTone = "";
  private bool canUndo, pending, rendering;
  private DateTime messageUntil, renderedMinute;
  private int beat;
  private volatile bool broken;
  private string confirm = "";
  private List<ReviewItem>? reviews;
  private object? reviewsOf;
  private DateTime reviewsAt;
  private DateTime planDay, week;
  private int planPick;
  private string? restoring, staffPicked;
  private string? linking;
  private DateTime linkingUntil;
  private bool codeOpen;
  private int ruleDays;
  private DateTime exceptionFrom, exceptionTo;
  private DateTime lastWeekSeen;
  private (string StaffId, DateTime Day)? picked;

  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

  /// <summary>
  /// Returns an inclusive first and last day for the current mode. Week mode gives the week start
  /// of dayPicked plus six days, so seven days in all. "all" runs from FirstDay to Today. Day mode,
  /// and any unrecognised mode value, gives the single day dayPicked.
  /// </summary>
  private (DateTime First, DateTime Last) DaySpan()
  {
    var first = Attendance.Week(this.dayPicked);
    if (this.dayMode == "week") return (first, first.AddDays(6));
    if (this.dayMode == "range") return (this.rangeFrom, this.rangeTo);
    if (this.dayMode == "all") return (this.FirstDay(), this.Today);
    return (this.dayPicked, this.dayPicked);
  }

  /// <summary>
  /// Earliest Effective date among staff. DefaultIfEmpty supplies Today when there are no staff, so
  /// Min does not throw on an empty sequence.
  /// </summary>
  private DateTime FirstDay() => this.desk.Setup.Staff.Select(s => s.Effective.Date).DefaultIfEmpty(this.Today).Min();

  private UIElement DateStep(string label, DateTime value, Action<DateTime> set)
  {
    // Both lambdas capture the value shown at render time, so each click moves exactly one day
    // from what is displayed before re-rendering.
    var box = Ui.Stepper(Attendance.Date(value) + " " + value.Year, () => { set(value.AddDays(-1)); this.Render(); }, () => { set(value.AddDays(1)); this.Render(); }, 140);
    return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { Ui.At(Ui.Text(label, 15, "#93A1A4"), 0, 0, 8, 8), box } };
  }

  private UIElement DayPage()
  {
    var (fromDay, toDay) = this.DaySpan();
    // Newest day comes first. Rows without a Start are mapped to MaxValue, so within a day they
    // sort after every timed row, then by name.
    var rows = this.desk.Rows(fromDay, toDay, this.Now, true)
      .Where(r => this.dayStaff == null || r.StaffId == this.dayStaff)
      .OrderByDescending(r => r.Day)
      .ThenBy(r => r.Start ?? DateTimeOffset.MaxValue)
      .ThenBy(r => r.Name)
      .ToList();

    var page = Ui.Stack(this.Heading(
      this.dayMode == "day" ? "جدول " + Ui.Day(this.dayPicked) + " " + Attendance.Months[this.dayPicked.Month - 1] : "جدول الحضور",
      Ui.Chip("عرض الأسبوع", false, () =>
      {
        this.dayMode = "week";
        this.dayPicked = this.week;
        this.Render();
      }),
      Ui.Button("إضافة حضور يدويًا", () => { this.adding = !this.adding; this.Render(); }, "Btn"),
      Ui.Button("تصدير Excel", () => this.ExportRows(rows), "Btn")));

    // Steps back seven days and snaps to that week's start, switching to week mode on the earlier
    // week.
    var days = Ui.Row(Ui.Chip("السابق", false, () => { this.week = Attendance.Week(this.week.AddDays(-7)); this.dayPicked = this.week; this.dayMode = "week"; this.Render(); }));
    var first = Attendance.Week(this.dayPicked);
    for (var offset = 0; offset < 7; offset++)
    {
      var d = first.AddDays(offset);
      // Days only increase in this loop, so the first future day ends it and future days get no
      // chip.
      if (d > this.Today) break;
      days.Children.Add(Ui.Chip((d == this.Today ? "اليوم، " : "") + Ui.Day(d), this.dayMode == "day" && d == this.dayPicked, () => { this.dayMode = "day"; this.dayPicked = d; this.week = Attendance.Week(d); this.Render(); }));
    }

    // Offered only when the next week has already begun. For example, with first on the 1st and
    // Today on the 8th, 1 + 7 = 8 ≤ 8, so the chip is shown.
    if (first.AddDays(7) <= this.Today) days.Children.Add(Ui.Chip("التالي", false, () => { this.week = Attendance.Week(this.dayPicked).AddDays(7); this.dayPicked = this.week; this.dayMode = "week"; this.Render(); }));
    days.Children.Add(Ui.Chip("كل الأسبوع", this.dayMode == "week", () => { this.week = Attendance.Week(this.dayPicked); this.dayPicked = this.week; this.dayMode = "week"; this.Render(); }));
    // Seeds the range from the span currently shown, so switching to range mode keeps the same
    // dates on screen.
    days.Children.Add(Ui.Chip("فترة", this.dayMode == "range", () => { (this.rangeFrom, this.rangeTo) = this.DaySpan(); this.dayMode = "range"; this.Render(); }));
    days.Children.Add(Ui.Chip("كل الأيام", this.dayMode == "all", () => { this.dayMode = "all"; this.Render(); }));
    page.Children.Add(days);
    if (this.dayMode == "range") page.Children.Add(Ui.Row(DateStep("من", this.rangeFrom, value => this.rangeFrom = value), DateStep("إلى", this.rangeTo, value => this.rangeTo = value)));

    // Lists people as of the span's last day who had started by its first day.
    var people = this.desk.People(toDay).Where(p => this.desk.StartedBy(p, this.DaySpan().First)).ToList();
    var who = Ui.Row(Ui.At(Ui.Text("الموظف", 15, "#93A1A4"), 0, 0, 10, 8), Ui.Chip("الكل", this.dayStaff == null, () => { this.dayStaff = null; this.Render(); }));
    foreach (var person in people) who.Children.Add(Ui.Chip(person.Name, this.dayStaff == person.Id, () => { this.dayStaff = person.Id; this.Render(); }));
    // The present count is out of all rows except those with the rest-day and leave statuses.
    if (this.dayMode == "day") who.Children.Add(Ui.At(Ui.Text($"حضر {rows.Count(r => r.Present)} من {rows.Count(r => r.Status != "يوم راحة" && r.Status != "إجازة")}", 15, "#93A1A4"), 6, 0, 0, 8));
    page.Children.Add(who);
    if (this.adding && this.dayMode == "day") page.Children.Add(this.AddManual(rows));

    var table = new Grid { Background = Ui.Brush("#11171A") };
    // Eight columns, one per heading. A width of 0 becomes Auto, and the other values are star
    // ratios.
    foreach (var width in new[] { 1.1, 1.2, 1.0, 0.0, 0.0, 0.8, 2.2, 0.0 })
      table.ColumnDefinitions.Add(new ColumnDefinition { Width = width == 0 ? GridLength.Auto : new(width, GridUnitType.Star) });
    // line is the grid row that Cell writes into. Line must be called first to add that row
    // definition. Row 0 holds the headings.
    var line = 0;
    Line();
    var headings = new[] { "اليوم", "الموظف", "المطلوب", "الحضور", "الانصراف", "الفرق", "الحالة", "الإجراء" };
    for (var i = 0; i < headings.Length; i++) Cell(Ui.Text(headings[i], 14, "#93A1A4"), i, 1);

    // Takes only the first MostRows of the sorted list, which are the newest days.
    foreach (var r in rows.Take(MostRows))
    {
      line++;
      Line();
      Cell(Ui.Text(this.dayMode == "day" || this.dayMode == "week" ? Ui.Day(r.Day) : Attendance.Date(r.Day), 15, "#93A1A4"), 0, 1);
      Cell(Ui.Text(r.Name, 15, "#ECF2F3", true), 1, 1);
      Cell(Ui.Text(r.Required == 0 ? "—" : Ui.Hours(r.Required), 15, "#ECF2F3"), 2, 1);
      Cell(this.TimeCell(r, true, false), 3, 1);
      Cell(this.TimeCell(r, false, false), 4, 1);
      // The difference is shown only for Included rows. Other rows get a grey dash.
      var difference = Ui.Number(r.Included ? Attendance.Difference(r.Difference) : "—", 15, r.Included ? Tone(r) : "#93A1A4", true);
      difference.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      Cell(difference, 5, 1);
      var pills = Ui.Row();
      foreach (var pill in Pills(r)) pills.Children.Add(Ui.At(pill, 0, 3, 6, 3));
      var status = Ui.Stack(pills);
      var detail = EditText(r);
      if (detail.Length > 0) status.Children.Add(Ui.Text(detail, 14, "#EDD58F"));
      status.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      Cell(status, 6, 1);
      var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
      foreach (var action in Actions(r, true)) { action.Margin = new(0, 3, 6, 3); actions.Children.Add(action); }
      Cell(actions, 7, 1);
      // A row needing a reason takes a second grid row: its reason chips span all 8 columns, so
      // line advances twice for that record.
      if (r.NeedsReason)
      {
        line++;
        Line();
        var picker = Ui.Row(Ui.At(Ui.Text("ما سبب التعديل؟", 15, "#EDD58F"), 0, 0, 10, 8));
        foreach (var reason in Ui.Reasons) picker.Children.Add(Ui.Chip(reason, false, () => { this.GiveReason(r, reason); }));
        Cell(picker, 0, 8);
      }
    }
    // With no rows, one message spanning all columns replaces the data rows.
    if (rows.Count == 0) { line++; Line(); Cell(Ui.Text("لا توجد سجلات.", 15, "#93A1A4"), 0, 8); }
    page.Children.Add(new Border { BorderBrush = Ui.Brush("#2C393B"), BorderThickness = new(1), Margin = new(0, 0, 0, 10), Child = table });
    if (rows.Count > MostRows) page.Children.Add(Ui.Below(Ui.Text($"يظهر أحدث {MostRows} سجل من {rows.Count}. ملف Excel يحتوي عليها كلها.", 14, "#EDD58F"), 8));
    page.Children.Add(Ui.Text("اكتب الوقت مباشرة في الجدول، مثل «6:05 م» أو «18:05»، ثم Enter. كل تعديل يحتفظ بالوقت الأصلي والسبب.", 14, "#93A1A4"));
    return page;

    void Line() => table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    // Places an element in the current line at the given column and column span.
    void Cell(UIElement element, int column, int span)
    {
      Grid.SetRow(element, line);
      Grid.SetColumn(element, column);
      Grid.SetColumnSpan(element, span);
      table.Children.Add(element);
    }
  }

  /// <summary>
  /// Offers a chip for each row not marked Present. A click sends one Change holding two drafts, a
  /// "delete" draft and then an "arrival" draft. The arrival time is the row's existing Start or
  /// Attendance.At(row.Day, 720), written in round-trip "O" format.
  /// </summary>
  private UIElement AddManual(List<DayRow> rows)
  {
    var truth = Ui.Row(Ui.At(Ui.Text(Ui.Day(this.dayPicked) + "، من حضر دون مسح؟", 15, "#ECF2F3"), 0, 0, 12, 8));
    var people = rows.Where(r => !r.Present).ToList();
    foreach (var row in people) truth.Children.Add(Ui.Chip(row.Name, false, () =>
    {
      // Cleared before Act, so the card is gone when the page re-renders.
      this.adding = false;
      var start = row.Start ?? Attendance.At(row.Day, 720);
      this.Act(() => this.desk.Change(new[]
      {
        this.Draft(row, "delete", "no", "بإذن المدير", null),
        this.Draft(row, "arrival", start.ToString("O"), null, "—"),
      }), "أُضيف حضور " + row.Name + " " + Attendance.Time(start) + ". عدّل الوقت إذا لزم واختر السبب.", true);
    }));
    if (people.Count == 0) truth.Children.Add(Ui.Text("كل الموظفين لهم سجل في هذا اليوم.", 15, "#93A1A4"));
    return Ui.Card(truth, 14, "#11171A", "#2C393B");
  }

  /// <summary>
  /// last is the month's final day. ended clamps it to Today: with monthShown on 1 March and Today
  /// on 10 March, last is 31 March and rows cover 1–10 March. A month starting after Today gets an
  /// empty list and no query.
  /// </summary>
  private UIElement MonthPage()
  {
    var first = this.monthShown;
    var last = first.AddMonths(1).AddDays(-1);
    var ended = last < this.Today ? last : this.Today;
    var rows = first > this.Today
      ? new List<DayRow>()
      : this.desk.Rows(first, ended, this.Now, true);

    var page = Ui.Stack(
      this.Heading(
        "ملخص " + Attendance.Months[first.Month - 1] + " " + first.Year,
        Ui.Chip("الشهر السابق", false, () => { this.monthShown = first.AddMonths(-1); this.Render(); }),
        Ui.Chip("هذا الشهر", first.Year == this.Today.Year && first.Month == this.Today.Month, () => { this.monthShown = new DateTime(this.Today.Year, this.Today.Month, 1); this.Render(); }),
        first.AddMonths(1) <= this.Today
          ? Ui.Chip("الشهر التالي", false, () => { this.monthShown = first.AddMonths(1); this.Render(); })
          : null,
        Ui.Button("تصدير Excel", () => this.SaveExcel("ملخص " + Attendance.Months[first.Month - 1] + " " + first.Year, sheet =>
        {
          sheet.Cell(1, 1).Value = "الموظف";
          sheet.Cell(1, 1).Style.Font.Bold = true;
          for (var i = 0; i < Attendance.Totals.Length; i++)
          {
            sheet.Cell(1, i + 2).Value = Attendance.Totals[i];
            sheet.Cell(1, i + 2).Style.Font.Bold = true;
          }

          var number = 2;
          // One sheet row per StaffId, named after the group's last row. The Summary values are
          // written in the same order as the on-screen table columns.
          foreach (var person in rows.GroupBy(r => r.StaffId))
          {
            var r = person.ToList();
            var s = Summary(r);
            sheet.Cell(number, 1).Value = r.Last().Name;
            sheet.Cell(number, 2).Value = s[3];
            sheet.Cell(number, 3).Value = s[4];
            sheet.Cell(number, 4).Value = s[1];
            sheet.Cell(number, 5).Value = s[0];
            sheet.Cell(number, 6).Value = s[2];
            // Lateness sums only rows that pass Counted, matching the on-screen column.
            sheet.Cell(number, 7).Value = Attendance.Duration(r.Where(Counted).Sum(x => x.Lateness));
            // Highlights a person's whole row when any of their rows is under Review.
            if (r.Any(x => x.Review)) sheet.Range(number, 1, number, 7).Style.Fill.BackgroundColor = XLColor.LightYellow;
            number++;
          }
        }, rows.Any(r => r.Review)),
          "Btn")));
    page.Children.Add(Ui.Below(Ui.Text($"من يوم 1 إلى يوم {ended.Day}. الأصفر زيادة لم توافق عليها بعد. لا يُخصم أي مبلغ تلقائيًا.", 15, "#93A1A4"), 12));

    var table = new Grid { Background = Ui.Brush("#11171A") };
    var names = new[] { "الموظف", "أيام الحضور", "الغياب", "المطلوب", "مجموع الساعات", "الفرق", "تأخير" };
    // Seven equal-width star columns, one per heading.
    foreach (var _ in names) table.ColumnDefinitions.Add(new ColumnDefinition());

    Line(0, names, null);
    var row = 1;
    foreach (var person in rows.GroupBy(r => r.StaffId))
    {
      var r = person.ToList();
      var s = Summary(r);
      var lateness = r.Where(Counted).Sum(x => x.Lateness);
      Line(row++, new[] { r.Last().Name, s[3], s[4], s[1], s[0], s[2], Attendance.Duration(lateness) }, SumTone(r));
    }

    page.Children.Add(new Border { BorderBrush = Ui.Brush("#2C393B"), BorderThickness = new(1), Margin = new(0, 0, 0, 14), Child = table });

    // A closed month shows only the reopen controls and returns early, so the close button is
    // never added for it.
    if (this.desk.Closed(first))
    {
      var reopening = new TextBox { Width = 360, Margin = new(0, 0, 8, 8), Tag = "why" };
      page.Children.Add(Ui.Note("الشهر مقفل ولا تتغير أرقامه.", "ok"));
      page.Children.Add(Ui.Row(Ui.At(Ui.Text("سبب إعادة الفتح", 15, "#93A1A4"), 0, 0, 8, 8), reopening,
        Ui.Button("إعادة فتح الشهر", () =>
        {
          // A blank or whitespace-only reason is refused before Seal is called with false.
          if (reopening.Text.Trim().Length == 0) { this.Say("أدخل سبب إعادة الفتح."); this.Render(); return; }
          this.Act(() => this.desk.Seal(first, false, reopening.Text), "أُعيد فتح الشهر.");
        }, "Danger")));
      return page;
    }

    // Counts open reviews across the whole month, up to last rather than ended.
    var open = this.Reviews().Count(x => x.Day >= first && x.Day <= last);
    var note = this.Today <= last ? "يُقفل بعد انتهاء الشهر." : open > 0 ? $"راجع ما في «تحتاج مراجعة» أولًا. المتبقي: {open}." : "كل السجلات مراجعة.";
    var close = this.Twice("close", "إقفال الشهر", "تأكيد الإقفال", () =>
    {
      // Repeats the button's conditions, so the action does nothing before the month ends or when
      // there are no rows.
      if (this.Today <= last || rows.Count == 0) return;
      this.Act(() => this.desk.Seal(first, true), "أُقفل الشهر.");
    }, "Primary");
    // Enabled only once the month is over, nothing is left to review and at least one row exists.
    close.IsEnabled = this.Today > last && open == 0 && rows.Count > 0;
    page.Children.Add(Ui.Row(close, Ui.At(Ui.Text(note, 15, "#93A1A4"), 4, 0, 0, 8)));
    return page;

    // Adds one auto-height row and a padded border cell per value. Index 0 is the heading row with
    // smaller grey text, and only data rows pass true for the name cell. A non-null tone fills the
    // cell's background.
    void Line(int index, string[] cells, string? tone)
    {
      table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      for (var i = 0; i < cells.Length; i++)
      {
        var cell = new Border
        {
          Background = tone == null ? null : Ui.Brush(tone),
          Padding = new(12, 10, 12, 10),
          Child = Ui.Text(cells[i], index == 0 ? 14 : 15, index == 0 ? "#93A1A4" : "#ECF2F3", index > 0 && i == 0),
        };
        Grid.SetRow(cell, index);
        Grid.SetColumn(cell, i);
        table.Children.Add(cell);
      }
    }
  }

  /// <summary>
  /// Returns without doing anything if the dialog is cancelled, since ShowDialog then gives false
  /// or null. The workbook is built, filled and saved inside Act, and the using statement disposes
  /// it.
  /// </summary>
  private void SaveExcel(string name, Action<IXLWorksheet> fill, bool provisional)
  {
    var chooser = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = name + ".xlsx" };
    if (chooser.ShowDialog(this) != true) return;
    this.Act(() =>
    {
      using var book = new XLWorkbook();
      var sheet = book.AddWorksheet("الحضور");
      sheet.RightToLeft = true;
      fill(sheet);
      // When provisional, puts the note two rows below the last used row, leaving one empty row
      // between.
      if (provisional) sheet.Cell(sheet.LastRowUsed()!.RowNumber() + 2, 1).Value = "أرقام مؤقتة: بها ما ينتظر قرار المدير، ولا تُستخدم للأجور.";
      // Sizes used columns to their content, kept between widths 8 and 40.
      sheet.ColumnsUsed().AdjustToContents(8, 40);
      sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
      sheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
      // Prints one page wide, with a height of 0 leaving the page count down the sheet open.
      sheet.PageSetup.FitToPages(1, 0);
      book.SaveAs(chooser.FileName);
    }, "حُفظ ملف Excel.", false);
  }

  /// <summary>
  /// Column A holds the labels: rows 1–2 are headers, rows 3–9 the seven days and rows from 10 the
  /// totals. Each person gets three columns starting at 2 + person × 3, so person 0 uses B–D and
  /// person 1 uses E–G.
  /// </summary>
  private void ExportWeek(List<DayRow> rows, List<Staff> people)
  {
    this.SaveExcel("أسبوع الحضور " + this.week.ToString("yyyy-MM-dd"), sheet =>
    {
      sheet.Cell(1, 1).Value = "اليوم";
      sheet.Range(1, 1, 2, 1).Merge();
      for (var day = 0; day < 7; day++) sheet.Cell(3 + day, 1).Value = Attendance.Days[day] + " " + Attendance.Date(this.week.AddDays(day));
      for (var total = 0; total < TotalNames.Length; total++) sheet.Cell(10 + total, 1).Value = TotalNames[total];
      for (var person = 0; person < people.Count; person++)
      {
        var column = 2 + person * 3;
        var tone = Ui.Hue(people[person].Color);
        sheet.Range(1, column, 1, column + 2).Merge();
        sheet.Cell(1, column).Value = people[person].Name;
        sheet.Cell(2, column).Value = "حضور";
        sheet.Cell(2, column + 1).Value = "انصراف";
        sheet.Cell(2, column + 2).Value = "الفرق";
        var head = sheet.Range(1, column, 2, column + 2).Style;
        head.Fill.BackgroundColor = XLColor.FromHtml(tone.Hex);
        head.Font.FontColor = XLColor.White;
        for (var day = 0; day < 7; day++)
        {
          // Looks up one row per day and person. When none exists, that day's cells are left
          // empty.
          var entry = rows.FirstOrDefault(r => r.Day == this.week.AddDays(day) && r.StaffId == people[person].Id);
          if (entry == null) continue;
          sheet.Cell(3 + day, column).Value = entry.Arrival is null ? "" : Attendance.Time(entry.Arrival);
          sheet.Cell(3 + day, column + 1).Value = entry.Departure is null ? "" : Attendance.Time(entry.Departure);
          sheet.Cell(3 + day, column + 2).Value = Short(entry);
          if (entry.PendingExtra) sheet.Cell(3 + day, column + 2).Style.Fill.BackgroundColor = XLColor.LightYellow;
          // Puts the edit details as an Excel comment on the arrival cell.
          if (entry.Edited) sheet.Cell(3 + day, column).GetComment().AddText(EditText(entry));
        }
        var summary = Summary(rows.Where(r => r.StaffId == people[person].Id).ToList());
        // Each total is merged across the person's three columns.
        for (var i = 0; i < summary.Length; i++) { sheet.Range(10 + i, column, 10 + i, column + 2).Merge(); sheet.Cell(10 + i, column).Value = summary[i]; }
      }

      // Borders and centring cover rows 1–14, with rows 10–14 set in bold.
      var block = sheet.Range(1, 1, 14, 1 + people.Count * 3).Style;
      block.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      block.Border.InsideBorder = block.Border.OutsideBorder = XLBorderStyleValues.Thin;
      sheet.Range(10, 1, 14, 1 + people.Count * 3).Style.Font.Bold = true;
      // Keeps the two header rows and the day column in view while scrolling.
      sheet.SheetView.Freeze(2, 1);
    }, rows.Any(r => r.Review));
  }

  /// <summary>
  /// Writes one sheet row per DayRow with no cap. Total and difference show a dash for rows that
  /// are not Included.
  /// </summary>
  private void ExportRows(List<DayRow> rows)
  {
    this.SaveExcel("الحضور", sheet =>
    {
      var labels = new[] { "اليوم", "الموظف", "المطلوب", "الحضور", "الانصراف", "مجموع الساعات", "الفرق", "الحالة", "الحضور الأصلي", "الانصراف الأصلي", "السبب", "من عدّل" };
      for (var i = 0; i < labels.Length; i++) sheet.Cell(1, i + 1).Value = labels[i];
      sheet.Row(1).Style.Font.Bold = true;
      for (var offset = 0; offset < rows.Count; offset++)
      {
        var r = rows[offset];
        var cells = new[] { r.Day.ToString("yyyy-MM-dd"), r.Name, Attendance.Duration(r.Required), Attendance.Time(r.Arrival), Attendance.Time(r.Departure), r.Included ? Attendance.Duration(r.Total) : "—", r.Included ? Attendance.Difference(r.Difference) : "—", r.Status, Attendance.Time(r.OriginalArrival), Attendance.Time(r.OriginalDeparture), r.Reason ?? "", r.Author ?? "" };
        for (var i = 0; i < cells.Length; i++) sheet.Cell(offset + 2, i + 1).Value = cells[i];
        // Column 7 is the difference, highlighted when the row has extra time still pending.
        if (r.PendingExtra) sheet.Cell(offset + 2, 7).Style.Fill.BackgroundColor = XLColor.LightYellow;
      }
      // Keeps the label row in view while scrolling.
      sheet.SheetView.FreezeRows(1);
    }, rows.Any(r => r.Review));
  }
}
