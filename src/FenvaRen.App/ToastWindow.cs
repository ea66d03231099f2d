using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ClosedXML.Excel;
using Velopack;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataObject = System.Windows.DataObject;
using Excel = ClosedXML.Excel.XLWorkbook;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Orientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using Padding = System.Windows.Thickness;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using BorderThickness = System.Windows.Thickness;
using FontStyle = System.Windows.FontStyle;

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
        Show(); UpdateLayout();
        Left = SystemParameters.WorkArea.Left + 24;
        Top = SystemParameters.WorkArea.Bottom - ActualHeight - 24;
    }
}
