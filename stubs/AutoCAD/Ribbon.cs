// Stand-in for the AutoCAD .NET API (Autodesk.Windows, AdWindows): the ribbon's plain property
// bags. A console host has no ribbon, so ComponentManager.Ribbon is null.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();

        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    /// <summary>
    /// Only Large is declared in this stub; the AdWindows enum also has Standard.
    /// </summary>
    public enum RibbonItemSize
    {
        Large = 1
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonSeparator : RibbonItem
    {
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonMenuItem : RibbonButton
    {
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
    }
}
