// Stand-in for Autodesk Inventor's add-in hosting and user interface (a host program, not rebuilt
// here): the add-in server contract, the add-in site, button definitions, ribbons and dockable
// windows, kept as records. On Windows a dockable window is a plain native window, so the add-in's
// pane has a parent to live in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Inventor
{
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    public class ApplicationAddInSite
    {
        public ApplicationAddInSite(Application application)
        {
            Application = application;
        }

        public Application Application { get; }
    }

    public enum CommandTypesEnum
    {
        kNonShapeEditCmdType,
    }

    public enum ButtonDisplayEnum
    {
        kAlwaysDisplayText,
    }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

    public class ButtonDefinition : ControlDefinition
    {
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

        protected override void Executed() => OnExecute?.Invoke(new NameValueMap());
    }

    public class CommandControl
    {
        public ControlDefinition ControlDefinition { get; internal set; }
    }

    public class CommandControls : ItemCollection<CommandControl>
    {
        /// <summary>
        /// UseLargeIcon is ignored here, while in Inventor it chooses the large icon for the
        /// button.
        /// </summary>
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false)
        {
            var control = new CommandControl { ControlDefinition = ButtonDefinition };
            Items.Add(control);
            return control;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanels Owner;

        public string InternalName { get; internal set; }
        public CommandControls CommandControls { get; } = new CommandControls();

        public void Delete() => Owner.Items.Remove(this);
    }

    public class RibbonPanels : ItemCollection<RibbonPanel>
    {
        /// <summary>
        /// ClientId and both target panel arguments are ignored, so the panel is always appended,
        /// whereas Inventor places it before or after the named target panel.
        /// </summary>
        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
        {
            var panel = new RibbonPanel { Owner = this, InternalName = InternalName };
            Items.Add(panel);
            return panel;
        }
    }

    public class RibbonTab
    {
        public RibbonPanels RibbonPanels { get; } = new RibbonPanels();
    }

    public class RibbonTabs
    {
        private readonly Dictionary<string, RibbonTab> _tabs = new Dictionary<string, RibbonTab>();

        /// <summary>
        /// An unknown name makes a new empty tab here, while in Inventor a lookup of a tab it does
        /// not have fails.
        /// </summary>
        public RibbonTab this[string internalName] => _tabs.TryGetValue(internalName, out var tab) ? tab : _tabs[internalName] = new RibbonTab();
    }

    public class Ribbon
    {
        public RibbonTabs RibbonTabs { get; } = new RibbonTabs();
    }

    public class Ribbons
    {
        private readonly Dictionary<string, Ribbon> _ribbons = new Dictionary<string, Ribbon>();

        internal Ribbons()
        {
            foreach (var name in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
                _ribbons[name] = new Ribbon();
        }

        public Ribbon this[string name] => _ribbons.TryGetValue(name, out var ribbon) ? ribbon : throw new ArgumentException($"Ribbon '{name}' nicht gefunden.");
    }

    public class DockableWindow
    {
        private IntPtr _hwnd;
        internal DockableWindows Owner;
        internal readonly List<IntPtr> Children = new List<IntPtr>();

        public string InternalName { get; internal set; }
        public string Title { get; internal set; }
        public bool Visible { get; set; }

        /// <summary>The window's handle; on Windows a top-level native window is made for it on first use.</summary>
        public IntPtr HWND
        {
            get
            {
                if (_hwnd == IntPtr.Zero && OperatingSystem.IsWindows())
                    _hwnd = CreateWindowEx(0, "STATIC", Title, 0x10CF0000 /* WS_OVERLAPPEDWINDOW | WS_VISIBLE */, 100, 100, 460, 760, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                return _hwnd;
            }
        }

        /// <summary>
        /// Only records the handle. Unlike Inventor, the given window is not made a child of the
        /// dockable window.
        /// </summary>
        public void AddChild(IntPtr hWnd) => Children.Add(hWnd);

        public void Delete() => Owner.Items.Remove(this);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    }

    public class DockableWindows : ItemCollection<DockableWindow>
    {
        public DockableWindow Add(string ClientId, string InternalName, string Title)
        {
            if (Items.Exists(w => w.InternalName == InternalName))
                throw new ArgumentException($"Ein andockbares Fenster '{InternalName}' gibt es schon.");
            var window = new DockableWindow { Owner = this, InternalName = InternalName, Title = Title };
            Items.Add(window);
            return window;
        }
    }

    public class UserInterfaceManager
    {
        public InterfaceStyleEnum InterfaceStyle { get; set; } = InterfaceStyleEnum.kRibbonInterface;
        public Ribbons Ribbons { get; } = new Ribbons();
        public DockableWindows DockableWindows { get; } = new DockableWindows();
    }
}
