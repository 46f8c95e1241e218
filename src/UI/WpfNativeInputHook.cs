using System.Windows.Interop;

namespace InventorKI.AddIn.UI
{
    /// <summary>
    /// In Inventor's window the host's message loop translates every key press into a WM_CHAR as
    /// well. When the pane has already handled the key (Enter sends, Tab takes a suggestion), the
    /// pane sets SuppressNextCharTranslation and this filter drops the character that follows, so
    /// it is not typed into the input box too. Installed by the add-in's start.
    /// </summary>
    public static class WpfNativeInputHook
    {
        private const int WM_CHAR = 0x0102;
        private static bool _installed;

        public static bool SuppressNextCharTranslation { get; set; }

        public static void Install()
        {
            if (_installed) return;
            ComponentDispatcher.ThreadFilterMessage += Filter;
            _installed = true;
        }

        public static void Uninstall()
        {
            if (!_installed) return;
            ComponentDispatcher.ThreadFilterMessage -= Filter;
            _installed = false;
        }

        private static void Filter(ref MSG msg, ref bool handled)
        {
            if (msg.message != WM_CHAR || !SuppressNextCharTranslation) return;
            SuppressNextCharTranslation = false;
            handled = true;
        }
    }
}
