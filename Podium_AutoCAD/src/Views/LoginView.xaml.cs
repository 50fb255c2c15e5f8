using System.Windows.Controls;

namespace Podium_AutoCAD.Views
{
    /// <summary>
    /// Shown in MainView by MainViewModel.SwitchView; its DataContext is the matching view model.
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
