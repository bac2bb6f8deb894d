using System;
using System.Windows;

namespace ZenbeZa.UI;

// Sizes the window to the current screen so it never opens taller/wider than the work area.
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Only sizes above 92% shrink, down to 90%: in a 1000-wide area, 950 becomes 900;
            // MinWidth still wins.
            if (Width > area.Width * 0.92) Width = Math.Max(MinWidth, area.Width * 0.9);
            if (Height > area.Height * 0.92) Height = Math.Max(MinHeight, area.Height * 0.9);
            // Center on the primary monitor.
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        };
    }
}
