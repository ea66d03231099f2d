/*
 * Builds three settings tabs of the main window (hours rules, guard limits, device) and a few row
 * helpers used by week summaries. Each tab is rebuilt from desk.Setup on every Render. Half-filled
 * forms live in window fields (ruleDays, ruleMinutes, ruleWho, exception*, restoring), so choices
 * survive redraws. Setup edits go through Act with a delegate that takes desk.Setup, mutates it
 * and passes it to desk.Save: ChangeRules does this for rules and Put for limits. Backups and the
 * admin password go through store, and picking a backup file only sets restoring, so the next
 * Render turns the password card into a restore form.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace FenvaRen.App
{
    internal sealed partial class MainWindow : Window
    {
        // HOURS: how someone's working hours are set, and in which order they win.
        // 1. a plain day rule, for one person, one group or everyone.
        // 2. an exception on a date: leave, a rest day, or a one-off with different hours.
        private UIElement HoursTab()
        {
            // The setup is read once per draw. Each card's handlers close over rule.Id and look
            // the rule up again in the list handed to ChangeRules, not in this snapshot.
            Setup setup = desk.Setup;
            StackPanel panel = Ui.Stack(Ui.Below(Ui.Text("قواعد الساعات", 18, "#ECF2F3", true), 8));
            // Weekly rules are the ones with no end date (Through null). Deleted rules stay in the
            // list with Hidden set, so this filter must skip them.
            foreach (Rule rule in setup.Rules.Where(r => !r.Hidden && r.Through == null))
            {
                // Live decides whether the switch is drawn on. Turning it off ends the rule
                // through EndRule, and turning it on sets Enabled and clears RetireOn.
                bool on = Live(rule);
                TextBlock text = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                // Builds the sentence "who, on which days, work how long" from runs. Values are
                // strong and joining words are plain, and each run gets a trailing space.
                Action<string, bool> word = delegate(string value, bool strong)
                {
                    text.Inlines.Add(new Run(value + " ") { Foreground = Ui.Brush(strong ? "#ECF2F3" : "#93A1A4"), FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal });
                };
                word(WhoName(setup, rule.StaffId, rule.GroupMinutes), true);
                word("في", false);
                word(DayNames(rule.Days), true);
                word("يعملون", false);
                word(Ui.Hours(rule.Minutes), true);
                // The delete action first ends the rule with EndRule and then sets Hidden, so a
                // deleted rule is both ended and kept out of every list here. It is keyed by rule
                // id so each card has its own button state.
                Button del = Twice("rule" + rule.Id, "حذف", "تأكيد الحذف", delegate { ChangeRules(delegate(List<Rule> rules) { Rule r = rules.First(x => x.Id == rule.Id); EndRule(r); r.Hidden = true; }, "حُذفت القاعدة."); }, "Danger");
                del.Margin = new Thickness(10, 0, 0, 0);
                // The switch handler compares v with the state drawn at render time and does
                // nothing when they match, so only a real change reaches ChangeRules.
                panel.Children.Add(Ui.Card(Ui.Ends(text, new StackPanel { Orientation = Orientation.Horizontal, Children = { Ui.Switch(on, delegate(bool v) { if (v != on) ChangeRules(delegate(List<Rule> rules) { Rule r = rules.First(x => x.Id == rule.Id); if (v) { r.Enabled = true; r.RetireOn = null; } else EndRule(r); }, null); }, "تشغيل القاعدة"), del } }), 14, "#11171A", "#2C393B"));
            }

            WrapPanel dayHours = Ui.Row();
            // Hour chips store minutes: picking 9 sets ruleMinutes to 540. A chip is shown as
            // selected only when ruleMinutes equals its hours times 60 exactly.
            int[] presets = new int[] { 6, 8, 9, 10, 11, 12 };
            for (int i = 0; i < presets.Length; i++)
            {
                int h = presets[i];
                dayHours.Children.Add(Ui.Chip(h.ToString(), ruleMinutes == h * 60, delegate { ruleMinutes = h * 60; Render(); }));
            }
            WrapPanel dayPick = Ui.Row();
            for (int i = 0; i < 7; i++)
            {
                // ruleDays is a seven-bit mask with one bit per entry of Attendance.Days. The chip
                // at index 2 flips bit value 4 with XOR, so a second click restores the mask.
                int bit = 1 << i;
                dayPick.Children.Add(Ui.Chip(Attendance.Days[i], (ruleDays & bit) != 0, delegate { ruleDays ^= bit; Render(); }));
            }
            // The draft exists only to resolve the target and detect a clash. The saved rule is
            // built afresh from the fields when the button is pressed.
            Rule draft = new Rule { Days = ruleDays, Minutes = ruleMinutes, From = Today };
            Aim(draft, ruleWho);
            // A clash is an open, visible rule for exactly the same target (equal StaffId and
            // GroupMinutes) that shares a day bit. For example, masks 3 and 6 overlap on bit value
            // 2, and the note names only those shared days.
            Rule clash = setup.Rules.FirstOrDefault(r => !r.Hidden && r.Through == null && (r.Days & draft.Days) != 0
                && r.StaffId == draft.StaffId && r.GroupMinutes == draft.GroupMinutes);
            string preview = ruleDays == 0 ? "اختر يومًا واحدًا على الأقل." : WhoName(setup, draft.StaffId, draft.GroupMinutes) + " في " + DayNames(ruleDays) + " يعملون " + Ui.Hours(ruleMinutes) + ".";
            Button save = Ui.Button("حفظ القاعدة", delegate
            {
                // Repeats the empty-mask check even though the button is disabled when ruleDays is
                // 0.
                if (ruleDays == 0) { Say("اختر يومًا واحدًا على الأقل.", "bad"); Render(); return; }
                // New weekly rules always start at Today.
                ChangeRules(delegate(List<Rule> rules) { rules.Add(new Rule { Days = ruleDays, Minutes = ruleMinutes, From = Today, StaffId = draft.StaffId, GroupMinutes = draft.GroupMinutes }); }, "أُضيفت القاعدة.");
            }, "Primary"); save.IsEnabled = ruleDays != 0;
            panel.Children.Add(Ui.Card(Ui.Stack(Ui.Below(Ui.Text("إضافة قاعدة", 18, "#ECF2F3", true), 12), Group("1. من؟", WhoChips(ruleWho, delegate(string v) { ruleWho = v; })),
                Group("2. متى؟", dayPick), Group("3. كم ساعة؟", dayHours), clash == null ? null : Ui.Note("تتعارض مع قاعدة " + DayNames(clash.Days & draft.Days) + " " + Ui.Hours(clash.Minutes) + ". الأحدث هي التي تسري.", "warn"), Ui.Row(save, Ui.At(Ui.Text(preview, 15, "#ECF2F3"), 4, 0, 0, 8))), 18, "#11171A", "#1AA697"));

            panel.Children.Add(Ui.At(Ui.Text("استثناءات بتاريخ", 18, "#ECF2F3", true), 0, 8, 0, 8));
            // Dated exceptions are the visible rules with Through set, listed newest start first.
            foreach (Rule rule in setup.Rules.Where(r => !r.Hidden && r.Through != null).OrderByDescending(r => r.From))
            {
                // When Through falls on the same date as From, a single date is shown; otherwise
                // the label shows a from–to range.
                string when = rule.Through.Value.Date == rule.From.Date ? Attendance.Date(rule.From) : Attendance.Date(rule.From) + " إلى " + Attendance.Date(rule.Through.Value);
                // Leave takes precedence in the label. A non-leave exception with zero minutes
                // reads as rest, and any other shows its hours.
                string did = rule.Leave ? "إجازة" : rule.Minutes == 0 ? "راحة" : Ui.Hours(rule.Minutes);
                Button del = Twice("rule" + rule.Id, "حذف", "تأكيد الحذف", delegate { ChangeRules(delegate(List<Rule> rules) { Rule r = rules.First(x => x.Id == rule.Id); EndRule(r); r.Hidden = true; }, "حُذف الاستثناء."); }, "Danger");
                del.Margin = new Thickness(0);
                panel.Children.Add(Ui.Card(Ui.Ends(Ui.Text(WhoName(setup, rule.StaffId, rule.GroupMinutes) + " · " + when + " · " + did, 15, Live(rule) ? "#ECF2F3" : "#93A1A4"), del), 14, "#11171A", "#2C393B"));
            }
            // On the first draw the range defaults to today–today. Later draws keep whatever dates
            // were picked.
            if (exceptionFrom == default(DateTime)) exceptionTo = exceptionFrom = Today;
            // The three kinds map onto the saved rule: leave sets Leave, rest saves zero minutes,
            // and hours saves exceptionMinutes. The stepper shows only for hours and moves by 5
            // within 5..720, so 715 plus one step gives 720 and stays there.
            WrapPanel kind = Ui.Row(
                Ui.Chip("إجازة", exceptionKind == "leave", delegate { exceptionKind = "leave"; Render(); }),
                Ui.Chip("راحة", exceptionKind == "rest", delegate { exceptionKind = "rest"; Render(); }),
                Ui.Chip("ساعات محددة", exceptionKind == "hours", delegate { exceptionKind = "hours"; Render(); }),
                exceptionKind == "hours" ? Ui.Stepper(Ui.Hours(exceptionMinutes), delegate { exceptionMinutes = Math.Max(5, exceptionMinutes - 5); Render(); }, delegate { exceptionMinutes = Math.Min(720, exceptionMinutes + 5); Render(); }, 96) : null);
            panel.Children.Add(Ui.Card(Ui.Stack(Ui.Below(Ui.Text("إضافة استثناء", 18, "#ECF2F3", true), 12),
                Group("1. من؟", WhoChips(exceptionWho, delegate(string v) { exceptionWho = v; })),
                Group("2. متى؟", Ui.Row(DateStep("من", exceptionFrom, delegate(DateTime d) { exceptionFrom = d; Render(); }),
                    DateStep("إلى", exceptionTo, delegate(DateTime d) { exceptionTo = d; Render(); }))),
                Group("3. ماذا؟", kind),
                Ui.Row(Ui.Button("حفظ الاستثناء", delegate
                {
                    // The end may equal the start, which gives a one-day exception, but it may not
                    // precede it.
                    if (exceptionTo < exceptionFrom) { Say("تاريخ النهاية قبل البداية.", "bad"); Render(); return; }
                    // Only the hours kind keeps exceptionMinutes. Leave and rest both store zero
                    // minutes, so the Leave flag alone tells them apart.
                    Rule added = new Rule { From = exceptionFrom, Through = exceptionTo, Leave = exceptionKind == "leave", Minutes = exceptionKind == "hours" ? exceptionMinutes : 0 };
                    // Aim sets the target on the rule before it is handed to ChangeRules, so the
                    // delegate only has to append it.
                    Aim(added, exceptionWho);
                    ChangeRules(delegate(List<Rule> rules) { rules.Add(added); }, "أُضيف الاستثناء.");
                }, "Primary"))), 18, "#11171A", "#1AA697"));
            panel.Children.Add(Ui.Text("الأولوية: ساعات الوردية إذا حُددت، ثم الاستثناء، ثم يوم الإجازة الأسبوعي، ثم قاعدة الشخص، ثم قاعدة المجموعة، ثم قاعدة الجميع، ثم ساعاته العادية. القواعد تسري من اليوم ولا تغيّر شهرًا مقفلًا.", 14, "#93A1A4"));
            return panel;
        }

        // Rules are saved the way the staff tab saves people: the setup is changed, then saved.
        private void ChangeRules(Action<List<Rule>> work, string? done)
        {
            // The setup is fetched inside the action, so the work edits the setup as desk returns
            // it at click time, not the one drawn. done is the message passed to Act; the rule
            // switch passes null.
            Act(delegate { Setup setup = desk.Setup; work(setup.Rules); desk.Save(setup); }, done, false);
        }

        // GUARD: how strictly the station watches, and when it should ask a question instead of guessing.
        private UIElement GuardTab()
        {
            // Limits are captured at render time. Every stepper computes its new value from this
            // snapshot, so each click moves exactly one step from what is shown.
            Limits limits = desk.Setup.Limits;
            StackPanel panel = Ui.Stack();
            Action<string, string, UIElement> line = delegate(string label, string help, UIElement right)
            {
                panel.Children.Add(Ui.Card(Ui.Ends(Ui.Stack(Ui.Text(label, 15, "#ECF2F3", true), Ui.Text(help, 14, "#93A1A4")), right), 16, "#11171A", "#2C393B"));
            };
            // Steppers clamp to [low, high] before saving. With a value of 15 and a high of 15,
            // plus saves 15 again.
            Action<string, string, int, int, int, int, Func<int, string>, Action<Limits, int>> minutes = delegate(string label, string help, int value, int step, int low, int high, Func<int, string> show, Action<Limits, int> set)
            {
                // An empty note is passed, so Stepping draws no third line.
                panel.Children.Add(Stepping(label, help, show(value), "", delegate { Put(delegate(Limits l) { set(l, Math.Max(low, value - step)); }); }, delegate { Put(delegate(Limits l) { set(l, Math.Min(high, value + step)); }); }, 84));
            };
            Action<string, string, bool, Action<Limits, bool>> flag = delegate(string label, string help, bool value, Action<Limits, bool> set)
            {
                // As with the rule switch, a save happens only when the new state differs from the
                // drawn one.
                panel.Children.Add(Ui.Card(Ui.Ends(Ui.Stack(Ui.Text(label, 15, "#ECF2F3", true), Ui.Text(help, 14, "#93A1A4")), Ui.Switch(value, delegate(bool v) { if (v != value) Put(delegate(Limits l) { set(l, v); }); }, "تشغيل " + label)), 16, "#11171A", "#2C393B"));
            };
            // Stored in seconds but edited in whole minutes. 90 seconds shows as 1 through integer
            // division, and plus then saves 120.
            minutes("تجاهل المسح المكرر", "أي مسح ثانٍ للبطاقة نفسها خلال هذه المدة لا يُسجَّل.", limits.RepeatSeconds / 60, 1, 1, 15, Ui.Minutes, delegate(Limits l, int v) { l.RepeatSeconds = v * 60; });
            minutes("مراجعة تكرار المسح", "عدد المسحات المكررة في اليوم التي تظهر للمراجعة.", limits.RepeatReview, 1, 2, 20, delegate(int v) { return v.ToString(); }, delegate(Limits l, int v) { l.RepeatReview = v; });
            flag("تأكيد الخروج قبل نهاية الدوام", "يطلب مسحًا ثانيًا خلال " + limits.ConfirmSeconds + " ثوانٍ، حتى لا يخرج أحد بالخطأ.", limits.AskEarly, delegate(Limits l, bool v) { l.AskEarly = v; });
            // This stepper is drawn only while AskEarly is on. Its stored value is left as it is
            // when the flag is off.
            if (limits.AskEarly) minutes("متى يُطلب التأكيد", "إذا بقي على نهاية الدوام أكثر من هذه المدة.", limits.EarlyQuestionMinutes, 5, 5, 180, Ui.Minutes, delegate(Limits l, int v) { l.EarlyQuestionMinutes = v; });
            minutes("الخروج المتأخر المسموح", "ما زاد على هذه المدة بعد نهاية الدوام يحتاج موافقتك.", limits.LateCheckoutMinutes, 5, 0, 120, Ui.Minutes, delegate(Limits l, int v) { l.LateCheckoutMinutes = v; });
            minutes("الحضور المبكر المسموح", "ما زاد على هذه المدة قبل بداية الدوام يحتاج موافقتك.", limits.EarlyArrivalMinutes, 5, 0, 120, Ui.Minutes, delegate(Limits l, int v) { l.EarlyArrivalMinutes = v; });
            minutes("سماح التأخير", "التأخير حتى هذه المدة يُحتسب دوامًا كاملًا، وما زاد عليها يظهر «متأخر».", limits.LateGraceMinutes, 5, 0, 60, Ui.Minutes, delegate(Limits l, int v) { l.LateGraceMinutes = v; });
            minutes("سماح الخروج المبكر", "الخروج قبل النهاية حتى هذه المدة يُحتسب كاملًا.", limits.EarlyGraceMinutes, 5, 0, 60, Ui.Minutes, delegate(Limits l, int v) { l.EarlyGraceMinutes = v; });
            flag("تعويض التأخير", "عند التشغيل يتأخر موعد نهاية الدوام بقدر التأخير.", limits.MakeUpLateness, delegate(Limits l, bool v) { l.MakeUpLateness = v; });
            // Stored in minutes but stepped in whole hours from 1 to 8. 150 minutes shows as 2,
            // and minus saves 60.
            minutes("اعتبار الموظف نسي الانصراف", "بعد نهاية الدوام بهذه المدة دون مسح.", limits.MissingMinutes / 60, 1, 1, 8, delegate(int v) { return Ui.Hours(v * 60); }, delegate(Limits l, int v) { l.MissingMinutes = v * 60; });
            flag("طلب الرمز الشخصي بعد المسح", "يمنع استخدام بطاقة شخص آخر. حدد رمز كل موظف من صفحته أولًا.", limits.RequirePin, delegate(Limits l, bool v) { l.RequirePin = v; });
            flag("فحص وجود عشوائي", "يظهر اسم على الشاشة ويُطلب المسح خلال 10 دقائق.", limits.PresenceCheck, delegate(Limits l, bool v) { l.PresenceCheck = v; });
            flag("كشف البطاقات المتتالية", "ينبّه إذا مُسحت البطاقتان نفسهما معًا أكثر من " + limits.PairDays + " أيام في الأسبوع.", limits.DetectPairs, delegate(Limits l, bool v) { l.DetectPairs = v; });
            // Information only: there is no setting behind this line.
            line("حماية ساعة الجهاز", "تغيير ساعة الجهاز أثناء العمل يُسجَّل ولا يغيّر وقت أي مسح.", Ui.Pill("تعمل دائمًا", "ok"));
            // Reset swaps in a new Limits, so every guard value returns to what that constructor
            // gives, while rules and the rest of the setup stay.
            panel.Children.Add(Ui.Row(Twice("limits", "إعادة القيم الأصلية", "تأكيد إعادة القيم الأصلية", delegate { Act(delegate { Setup setup = desk.Setup; setup.Limits = new Limits(); desk.Save(setup); }, "عادت القيم إلى الأصل.", false); }, "Btn")));
            return panel;
        }

        // A limits line like `line` above, with a stepper at its end.
        private static UIElement Stepping(string label, string help, string value, string note, Action less, Action more, double width)
        {
            // An empty note adds nothing, and a non-empty one appears under the help text.
            return Ui.Card(Ui.Ends(Ui.Stack(Ui.Text(label, 15, "#ECF2F3", true), Ui.Text(help, 14, "#93A1A4"), note.Length == 0 ? null : Ui.Text(note, 14, "#EDD58F")), Ui.Stepper(value, less, more, width)), 16, "#11171A", "#2C393B");
        }

        /// <summary>
        /// Follows the same fetch, change and save pattern as ChangeRules but for limits, always
        /// with the same saved message.
        /// </summary>
        private void Put(Action<Limits> change)
        {
            Act(delegate { Setup setup = desk.Setup; change(setup.Limits); desk.Save(setup); }, "حُفظ.", false);
        }

        /// <summary>
        /// Autostart uses the per-user Run registry key and counts as on when a value under the
        /// app's name exists. Turning it on writes the entry assembly path in quotes so a path with
        /// spaces still launches. Turning it off deletes the value, and the false argument makes a
        /// missing value not an error.
        /// </summary>
        private static bool StartsWithWindows
        {
            get { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) return key != null && key.GetValue("FenvaRen") != null; }
            set { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) { if (value) key.SetValue("FenvaRen", "\"" + Assembly.GetEntryAssembly().Location + "\""); else key.DeleteValue("FenvaRen", false); } }
        }

        // DEVICE: the things this computer has that the books cannot do without.
        private UIElement DeviceTab()
        {
            StackPanel panel = Ui.Stack();
            // A reader counts as connected only when it exists and reports Present. Otherwise the
            // pill separates "not set" (no reader or empty path) from "not connected".
            bool connected = reader != null && reader.Present;
            // The reselect button appears only when a reader object exists. A false result from
            // RegisterReader(false) shows an error, and a true one clears the message.
            panel.Children.Add(Ui.Card(Ui.Stack(
                Ui.Below(Ui.Text("قارئ البطاقات", 18, "#ECF2F3", true), 8),
                Ui.Below(Ui.Row(Ui.Pill(connected ? "متصل" : reader == null || String.IsNullOrEmpty(reader.Path) ? "غير محدد" : "غير متصل", connected ? "ok" : "bad")), 10),
                Ui.Below(Ui.Text(connected ? RawReader.Label(reader.Path) : String.IsNullOrEmpty(reader == null ? null : reader.Path) ? "وصّل القارئ ثم مرّر أي بطاقة مرة واحدة، وسيُختار تلقائيًا." : RawReader.Label(reader == null ? null : reader.Path), 15, "#C5D0D2"), 10),
                reader == null ? null : Ui.Row(Ui.Button("اختيار قارئ آخر", delegate { if (RegisterReader(false)) Say(null, null, false); else Say("هذا القارئ غير متوفر الآن.", "bad"); Render(); }, "Btn"))), 16, "#11171A", "#2C393B"));
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            // The autostart switch rereads the registry for its compare, and a failed write
            // becomes an error message. Duration makes the clock check two-sided: attendance time
            // and PC time more than a minute apart either way highlights the line and offers to
            // adopt the PC clock.
            panel.Children.Add(Ui.Card(Ui.Stack(
                Ui.Below(Ui.Text("البرنامج", 18, "#ECF2F3", true), 8),
                Ui.Below(Ui.Row(Ui.Pill("الإصدار " + version, "off")), 12),
                Ui.Below(new StackPanel { Orientation = Orientation.Horizontal, Children = { Ui.Switch(StartsWithWindows, delegate(bool v) { if (v != StartsWithWindows) { try { StartsWithWindows = v; Say(null, null, false); } catch (Exception error) { Say("تعذر تغيير التشغيل التلقائي: " + error.Message, "bad"); } Render(); } }, "التشغيل مع Windows"), Ui.At(Ui.Text("يفتح مع تشغيل Windows", 15, "#ECF2F3", false), 12, 0, 0, 0) } }, 12),
                updates == null ? null : updates.Waiting != null ? Ui.Row(Ui.Button("تثبيت الإصدار " + updates.Waiting + " وإعادة التشغيل", delegate { updates.Install(); }, "Primary")) : Ui.Text("التحديثات تُنزَّل تلقائيًا.", 14, "#93A1A4", false),
                Ui.Below(Ui.Text("وقت الحضور " + Attendance.Time(Now) + " · ساعة الجهاز " + Attendance.Time(clock.PcTime), 14, (Now - clock.PcTime).Duration() > TimeSpan.FromMinutes(1) ? "#EDD58F" : "#93A1A4"), 8),
                (Now - clock.PcTime).Duration() > TimeSpan.FromMinutes(1) ? Ui.Row(Twice("clock", "اعتماد ساعة الجهاز", "ساعة الجهاز صحيحة", delegate { Act(delegate { clock.UsePcClock(); }, "اعتمدت ساعة الجهاز."); }, "Btn")) : null), 16, "#11171A", "#2C393B"));
            // Both values come from store; backup-last holds the day string that AutoBackup
            // writes.
            string folder = store.Get("backup-folder"), last = store.Get("backup-last");
            panel.Children.Add(Ui.Card(Ui.Stack(Ui.Below(Ui.Text("النسخ الاحتياطية", 18, "#ECF2F3", true), 8), Ui.Below(Ui.Row(String.IsNullOrEmpty(last) ? Ui.Pill("لا توجد نسخة خارجية", "warn") : Ui.Pill("آخر نسخة " + last, "ok")), 10),
                Ui.Below(Ui.Text("كل البيانات على هذا الجهاز فقط، وتُحفظ نسخة يومية داخله. اختر مجلدًا خارجه (فلاشة أو مجلد Google Drive) لتُحفظ فيه نسخة عند كل دخول للمدير. النسخة مقفلة بكلمة مرور المدير وتعمل على جهاز جديد.", 15, "#C5D0D2"), 10),
                String.IsNullOrEmpty(folder) ? null : Ui.Below(Extras.With(Ui.Text(folder, 14, "#93A1A4"), delegate(TextBlock t) { t.FlowDirection = FlowDirection.LeftToRight; t.HorizontalAlignment = HorizontalAlignment.Left; }), 8),
                Ui.Row(Ui.Button("اختيار مجلد النسخ", delegate { PickBackupFolder(); }, String.IsNullOrEmpty(folder) ? "Primary" : "Btn"), Ui.Button("استعادة من نسخة", delegate { Restore(); }, "Btn"))), 16, "#11171A", "#2C393B"));
            panel.Children.Add(PasswordCard());
            return panel;
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. A chosen path is only saved, and the first copy
        /// waits for the next admin login.
        /// </summary>
        private void PickBackupFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "مجلد النسخ الاحتياطية" })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                Act(delegate { store.Put("backup-folder", dialog.SelectedPath); }, "اختير المجلد. تُحفظ نسخة عند دخولك القادم.", false);
            }
        }

        // One copy a day is filed automatically, locked with the word that was typed, thirty kept.
        // The copy runs behind the screen. Nothing waits for it.
        private void AutoBackup(string given)
        {
            // day is Today as yyyy-MM-dd. Comparing it with backup-last allows at most one copy
            // per day, and a missing folder means no copy.
            string folder = store.Get("backup-folder"), day = Today.ToString("yyyy-MM-dd");
            if (String.IsNullOrEmpty(folder) || store.Get("backup-last") == day) return;
            // Export, marking and pruning run on a worker thread. Failures are sent back through
            // Dispatcher because Say and Banner touch the window.
            Task.Run(delegate
            {
                try
                {
                    store.ExportBackup(Path.Combine(folder, "attendance-" + day + ".moodbackup"), given);
                    // backup-last is written only after the export returns, so a failed day is
                    // tried again on the next call.
                    store.Put("backup-last", day);
                    // The fixed yyyy-MM-dd pattern makes names sort by date. Newest first, the
                    // first 30 are kept and the rest deleted: 32 files lose the two oldest. Files
                    // that don't match the pattern are never touched.
                    foreach (string file in Directory.GetFiles(folder, "attendance-????-??-??.moodbackup").OrderByDescending(f => f).Skip(30)) File.Delete(file);
                }
                catch (Exception error) { Dispatcher.BeginInvoke((Action)delegate { Say("تعذر حفظ النسخة الاحتياطية: " + error.Message, "bad"); Banner(); }); }
            });
        }

        /// <summary>
        /// Only records the chosen path. The password prompt and the import happen in PasswordCard
        /// after Render.
        /// </summary>
        private void Restore()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Filter = "نسخة الحضور (*.moodbackup)|*.moodbackup" };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            restoring = dialog.FileName;
            Render();
        }

        private Border PasswordCard()
        {
            // Local helper that gives each password box a fixed width and left-to-right entry.
            StackPanel Field(string label, PasswordBox input)
            {
                input.Width = 260;
                input.HorizontalAlignment = HorizontalAlignment.Left;
                input.FlowDirection = FlowDirection.LeftToRight;
                return Ui.Below(Ui.Stack(Ui.Below(Ui.Text(label, 15, "#93A1A4", false), 6), input), 10);
            }
            // While a restore file is pending, the card asks for the admin password in force when
            // the copy was saved, in place of the password change form.
            if (restoring != null)
            {
                PasswordBox secret = new PasswordBox();
                // restoring is cleared before the import, so the next render returns to the normal
                // card whatever the outcome. The count message replaces Act's result unless Act
                // left a bad tone and nothing was added.
                StackPanel panel = Ui.Stack(Ui.Below(Ui.Text("استعادة من نسخة", 18, "#ECF2F3", true), 10),
                    Ui.Below(Ui.Text(Path.GetFileName(restoring), 14, "#93A1A4"), 8),
                    Field("كلمة مرور المدير وقت حفظ النسخة", secret),
                    Ui.Row(Ui.Button("استعادة", delegate { string chosen = restoring; restoring = null; int added = 0; Act(delegate { added = store.ImportBackup(chosen, secret.Password); }, null, false); if (messageTone != "bad" || added > 0) { Say("أُضيف " + added + " سجل من النسخة.", "now", false); Render(); } }, "Primary"), Ui.Button("إلغاء", delegate { restoring = null; Render(); }, "Btn")));
                return Ui.Card(panel, 16, "#11171A", "#1AA697");
            }
            // Boxes for the current, new and repeated password.
            PasswordBox now = new PasswordBox(), next = new PasswordBox(), again = new PasswordBox();
            StackPanel passwordPanel = Ui.Stack(Ui.Below(Ui.Text("كلمة مرور المدير", 18, "#ECF2F3", true), 10),
                Ui.Row(Ui.At(Field("الحالية", now), 0, 0, 16, 10), Ui.At(Field("الجديدة", next), 0, 0, 16, 10), Field("الجديدة مرة أخرى", again)),
                Ui.Row(Ui.Button("تغيير كلمة المرور", delegate
                {
                    // Checks run in order inside Act, each throwing InvalidOperationException with
                    // the text to show: wrong current password, a new one under 8 characters, or a
                    // mismatch. Nothing is stored unless all three pass.
                    Act(delegate
                    {
                        Login login = SystemLogin.Current(store);
                        if (!Security.Matches(now.Password, login.Hash)) throw new InvalidOperationException("كلمة المرور الحالية غير صحيحة.");
                        if (next.Password.Length < 8) throw new InvalidOperationException("كلمة المرور الجديدة 8 أحرف على الأقل.");
                        if (next.Password != again.Password) throw new InvalidOperationException("الكلمتان الجديدتان مختلفتان.");
                        // The new hash is appended under the "login" key as a timestamped entry
                        // that keeps the current login name.
                        store.Append("login", new Saved<Login> { At = DateTimeOffset.UtcNow, Value = new Login { Name = login.Name, Hash = Security.Password(next.Password) } });
                    }, "تغيرت كلمة المرور.", false);
                }, "Btn")));
            return Ui.Card(passwordPanel, 16, "#11171A", "#2C393B");
        }

        /// <summary>
        /// Total and Required sum only rows marked Included, so excluded days count on neither side
        /// of the difference.
        /// </summary>
        private static int Total(IEnumerable<DayRow> rows) { return rows.Where(x => x.Included).Sum(x => x.Total); }
        private static bool Counted(DayRow row) { return row.Included; }
        private static int Required(IEnumerable<DayRow> rows) { return rows.Where(x => x.Included).Sum(x => x.Required); }
        /// <summary>
        /// A pending extra wins over everything, then an approved surplus, then an included
        /// shortfall; anything else takes the neutral colour.
        /// </summary>
        private static string Tone(DayRow row)
        {
            return row.PendingExtra ? "#EDD58F" : row.ApprovedExtra && row.Difference > 0 ? "#ABE3C9" : row.Included && row.Difference < 0 ? "#F2BCC2" : "#C5D0D2";
        }
        /// <summary>
        /// Any pending extra colours the whole sum. Otherwise the sign of Total minus Required
        /// decides: 2400 against 2520 gives −120 and the shortfall colour.
        /// </summary>
        private static string SumTone(List<DayRow> rows)
        {
            if (rows.Any(r => r.PendingExtra)) return "#EDD58F";
            int difference = Total(rows) - Required(rows);
            return difference < 0 ? "#F2BCC2" : difference > 0 ? "#ABE3C9" : "#C5D0D2";
        }
        /// <summary>
        /// Five cells in order: worked, required, difference, present-day count and absent-day
        /// count.
        /// </summary>
        private static string[] Summary(List<DayRow> rows) { return new string[] { Attendance.Duration(Total(rows)), Attendance.Duration(Required(rows)), Attendance.Difference(Total(rows) - Required(rows)), rows.Count(r => r.Present).ToString(), rows.Count(r => r.Absent).ToString() }; }
        /// <summary>
        /// Maps a status to a short cell label, and a not-started day shows empty. Any status not
        /// listed shows the signed difference when the row is included, or else the status itself.
        /// </summary>
        private static string Short(DayRow row)
        {
            return
                row.Status == "يوم راحة" ? "راحة" :
                row.Status == "موجود الآن" ? "الآن" :
                row.Status == "غائب" ? "غائب" :
                row.Status == "لم يسجل الانصراف" ? "بلا خروج" :
                row.Status == "لم يبدأ" ? "" :
                row.Status == "إجازة" || row.Status == "لم يحضر بعد" ? row.Status : row.Included ? Attendance.Difference(row.Difference) : row.Status;
        }
        /// <summary>
        /// Rest, leave and not-started share the muted colour. Present-now and not-yet-arrived get
        /// their own colours, and everything else falls back to Tone.
        /// </summary>
        private static string ShortTone(DayRow row)
        {
            return row.Status == "يوم راحة" || row.Status == "إجازة" || row.Status == "لم يبدأ" ? "#93A1A4" : row.Status == "موجود الآن" ? "#A5E9E1" : row.Status == "لم يحضر بعد" ? "#EDD58F" : Tone(row);
        }
        /// <summary>
        /// People come from desk.People as of week plus six days and must own at least one row.
        /// Inactive people stay only if they were present on some row.
        /// </summary>
        private List<Staff> WeekPeople(List<DayRow> rows)
        {
            return desk.People(week.AddDays(6)).Where(p => rows.Any(r => r.StaffId == p.Id)).Where(p => p.Active || rows.Any(r => r.StaffId == p.Id && r.Present)).ToList();
        }
    }
}
