/*
 * Runs the attendance kiosk window, which has three views in one grid: the card scan screen, the
 * manager login and the manager area. Only one view is visible at a time, and Go switches between
 * them. Card swipes from the raw reader and typed PIN codes go through Answer to the scanner.
 * Display then shows the feedback and keeps it until `until` passes, when Tick returns the screen
 * to the idle prompt. A half-second ticker drives the clock text, reader status pills, the chain
 * check and backup, the alive stamp, random presence checks and the manager's idle sign-out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaRen.App
{
    internal sealed partial class MainWindow : Window
    {
        private readonly Grid root = new Grid();
        private readonly TextBlock time = Ui.Text("", 100, "#ECF2F3", true);
        private readonly TextBlock date = Ui.Text("", 22, "#93A1A4", false);
        private readonly StackPanel scanState = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        private readonly ResultPanel result = new ResultPanel(1) { Width = 720, MinHeight = 220 };

        public MainWindow(Storage store, StationClock clock, AppUpdates updates, bool demo)
        {
            this.store = store;
            this.clock = clock;
            this.updates = updates;
            this.demo = demo;
            // The scanner and desk share the same store. `week` and both day fields start from
            // Today, so the manager pages open on the current week and day.
            scanner = new Scanner(store, clock);
            desk = new Desk(store);
            week = Attendance.Week(Today);
            dayPicked = planDay = Today;
            monthShown = new DateTime(Today.Year, Today.Month, 1);
            Title = "Cedar Lounge · الحضور والانصراف";
            Width = 1360;
            Height = 860;
            MinWidth = 900;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Demo windows stay at their set size. In demo mode the reader is never registered and
            // the ticker is never started.
            if (!demo) WindowState = WindowState.Maximized;
            FlowDirection = FlowDirection.RightToLeft;
            Background = Ui.Brush("#0D1315");
            Foreground = Ui.Brush("#ECF2F3");
            FontFamily = new FontFamily("IBM Plex Sans Arabic, Segoe UI, Tahoma");
            FontSize = 15;
            // Forces Latin digits even though the window flows right to left in Arabic.
            NumberSubstitution.SetSubstitution(this, NumberSubstitutionMethod.European);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            BuildScan();
            BuildLogin();
            BuildAdmin();
            root.Children.Add(scanView);
            root.Children.Add(loginView);
            root.Children.Add(adminView);
            Content = root;
            // The scan view is shown first. ShowIdle sets the idle prompt before any reader
            // exists, and Opened refreshes it once the reader has been registered.
            Go(scanView);
            ShowIdle();
            // Anything that needs the native window handle waits for SourceInitialized, because
            // the handle does not exist yet inside the constructor.
            SourceInitialized += delegate { Opened(); };
            Closed += delegate { Stopped(); };
            // While the scan view is asking for a PIN, every typed character is sent to the result
            // panel instead of to whatever has focus.
            PreviewTextInput += delegate (object _, TextCompositionEventArgs e)
            {
                if (scanView.IsVisible && result.Tone == "pin")
                {
                    result.Type(e.Text);
                    e.Handled = true;
                }
            };
            PreviewKeyDown += delegate (object _, KeyEventArgs e)
            {
                // Any key press or mouse move counts as activity. Tick signs the manager out after
                // ten minutes with no activity.
                lastTouch = DateTime.UtcNow;
                if (scanView.IsVisible && result.Tone == "pin" && e.Key == Key.Return)
                {
                    result.Submit();
                    e.Handled = true;
                }
                if (loginView.IsVisible && e.Key == Key.Escape) Go(scanView);
            };
            PreviewMouseMove += delegate { lastTouch = DateTime.UtcNow; };
            // A PIN entered on the main panel takes the same Answer path as a card swipe, so save
            // failures are handled the same way.
            result.Code += delegate (string code) { Answer(delegate { return scanner.Pin(code); }); };
            // The first presence check falls between 30 and 69 minutes after start, because
            // Random.Next(40) returns a value from 0 to 39.
            nextPresence = clock.Now.AddMinutes(30 + new Random().Next(40));
            ticker.Tick += delegate { Tick(); };
            Tick();
            if (!demo) ticker.Start();
        }

        private DateTimeOffset Now { get { return clock.Now; } }
        private DateTime Today { get { return Attendance.ScanDay(clock.Now); } }
        private string dayMode = "day";

        /// <summary>
        /// Makes the given view visible and collapses every other child of the root grid, so
        /// exactly one view shows when the view is in root.
        /// </summary>
        private void Go(FrameworkElement view)
        {
            foreach (FrameworkElement child in root.Children)
                child.Visibility = ReferenceEquals(child, view) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Opened()
        {
            var handle = new WindowInteropHelper(this).Handle;
            // The window attribute call is best effort. Any failure is swallowed so that startup
            // goes on with the default frame.
            try { int dark = 1; DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)); }
            catch { }
            // Hooks the window procedure so that a registered message sent from outside can bring
            // this window forward.
            HwndSource.FromHwnd(handle).AddHook(OtherCopy);
            if (demo) return;
            RegisterReader(true);
            Gap();
            // Redraws the idle prompt after the reader has been set up, but only if no scan
            // feedback is showing, so a result on screen is not cut short.
            if (until == default(DateTimeOffset)) ShowIdle();
            States();
        }

        // Starts the card reader for this window in place of the one before it. With keep
        // false it is asked to choose again: the next card swiped on any reader picks it.
        private bool RegisterReader(bool keep)
        {
            try
            {
                string saved = store.Get("reader");
                // The previous reader is disposed before a new one is made, so only one reader
                // instance ever feeds Scanned.
                if (reader != null) reader.Dispose();
                reader = new RawReader(this, saved);
                readerProblem = null;
                if (!keep) reader.ChooseAgain();
                // If the reader settled on a different device than the saved one, the new path is
                // stored so the next start picks it again.
                if (reader.Path != saved && !string.IsNullOrEmpty(reader.Path)) store.Put("reader", reader.Path);
                reader.Scanned += Scanned;
                reader.Chosen += delegate (string path, string text)
                {
                    store.Put("reader", path);
                    Log(text);
                    States();
                };
                reader.PresenceChanged += delegate (bool present)
                {
                    Log(present ? "أُعيد توصيل قارئ البطاقات." : "انقطع اتصال قارئ البطاقات.");
                    States();
                    ShowIdle();
                };
                // Logged only when a reader had been chosen before. A first run with nothing saved
                // stays quiet.
                if (!reader.Present && !string.IsNullOrEmpty(saved))
                    Log("لم يظهر قارئ البطاقات المحدد عند التشغيل.");
                return true;
            }
            catch (Exception e) { readerProblem = e.Message; return false; }
        }

        /// <summary>
        /// Compares the last saved "alive" stamp with the current UTC time. A negative gap of more
        /// than two minutes means the device clock runs behind the last time the program was
        /// running. A gap over ten minutes is logged as downtime. For example, a stamp from 09:00
        /// read at 09:45 logs a stop of 45 minutes. The new stamp is written afterwards either way.
        /// </summary>
        private void Gap()
        {
            DateTimeOffset previous;
            if (DateTimeOffset.TryParse(store.Get("alive"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out previous))
            {
                TimeSpan gap = DateTimeOffset.UtcNow - previous;
                if (gap < TimeSpan.FromMinutes(-2))
                    Log("ساعة الجهاز عند التشغيل أقدم من آخر وقت كان البرنامج يعمل فيه.");
                if (gap > TimeSpan.FromMinutes(10))
                    Log("كان البرنامج متوقفًا من " + Attendance.Time(previous) + " يوم " +
                        Attendance.Date(Attendance.Local(previous).Date) + " لمدة " +
                        Ui.Spell((int)gap.TotalMinutes) + ".");
            }
            store.Put("alive", DateTimeOffset.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Stops the ticker first so that no Tick runs against a disposed reader. It also writes a
        /// final alive stamp so that the next Gap measures from the real close.
        /// </summary>
        private void Stopped()
        {
            ticker.Stop();
            if (toast != null) toast.Close();
            if (reader != null) reader.Dispose();
            if (!demo) store.Put("alive", DateTimeOffset.UtcNow.ToString("o"));
        }

        private IntPtr OtherCopy(IntPtr window, int message, IntPtr w, IntPtr l, ref bool handled)
        {
            // The registered message id is compared as an int, and unchecked keeps a large value
            // from throwing. Other messages are passed on untouched.
            if (message != unchecked((int)Program.ShowMessage)) return IntPtr.Zero;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
            Activate();
            // Returning zero without setting handled lets normal processing of the message go on.
            return IntPtr.Zero;
        }

        private void Log(string text)
        {
            // Device and security events are added to the store's "event" list with the station
            // clock time, not with local UTC.
            store.Append("event", new Signal { At = clock.Now, Code = "device", Details = text });
        }

        private readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private DateTime lastTouch = DateTime.UtcNow;

        /// <summary>
        /// Shows an error on the result panel. When the manager area is open, the banner refresh is
        /// queued on the dispatcher so it runs after the current work.
        /// </summary>
        public void Problem(string text)
        {
            Say(text, "bad", false);
            if (adminView.IsVisible) Dispatcher.BeginInvoke((Action)Banner);
        }

        private void Tick()
        {
            DateTimeOffset now = Attendance.Local(clock.Now);
            string text = Attendance.Time(clock.Now);
            // The date line is rebuilt only when the displayed time text changes, not on every
            // half-second tick.
            if (time.Text != text)
            {
                time.Text = text;
                date.Text = Attendance.Days[Attendance.DayIndex(now.Date)] + " " + Attendance.Date(now.Date) + " " + now.Year;
            }
            if (demo) return;
            // Feedback stays on screen until the Display deadline passes, and then the idle prompt
            // comes back.
            if (until != default(DateTimeOffset) && clock.Now > until) ShowIdle();
            // Ticks are counted at 500 ms each, so every tenth tick is every 5 seconds. That is
            // when the clock is checked and the status pills are rebuilt.
            if (++beat % 10 == 0)
            {
                clock.Check();
                States();
            }
            // Every 1800 ticks (15 minutes), offset by 8 ticks, the log chain is checked on a
            // worker thread. A backup is made only when the chain is valid, and the States pass
            // that follows shows the result.
            if (beat % 1800 == 8)
                Task.Run(delegate
                {
                    broken = !store.ValidChain();
                    if (!broken) store.Backup();
                });
            // Every 120 ticks, one minute, the alive stamp is refreshed, which Gap later reads to
            // measure downtime.
            if (beat % 120 == 0) store.Put("alive", DateTimeOffset.UtcNow.ToString("o"));
            if (clock.Now >= nextPresence)
            {
                // A presence check never interrupts feedback on screen. The deadline stays passed
                // and is tried again on each tick until the screen is idle, and only then is the
                // next time drawn.
                if (until == default(DateTimeOffset))
                {
                    nextPresence = clock.Now.AddMinutes(30 + new Random().Next(40));
                    Feedback check = scanner.Presence();
                    if (check != null) Display(check);
                }
            }
            if (signedIn && DateTime.UtcNow - lastTouch > TimeSpan.FromMinutes(10)) SignOut();
            // An expired banner message also ends the undo offer for it.
            if (message != null && DateTime.UtcNow > messageUntil) { message = null; canUndo = false; Banner(); }
            // An unfinished card link is cancelled after its deadline, so a later swipe counts as
            // normal attendance again.
            if (linking != null && DateTime.UtcNow > linkingUntil)
            {
                linking = null;
                Say("انتهى وقت ربط البطاقة.", "warn", false);
                Refresh();
            }
            // The signed-in page is redrawn when marked pending or when a minute has passed since
            // the last render.
            if (signedIn && (pending || DateTime.UtcNow - renderedMinute > TimeSpan.FromMinutes(1))) Refresh();
        }

        private void BuildScan()
        {
            scanView = new Grid();
            scanView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            scanView.RowDefinitions.Add(new RowDefinition());

            var brand = Ui.Row(Ui.Text("Cedar Lounge", 20, "#ECF2F3", true),
                Ui.Text("   الحضور والانصراف", 17, "#93A1A4"));
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(scanState);
            Button manager = Ui.Button("دخول المدير", AskLogin, "Chip");
            manager.Margin = new Thickness(6, 0, 0, 0);
            right.Children.Add(manager);
            Grid bar = Ui.Ends(brand, right);
            bar.Margin = new Thickness(28, 20, 28, 12);
            scanView.Children.Add(bar);

            foreach (TextBlock line in new[] { time, date })
            {
                line.TextAlignment = TextAlignment.Center;
                line.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            }
            StackPanel hero = Ui.Stack(time, Ui.Below(date, 28), result);
            hero.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            hero.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // The Viewbox only shrinks the clock and the result on small windows. It never
            // enlarges them past their natural size.
            Viewbox shrink = new Viewbox { Child = hero, StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(28, 0, 28, 40) };
            Grid.SetRow(shrink, 1);
            scanView.Children.Add(shrink);
        }

        /// <summary>
        /// Clears the feedback deadline and hides the toast, then shows the first problem that
        /// applies. The order is a reader start error, then no reader chosen, then a reader
        /// disconnected. Only when none of these applies does it show the normal swipe prompt.
        /// </summary>
        private void ShowIdle()
        {
            until = default(DateTimeOffset);
            if (toast != null) toast.Hide();
            if (readerProblem != null) { result.Show("refused", "تعذر تشغيل قارئ البطاقات", readerProblem); return; }
            if (reader != null && string.IsNullOrEmpty(reader.Path))
            {
                result.Show("ignored", "مرّر أي بطاقة لاختيار القارئ", "وصّل القارئ ثم مرّر بطاقة مرة واحدة."); return;
            }
            if (reader != null && !reader.Present)
            {
                result.Show("refused", "قارئ البطاقات غير متصل", "أعد توصيله، أو مرّر بطاقة على قارئ آخر."); return;
            }
            result.Show("idle", "مرّر بطاقتك", "للحضور والانصراف");
        }

        private void Scanned(string number)
        {
            // While a card link is pending, the swipe goes to LinkScanned and is not recorded as
            // attendance.
            if (linking != null) { LinkScanned(number); return; }
            Answer(delegate
            {
                return number == null
                    ? new Feedback { Title = "قراءة غير صالحة", Details = "مرّر البطاقة مرة أخرى.", Tone = "refused" }
                    : scanner.Pass(number);
            });
        }

        /// <summary>
        /// Any exception from the work becomes a refused "could not save" feedback instead of
        /// crashing the kiosk. The manager page is refreshed after every answer, whether it
        /// succeeded or failed.
        /// </summary>
        private void Answer(Func<Feedback> work)
        {
            Feedback answer;
            try { answer = work(); }
            catch (Exception)
            {
                answer = new Feedback { Title = "تعذر حفظ المسح", Details = "أعد المحاولة أو أبلغ المدير.", Tone = "refused" };
            }
            Display(answer);
            Refresh();
        }

        /// <summary>
        /// Sets the deadline from the feedback's seconds and plays its sound. When the scan view is
        /// not visible in the active, unminimized window, the same feedback is also shown in a
        /// toast window. That toast is created on first use and accepts PINs through the same
        /// handler as the main panel.
        /// </summary>
        private void Display(Feedback answer)
        {
            until = clock.Now.AddSeconds(answer.Seconds);
            result.Show(answer.Tone, answer.Title, answer.Details);
            Sounds.Play(answer.Tone);
            if (demo || (scanView.IsVisible && IsActive && WindowState != WindowState.Minimized))
            {
                if (toast != null) toast.Hide();
                return;
            }
            if (toast == null)
            {
                toast = new ToastWindow();
                toast.Panel.Code += delegate (string code) { Answer(delegate { return scanner.Pin(code); }); };
            }
            toast.Panel.Show(answer.Tone, answer.Title, answer.Details);
            toast.Place();
        }

        /// <summary>
        /// Builds the list of status pills once and then makes fresh copies for both the scan bar
        /// and the admin bar, because a WPF element can have only one parent. The reader pill
        /// appears only when a reader or a start error exists. The pill reads "not selected" when
        /// the reader has no path, "not connected" when it is absent or failed to start, and
        /// "connected" otherwise.
        /// </summary>
        private void States()
        {
            var pills = new List<Border>();
            bool stopped = readerProblem != null || (reader != null && !reader.Present);
            if (reader != null || readerProblem != null) pills.Add(stopped
                ? Ui.Pill(reader != null && string.IsNullOrEmpty(reader.Path) ? "القارئ غير محدد" : "القارئ غير متصل", "bad")
                : Ui.Pill("القارئ متصل", "ok"));
            if (broken) pills.Add(Ui.Pill("السجل تالف", "bad"));
            foreach (StackPanel slot in new[] { scanState, adminState })
            {
                slot.Children.Clear();
                foreach (var pill in pills)
                    slot.Children.Add(new Border { Background = pill.Background, CornerRadius = pill.CornerRadius,
                        Padding = pill.Padding, Margin = pill.Margin, Child = Ui.Text(((TextBlock)pill.Child).Text, 14, "#FFFFFF", true)
                        .With(t => t.Foreground = ((TextBlock)pill.Child).Foreground) });
            }
        }

        // Login

        private readonly TextBox user = new TextBox { Text = SystemLogin.Name };
        private readonly PasswordBox password = new PasswordBox();
        private readonly TextBlock loginNote = Ui.Text("", 15, "#F2BCC2", false);

        private void BuildLogin()
        {
            loginView = new Grid();
            var enter = Ui.Button("دخول", TryLogin, "Primary");
            enter.Margin = new Thickness(0, 6, 0, 8);
            var back = Ui.Button("رجوع إلى شاشة المسح", () => Go(scanView), "Chip");
            back.Margin = new Thickness(0);
            password.KeyDown += delegate (object _, KeyEventArgs e) { if (e.Key == Key.Return) TryLogin(); };
            user.KeyDown += delegate (object _, KeyEventArgs e) { if (e.Key == Key.Return) password.Focus(); };
            // The user name and password boxes flow left to right inside the right-to-left window.
            user.FlowDirection = password.FlowDirection = FlowDirection.LeftToRight;
            Border card = Ui.Card(Ui.Stack(
                Ui.Below(Ui.Text("دخول مدير النظام", 24, "#ECF2F3", true), 18),
                Ui.Below(Ui.Text("اسم المستخدم", 15, "#93A1A4"), 6), Ui.Below(user, 14),
                Ui.Below(Ui.Text("كلمة المرور", 15, "#93A1A4"), 6), Ui.Below(password, 14),
                Ui.Below(loginNote, 8), enter, back), 28, "#11171A", "#2C393B");
            card.Width = 420;
            card.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            card.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            loginView.Children.Add(card);
        }

        /// <summary>
        /// A manager who is already signed in goes straight to the manager area. Otherwise the note
        /// and password are cleared before the login view is shown.
        /// </summary>
        private void AskLogin()
        {
            if (signedIn) { Go(adminView); return; }
            loginNote.Text = "";
            password.Clear();
            Go(loginView);
            // Focus is deferred to Input priority because calling Focus right away could run
            // before the newly visible view is ready.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate { password.Focus(); });
        }

        private void TryLogin()
        {
            // During a lockout, the note shows the remaining seconds rounded up, and no check is
            // made.
            if (DateTime.UtcNow < lockedUntil)
            {
                loginNote.Text = "محاولات كثيرة. انتظر " +
                    Math.Ceiling((lockedUntil - DateTime.UtcNow).TotalSeconds) + " ثانية.";
                return;
            }
            Login login = SystemLogin.Current(store);
            string typed = password.Password;
            // The password hash and the trimmed user name, compared without regard to case, must
            // both match. The box is cleared whether or not the login succeeds.
            bool right = Security.Matches(typed, login.Hash) &&
                         string.Equals(user.Text.Trim(), login.Name, StringComparison.OrdinalIgnoreCase);
            password.Clear();
            if (!right)
            {
                loginNote.Text = "اسم المستخدم أو كلمة المرور غير صحيحة.";
                // Every fifth wrong attempt (5, 10, 15…) locks login for 30 seconds and logs an
                // event. The counter resets only on success.
                if (++wrong % 5 == 0)
                {
                    lockedUntil = DateTime.UtcNow.AddSeconds(30);
                    Log("خمس محاولات دخول خاطئة إلى إدارة الحضور.");
                }
                return;
            }
            wrong = 0;
            // AutoBackup is given the typed password after a successful match and before the
            // manager area opens.
            AutoBackup(typed);
            SignIn();
        }

        /// <summary>
        /// Marks the session active, resets the idle timer and opens the manager area on the
        /// current page.
        /// </summary>
        internal void SignIn()
        {
            signedIn = true;
            lastTouch = DateTime.UtcNow;
            Go(adminView);
            Show(page);
        }

        /// <summary>
        /// Clears the message, any pending card link, unsaved plan drafts and the rendered page, so
        /// the next manager starts clean.
        /// </summary>
        private void SignOut()
        {
            signedIn = false;
            message = null;
            linking = null;
            planDrafts.Clear();
            pageScroll.Content = null;
            Go(scanView);
        }

        // Manager

        private readonly StackPanel nav = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel adminState = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        private readonly ScrollViewer pageScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false, Padding = new Thickness(20, 18, 20, 18) };
        /// <summary>
        /// These are the selected manager page and tab, plus the form selections for rules and
        /// exceptions. Minutes are counted from midnight, so 12 * 60 is 12:00 and 9 * 60 is 09:00.
        /// </summary>
        private string page = "week", tab = "staff", ruleWho = "", exceptionWho = "", exceptionKind = "hours";
        private int ruleMinutes = 12 * 60, exceptionMinutes = 9 * 60;
        private readonly Border banner = new Border();
        /// <summary>
        /// Holds unsaved plan edits per day. SignOut discards them.
        /// </summary>
        private readonly Dictionary<DateTime, List<Plan>> planDrafts = new Dictionary<DateTime, List<Plan>>();

        /// <summary>
        /// Lays out the manager area as three rows: the top bar with brand, navigation and status,
        /// then the message banner, then the scrolling page.
        /// </summary>
        private void BuildAdmin()
        {
            adminView = new Grid();
            adminView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            adminView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            adminView.RowDefinitions.Add(new RowDefinition());

            var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
            brand.Children.Add(Ui.Text("Cedar Lounge", 20, "#ECF2F3", true));
            brand.Children.Add(Ui.Text("  إدارة الحضور", 16, "#93A1A4"));
            var left = new StackPanel { Orientation = Orientation.Horizontal, Children = { brand, nav } };
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(adminState);
            Button toScan = Ui.Button("شاشة المسح", () => Go(scanView), "Chip");
            toScan.Margin = new Thickness(4, 0, 6, 0);
            Button exit = Ui.Button("خروج", SignOut, "Chip");
            exit.Margin = new Thickness(0);
            right.Children.Add(toScan);
            right.Children.Add(exit);
            Grid top = Ui.Ends(left, right);
            adminView.Children.Add(new Border
            {
                Background = Ui.Brush("#11171A"), BorderBrush = Ui.Brush("#2C393B"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 10, 20, 10), Child = top
            });
            Grid.SetRow(banner, 1);
            adminView.Children.Add(banner);
            Grid.SetRow(pageScroll, 2);
            adminView.Children.Add(pageScroll);
        }

        /// <summary>
        /// Prints the week on landscape A4 as one grid. Column 0, 96 wide, holds the labels, and
        /// each person gets three equal columns: arrival, departure and difference. With four
        /// people that makes 13 columns. Row 0 holds the names, row 1 the subheadings, rows 2 to 8
        /// the seven days from `week`, and rows from 9 onward the totals.
        /// </summary>
        private void PrintWeek(List<DayRow> rows, List<Staff> people)
        {
            PrintDialog dialog = new PrintDialog();
            dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
            dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
            // Nothing is printed if the dialog is cancelled.
            if (dialog.ShowDialog() != true) return;
            double width = dialog.PrintableAreaWidth;
            double height = dialog.PrintableAreaHeight;
            var grid = new Grid { Background = Brushes.White };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            for (int i = 0; i < people.Count * 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The rows share the page height but are capped at 44, so a short table does not
            // stretch to fill an A4 sheet.
            for (int r = 0; r < 14; r++) grid.RowDefinitions.Add(new RowDefinition
            { Height = new GridLength(1, GridUnitType.Star), MaxHeight = 44 });

            // Adds one bordered cell at the given row and column, spanning `span` columns. Header
            // cells are bold on a tinted background, and long text is cut with an ellipsis.
            void Cell(string text, int line, int column, int span, bool head)
            {
                Border b = new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(.8),
                    Background = head ? Ui.Brush("#9CCDC5") : Brushes.White,
                    MinHeight = line == 0 ? 28 : 22, Child = new TextBlock { Text = text, FontSize = 13,
                    FontWeight = head ? FontWeights.Bold : FontWeights.Normal, Foreground = Brushes.Black,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis } };
                Grid.SetRow(b, line); Grid.SetColumn(b, column); Grid.SetColumnSpan(b, span);
                grid.Children.Add(b);
            }
            Cell("اليوم", 0, 0, 1, true); Cell("", 1, 0, 1, false);
            for (int d = 0; d < 7; d++) Cell(Attendance.Days[d] + " " + Attendance.Date(week.AddDays(d)), 2 + d, 0, 1, true);
            for (int t = 0; t < TotalNames.Length; t++) Cell(TotalNames[t], 9 + t, 0, 1, true);
            for (int p = 0; p < people.Count; p++)
            {
                int column = 1 + p * 3;
                Cell(people[p].Name, 0, column, 3, true);
                Cell("حضور", 1, column, 1, false); Cell("انصراف", 1, column + 1, 1, false); Cell("الفرق", 1, column + 2, 1, false);
                for (int d = 0; d < 7; d++)
                {
                    // The row for a day is found by comparing formatted date strings. If no row
                    // matches, the arrival, departure and difference cells stay empty.
                    DayRow row = rows.FirstOrDefault(x => x.StaffId == people[p].Id && Attendance.Date(x.Day) == Attendance.Date(week.AddDays(d)));
                    Cell(ShortTime(row?.Arrival), 2 + d, column, 1, false);
                    Cell(ShortTime(row?.Departure), 2 + d, column + 1, 1, false);
                    // A trailing asterisk marks a day with extra time waiting for a decision, and
                    // the footnote explains it.
                    Cell(row == null ? "" : Short(row) + (row.PendingExtra ? " *" : ""), 2 + d, column + 2, 1, true);
                }
                // Totals come from all of the person's rows in the list, and each total spans that
                // person's three columns.
                string[] totals = Summary(rows.Where(x => x.StaffId == people[p].Id).ToList());
                for (int t = 0; t < totals.Length; t++) Cell(totals[t], 9 + t, column, 3, true);
            }
            var title = new TextBlock { Text = "الحضور والانصراف · " + Attendance.Date(week) + " إلى " + Attendance.Date(week.AddDays(6)) + " " + week.Year,
                FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 8) };
            var note = new TextBlock { Text = rows.Any(r => r.PendingExtra) ? "* زيادة تنتظر قرار المدير" : "",
                FontSize = 10, Foreground = Brushes.Black, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel holder = new DockPanel { Width = width, Height = height, Background = Brushes.White,
                FlowDirection = FlowDirection.RightToLeft, LastChildFill = true };
            DockPanel.SetDock(title, Dock.Top); DockPanel.SetDock(note, Dock.Bottom);
            holder.Children.Add(title); holder.Children.Add(note); holder.Children.Add(grid);
            Border margin = new Border { Padding = new Thickness(24), Child = holder, Background = Brushes.White };
            // The holder is 48 smaller than the printable area to make room for the 24 padding on
            // each side of the border.
            holder.Width = width - 48; holder.Height = height - 48;
            // The visual never enters a window, so it must be measured and arranged by hand to the
            // printable size before PrintVisual can render it.
            margin.Measure(new Size(width, height));
            margin.Arrange(new Rect(0, 0, width, height));
            margin.UpdateLayout();
            dialog.PrintVisual(margin, "الحضور");
        }
    }
}
