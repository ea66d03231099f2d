/*
 * A borderless, transparent, always-on-top window that does not take focus when shown and holds
 * one ResultPanel. It is sized to its content and pinned near the bottom-left of the work area.
 */
using System.Windows;
using System.Windows.Media;

namespace FenvaRen.App;

internal sealed class ToastWindow : Window
{
    public ResultPanel Panel { get; } = new(0.62) { Width = 440 };

    public ToastWindow()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; Topmost = true; ShowActivated = false; SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
        FlowDirection = System.Windows.FlowDirection.RightToLeft; Foreground = Ui.Brush("#ECF2F3");
        FontFamily = new System.Windows.Media.FontFamily("IBM Plex Sans Arabic, Segoe UI, Tahoma");
        NumberSubstitution.SetSubstitution(this, NumberSubstitutionMethod.European);
        Content = Panel; // the result panel is the window: the card paints its own background
    }

    public void Place()
    {
        // Shown and laid out first so ActualHeight is known; with a work-area bottom of 1040 and a
        // height of 200, Top becomes 816.
        Show(); UpdateLayout();
        Left = SystemParameters.WorkArea.Left + 24;
        Top = SystemParameters.WorkArea.Bottom - ActualHeight - 24;
    }
}
