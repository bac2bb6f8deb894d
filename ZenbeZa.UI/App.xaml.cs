using System.Windows;

namespace ZenbeZa.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The window's view creates its MainViewModel; closing it ends the program.
        new MainWindow().Show();
    }
}
