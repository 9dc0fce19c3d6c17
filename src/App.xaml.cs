using System.Windows;
using MelteLin.Helpers;
using MelteLin.MVVM;
using MelteLin.TaskExtentions;
using MelteLin.ThemeHelpers;
using MelteLin.UserHelpers;

namespace WeldeNix {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
