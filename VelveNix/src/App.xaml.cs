using System.Windows;

namespace VelveNix
{
    /// <summary>
    /// App.xaml 的互動邏輯: the helper starts with MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
