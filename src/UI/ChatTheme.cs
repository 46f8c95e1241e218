using System.Windows.Media;

namespace InventorKI.AddIn.UI
{
    /// <summary>The brushes the pane, the settings panel and the diagnostics window draw with (dark).</summary>
    public class ChatTheme
    {
        public static ChatTheme Current { get; } = new ChatTheme();

        public Brush Background { get; } = Frozen(0x1E, 0x1F, 0x22);
        public Brush InputBackground { get; } = Frozen(0x2B, 0x2D, 0x31);
        public Brush SurfaceSubtle { get; } = Frozen(0x33, 0x35, 0x3A);
        public Brush ButtonHoverBackground { get; } = Frozen(0x3C, 0x3F, 0x45);
        public Brush SeparatorBrush { get; } = Frozen(0x44, 0x47, 0x4D);
        public Brush TextPrimary { get; } = Frozen(0xE6, 0xE6, 0xE6);
        public Brush TextSecondary { get; } = Frozen(0x9A, 0x9D, 0xA3);
        public Brush BrandAccent { get; } = Frozen(0xF0, 0x8A, 0x24);
        public Brush StripeUser { get; } = Frozen(0x4A, 0x90, 0xD9);
        public Brush StripeAssistant { get; } = Frozen(0x5C, 0xB8, 0x5C);
        public Brush StripeError { get; } = Frozen(0xD9, 0x53, 0x4F);
        public Brush StripeSettings { get; } = Frozen(0xF0, 0x8A, 0x24);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
