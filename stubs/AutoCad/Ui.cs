// Stand-in for AutoCAD's user-interface API: transient graphics, palette sets and the ribbon
// (AutoCAD itself can't be had here; there is no screen, so these only keep what they are given).
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectTopmost, Main }

    /// <summary>Keeps the transients shown (nothing is drawn: no screen).</summary>
    public sealed class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new();
        internal readonly List<Drawable> Tranzitorii = [];

        /// <summary>
        /// In this stub the mode, subDrawingMode and viewportNumbers arguments are ignored and the
        /// call always returns true. AutoCAD uses them to choose how and in which viewports the
        /// drawable is drawn.
        /// </summary>
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, Geometry.IntegerCollection viewportNumbers)
        { lock (Tranzitorii) Tranzitorii.Add(drawable); return true; }

        public bool EraseTransient(Drawable drawable, Geometry.IntegerCollection viewportNumbers)
        { lock (Tranzitorii) return Tranzitorii.Remove(drawable); }
    }

    public struct FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
    {
        public string TypeFace { get; } = typeface;
        internal bool Bold { get; } = bold;
        internal bool Italic { get; } = italic;
        internal int CharacterSet { get; } = characterSet;
        internal int PitchAndFamily { get; } = pitchAndFamily;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000 }

    /// <summary>A palette set keeps its properties and visuals (WPF content does not run under Mono).</summary>
    public class PaletteSet
    {
        /// <summary>
        /// In this stub the name and tool id are dropped. AutoCAD shows the name as the palette
        /// set's title.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public bool Visible { get; set; }
        internal readonly List<(string Nume, System.Windows.Media.Visual Vizual)> Vizuale = [];
        public void AddVisual(string name, System.Windows.Media.Visual control) => Vizuale.Add((name, control));
    }
}

namespace Autodesk.AutoCAD.Windows.ToolPalette
{
    // the add-in imports this namespace and uses nothing in it
    internal sealed class ToolPaletteManager { }
}

namespace Autodesk.Windows
{
    /// <summary>A console AutoCAD has no ribbon: <see cref="Ribbon"/> stays null.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
#pragma warning disable CS0067
        /// <summary>
        /// This stub never raises the event. AutoCAD raises it as ribbon items are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore CS0067
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = [];
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = [];
    }

    public class RibbonPanel { public RibbonPanelSource Source { get; set; } }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = [];
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonRowPanel : RibbonItem { public Collection<RibbonItem> Items { get; } = []; }
    public class RibbonRowBreak : RibbonItem { }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}
