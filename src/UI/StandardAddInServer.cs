using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Inventor;
using InventorKI.AddIn.Core;

namespace InventorKI.AddIn.UI
{
    /// <summary>
    /// The class Inventor loads through InventorKI.AddIn.addin. Activate loads the settings, runs the
    /// one-time load-rules cleanup, creates the tools and adds the "Kidge" ribbon button, which
    /// shows or hides one dockable window hosting the chat pane. Deactivate takes all of it back.
    /// </summary>
    [Guid(ClientIdGuid)]
    [ComVisible(true)]
    public class StandardAddInServer : ApplicationAddInServer
    {
        /// <summary>This add-in's id; the load-rules cleanup removes an older, stale id, never this one.</summary>
        private const string ClientIdGuid = "6B3A1F2E-58C4-4E7A-9D21-3C7F0B9A4E15";
        private const string ClientId = "{" + ClientIdGuid + "}";
        private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;

        private Inventor.Application _app;
        private Settings _settings;
        private InventorTools _tools;
        private ButtonDefinition _button;
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();
        private DockableWindow _window;
        private HwndSource _host;
        private ChatPaneControl _pane;

        public object Automation => null;

        public void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime)
        {
            _app = AddInSiteObject.Application;
            _settings = Settings.Load();
            AddInLoadRulesCleanup.RunOnce(_settings);
            _tools = new InventorTools(_app, _settings);
            WpfNativeInputHook.Install();

            _button = _app.CommandManager.ControlDefinitions.AddButtonDefinition("Kidge", "InventorKI.ChatButton", CommandTypesEnum.kNonShapeEditCmdType,
                ClientId, "Öffnet oder schließt den Kidge-KI-Chat.", "Kidge-KI-Chat");
            // Inventor raises button events on its UI thread with no synchronization context; running the toggle
            // through the thread's dispatcher sets its WPF context, which the pane's first client captures.
            _button.OnExecute += _ => Dispatcher.CurrentDispatcher.Invoke(ToggleChat);
            if (_app.UserInterfaceManager.InterfaceStyle != InterfaceStyleEnum.kRibbonInterface) return;
            foreach (var ribbon in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
            {
                var panel = _app.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_TabTools"].RibbonPanels.Add("Kidge", "InventorKI.ChatPanel", ClientId);
                panel.CommandControls.AddButton(_button, true);
                _panels.Add(panel);
            }
        }

        /// <summary>
        /// Shows the chat, or hides it when it is showing. A pane whose consent was declined is
        /// built anew on the next show, so the consent is asked again.
        /// </summary>
        private void ToggleChat()
        {
            if (_window == null)
            {
                _window = _app.UserInterfaceManager.DockableWindows.Add(ClientId, "InventorKI.ChatWindow", "Kidge");
                _host = new HwndSource(new HwndSourceParameters("Kidge") { ParentWindow = _window.HWND, WindowStyle = WS_CHILD | WS_VISIBLE });
                // Without an assigned size the source sizes to its content; the pane must fill the dockable window instead.
                _host.SizeToContent = System.Windows.SizeToContent.Manual;
                _window.AddChild(_host.Handle);
            }
            else if (_window.Visible)
            {
                _window.Visible = false;
                return;
            }
            if (_pane == null || !_settings.ConsentAccepted)
            {
                _pane?.Shutdown();
                _pane = new ChatPaneControl(_tools, _settings);
                _host.RootVisual = _pane;
            }
            _window.Visible = true;
            _pane.FocusInput();
        }

        public void Deactivate()
        {
            _pane?.Shutdown();
            _host?.Dispose();
            _window?.Delete();
            foreach (var panel in _panels) panel.Delete();
            _panels.Clear();
            _button?.Delete();
            WpfNativeInputHook.Uninstall();
            if (_app != null && Marshal.IsComObject(_app)) Marshal.ReleaseComObject(_app);
            _app = null;
            _pane = null;
            _window = null;
            _button = null;
        }

        /// <summary>Not used; the ribbon button is the add-in's only command.</summary>
        public void ExecuteCommand(int CommandID)
        {
        }
    }
}
