/*
 * Shows the outcome of a scan as a colour-coded panel and, while the tone is "pin", a digit
 * keypad. Show sets the tone, heading, detail text and colours, and it clears any typed digits. It
 * makes the keypad visible only for the "pin" tone. Type and Submit do nothing in any other tone.
 * Type appends up to eight digits, and Submit passes them to Code subscribers and then empties
 * them. Dots redraws the bullet line after every change to the typed code.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenvaRen.App;

/// <summary>The answer to a scan, shown on the kiosk. It is full-size and colour-coded by tone.
/// While a PIN is asked for, a keypad below the text collects up to eight digits and passes them
/// on when they are confirmed.</summary>
sealed class ResultPanel : Border
{
    public ResultPanel(double scale = 1)
    {
        title = Ui.Text("", 38 * scale, "#ECF2F3", true);
        detail = Ui.Text("", 23 * scale, "#D3DBE6");
        // The bullet line keeps a fixed font size of 28, unlike the title and detail, which are
        // multiplied by scale.
        dots = Ui.Text("", 28, "#ECF2F3", true);
        foreach (var text in new[] { title, detail, dots })
        {
            text.TextAlignment = TextAlignment.Center;
            text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        }

        var keys = new WrapPanel { Width = 290, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The keys are built for i from 1 to 10, and i % 10 turns the tenth key into 0, so the
        // keypad reads 1 to 9 followed by 0.
        for (var i = 1; i <= 10; i++)
        {
            // The digit is declared inside the loop, so each key's lambda captures its own value
            // and not a shared one.
            var digit = (i % 10).ToString();
            var key = Ui.Button(digit, () => Type(digit), "Chip");
            key.Width = 50;
            key.FontSize = 20;
            keys.Children.Add(key);
        }
        // The second button empties the typed code and redraws the bullets but leaves the tone and
        // the keypad as they are.
        var actions = Ui.Row(Ui.Button("موافق", Submit, "Primary"), Ui.Button("مسح", () => { code = ""; Dots(); }));
        actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        pad.Children.Add(dots);
        pad.Children.Add(keys);
        pad.Children.Add(actions);

        BorderThickness = new Thickness(2);
        CornerRadius = new CornerRadius(20);
        Padding = new Thickness(28 * scale);
        var stack = Ui.Stack(title, detail, pad);
        stack.VerticalAlignment = VerticalAlignment.Center;
        Child = stack;
        // The panel starts in the idle tone, so the keypad stays collapsed until Show is called
        // with "pin".
        Show("idle", "", "");
    }

    /// <summary>
    /// Raised only by Submit, and only with a non-empty string of up to eight digits.
    /// </summary>
    public event Action<string>? Code;

    /// <summary>The state the panel is showing. Digits are accepted only in the PIN state.</summary>
    public string Tone { get; private set; } = "idle";

    public void Show(string tone, string heading, string text)
    {
        Tone = tone;
        title.Text = heading;
        detail.Text = text ?? "";
        // A null or empty detail collapses that line, so the layout does not keep an empty gap
        // under the heading.
        detail.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        string fill, outline;
        switch (tone)
        {
            case "accepted": (fill, outline) = ("#153527", "#4CB78F"); break;
            case "refused": (fill, outline) = ("#3C2226", "#D06B77"); break;
            // "ignored" and "pin" share the amber colours, and any other tone, including "idle",
            // falls to the dark default.
            case "ignored":
            case "pin": (fill, outline) = ("#382D10", "#E0B84C"); break;
            default: (fill, outline) = ("#11171A", "#2C393B"); break;
        }
        Background = Ui.Brush(fill);
        BorderBrush = Ui.Brush(outline);
        // Every call to Show throws away a partly typed PIN, even when the tone stays "pin".
        code = "";
        Dots();
        pad.Visibility = tone == "pin" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Digits from the keypad or the keyboard while a PIN is asked for.</summary>
    public void Type(string text)
    {
        if (Tone != "pin")
        {
            return;
        }
        foreach (var c in Attendance.Digits(text))
        {
            // Each character is checked again for 0 to 9, and anything past eight is dropped
            // without notice. For example, typing "123456789" keeps "12345678".
            if (c is >= '0' and <= '9' && code.Length < 8)
            {
                code += c;
            }
        }
        Dots();
    }

    public void Submit()
    {
        if (Tone != "pin" || code.Length == 0)
        {
            return;
        }
        // The code is copied and cleared before the event is raised, so the panel holds no digits
        // while the handlers run.
        var answer = code;
        code = "";
        Dots();
        Code?.Invoke(answer);
    }

    /// <summary>
    /// An empty code shows a single space; otherwise there is one bullet per digit, so four digits
    /// show four bullets.
    /// </summary>
    private void Dots() => dots.Text = code.Length == 0 ? " " : new string('●', code.Length);

    private readonly TextBlock title, detail, dots;
    private readonly StackPanel pad = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 14, 0, 0) };
    private string code = "";
}
