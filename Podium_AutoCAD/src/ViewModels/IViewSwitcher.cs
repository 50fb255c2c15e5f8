namespace Podium_AutoCAD.ViewModels
{
    /// <summary>
    /// Defines the available views that the MainViewModel can switch to.
    /// </summary>
    public enum ViewType
    {
        Login,
        Project,
        Scenario,
        Model,
        Settings
    }

    /// <summary>
    /// Implemented by the window host to change the shown view.
    /// </summary>
    public interface IViewSwitcher
    {
        void SwitchView(ViewType viewType);
    }
}
