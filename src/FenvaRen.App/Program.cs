/*
 * Starts the station: applies a pending update, lets only one copy run per user session, loads the
 * shared styles, opens storage and shows the main window. A second launch only broadcasts the
 * registered message and exits, so the running copy can come forward. Errors escaping on the UI
 * thread are logged as an event and shown in the window instead of ending the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Velopack;
using Application = System.Windows.Application;

namespace FenvaRen.App;

internal static class Program
{
    private const string OpenMessage = "FenvaRen.Open";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string text);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint w, nint l);

    public static uint ShowMessage { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any window exists, so an update that is already downloaded can be applied at
        // startup.
        VelopackApp.Build().SetAutoApplyOnStartup(true).Run();
        // Every process registering the same text gets the same id, so the second launch and the
        // running copy agree on it.
        ShowMessage = RegisterWindowMessage(OpenMessage);

        // Held for the rest of Main through using; first is false when another process in this
        // session already owns the name.
        using var single = new Mutex(true, "Local\\FenvaRen.Open", out var first);
        if (!first)
        {
            // HWND_BROADCAST: the station already running brings itself forward.
            PostMessage(new IntPtr(0xFFFF), ShowMessage, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        // Closing the main window ends the application.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/FenvaRen;component/Styles.xaml", UriKind.Relative)));

        Storage store;
        try
        {
            store = new Storage(Storage.AppFolder("App"));
        }
        catch (Exception error)
        {
            // Storage failure is reported in a right-to-left message box, and Main exits before
            // any window is built.
            MessageBox.Show("تعذر فتح سجل الحضور.\n" + error.Message, "الحضور والانصراف", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return;
        }

        var clock = new StationClock(store, null, null);
        using var updates = AppUpdates.Start(AppUpdates.Feed);

        var window = new MainWindow(store, clock, updates, false);
        app.DispatcherUnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
            try
            {
                store.Append("event", new Signal { At = clock.Now, Code = "error", Details = "خطأ في البرنامج: " + e.Exception.Message });
            }
            catch
            {
                // the log must not take the station down with it
            }
            window.Problem(e.Exception.Message);
        };
        app.Run(window);
    }
}
