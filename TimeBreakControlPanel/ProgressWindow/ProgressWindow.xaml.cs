using System.Windows;

namespace TimeBreakControlPanel.ProgressWindow
{
    /// <summary>
    /// Shows each task of the TaskList in its DataContext: its name, its state and a failed task's
    /// error text.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
