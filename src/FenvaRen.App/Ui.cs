/*
 * Provides the shared WPF building blocks: a hex palette, a cache of frozen brushes and factory
 * methods that build text blocks, panels, buttons, switches, pills, notes and cards with fixed
 * sizes. It also holds formatters that turn minute counts and dates into display strings. Button,
 * chip and switch styles are looked up by name in Application.Current.Resources, so those helpers
 * rely on the application resources being loaded. The formatters hand durations, clock times and
 * weekday names to Attendance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaRen.App;

/// <summary>One small language the rest of the app is written in: brushes from a fixed palette,
/// text blocks, rows of controls, pills and cards.</summary>
static class Ui
{
    /// <summary>
    /// Palette entries are hex strings that are meant to go through Brush and are not used as
    /// brushes directly.
    /// </summary>
    public const string Canvas = "#0D1315", Panel = "#11171A", Raised = "#1B2427", Line = "#2C393B";
    public const string Ink = "#ECF2F3", Muted = "#93A1A4", Soft = "#C5D0D2";
    public const string Teal = "#1AA697", Mint = "#A5E9E1", Amber = "#EDD58F", Red = "#F2BCC2", Green = "#ABE3C9", Sky = "#D3DBE6";

    /// <summary>
    /// Brushes are cached by their string, with null stored under "". A value that cannot be
    /// parsed, null included, lands in the catch and gets the Panel colour. That fallback is then
    /// cached under the bad key, so later calls with it skip the parse.
    /// </summary>
    public static SolidColorBrush Brush(string value)
    {
        if (brushes.TryGetValue(value ?? "", out var cached))
        {
            return cached;
        }
        try
        {
            cached = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)!);
        }
        catch
        {
            cached = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Panel)!);
        }
        // Freezing makes the cached brush read-only, which lets one instance be shared by every
        // control that asks for the same colour.
        cached.Freeze();
        return brushes[value ?? ""] = cached;
    }

    /// <summary>Eight named colour pairs. Each pair is an arc colour and its darker face.</summary>
    public static readonly (string Name, string Hex, string Face)[] Hues =
    {
        ("تركواز", "#0F4A44", "#0D2826"), ("أزرق", "#1B3F6B", "#12233A"),
        ("بنفسجي", "#4A3272", "#241C3A"), ("ذهبي", "#5C4710", "#2C2410"),
        ("وردي", "#64293F", "#311A23"), ("أخضر", "#2C5224", "#1A2A18"),
        ("برتقالي", "#65371A", "#321F14"), ("رمادي", "#3A4852", "#1F282D")
    };

    /// <summary>The pair for an arc colour, or the first hue for a colour not among the eight.</summary>
    public static (string Name, string Hex, string Face) Hue(string color)
    {
        foreach (var hue in Hues)
        {
            // The comparison ignores case, so "#1b3f6b" still matches the second pair. No match
            // returns the first pair.
            if (string.Equals(hue.Hex, color, StringComparison.OrdinalIgnoreCase))
            {
                return hue;
            }
        }
        return Hues[0];
    }

    public static Style Style(string name) => (Style)Application.Current.Resources[name];

    /// <summary>
    /// New text blocks wrap and are centred vertically, and a null value becomes an empty string.
    /// </summary>
    public static TextBlock Text(string value, double size = 15, string color = Ink, bool bold = false) => new()
    {
        Text = value ?? "",
        Foreground = Brush(color),
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A string that must read left-to-right even though the layout is right-to-left.</summary>
    public static TextBlock Number(string value, double size = 15, string color = Ink, bool bold = true)
    {
        var block = Text(value, size, color, bold);
        // Left-to-right flow keeps digits and their punctuation in order inside the right-to-left
        // layout.
        block.FlowDirection = FlowDirection.LeftToRight;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    public static T At<T>(T element, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        // The whole Margin is replaced. Below does the same but keeps only the bottom side and
        // sets the others to zero.
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    public static T Below<T>(T element, double bottom) where T : FrameworkElement
    {
        element.Margin = new Thickness(0, 0, 0, bottom);
        return element;
    }

    public static StackPanel Stack(params UIElement?[] items)
    {
        var stack = new StackPanel();
        foreach (var item in items)
        {
            // Null items are skipped, so callers can pass optional elements inline; Row does the
            // same.
            if (item is not null)
            {
                stack.Children.Add(item);
            }
        }
        return stack;
    }

    public static WrapPanel Row(params UIElement?[] items)
    {
        var row = new WrapPanel();
        foreach (var item in items)
        {
            if (item is not null)
            {
                row.Children.Add(item);
            }
        }
        return row;
    }

    /// <summary>Two pieces pushed to opposite edges: the first fills the space, the second sits at the end.</summary>
    public static Grid Ends(UIElement start, UIElement end)
    {
        // The start element sits in the star column and takes the leftover width, while the end
        // element goes in the auto column sized to its content.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } },
            Children = { start }
        };
        Grid.SetColumn(end, 1);
        if (end is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
        }
        grid.Children.Add(end);
        return grid;
    }

    public static Button Button(object caption, Action action, string style = "Btn")
    {
        var button = new Button { Content = caption, Style = Style(style) };
        // The handler ignores sender and event args, so the action runs once for each click.
        button.Click += (_, _) => action();
        return button;
    }

    public static Button Chip(object caption, bool on, Action action) => Button(caption, action, on ? "ChipOn" : "Chip");

    public static CheckBox Switch(bool on, Action<bool> changed, string name)
    {
        var box = new CheckBox { Style = Style("Switch"), IsChecked = on };
        AutomationProperties.SetName(box, name);
        // Click is raised by the user and not by setting IsChecked in code, so refreshing the
        // switch from code does not call changed. A null (indeterminate) state counts as false.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    public static StackPanel Stepper(string value, Action less, Action more, double width = 96)
    {
        var label = Text(value, 15, Ink, true);
        label.MinWidth = width;
        label.TextAlignment = TextAlignment.Center;
        var minus = Button("−", less, "Chip");
        var plus = Button("+", more, "Chip");
        // The margins of both buttons are zeroed, so they sit flush against the label in the
        // horizontal panel.
        minus.Margin = plus.Margin = new Thickness(0);
        AutomationProperties.SetName(minus, "أقل");
        AutomationProperties.SetName(plus, "أكثر");
        return new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 8, 8),
            Children = { minus, label, plus }
        };
    }

    public static Border Pill(string value, string tone)
    {
        (string fill, string ink) = tone switch
        {
            "ok" => ("#153527", Green),
            "warn" => ("#382D10", Amber),
            "bad" => ("#3C2226", Red),
            "now" => ("#0F3B36", Mint),
            _ => ("#1E2733", Sky)
        };
        var text = Text(value, 14, ink, true);
        text.TextWrapping = TextWrapping.NoWrap;
        return new Border
        {
            Background = Brush(fill),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = text
        };
    }

    /// <summary>Content on its own fill, with a hairline border and some padding.</summary>
    public static Border Card(UIElement child, double padding = 16, string fill = Panel, string outline = Line) => new()
    {
        Background = Brush(fill),
        BorderBrush = Brush(outline),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(padding),
        Margin = new Thickness(0, 0, 0, 10),
        Child = child
    };

    public static Border Note(string value, string tone = "now")
    {
        var border = Pill(value, tone);
        ((TextBlock)border.Child).TextWrapping = TextWrapping.Wrap;
        border.CornerRadius = new CornerRadius(10);
        border.Padding = new Thickness(14, 9, 14, 9);
        border.Margin = new Thickness(0, 0, 0, 10);
        return border;
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };

    /// <summary>Whole hours in words. A partial hour is shown as a duration.</summary>
    public static string Hours(int minutes)
    {
        var hours = minutes / 60;
        // Any leftover minute sends the value to Attendance.Duration. For example, 90 gives
        // Duration(90) plus the suffix. Whole hours choose a word form: 1 and 2 have their own
        // words, 3 to 10 share one form, and 0, 11 and above use another, so 120 gives the
        // two-hour word and 720 gives "12" with the last form.
        if (minutes % 60 != 0)
        {
            return Attendance.Duration(minutes) + " س";
        }
        return hours switch
        {
            2 => "ساعتان",
            1 => "ساعة",
            >= 3 and <= 10 => hours + " ساعات",
            _ => hours + " ساعة"
        };
    }

    public static string Spell(int minutes)
    {
        // The absolute value drops the sign, so -75 reads as 1 hour and 15 minutes. Zero gives "0
        // د".
        var hours = Math.Abs(minutes) / 60;
        var mins = Math.Abs(minutes) % 60;
        return hours != 0 ? (mins != 0 ? hours + " س " + mins + " د" : hours + " س") : mins + " د";
    }

    /// <summary>
    /// This uses the same grouping as Hours: separate words for 1 and 2, one form for 3 to 10, and
    /// another for every other count.
    /// </summary>
    public static string Minutes(int n) => n switch
    {
        2 => "دقيقتان", 1 => "دقيقة", >= 3 and <= 10 => n + " دقائق", _ => n + " دقيقة"
    };

    public static string Clock(int minutes)
    {
        // C# % keeps the sign of its operand, so adding 1440 and taking the remainder again maps
        // any value into 0 to 1439. For example, -30 becomes 1410 and 1500 becomes 60.
        var m = ((minutes % 1440) + 1440) % 1440;
        return Attendance.Time(Attendance.At(new DateTime(2026, 1, 1), m));
    }

    /// <summary>
    /// Builds the weekday name from Attendance.Days, at the index Attendance.DayIndex gives,
    /// followed by the day of the month.
    /// </summary>
    public static string Day(DateTime day) => Attendance.Days[Attendance.DayIndex(day)] + " " + day.Day;

    /// <summary>Renders a window at its current size to a PNG file at 96 dpi.</summary>
    public static void Snapshot(Window window, string path)
    {
        // Layout is updated first so that ActualWidth and ActualHeight match the current size.
        // Both are truncated to whole pixels for the bitmap.
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces an existing file at the path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// The cache is static and grows by one entry for each distinct colour string passed to Brush.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, SolidColorBrush> brushes = new();
    public static readonly string[] Reasons = { "نسي المسح", "عطل في القارئ", "بإذن المدير", "خطأ في التسجيل" };
}
