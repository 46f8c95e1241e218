/*
 * Shows two diagnostic views in a WPF window: the in-memory session entries from DebugLog and the
 * text of the BetaLog file. It has border-based buttons to refresh, clear, open the log folder and
 * export. Brushes come from ChatTheme.Current, captured once in ApplyTheme and reused by the hover
 * handlers. Each refresh reloads only the tab that is selected. FlatUiHelpers separately builds
 * flat Border buttons that swap their background on hover and run an action on left mouse release.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InventorKI.AddIn.Core;

namespace InventorKI.AddIn.UI
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// Set by ApplyTheme and read by the hover handlers. Later changes to ChatTheme.Current
        /// reach this window only if ApplyTheme runs again.
        /// </summary>
        private ChatTheme _theme;
        /// <summary>
        /// Used only to pass into DiagnosticsExport.Export.
        /// </summary>
        private readonly Settings _settings;

        public DiagnosticsWindow(Settings settings)
        {
            _settings = settings;
            // InitializeComponent must come first, because ApplyTheme and RefreshActiveTab touch
            // the named XAML elements it creates.
            InitializeComponent();
            ApplyTheme();
            RefreshActiveTab();
        }

        private void ApplyTheme()
        {
            _theme = ChatTheme.Current;
            Background = _theme.Background;
            HeaderBorder.Background = _theme.InputBackground;
            HeaderBorder.BorderBrush = _theme.SeparatorBrush;
            TxtTitle.Foreground = _theme.TextPrimary;
            // All five buttons are Borders. They rest on InputBackground, and the hover handlers
            // below swap that with ButtonHoverBackground and back.
            foreach (var b in new[] { BtnExport, BtnRefresh, BtnOpenFolder, BtnClearLogs, BtnClearBeta })
            {
                b.Background = _theme.InputBackground;
                b.BorderBrush = _theme.SeparatorBrush;
            }
            IcoExport.Foreground = _theme.TextSecondary;
            IcoRefresh.Foreground = _theme.TextSecondary;
            IcoOpenFolder.Foreground = _theme.TextSecondary;
            foreach (var t in new[] { TxtClearLogs, TxtClearBeta })
                t.Foreground = _theme.TextPrimary;

            TabsMain.Background = _theme.Background;
            TabsMain.Foreground = _theme.TextPrimary;
            TabsMain.BorderBrush = _theme.SeparatorBrush;
            // If the templates fail, the error is swallowed. The tabs keep their default look, but
            // the brushes set above still apply.
            try
            {
                TabsMain.Template = DarkTemplates.TabControl;
                // The foreach casts every item to TabItem. A non-TabItem entry would throw
                // InvalidCastException, which the catch below absorbs, leaving later tabs
                // unstyled.
                foreach (TabItem item in TabsMain.Items)
                    item.Style = DarkTemplates.TabItem;
            }
            catch { /* ignore */ }
            foreach (var b in new[] { ContentBorderLogs, ContentBorderBeta })
                b.BorderBrush = _theme.SeparatorBrush;
            foreach (var box in new[] { TxtLog, TxtBetaDiagnostik })
                box.Foreground = _theme.TextPrimary;
        }

        private void IconButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ignores any sender that is not a Border.
            if (sender is Border b) b.Background = _theme.ButtonHoverBackground;
        }

        private void IconButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Restores the same resting brush that ApplyTheme assigned.
            if (sender is Border b) b.Background = _theme.InputBackground;
        }

        private void TabsMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selection changes inside child
            // controls of a tab can also reach this handler and trigger a reload. While the XAML
            // loads, the first tab's IsSelected raises it before TxtLog exists; the constructor
            // refreshes once loading is done.
            if (!IsInitialized) return;
            RefreshActiveTab();
        }

        private void RefreshActiveTab()
        {
            // If neither tab is selected, nothing is reloaded.
            if (TabLogs.IsSelected)
                RefreshLogsTab();
            else if (TabBetaDiagnostik.IsSelected)
                RefreshBetaTab();
        }

        private void RefreshLogsTab()
        {
            // Rebuilds the whole text on each call rather than appending. For example, an entry at
            // 14:05:09 in category X with summary S and detail "a\nb" gives "[14:05:09] X S", then
            // "  a" and "  b", then a blank line.
            var sb = new StringBuilder();
            foreach (var entry in DebugLog.Recent)
            {
                sb.Append('[').Append(entry.Timestamp.ToString("HH:mm:ss")).Append("] ")
                    .Append(entry.Category).Append(' ').Append(entry.Summary).Append('\n');
                if (!string.IsNullOrEmpty(entry.Detail))
                    sb.Append("  ").Append(entry.Detail.Replace("\n", "\n  ")).Append('\n');
                sb.Append('\n');
            }
            // With no entries, the StringBuilder stays empty and a placeholder is shown instead.
            TxtLog.Text = sb.Length > 0 ? sb.ToString() : "Noch keine Einträge in dieser Sitzung.";
            TxtLog.ScrollToEnd();
        }

        private void RefreshBetaTab()
        {
            try
            {
                // A missing file shows a hint on how to enable collection. Any exception while
                // reading is turned into a message in the box instead of escaping the handler.
                TxtBetaDiagnostik.Text = File.Exists(BetaLog.FilePath) ? File.ReadAllText(BetaLog.FilePath) : "Noch keine Beta-Diagnostik-Daten. Einschaltbar unter Einstellungen > Beta & Diagnose > 'Beta-Daten automatisch sammeln'.";
            }
            catch (Exception ex)
            {
                TxtBetaDiagnostik.Text = "Beta-Diagnostik konnte nicht geladen werden: " + ex.Message;
            }
            // Runs in both the success and failure case, so the end of the log or the message is
            // in view.
            TxtBetaDiagnostik.ScrollToEnd();
        }

        /// <summary>
        /// Takes MouseButtonEventArgs because the buttons are Borders wired to mouse events, not
        /// Button.Click.
        /// </summary>
        private void BtnRefresh_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RefreshActiveTab();
        }

        private void BtnOpenFolder_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Creates the folder first so the shell has something to open even before any beta
                // data exists. UseShellExecute lets the shell open a folder path. Any failure is
                // ignored without feedback.
                Directory.CreateDirectory(BetaLog.FolderPath);
                Process.Start(new ProcessStartInfo(BetaLog.FolderPath) { UseShellExecute = true });
            }
            catch { /* ignore */ }
        }

        private void BtnClearLogs_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reloads the logs tab directly, even if another tab is selected, so it shows the
            // placeholder when next viewed.
            DebugLog.Clear();
            RefreshLogsTab();
        }

        private void BtnClearBeta_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // After clearing, the reload shows either the remaining file text or the missing-file
            // hint.
            BetaLog.ClearFile();
            RefreshBetaTab();
        }

        private void BtnExport_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The returned path is shown to the user. Any exception from the export becomes an
                // error box instead.
                var path = DiagnosticsExport.Export(_settings);
                MessageBox.Show(this, "Diagnose gespeichert unter:\n" + path, "Kidge - Diagnose exportiert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Export fehlgeschlagen: " + ex.Message, "Kidge - Diagnose exportieren", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Flache, schlanke Button-Helfer:
    /// kleine Glyph-Icons, dünner Rand, dezente Hover-Farbe.
    /// </summary>
    public static class FlatUiHelpers
    {
        /// <summary>Segoe MDL2 Assets Glyph-Codepoints.</summary>
        public static class Glyph
        {
            public const string Send = "\uE724";        // Send
            public const string Settings = "\uE713";    // Settings
            public const string Refresh = "\uE72C";     // Refresh
            public const string Copy = "\uE8C8";        // Page / Copy
        }

        /// <summary>Baut einen flachen Klick-Button aus beliebigem Inhalt (Icon, Text, ...).</summary>
        public static Border Build(UIElement content, Brush background, Brush hoverBackground, Brush borderBrush, Action onClick, Thickness? padding = null)
        {
            // Corner radius and border width are fixed. The padding defaults to 8,4,8,4 when the
            // caller passes null.
            var btn = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = borderBrush,
                Background = background,
                Padding = padding ?? new Thickness(8, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = content
            };
            btn.MouseEnter += (_, _) => btn.Background = hoverBackground;
            // Restores the brush passed in as background, not a theme value, so each button
            // returns to its own resting color.
            btn.MouseLeave += (_, _) => btn.Background = background;
            // Fires on release of the left button over the border, whether or not the press began
            // there. No keyboard activation is wired.
            btn.MouseLeftButtonUp += (_, _) => onClick();
            return btn;
        }

        /// <summary>Kleiner, flacher Text-Button.</summary>
        public static Border BuildTextButton(string text, ChatTheme theme, Action onClick)
        {
            // Uses 11-point primary-colored text with a slightly smaller vertical padding than the
            // default.
            return Build(new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = theme.TextPrimary,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }, theme.InputBackground, theme.ButtonHoverBackground, theme.SeparatorBrush, onClick,
                padding: new Thickness(8, 3, 8, 3));
        }

        /// <summary>Kleiner, flacher Icon-Button (nur Segoe-MDL2-Glyph).</summary>
        public static Border BuildIconButton(string glyph, ChatTheme theme, Action onClick, double size = 12)
        {
            // Passes 12 as the glyph size by default, which overrides Icon's own default of 14.
            // The glyph uses the secondary text color.
            return Build(Icon(glyph, theme.TextSecondary, size), theme.InputBackground, theme.ButtonHoverBackground, theme.SeparatorBrush, onClick,
                padding: new Thickness(6, 3, 6, 3));
        }

        /// <summary>
        /// The glyph is drawn in the Segoe MDL2 Assets font and centered both ways inside its
        /// container.
        /// </summary>
        public static TextBlock Icon(string glyph, Brush foreground, double size = 14) => new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = foreground,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
    }
}
