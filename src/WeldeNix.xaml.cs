using MahApps.Metro.Controls;

namespace WeldeNix
{
    /// <summary>
    /// The main window; its DataContext is the WeldeNixViewModel.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
