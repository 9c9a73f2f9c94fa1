using System.Windows;

namespace ControlCenter
{
    /// <summary>
    /// The program's start: App.xaml opens MainWindow (mainwindow.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
