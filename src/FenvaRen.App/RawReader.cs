/*
 * Listens to raw keyboard input for the window and turns keystrokes from one chosen USB reader
 * into card numbers. Each device's keys go to its own CardParser, which is fed on key presses and
 * by a 120 ms timer that lets it finish after silence. Take decides whether a finished reading is
 * raised as Scanned. While the station is choosing, any keyboard's machine-typed card makes that
 * device the reader. Device changes re-run FindReader, which also follows the same model to a new
 * port, and key messages arriving within 100 ms of the reader's last raw input are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FenvaRen.App;

/// <summary>
/// Reads badge cards from the USB reader.
/// </summary>
internal sealed class RawReader : IDisposable
{
    /// <summary>
    /// Milliseconds after the reader's last raw key during which KeepOut drops key messages.
    /// </summary>
    private const long ReaderCooldown = 100;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(DeviceRegistration[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(IntPtr input, uint command, IntPtr data, ref uint size, uint header);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder name, ref uint size);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] DeviceEntry[] devices, ref uint count, uint size);

    public event Action<string>? Scanned;
    public event Action<bool>? PresenceChanged;
    /// <summary>The station chose a reader for itself (picked by a card, or replugged elsewhere).</summary>
    public event Action<string, string>? Chosen;

    public string Path { get; private set; }
    public bool Present { get; private set; }

    /// <summary>True while the station has no reader to read, or was asked to choose one again.</summary>
    public bool Choosing => choosing || string.IsNullOrEmpty(Path) || !Present;

    /// <summary>
    /// One parser per device path, compared case-insensitively like every path here, so keys from
    /// two keyboards never mix into one reading.
    /// </summary>
    private readonly Dictionary<string, CardParser> parsers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a device handle to its path; cleared whenever devices change.
    /// </summary>
    private readonly Dictionary<IntPtr, string> names = new();
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Each tick offers every parser the current time so a reading with no further keys can be
    /// finished.
    /// </summary>
    private readonly DispatcherTimer silence = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly HwndSource source;
    private bool choosing;
    /// <summary>
    /// Starting at half of long.MinValue makes elapsed minus readerKey huge without overflowing, so
    /// nothing is swallowed before the reader first speaks.
    /// </summary>
    private long readerKey = long.MinValue / 2; // when the station's own reader last spoke

    public RawReader(Window window, string path)
    {
        Path = path;
        // The window must already have its handle, since both the hook and the registration target
        // come from this source.
        source = (HwndSource)PresentationSource.FromVisual(window);
        source.AddHook(Received);

        if (!RegisterRawInputDevices([new DeviceRegistration
        {
            // Page 1, usage 6 is the generic desktop keyboard.
            Page = 0x01, Usage = 0x06, Flags = 0x0100 | 0x2000, // input sink, device notifications
            Target = source.Handle,
        }], 1, (uint)Marshal.SizeOf<DeviceRegistration>()))
        {
            throw new System.ComponentModel.Win32Exception();
        }

        System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += KeepOut;
        silence.Tick += (_, _) =>
        {
            // Copied first because Take may clear parsers while the loop runs.
            foreach (var held in parsers.ToList())
            {
                Take(held.Key, held.Value.Silence(elapsed.ElapsedMilliseconds));
            }
        };
        silence.Start();

        // Sets Present from the devices plugged in now, raising PresenceChanged only if that
        // differs from false.
        FindReader();
    }

    public void ChooseAgain() => choosing = true;
    public void StopChoosing() => choosing = false;

    public static string Label(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "غير محدد";
        }
        // For a path holding VID_1A2B and later PID_3C4D the label ends in 1A2B:3C4D; the
        // left-to-right mark keeps the hex in order inside right-to-left text.
        var model = Regex.Match(path, @"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return model.Success
            ? $"قارئ USB \u200E{model.Groups[1].Value.ToUpperInvariant()}:{model.Groups[2].Value.ToUpperInvariant()}"
            : "قارئ USB";
    }

    /// <summary>
    /// The uppercased VID to PID span of a path, or empty when it has none.
    /// </summary>
    private static string Model(string? path) =>
        Regex.Match(path ?? "", @"VID_[0-9A-F]{4}.*?PID_[0-9A-F]{4}", RegexOptions.IgnoreCase).Value.ToUpperInvariant();

    private void FindReader()
    {
        var keyboards = KeyboardPaths();
        var here = !string.IsNullOrEmpty(Path) && keyboards.Any(p => string.Equals(p, Path, StringComparison.OrdinalIgnoreCase));

        // The same model at another port is worked out and confirmed, never a new reader.
        if (!here && !string.IsNullOrEmpty(Path))
        {
            var model = Model(Path);
            // The length check stops a path with no model from matching every keyboard that also
            // has none.
            var moved = keyboards.Where(p => model.Length > 0 && Model(p) == model).ToList();
            // Only a single candidate is followed; none or several leave the reader absent.
            if (moved.Count == 1)
            {
                Path = moved[0];
                here = true;
                Chosen?.Invoke(Path, "نُقل قارئ البطاقات إلى منفذ آخر.");
            }
        }

        // Presence events fire only on a change, so repeated device notices stay quiet.
        if (here == Present)
        {
            return;
        }
        Present = here;
        PresenceChanged?.Invoke(here);
    }

    private string Name(IntPtr device)
    {
        if (device == IntPtr.Zero)
        {
            return "";
        }
        // Empty names are not cached, so a device whose name could not be read is asked again next
        // time.
        return names.TryGetValue(device, out var path) ? path : ReadName(device) is { Length: > 0 } now ? names[device] = now : "";
    }

    private static string ReadName(IntPtr device)
    {
        // RIDI_DEVICENAME; the first call only reports the length in characters.
        const uint Name = 0x20000007;
        uint size = 0;
        GetRawInputDeviceInfo(device, Name, null!, ref size);
        if (size == 0)
        {
            return "";
        }
        // One extra character leaves room for the terminating null.
        var buffer = new StringBuilder((int)size + 1);
        return GetRawInputDeviceInfo(device, Name, buffer, ref size) == uint.MaxValue ? "" : buffer.ToString();
    }

    private static List<string> KeyboardPaths()
    {
        uint count = 0;
        uint size = (uint)Marshal.SizeOf<DeviceEntry>();
        // The first call only fills count; the second fills the array and returns how many entries
        // were written.
        GetRawInputDeviceList(null!, ref count, size);
        var devices = new DeviceEntry[count];
        var got = GetRawInputDeviceList(devices, ref count, size);
        // uint.MaxValue means the call failed, which yields an empty list and so an absent reader;
        // type 1 keeps only keyboards, and devices with no readable name are dropped.
        return got == uint.MaxValue
            ? []
            : devices.Take((int)got).Where(d => d.Type == 1).Select(d => ReadName(d.Handle)).Where(n => n.Length > 0).ToList();
    }

    // Key messages that follow the station's reader within the cooldown are swallowed,
    // so its typing never reaches the focused control.
    private void KeepOut(ref System.Windows.Interop.MSG message, ref bool handled)
    {
        // WM_KEYFIRST through WM_KEYLAST: key down, key up, characters and their system variants.
        const uint KeyFirst = 0x0100, KeyLast = 0x0109;
        // If the reader spoke at 5000 ms, a key message at 5060 ms is dropped and one at 5100 ms
        // passes.
        if (message.message >= KeyFirst && message.message <= KeyLast
            && elapsed.ElapsedMilliseconds - readerKey < ReaderCooldown)
        {
            handled = true;
        }
    }

    private IntPtr Received(IntPtr hwnd, int message, IntPtr param, IntPtr data, ref bool handled)
    {
        const int WM_INPUT = 0x00FF, WM_INPUT_DEVICE_CHANGE = 0x00FE;
        const uint RID_INPUT = 0x10000003;

        // A keyboard came or went: cached names may be stale, and the reader is looked for again.
        if (message == WM_INPUT_DEVICE_CHANGE)
        {
            names.Clear();
            FindReader();
        }
        if (message != WM_INPUT)
        {
            return IntPtr.Zero;
        }

        uint size = 0;
        uint header = (uint)Marshal.SizeOf<InputHeader>();
        // The first call, with no buffer, only reports the size; sizes over 4096 or too small to
        // hold a header and keyboard block are ignored.
        if (GetRawInputData(data, RID_INPUT, IntPtr.Zero, ref size, header) != 0
            || size > 4096 || size < header + Marshal.SizeOf<Keyboard>())
        {
            return IntPtr.Zero;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // A copy of any other length is dropped rather than parsed.
            if (GetRawInputData(data, RID_INPUT, buffer, ref size, header) != size)
            {
                return IntPtr.Zero;
            }

            var input = Marshal.PtrToStructure<InputHeader>(buffer);
            // Type 1 is keyboard input; other input gets an empty name and is ignored.
            var name = input.Type == 1 ? Name(input.Device) : "";
            if (name.Length == 0)
            {
                return IntPtr.Zero;
            }

            // Other keyboards are heard only while the station is choosing its reader.
            var station = string.Equals(name, Path, StringComparison.OrdinalIgnoreCase);
            if (!station && !Choosing)
            {
                return IntPtr.Zero;
            }
            // readerKey is stamped only for the reader in normal use, so while choosing, its keys
            // still reach focused controls.
            if (station && !choosing)
            {
                readerKey = elapsed.ElapsedMilliseconds;
            }

            // The keyboard block follows the header directly in the buffer.
            var key = Marshal.PtrToStructure<Keyboard>(IntPtr.Add(buffer, (int)header));
            if ((key.Flags & 0x01) != 0) // a key let go
            {
                return IntPtr.Zero;
            }

            if (!parsers.TryGetValue(name, out var held))
            {
                parsers[name] = held = new();
            }
            // Flag 0x02 marks an extended key; a null result means this key finished no reading.
            Take(name, held.Press(key.VirtualKey, key.MakeCode, (key.Flags & 0x02) != 0, elapsed.ElapsedMilliseconds));
        }
        finally
        {
            // Freed on every return path once allocated.
            Marshal.FreeHGlobal(buffer);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Readings from the chosen reader outside choosing go straight to Scanned; any other reading
    /// can only pick a new reader.
    /// </summary>
    private void Take(string name, CardParser.Reading? reading)
    {
        if (reading is null)
        {
            return;
        }
        if (!string.Equals(name, Path, StringComparison.OrdinalIgnoreCase) || choosing)
        {
            // While choosing, the first machine-typed card picks the reader.
            if (Choosing && reading.Machine && reading.Number is not null)
            {
                // True when the current reader itself answered a re-choose, so Path stays the same
                // and Chosen is not raised.
                var station = string.Equals(name, Path, StringComparison.OrdinalIgnoreCase);

                choosing = false;
                Path = name;
                Present = true;
                parsers.Clear(); // a partly-heard reading on the old reader may not be finished on the new one
                if (!station)
                {
                    Chosen?.Invoke(name, $"اختير قارئ البطاقات: {Label(name)}");
                }
                // Raised even when Present was already true.
                PresenceChanged?.Invoke(true);
            }
            else
            {
                return; // another keyboard's card, or not a machine reading
            }
        }
        // The card that picked the reader is also reported as a scan.
        Scanned?.Invoke(reading.Number!);
    }

    /// <summary>
    /// Stops the timer and detaches both hooks so no further events are raised.
    /// </summary>
    public void Dispose()
    {
        silence.Stop();
        System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage -= KeepOut;
        source.RemoveHook(Received);
    }

    /// <summary>
    /// These layouts mirror RAWINPUTDEVICE, RAWINPUTHEADER, RAWKEYBOARD and RAWINPUTDEVICELIST;
    /// field order and sizes must match for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceRegistration
    {
        public ushort Page, Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InputHeader
    {
        public uint Type, Size;
        public IntPtr Device, Param;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Keyboard
    {
        public ushort MakeCode, Flags, Reserved, VirtualKey;
        public uint Message, Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceEntry
    {
        public IntPtr Handle;
        public uint Type;
    }
}
