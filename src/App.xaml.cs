using System.Windows;
using WeldeNix.ViewModel;

namespace WeldeNix {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Started as "isSaveSettings …" by ExecuteSaveSettings, the elevated copy applies those
        /// settings and exits without a window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length > 0 && e.Args[0] == "isSaveSettings")
            {
                StartupUri = null;
                new WeldeNixViewModel().ApplySettings(e.Args);
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }
    }
}
