using System.Windows;
using System.Windows.Controls;

namespace TimeBreakControlPanel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
