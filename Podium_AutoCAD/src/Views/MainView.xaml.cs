using Podium_AutoCAD.ViewModels;
using System.Windows;

namespace Podium_AutoCAD.Views
{
    /// <summary>
    /// Main window for Podium AutoCAD plugin.
    /// Hosts the current view of MainViewModel (Login, Project selection, or Scenario views).
    /// </summary>
    /// <remarks>
    /// ViewModel: MainViewModel
    /// </remarks>
    public partial class MainView : Window
    {
        public MainView(MainViewModel vm)
        {
            InitializeComponent();
            // The ContentControl's CurrentView binding resolves against this DataContext, which is
            // set after InitializeComponent.
            DataContext = vm;

            // Subscribe to close requests
            vm.OnRequestClose += (s, e) => Close();
        }
    }
}
