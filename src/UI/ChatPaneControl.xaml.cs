/*
 * Runs a WPF chat pane that sends the user's text and attached images to a replaceable chat client
 * and shows replies, tool activity and approval requests as cards in a scrolling history. It also
 * stores each conversation as a named session. The constructor asks for consent, builds the client
 * through ChatClientFactory, wires its events, and then either resumes the most recently saved
 * session or starts a new one. Send is the main path: it routes slash commands to local handlers,
 * or else appends a user message to _history, lets ChatCompactor shrink the history, calls the
 * client, and saves the session in its finally block. Client events are marshalled through
 * Dispatcher.Invoke and fill the current activity group until the next assistant text seals it.
 * When settings or the model change, the old client is disposed and a new one is created and
 * rewired, while _history and the session fields stay as they are.
 */
using InventorKI.AddIn.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace InventorKI.AddIn.UI
{
    public partial class ChatPaneControl : UserControl
    {
        /// <summary>
        /// Chooses the stripe colour and the alignment of a rendered card in StyleFor. Only User
        /// cards are right-aligned.
        /// </summary>
        private enum MessageKind { User, Assistant, Error, System }

        private readonly InventorTools _tools;
        private readonly Settings _settings;
        /// <summary>
        /// Not readonly because the settings panel and /model replace it at runtime. Every
        /// replacement must be followed by WireClient, or the new client's events reach no UI.
        /// </summary>
        private IChatClient _client;
        /// <summary>
        /// The conversation as sent to the client, compacted by ChatCompactor and written to disk
        /// by SaveCurrentSession. It also holds "activity" and "error" entries, which
        /// LoadSessionIntoUi renders differently from normal messages.
        /// </summary>
        private readonly List<ChatMessage> _history = new List<ChatMessage>();
        /// <summary>
        /// File paths waiting to go out with the next message. Send copies and clears this list, so
        /// every attachment travels with exactly one message.
        /// </summary>
        private readonly List<string> _pendingImagePaths = new List<string>();
        /// <summary>
        /// The suggestions currently offered for a leading "/". TxtInput_KeyDown uses element 0
        /// when Tab or Enter accepts a suggestion.
        /// </summary>
        private List<SlashCommandInfo> _slashSuggestionsCurrent = new List<SlashCommandInfo>();
        /// <summary>
        /// Set while a request is in flight. Send returns early while it is true, so Enter or a
        /// click cannot start a second request.
        /// </summary>
        private bool _busy;
        private ChatTheme _theme;
        private DiagnosticsWindow _diagnosticsWindow;
        /// <summary>
        /// The activity card that tool calls and notes are currently added to. A null value means
        /// the next tool call or note creates a new card.
        /// </summary>
        private ActivityGroup _currentGroup;
        private SettingsPanel _settingsPanel;
        /// <summary>
        /// Identity of the open chat. It is null only when the constructor returned early for
        /// missing consent, and SaveCurrentSession then refuses to save.
        /// </summary>
        private string _currentSessionId;
        private string _currentSessionName;
        private DateTime _sessionCreatedUtc;

        public ChatPaneControl(InventorTools tools, Settings settings)
        {
            InitializeComponent();
            _tools = tools;
            _settings = settings;

            // The consent dialog is shown before the client is created. The second check below
            // reads the setting again after the dialog has closed.
            if (!_settings.ConsentAccepted)
            {
                var dlg = new ConsentDialog(_settings);
                dlg.ShowDialog();
            }

            BetaLog.Enabled = _settings.ShareBetaData;
            // The client is created even without consent, so its events are wired. Only the input
            // controls are disabled further down.
            _client = ChatClientFactory.Create(_settings, _tools);
            WireClient();

            // Clicking anywhere on the input frame puts the caret in the text box. The TextChanged
            // handler keeps the slash-command suggestion list in step with every keystroke.
            TxtInput.PreviewMouseDown += (_, _) => FocusInput();
            InputBorder.MouseDown += (_, _) => FocusInput();
            TxtInput.TextChanged += (_, _) => UpdateSlashSuggestions();

            ApplyTheme();

            // Without consent the pane stays read-only. The early return skips session loading, so
            // _currentSessionId stays null and nothing is ever saved. It also skips the update
            // check.
            if (!_settings.ConsentAccepted)
            {
                TxtInput.IsEnabled = false;
                BtnSend.IsEnabled = false;
                BtnSend.Opacity = 0.5;
                WriteMessage("System",
                    "Zustimmung erforderlich, um Kidge zu nutzen. Schließe dieses Chat-Panel über den \"Kidge\"-Ribbon-Button und öffne es erneut, um den Hinweis noch einmal zu bestätigen.",
                    MessageKind.System);
                return;
            }
            else
            {
                // Der zuletzt benutzte Chat wird beim Öffnen des Panels fortgesetzt, sonst beginnt ein neuer.
                var mostRecent = _settings.SaveChatHistoryLocally ? ChatSessionStore.LoadMostRecent() : null;
                // If local history is switched off, mostRecent is null and a new session id is
                // created, even when chats are stored on disk.
                if (mostRecent != null)
                    LoadSessionIntoUi(mostRecent);
                else
                    StartNewSession();
            }

            // Started without awaiting so the constructor does not block on the network. The
            // banner appears later if the check returns a version.
            _ = CheckForUpdateAsync();
        }

        /// <summary>
        /// Shows the banner only when UpdateCheck returns a non-null version string. A null result
        /// leaves the banner hidden.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            var updateVersion = await UpdateCheck.CheckForUpdateAsync();
            if (updateVersion != null) ShowUpdateBanner(updateVersion);
        }

        /// <summary>
        /// Reached only through the /testnewervers command. It shows the banner with the remote
        /// version, or with a fixed placeholder label when the fetch returns null.
        /// </summary>
        private async Task ShowUpdateBannerForTestAsync()
        {
            var realRemote = await UpdateCheck.FetchRemoteVersionAsync() ?? "9.9.9 (Test, Webseite nicht erreichbar)";
            ShowUpdateBanner(realRemote);
        }

        /// <summary>
        /// Dispatcher.Invoke lets this be called from any thread. On the UI thread it runs the
        /// delegate directly.
        /// </summary>
        private void ShowUpdateBanner(string remoteVersion)
        {
            Dispatcher.Invoke(() =>
            {
                TxtUpdateBanner.Text = $"Eine neue Kidge-Version ist verfügbar (aktuell installiert: {UpdateCheck.GetLocalVersionNumber()}, neu: {remoteVersion}). Klicken zum Herunterladen.";
                UpdateBanner.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Opens the download page in the default browser. UseShellExecute is required so that a
        /// URL can be passed to Process.Start.
        /// </summary>
        private void UpdateBanner_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://downloads.example/download/") { UseShellExecute = true });
            }
            catch
            {
                // der Download-Button ist nur eine Hilfe, ein fehlender Browser-Start soll nichts weiter kaputt machen
            }
        }

        /// <summary>
        /// Handled is set so the click on the close icon does not bubble up to UpdateBanner_Click
        /// and open the download page as well.
        /// </summary>
        private void BtnDismissUpdateBanner_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            UpdateBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Must run once for every new client instance. The handlers hop onto the UI thread because
        /// the client may raise them from background threads while SendAsync is running.
        /// </summary>
        private void WireClient()
        {
            _client.OnAssistantText += text =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Sealing before the answer is written means tool calls after this text open a
                    // new activity card below the answer, instead of extending the card above it.
                    SealActivityGroup();
                    WriteMessage(AssistantSenderName(), text, MessageKind.Assistant);
                    BetaLog.LogChatMessage("assistant", text);
                });
            };
            _client.OnIntermediateNote += text =>
            {
                Dispatcher.Invoke(() => AddNoteToGroup(text));
            };
            _client.OnToolCall += (name, input) =>
            {
                Dispatcher.Invoke(() => AddToolCallToGroup(name, input));
            };
            // The approval callback returns a Task, so the client waits for a button click on the
            // inline card rather than for a modal dialog.
            _client.Permissions.AskUser = ShowApprovalCard;
        }

        /// <summary>
        /// Called by the host when the pane closes. Only clients that implement IDisposable are
        /// disposed. Others are simply dropped.
        /// </summary>
        public void Shutdown()
        {
            (_client as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Sets both logical and keyboard focus. Focus alone may not move keyboard focus into the
        /// box when the pane is hosted inside another application window.
        /// </summary>
        public void FocusInput()
        {
            TxtInput.Focus();
            Keyboard.Focus(TxtInput);
        }

        /// <summary>
        /// Used for live answers and for replayed history, so stored assistant messages get the
        /// name of the model that is selected now, not the one that wrote them.
        /// </summary>
        private string AssistantSenderName() => "KIDGE – " + ModelRegistry.FindById(_settings.Model).DisplayName;

        /// <summary>
        /// Restyles only the fixed chrome of the pane. Cards already in HistoryPanel keep the
        /// brushes they were built with, so a theme change shows only on cards added afterwards.
        /// </summary>
        private void ApplyTheme()
        {
            _theme = ChatTheme.Current;
            RootGrid.Background = _theme.Background;
            // The template assignment is wrapped because it only affects looks. A failure keeps
            // the default scroll bar instead of breaking the pane.
            try { ScrollHistory.Template = DarkTemplates.MinimalScrollViewer; } catch { /* rein kosmetisch */ }
            HeaderBorder.Background = _theme.InputBackground;
            HeaderBorder.BorderBrush = _theme.SeparatorBrush;
            IcoThinking.Fill = _theme.StripeAssistant;
            UpdateTitle();

            InputBorder.Background = _theme.InputBackground;
            InputBorder.BorderBrush = _theme.SeparatorBrush;
            TxtInput.Foreground = _theme.TextPrimary;
            TxtInput.CaretBrush = _theme.TextPrimary;

            // These icon buttons are Borders, so they are styled by hand here.
            // IconButton_MouseEnter/Leave switch the same Background between hover and
            // InputBackground.
            foreach (var btn in new[] { BtnSettings, BtnClear, BtnHistory, BtnSend, BtnAttach })
            {
                btn.Background = _theme.InputBackground;
                btn.BorderBrush = _theme.SeparatorBrush;
            }
            IcoSettings.Foreground = _theme.TextSecondary;
            IcoClear.Foreground = _theme.TextSecondary;
            IcoHistory.Foreground = _theme.TextSecondary;
            IcoSend.Foreground = _theme.TextSecondary;
            IcoAttach.Foreground = _theme.TextSecondary;

            AttachmentPreview.Background = _theme.InputBackground;
            AttachmentPreview.BorderBrush = _theme.SeparatorBrush;
            TxtAttachmentPreview.Foreground = _theme.TextSecondary;
            IcoRemoveAttachment.Foreground = _theme.TextSecondary;

            SlashSuggestions.Background = _theme.InputBackground;
            SlashSuggestions.BorderBrush = _theme.SeparatorBrush;

            SettingsPanelHost.Background = _theme.InputBackground;
            SettingsPanelHost.BorderBrush = _theme.SeparatorBrush;

            BtnOverload.Background = _theme.InputBackground;
            BtnOverload.BorderBrush = _theme.SeparatorBrush;
            BtnOverloadNewChat.Background = _theme.InputBackground;
            BtnOverloadNewChat.BorderBrush = _theme.SeparatorBrush;
            IcoOverload.Foreground = _theme.StripeError;
            OverloadPanel.Background = _theme.InputBackground;
            OverloadPanel.BorderBrush = _theme.SeparatorBrush;
            TxtOverloadTitle.Foreground = _theme.TextPrimary;
            TxtOverloadStats.Foreground = _theme.TextPrimary;
            TxtOverloadExplanation.Foreground = _theme.TextSecondary;
            TxtOverloadNewChat.Foreground = _theme.TextPrimary;

            HistoryListHost.Background = _theme.InputBackground;
            HistoryListHost.BorderBrush = _theme.SeparatorBrush;

            // Banner-Hintergrund und -Rand werden aus dem Markenakzent des Themes abgeleitet.
            if (_theme.BrandAccent is SolidColorBrush accent)
            {
                // Alpha 40 of 255 gives roughly 16 percent opacity for the fill and 112 gives
                // roughly 44 percent for the edge. For example, an accent of (R=0, G=120, B=215)
                // becomes a faint tint with a clearly visible border. A non-solid accent leaves
                // the previous banner brushes unchanged.
                var c = accent.Color;
                UpdateBanner.Background = new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B));
                UpdateBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(112, c.R, c.G, c.B));
            }
            TxtUpdateBanner.Foreground = _theme.TextPrimary;
            IcoDismissUpdateBanner.Foreground = _theme.TextSecondary;
        }

        /// <summary>
        /// Called from ApplyTheme and from /agent. Agent mode is marked by both the title text and
        /// the error stripe colour.
        /// </summary>
        private void UpdateTitle()
        {
            if (_settings.AgentModeEnabled)
            {
                TxtTitle.Text = "Kidge · Agent-Modus";
                TxtTitle.Foreground = _theme.StripeError;
            }
            else
            {
                TxtTitle.Text = "Kidge";
                TxtTitle.Foreground = _theme.TextPrimary;
            }
        }

        /// <summary>
        /// Swaps the send icon for the spinning icon. StopThinkingAnimation swaps them back, and
        /// Send calls the pair around every request.
        /// </summary>
        private void StartThinkingAnimation()
        {
            IcoSend.Visibility = Visibility.Collapsed;
            IcoThinking.Visibility = Visibility.Visible;

            // kurzes Schnappen mit Überschuss, danach sanftes Auslaufen bis zur vollen Umdrehung bei ~1,55s
            var rotAnim = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            // Angles go 0, 150, 195, 345, 360. A fast first turn, a pause around 150 to 195, then
            // a second push. Because 360 looks the same as 0, the forever repeat loops without a
            // visible jump.
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(150, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.35)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(195, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.55)),
                new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(345, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.95)),
                new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(360, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.55)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            ThinkingRotate.BeginAnimation(RotateTransform.AngleProperty, rotAnim);

            // Scales from 1.0 down to 0.82 over 0.7 s and back, so one pulse takes 1.4 s. Using
            // the same animation for X and Y keeps the icon's proportions.
            var pulseAnim = new DoubleAnimation(1.0, 0.82, TimeSpan.FromSeconds(0.7))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            ThinkingScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnim);
            ThinkingScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnim);
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the running animation, so the property falls back
        /// to its local value. That value is then set to neutral, so the next start begins upright
        /// and at full size.
        /// </summary>
        private void StopThinkingAnimation()
        {
            ThinkingRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            ThinkingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ThinkingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ThinkingRotate.Angle = 0;
            ThinkingScale.ScaleX = 1;
            ThinkingScale.ScaleY = 1;
            IcoThinking.Visibility = Visibility.Collapsed;
            IcoSend.Visibility = Visibility.Visible;
        }

        private void IconButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Border b) b.Background = _theme.ButtonHoverBackground;
        }

        private void IconButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b) b.Background = _theme.InputBackground;
        }

        /// <summary>
        /// The result can be up to three characters longer than max. For example,
        /// Truncate("abcdef", 4) returns "abcd...", which has 7 characters.
        /// </summary>
        private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";

        /// <summary>
        /// Returns the stripe brush that WriteMessage tints for the card background and border, and
        /// whether the card is pushed to the right edge.
        /// </summary>
        private (Brush stripe, bool alignRight) StyleFor(MessageKind kind)
        {
            return kind switch
            {
                MessageKind.Assistant => (_theme.StripeAssistant, false),
                MessageKind.User => (_theme.StripeUser, true),
                MessageKind.System => (_theme.StripeSettings, false),
                MessageKind.Error => (_theme.StripeError, false),
                _ => (_theme.StripeUser, false)
            };
        }

        /// <summary>
        /// Appends one chat bubble plus a spacer to HistoryPanel and scrolls to the bottom. The
        /// body goes through ChatMarkdownRenderer, but the copy button copies the raw body string.
        /// </summary>
        private void WriteMessage(string sender, string body, MessageKind kind)
        {
            var (stripe, alignRight) = StyleFor(kind);

            // In a DockPanel the right-docked children must be added before the filling child.
            // That is why the copy button and time come first and the sender name comes last.
            var meta = new DockPanel { LastChildFill = true };

            // Kopieren-Knopf bleibt ganz rechts (DockPanel.SetDock Right)
            var copyBtn = FlatUiHelpers.BuildIconButton(FlatUiHelpers.Glyph.Copy, _theme, () =>
            {
                // Clipboard access can throw when another process holds the clipboard. The copy is
                // best effort, so the error is ignored.
                try { System.Windows.Clipboard.SetText(body); } catch { }
            }, size: 12);
            copyBtn.ToolTip = "Nachricht kopieren";
            DockPanel.SetDock(copyBtn, Dock.Right);
            meta.Children.Add(copyBtn);

            // The time is taken when the card is rendered, so replayed sessions show the time of
            // loading, not when the message was originally written.
            var time = new TextBlock
            {
                Text = DateTime.Now.ToString("HH:mm"),
                Foreground = _theme.TextSecondary,
                FontSize = 11,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(time, Dock.Right);
            meta.Children.Add(time);

            meta.Children.Add(new TextBlock
            {
                Text = sender,
                Foreground = _theme.TextPrimary,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            var inner = new StackPanel();
            inner.Children.Add(meta);
            inner.Children.Add(ChatMarkdownRenderer.Render(body, _theme, _theme.TextPrimary));

            // Keeps the stripe's RGB and replaces its alpha. A brush that is not a SolidColorBrush
            // gives a transparent colour.
            static System.Windows.Media.Color TintColor(Brush b, byte alpha)
            {
                if (b is SolidColorBrush sb)
                    return System.Windows.Media.Color.FromArgb(alpha, sb.Color.R, sb.Color.G, sb.Color.B);
                return System.Windows.Media.Colors.Transparent;
            }

            // Background alpha is 34 (about 13 percent) for user cards and 38 for the rest. The
            // border always uses alpha 85, about a third of full opacity.
            var msgBrush = new SolidColorBrush(TintColor(stripe, kind == MessageKind.User ? (byte)34 : (byte)38));
            var borderBrush = new SolidColorBrush(TintColor(stripe, 85));

            // Before the first layout pass ActualWidth is 0, so a fixed 480 is used. Otherwise the
            // bubble gets 88 percent of the panel, for example 440 for a 500-pixel-wide panel. The
            // limit is fixed when the card is created and does not follow later resizing.
            double bubbleMax = HistoryPanel.ActualWidth > 0 ? HistoryPanel.ActualWidth * 0.88 : 480;

            var card = new Border
            {
                Background = msgBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = alignRight
                    ? new CornerRadius(14, 14, 4, 14)
                    : new CornerRadius(14, 14, 14, 4),
                Padding = new Thickness(16, 12, 16, 12),
                HorizontalAlignment = alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MaxWidth = bubbleMax,
                Child = inner
            };

            // An empty Border used only as vertical spacing (12 above, 12 below). Activity and
            // approval cards use a spacer with a visible top line instead.
            var sep = new Border { Margin = new Thickness(0, 12, 0, 12) };

            HistoryPanel.Children.Add(card);
            HistoryPanel.Children.Add(sep);
            ScrollHistory.ScrollToEnd();
        }

        /// <summary>
        /// Die Aktivitaets-Gruppe des aktuellen Antwortzugs - wird erst angelegt, wenn tatsaechlich das erste Werkzeug oder die erste
        /// Zwischennotiz auftritt (nicht schon beim Versenden einer Anfrage), und mit dem naechsten Haupttext/der naechsten Nutzer-Nachricht wieder
        /// abgeschlossen.
        /// </summary>
        private class ActivityGroup
        {
            /// <summary>
            /// Kept so the header click can switch the arrow between collapsed and expanded.
            /// </summary>
            public TextBlock Chevron;
            public TextBlock Summary;
            public StackPanel DetailPanel;
            /// <summary>
            /// Counts only tool calls. Notes are added to DetailPanel without changing the summary.
            /// </summary>
            public int ToolCount;
            public bool Expanded;
        }

        /// <summary>
        /// Lazily creates the activity card and returns the same instance until SealActivityGroup
        /// clears _currentGroup. Tool calls, notes and approval decisions from one turn therefore
        /// share one card.
        /// </summary>
        private ActivityGroup EnsureActivityGroup()
        {
            if (_currentGroup != null) return _currentGroup;

            var group = new ActivityGroup();
            group.Chevron = new TextBlock
            {
                Text = "▸",
                Foreground = _theme.TextSecondary,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            group.Summary = new TextBlock
            {
                Text = "0 Werkzeuge ausgeführt",
                Foreground = _theme.TextSecondary,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };

            var headerRow = new StackPanel { Orientation = Orientation.Horizontal };
            headerRow.Children.Add(group.Chevron);
            headerRow.Children.Add(group.Summary);

            // Details start collapsed, so a long tool sequence takes only one summary line until
            // the header is clicked.
            group.DetailPanel = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(16, 6, 0, 0)
            };

            var headerBorder = new Border
            {
                Padding = new Thickness(4, 3, 4, 3),
                Cursor = Cursors.Hand,
                Child = headerRow
            };
            headerBorder.MouseEnter += (_, _) => headerBorder.Background = _theme.SurfaceSubtle;
            headerBorder.MouseLeave += (_, _) => headerBorder.Background = Brushes.Transparent;
            // Expanded is the single source of truth for both the visibility of the details and
            // the arrow glyph, so the two cannot drift apart.
            headerBorder.MouseLeftButtonUp += (_, _) =>
            {
                group.Expanded = !group.Expanded;
                group.DetailPanel.Visibility = group.Expanded ? Visibility.Visible : Visibility.Collapsed;
                group.Chevron.Text = group.Expanded ? "▾" : "▸";
            };

            var inner = new StackPanel();
            inner.Children.Add(headerBorder);
            inner.Children.Add(group.DetailPanel);

            var card = new Border
            {
                Padding = new Thickness(12, 4, 0, 4),
                Child = inner
            };

            var sep = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = _theme.SeparatorBrush,
                Margin = new Thickness(0, 12, 0, 12)
            };

            // Appended at the current end of the history, which is why the card appears where the
            // first tool call or note of the turn happened.
            HistoryPanel.Children.Add(card);
            HistoryPanel.Children.Add(sep);
            _currentGroup = group;
            return group;
        }

        /// <summary>
        /// Only forgets the reference. The card stays in the UI and the next tool call or note
        /// starts a fresh one.
        /// </summary>
        private void SealActivityGroup() => _currentGroup = null;

        /// <summary>
        /// Used both for live tool calls from the client and when replaying stored activity entries
        /// in LoadSessionIntoUi.
        /// </summary>
        private void AddToolCallToGroup(string name, string inputJson)
        {
            var group = EnsureActivityGroup();
            group.ToolCount++;
            // Singular or plural by count. 1 gives "1 Werkzeug ausgeführt", 2 gives "2 Werkzeuge
            // ausgeführt".
            group.Summary.Text = $"{group.ToolCount} Werkzeug{(group.ToolCount == 1 ? "" : "e")} ausgeführt";

            group.DetailPanel.Children.Add(new TextBlock
            {
                Text = $"{name}: {Truncate(inputJson, 200)}",
                Foreground = _theme.TextSecondary,
                FontFamily = new FontFamily("Cascadia Code, Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            ScrollHistory.ScrollToEnd();
        }

        private void AddNoteToGroup(string text)
        {
            var group = EnsureActivityGroup();
            group.DetailPanel.Children.Add(new TextBlock
            {
                Text = Truncate(text.Replace('\n', ' ').Trim(), 300),
                Foreground = _theme.TextSecondary,
                FontStyle = FontStyles.Italic,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            ScrollHistory.ScrollToEnd();
        }

        /// <summary>
        /// Zeigt eine dezente Genehmigungskarte direkt im Verlauf an (kein blockierender Dialog) und liefert die Entscheidung,
        /// sobald der Nutzer eine der Schaltflächen anklickt.
        /// </summary>
        private Task<PermissionDecision> ShowApprovalCard(PermissionRequest req)
        {
            // The task returned to the client completes only when a button is clicked. Until then
            // the client's call stays pending.
            var tcs = new TaskCompletionSource<PermissionDecision>();

            var meta = new DockPanel { LastChildFill = true };
            var time = new TextBlock
            {
                Text = DateTime.Now.ToString("HH:mm"),
                Foreground = _theme.TextSecondary,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(time, Dock.Right);
            meta.Children.Add(time);
            meta.Children.Add(new TextBlock
            {
                Text = "KIDGE – Freigabe",
                Foreground = _theme.TextPrimary,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            var toolNameText = new TextBlock
            {
                Text = req.ToolName,
                Foreground = _theme.TextPrimary,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 2)
            };
            var inputText = new TextBlock
            {
                Text = Truncate(req.InputJson, 300),
                Foreground = _theme.TextSecondary,
                FontFamily = new FontFamily("Cascadia Code, Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var buttonsPanel = new WrapPanel();

            // Declared before the buttons because their click handlers capture these variables.
            // Both are assigned further down, before the card is added, so a click always sees the
            // real borders.
            Border stripeBorder = null;
            Border separator = null;

            void Button(string label, PermissionDecision decision)
            {
                var b = FlatUiHelpers.BuildTextButton(label, _theme, () =>
                {
                    // Clicking removes the card and its separator, and records the choice as a
                    // line in the current activity card. If the group was sealed, a new one is
                    // created.
                    HistoryPanel.Children.Remove(stripeBorder);
                    HistoryPanel.Children.Remove(separator);

                    var group = EnsureActivityGroup();
                    group.DetailPanel.Children.Add(new TextBlock
                    {
                        Text = $"Freigabe {req.ToolName}: {label}",
                        Foreground = _theme.TextSecondary,
                        FontFamily = new FontFamily("Cascadia Code, Consolas"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 4)
                    });
                    // TrySetResult, unlike SetResult, does not throw if a second click gets
                    // through before the card disappears. The first decision wins.
                    tcs.TrySetResult(decision);
                });
                b.Margin = new Thickness(0, 0, 6, 6);
                buttonsPanel.Children.Add(b);
            }

            Button("Ablehnen", PermissionDecision.Denied);
            Button("Einmal erlauben", PermissionDecision.AllowedOnce);
            Button("Für diese Anfrage erlauben", PermissionDecision.AllowedForRequest);
            // The session-wide grant is offered only for requests with Modify risk. Other requests
            // get the deny, once and per-request options.
            if (req.Risk == ToolRisk.Modify)
            {
                Button("Für diese Sitzung erlauben", PermissionDecision.AllowedForSession);
            }

            var inner = new StackPanel();
            inner.Children.Add(meta);
            inner.Children.Add(toolNameText);
            inner.Children.Add(inputText);
            inner.Children.Add(buttonsPanel);

            stripeBorder = new Border
            {
                BorderBrush = _theme.StripeSettings,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(12, 6, 0, 6),
                Child = inner
            };

            separator = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = _theme.SeparatorBrush,
                Margin = new Thickness(0, 12, 0, 12)
            };

            HistoryPanel.Children.Add(stripeBorder);
            HistoryPanel.Children.Add(separator);
            ScrollHistory.ScrollToEnd();

            return tcs.Task;
        }

        /// <summary>
        /// Every key press is logged at Info level before it is handled.
        /// </summary>
        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            DebugLog.Log(LogCategory.Info, $"TxtInput_KeyDown aufgerufen: Key={e.Key} Modifiers={Keyboard.Modifiers} Handled(vorher)={e.Handled}");

            // While suggestions are shown, Escape, Tab and plain Enter act on the list.
            // Shift+Enter is left alone and falls through to the newline handling.
            if (SlashSuggestions.Visibility == Visibility.Visible && _slashSuggestionsCurrent.Count > 0)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // Every path that marks a key as handled here also sets this flag on
                    // WpfNativeInputHook.
                    WpfNativeInputHook.SuppressNextCharTranslation = true;
                    HideSlashSuggestions();
                    return;
                }
                if (e.Key == Key.Tab || (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0))
                {
                    e.Handled = true;
                    WpfNativeInputHook.SuppressNextCharTranslation = true;
                    // Accepting always uses the first suggestion. Enter here completes the command
                    // text and does not send it.
                    ApplySlashSuggestion(_slashSuggestionsCurrent[0]);
                    return;
                }
            }

            // Enter sendet, Umschalt+Enter fügt einen Zeilenumbruch ein.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                WpfNativeInputHook.SuppressNextCharTranslation = true;
                // Send is started without awaiting, so the key handler returns at once. _busy
                // blocks a second send until the first one finishes.
                _ = Send();
                return;
            }
            // Ctrl+V is taken over only when the clipboard holds an image. Text pastes are left to
            // the TextBox's normal behaviour.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && System.Windows.Clipboard.ContainsImage())
            {
                e.Handled = true;
                WpfNativeInputHook.SuppressNextCharTranslation = true;
                TryAddPastedImage();
            }
        }

        /// <summary>
        /// Turns a clipboard bitmap into a PNG file, because attachments are passed around as file
        /// paths. Any failure becomes an error card instead of an exception.
        /// </summary>
        private void TryAddPastedImage()
        {
            try
            {
                var source = System.Windows.Clipboard.GetImage();
                if (source == null) return;

                var dir = Path.Combine(Path.GetTempPath(), "InventorKI", "pasted_images");
                Directory.CreateDirectory(dir);
                // The file name includes milliseconds, so two pastes within the same second still
                // get separate files.
                var filePath = Path.Combine(dir, $"pasted_{DateTime.Now:yyyyMMdd_HHmmssfff}.png");

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = File.Create(filePath))
                {
                    encoder.Save(stream);
                }

                AddPendingImage(filePath);
            }
            catch (Exception ex)
            {
                WriteMessage("Fehler", "Bild aus Zwischenablage konnte nicht eingefuegt werden: " + ex.Message, MessageKind.Error);
            }
        }

        private void AddPendingImage(string path)
        {
            _pendingImagePaths.Add(path);
            UpdateAttachmentPreview();
        }

        /// <summary>
        /// With one image the preview shows its file name. With more it shows the count and all
        /// names, for example "📎 2 Bilder: a.png, b.jpg".
        /// </summary>
        private void UpdateAttachmentPreview()
        {
            if (_pendingImagePaths.Count == 0)
            {
                AttachmentPreview.Visibility = Visibility.Collapsed;
                return;
            }

            AttachmentPreview.Visibility = Visibility.Visible;
            var names = _pendingImagePaths.ConvertAll(Path.GetFileName);
            TxtAttachmentPreview.Text = _pendingImagePaths.Count == 1
                ? "📎 " + names[0]
                : $"📎 {_pendingImagePaths.Count} Bilder: {string.Join(", ", names)}";
        }

        private void BtnAttach_Click(object sender, MouseButtonEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Bild anhaengen (z. B. Foto einer Skizze)",
                Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Alle Dateien (*.*)|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() == true)
            {
                // The chosen paths are kept as they are, without copying, so the files must still
                // exist when the message is sent. Picking the same file twice adds it twice.
                foreach (var f in dlg.FileNames)
                {
                    _pendingImagePaths.Add(f);
                }
                UpdateAttachmentPreview();
            }
            FocusInput();
        }

        /// <summary>
        /// Removes all pending attachments at once. Single images cannot be removed.
        /// </summary>
        private void BtnRemoveAttachment_Click(object sender, MouseButtonEventArgs e)
        {
            _pendingImagePaths.Clear();
            UpdateAttachmentPreview();
            FocusInput();
        }

        private void BtnSend_Click(object sender, MouseButtonEventArgs e) => _ = Send();

        /// <summary>
        /// Also reached through /neu and the overload panel's new-chat button with a null event
        /// argument. The body never reads sender or e.
        /// </summary>
        private void BtnClear_Click(object sender, MouseButtonEventArgs e)
        {
            // Saving must come before the clear, while _history and _currentSessionId still
            // describe the chat being left.
            SaveCurrentSession();
            _history.Clear();
            HistoryPanel.Children.Clear();
            _currentGroup = null;
            // Resets the permission grants, and the session state of the two CLI client types when
            // the current client is one of them, so the new chat starts without earlier grants or
            // CLI context.
            _client.Permissions.ResetSession();
            (_client as ClaudeCodeClient)?.ResetSession();
            (_client as CodexCliClient)?.ResetSession();
            BtnOverload.Visibility = Visibility.Collapsed;
            OverloadPanel.Visibility = Visibility.Collapsed;
            // Only assigns a new id and default name. Nothing is written until the first exchange,
            // because SaveCurrentSession skips an empty history.
            StartNewSession();
        }

        private void BtnSettings_Click(object sender, MouseButtonEventArgs e)
        {
            // Toggle: nochmal ein Klick öffnet nicht ein zweites Panel, sondern klappt das noch offene wieder zu.
            if (SettingsPanelHost.Visibility == Visibility.Visible)
            {
                SettingsPanelHost.Visibility = Visibility.Collapsed;
                return;
            }

            // A new SettingsPanel is built each time the host opens. OpenDiagnosticsWindow is
            // passed so the panel can reuse the single diagnostics window.
            _settingsPanel = new SettingsPanel(_settings, OpenDiagnosticsWindow);
            _settingsPanel.Closed += savedSuccessfully =>
            {
                SettingsPanelHost.Visibility = Visibility.Collapsed;
                SettingsPanelHost.Child = null;
                _settingsPanel = null;
                // On a cancelled close only the host is hidden. On save the client is rebuilt,
                // because provider, model or key may have changed. _history and the session stay
                // intact.
                if (savedSuccessfully)
                {
                    // Theme zuerst anwenden, damit die folgende Systemnachricht bereits im neuen Theme erscheint.
                    ApplyTheme();
                    BetaLog.Enabled = _settings.ShareBetaData;
                    (_client as IDisposable)?.Dispose();
                    _client = ChatClientFactory.Create(_settings, _tools);
                    WireClient();
                    WriteMessage("System", $"Einstellungen gespeichert (Modell: {_settings.Model}).", MessageKind.System);
                }
            };

            SettingsPanelHost.Child = _settingsPanel;
            SettingsPanelHost.Visibility = Visibility.Visible;
            // Opening any of the three drop-down panels (settings, overload, history) collapses
            // the other two, so at most one is visible.
            OverloadPanel.Visibility = Visibility.Collapsed;
            HistoryListHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Klappt das Panel mit Verlaufsgröße und Token-Verbrauch des aktuellen Chats auf bzw. wieder zu.
        /// </summary>
        private void BtnOverload_Click(object sender, MouseButtonEventArgs e)
        {
            if (OverloadPanel.Visibility == Visibility.Visible)
            {
                OverloadPanel.Visibility = Visibility.Collapsed;
                return;
            }

            PopulateOverloadPanel();
            OverloadPanel.Visibility = Visibility.Visible;
            HistoryListHost.Visibility = Visibility.Collapsed;
            SettingsPanelHost.Visibility = Visibility.Collapsed;
        }

        private void BtnOverloadNewChat_Click(object sender, MouseButtonEventArgs e) => BtnClear_Click(sender, e);

        private void PopulateOverloadPanel()
        {
            var usage = _client.Usage;
            // Split with a null separator array splits on any whitespace and RemoveEmptyEntries
            // drops the gaps. For example, "Hallo  Welt\nTest" counts as 3 words.
            int historyWordCount = _history.Sum(m => string.IsNullOrWhiteSpace(m.Text) ? 0 : m.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length);

            var stats = new List<string>
            {
                $"{_history.Count} Nachrichten, ~{historyWordCount} Wörter im aktuellen Chat.",
                $"{usage.RequestCount} Anfragen, {usage.InputTokens} Eingabe-Tokens, {usage.OutputTokens} Ausgabe-Tokens (echte Werte aus den API-Antworten, seit dem letzten \"/neu\")."
            };
            // The cache line is added only when either cache counter is above zero.
            if (usage.CacheCreationInputTokens > 0 || usage.CacheReadInputTokens > 0)
                stats.Add($"Davon Prompt-Cache: {usage.CacheCreationInputTokens} neu geschrieben, {usage.CacheReadInputTokens} aus dem Cache gelesen.");

            TxtOverloadStats.Text = string.Join("\n", stats);
        }

        private void BtnHistory_Click(object sender, MouseButtonEventArgs e)
        {
            if (HistoryListHost.Visibility == Visibility.Visible)
            {
                HistoryListHost.Visibility = Visibility.Collapsed;
                return;
            }

            PopulateHistoryPanel();
            HistoryListHost.Visibility = Visibility.Visible;
            OverloadPanel.Visibility = Visibility.Collapsed;
            SettingsPanelHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilt from ChatSessionStore every time it is opened or changed, so the rows always
        /// show the stored names and times.
        /// </summary>
        private void PopulateHistoryPanel()
        {
            HistoryListPanel.Children.Clear();

            var sessions = ChatSessionStore.ListAll();
            if (sessions.Count == 0)
            {
                HistoryListPanel.Children.Add(new TextBlock
                {
                    Text = "Noch keine gespeicherten Chats.",
                    FontSize = 11,
                    Opacity = 0.75,
                    Foreground = _theme.TextSecondary,
                    Margin = new Thickness(6)
                });
                return;
            }

            foreach (var session in sessions)
            {
                // The open chat gets a bold name, a "(aktuell)" suffix and a permanent hover
                // background. MouseLeave restores that background instead of clearing it.
                bool isCurrent = session.Id == _currentSessionId;
                var nameBlock = new TextBlock
                {
                    Text = session.Name + (isCurrent ? "  (aktuell)" : ""),
                    FontSize = 12,
                    FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = _theme.TextPrimary
                };
                var timeBlock = new TextBlock
                {
                    Text = session.LastUsedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                    FontSize = 11,
                    Opacity = 0.7,
                    Foreground = _theme.TextSecondary
                };

                var stack = new StackPanel();
                stack.Children.Add(nameBlock);
                stack.Children.Add(timeBlock);

                var row = new Border
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    CornerRadius = new CornerRadius(6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = isCurrent ? _theme.ButtonHoverBackground : Brushes.Transparent,
                    Child = stack
                };
                row.MouseEnter += (_, _) => row.Background = _theme.ButtonHoverBackground;
                row.MouseLeave += (_, _) => row.Background = isCurrent ? _theme.ButtonHoverBackground : Brushes.Transparent;
                // Clicking the open chat only closes the list, because SwitchToSession compares
                // ids first.
                row.MouseLeftButtonUp += (_, _) => SwitchToSession(session);

                var menu = new ContextMenu
                {
                    Template = DarkTemplates.ContextMenu,
                    Background = _theme.InputBackground,
                    BorderBrush = _theme.SeparatorBrush,
                    Foreground = _theme.TextPrimary
                };

                var renameItem = new MenuItem { Header = "Umbenennen", Style = DarkTemplates.MenuItem };
                renameItem.Click += (_, _) => BeginRenameRow(stack, nameBlock, timeBlock, session, isCurrent);

                var deleteItem = new MenuItem { Header = "Löschen", Style = DarkTemplates.MenuItem };
                deleteItem.Click += (_, _) => DeleteSessionFromList(session);

                menu.Items.Add(renameItem);
                menu.Items.Add(deleteItem);
                row.ContextMenu = menu;

                HistoryListPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Swaps the name line for a text box in place. Enter or losing focus commits the new name,
        /// and Escape discards it by rebuilding the list.
        /// </summary>
        private void BeginRenameRow(StackPanel stack, TextBlock nameBlock, TextBlock timeBlock, ChatSessionRecord session, bool isCurrent)
        {
            var editBox = new TextBox
            {
                Text = session.Name,
                FontSize = 12,
                Background = _theme.InputBackground,
                Foreground = _theme.TextPrimary,
                BorderBrush = _theme.SeparatorBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2, 4, 2)
            };

            void commit()
            {
                var newName = editBox.Text.Trim();
                // Empty or unchanged names are ignored, but the list is rebuilt in either case,
                // which removes the edit box.
                if (newName.Length > 0 && newName != session.Name)
                    RenameSession(session, newName, isCurrent);
                PopulateHistoryPanel();
            }

            editBox.LostFocus += (_, _) => commit();
            editBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return) { commit(); e.Handled = true; }
                else if (e.Key == Key.Escape) { PopulateHistoryPanel(); e.Handled = true; }
            };

            stack.Children.Clear();
            stack.Children.Add(editBox);
            stack.Children.Add(timeBlock);
            editBox.Focus();
            editBox.SelectAll();
        }

        /// <summary>
        /// The open chat is renamed through the in-memory name and SaveCurrentSession, so the
        /// stored record keeps the current messages. Other chats are loaded, renamed and saved
        /// again. A record that no longer loads is skipped.
        /// </summary>
        private void RenameSession(ChatSessionRecord session, string newName, bool isCurrent)
        {
            if (isCurrent)
            {
                _currentSessionName = newName;
                SaveCurrentSession();
                return;
            }

            var loaded = ChatSessionStore.Load(session.Id);
            if (loaded == null) return;
            loaded.Name = newName;
            ChatSessionStore.Save(loaded);
        }

        private void DeleteSessionFromList(ChatSessionRecord session)
        {
            // The user must confirm. Anything other than Yes leaves the stored chat untouched.
            var result = System.Windows.MessageBox.Show(
                $"Chat \"{session.Name}\" wirklich unwiderruflich löschen?",
                "Kidge - Chat löschen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            ChatSessionStore.Delete(session.Id);
            // Deleting the open chat also resets the view, the grants and the CLI session, and
            // starts a fresh session id. Without this, the next save would write the deleted chat
            // back under its old id.
            if (session.Id == _currentSessionId)
            {
                _history.Clear();
                HistoryPanel.Children.Clear();
                _currentGroup = null;
                BtnOverload.Visibility = Visibility.Collapsed;
                OverloadPanel.Visibility = Visibility.Collapsed;
                _client.Permissions.ResetSession();
                (_client as CliAgentClient)?.ResetSession();
                StartNewSession();
            }
            PopulateHistoryPanel();
        }

        private void SwitchToSession(ChatSessionRecord session)
        {
            if (session.Id != _currentSessionId)
            {
                // Switching saves the chat being left before the other one replaces it in the UI.
                // Clicking the chat that is already open only closes the list. As with "new chat",
                // permission grants and the CLI clients' session state stay with the chat left.
                SaveCurrentSession();
                _client.Permissions.ResetSession();
                (_client as CliAgentClient)?.ResetSession();
                // Replaces _history and the visible cards with the stored messages of the chosen
                // chat.
                LoadSessionIntoUi(session);
            }
            HistoryListHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets only the identity fields. The default name is built from the local creation time.
        /// </summary>
        private void StartNewSession()
        {
            _currentSessionId = ChatSessionStore.NewSessionId();
            _sessionCreatedUtc = DateTime.UtcNow;
            _currentSessionName = ChatSessionStore.DefaultName(_sessionCreatedUtc.ToLocalTime());
        }

        /// <summary>
        /// Shared by startup and switching. It clears every view of the previous chat (history
        /// list, cards, activity group, overload button) before replaying, so no card from the old
        /// chat survives.
        /// </summary>
        private void LoadSessionIntoUi(ChatSessionRecord session)
        {
            _currentSessionId = session.Id;
            _currentSessionName = session.Name;
            _sessionCreatedUtc = session.CreatedUtc;
            _history.Clear();
            HistoryPanel.Children.Clear();
            _currentGroup = null;
            BtnOverload.Visibility = Visibility.Collapsed;
            OverloadPanel.Visibility = Visibility.Collapsed;

            foreach (var m in session.Messages)
            {
                _history.Add(m);

                // An "activity" entry stores a JSON array of tool and note entries. It is replayed
                // through the same group methods as live events, then sealed so each stored entry
                // gets its own card.
                if (m.Role == "activity")
                {
                    try
                    {
                        var entries = JsonSerializer.Deserialize<List<ActivityEntry>>(m.Text ?? "[]");
                        if (entries != null)
                        {
                            foreach (var entry in entries)
                            {
                                if (entry.Kind == "tool") AddToolCallToGroup(entry.Name, entry.Input);
                                else if (entry.Kind == "note") AddNoteToGroup(entry.Text);
                            }
                            SealActivityGroup();
                        }
                    }
                    catch { /* fehlerhafter/älterer Aktivitäts-Eintrag - hier nicht neu darstellbar, kein harter Fehler */ }
                    // Activity entries stay in _history, so a later save writes them back
                    // unchanged, but they never become bubbles.
                    continue;
                }

                // Only "user" and "error" have their own style. Every other role is shown as an
                // assistant card.
                var sender = m.Role == "user" ? "Ich" : (m.Role == "error" ? "Fehler" : AssistantSenderName());
                var kind = m.Role == "user" ? MessageKind.User : (m.Role == "error" ? MessageKind.Error : MessageKind.Assistant);
                var body = m.Text ?? "";
                // Images are not displayed, only counted. A text "Hallo" with 2 images shows
                // "Hallo\n📎 2 Bild(er) angehängt", and an empty text shows just the suffix line.
                if (m.ImagePaths is { Count: > 0 })
                    body += (string.IsNullOrEmpty(body) ? "" : "\n") + $"📎 {m.ImagePaths.Count} Bild(er) angehängt";
                WriteMessage(sender, body, kind);
            }
        }

        /// <summary>
        /// Does nothing when local history is disabled, when nothing has been said yet, or when no
        /// session id exists. CreatedUtc is kept and LastUsedUtc is set to now.
        /// </summary>
        private void SaveCurrentSession()
        {
            if (!_settings.SaveChatHistoryLocally) return;
            if (_history.Count == 0 || string.IsNullOrEmpty(_currentSessionId)) return;
            // The record gets a new list containing the current messages, so later Add or Clear
            // calls on _history do not change what was handed to the store.
            ChatSessionStore.Save(new ChatSessionRecord
            {
                Id = _currentSessionId,
                Name = _currentSessionName,
                CreatedUtc = _sessionCreatedUtc,
                LastUsedUtc = DateTime.UtcNow,
                Messages = new List<ChatMessage>(_history)
            });
        }

        /// <summary>
        /// With no argument, /name only reports the current name. Otherwise the name is set and
        /// saved at once, subject to the same guards as any save.
        /// </summary>
        private void HandleNameCommand(string arg)
        {
            var name = arg.Trim();
            if (name.Length == 0)
            {
                WriteMessage("System", $"Aktueller Chat-Name: \"{_currentSessionName}\". Nutzung: /name Neuer Name", MessageKind.System);
                return;
            }
            _currentSessionName = name;
            SaveCurrentSession();
            WriteMessage("System", $"Chat umbenannt zu \"{name}\".", MessageKind.System);
        }

        /// <summary>
        /// Keeps at most one diagnostics window. A second request activates the existing one, and
        /// the Closed handler clears the field so the next request creates a new window.
        /// </summary>
        private void OpenDiagnosticsWindow()
        {
            if (_diagnosticsWindow != null)
            {
                _diagnosticsWindow.Activate();
                return;
            }
            _diagnosticsWindow = new DiagnosticsWindow(_settings);
            _diagnosticsWindow.Closed += (_, _) => _diagnosticsWindow = null;
            _diagnosticsWindow.Show();
        }

        private async Task Send()
        {
            var text = TxtInput.Text.Trim();
            // Returns when there is neither text nor an attachment, or while a request is running.
            // The typed text stays in the box in that case.
            if ((string.IsNullOrEmpty(text) && _pendingImagePaths.Count == 0) || _busy) return;

            // Slash-Befehle (z. B. /model sonnet) gelten nur fuer reine Textnachrichten, nicht zusammen mit angehaengten
            // Bildern (dort koennte der Text ein beabsichtigter Satz sein, kein Befehl).
            if (_pendingImagePaths.Count == 0 && TryHandleSlashCommand(text))
            {
                TxtInput.Clear();
                HideSlashSuggestions();
                return;
            }

            // The attachments are copied before the pending list is cleared, so the message keeps
            // its own list of paths.
            var attachedImages = new List<string>(_pendingImagePaths);
            _pendingImagePaths.Clear();
            UpdateAttachmentPreview();

            TxtInput.Clear();
            // Sealing here means the tool activity of this request starts a new card below the
            // user message.
            SealActivityGroup();

            var displayText = attachedImages.Count == 0
                ? text
                : text + (string.IsNullOrEmpty(text) ? "" : "\n") + $"📎 {attachedImages.Count} Bild(er) angehängt";
            WriteMessage("Ich", displayText, MessageKind.User);
            // _history stores the raw text plus the image paths. The "📎" suffix exists only in the
            // rendered card and the beta log.
            _history.Add(new ChatMessage
            {
                Role = "user",
                Text = text,
                ImagePaths = attachedImages.Count > 0 ? attachedImages : null
            });
            BetaLog.LogChatMessage("user", displayText);

            // The send button is disabled and dimmed, and the spinner replaces the send icon,
            // until the finally block restores them.
            _busy = true;
            BtnSend.IsEnabled = false;
            BtnSend.Opacity = 0.5;
            StartThinkingAnimation();

            try
            {
                // The compactor may shorten _history before the request. A non-null result is the
                // number of older messages that were summarised.
                var compacted = await ChatCompactor.CompactIfNeeded(_history, _settings.ChatCompressionLevel, _client);
                if (compacted.HasValue)
                {
                    WriteMessage("System", $"Chat-Verlauf komprimiert ({compacted.Value} ältere Nachrichten zusammengefasst).", MessageKind.System);
                    // The overload button is shown only after a compaction. Clearing, loading or
                    // deleting the chat hides it again.
                    BtnOverload.Visibility = Visibility.Visible;
                }

                await _client.SendAsync(_history);
            }
            catch (Exception ex)
            {
                // Errors become both an error card and an "error" entry in the history, so they
                // reappear with error styling after the chat is reloaded.
                WriteMessage("Fehler", ex.Message, MessageKind.Error);
                _history.Add(new ChatMessage { Role = "error", Text = ex.Message });
            }
            finally
            {
                _busy = false;
                BtnSend.IsEnabled = true;
                BtnSend.Opacity = 1.0;
                StopThinkingAnimation();
                // Saved after every exchange, successful or not, so a crash later loses at most
                // the request in flight.
                SaveCurrentSession();
                // The beta log upload is started without awaiting, so the UI is released without
                // waiting for it.
                BetaLog.TryUploadAsync(_settings);
            }
        }

        private void UpdateSlashSuggestions()
        {
            var text = TxtInput.Text;
            // Suggestions exist only while the first word is being typed. "/mo" filters with "mo",
            // while "/model " hides the list because it contains a space.
            if (!text.StartsWith("/") || text.Contains(' '))
            {
                HideSlashSuggestions();
                return;
            }

            _slashSuggestionsCurrent = SlashCommands.Filter(text.Substring(1));
            SlashSuggestionsPanel.Children.Clear();
            if (_slashSuggestionsCurrent.Count == 0)
            {
                HideSlashSuggestions();
                return;
            }

            foreach (var cmd in _slashSuggestionsCurrent)
            {
                SlashSuggestionsPanel.Children.Add(BuildSuggestionItem(cmd));
            }
            SlashSuggestions.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A fresh empty list is assigned, so the Count check in TxtInput_KeyDown fails and keys
        /// reach their normal handling again.
        /// </summary>
        private void HideSlashSuggestions()
        {
            SlashSuggestions.Visibility = Visibility.Collapsed;
            _slashSuggestionsCurrent = new List<SlashCommandInfo>();
        }

        private Border BuildSuggestionItem(SlashCommandInfo cmd)
        {
            var commandText = new TextBlock
            {
                Text = cmd.DisplayCommand,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = _theme.TextPrimary
            };
            var descText = new TextBlock
            {
                Text = cmd.Description,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _theme.TextSecondary,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var stack = new StackPanel();
            stack.Children.Add(commandText);
            stack.Children.Add(descText);

            var item = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 6, 8, 6),
                Cursor = Cursors.Hand,
                Child = stack
            };
            item.MouseLeftButtonUp += (_, _) => ApplySlashSuggestion(cmd);
            item.MouseEnter += (_, _) => item.Background = _theme.ButtonHoverBackground;
            item.MouseLeave += (_, _) => item.Background = null;
            return item;
        }

        /// <summary>
        /// The trailing space makes TextChanged hide the suggestions again, and it puts the caret
        /// where the argument goes.
        /// </summary>
        private void ApplySlashSuggestion(SlashCommandInfo cmd)
        {
            TxtInput.Text = "/" + cmd.Name + " ";
            TxtInput.CaretIndex = TxtInput.Text.Length;
            HideSlashSuggestions();
            FocusInput();
        }

        /// <summary>
        /// Returns true when the text was consumed locally, so Send clears the box and sends
        /// nothing. For example, "/Model  sonnet" gives name "model" and arg "sonnet".
        /// </summary>
        private bool TryHandleSlashCommand(string text)
        {
            if (!text.StartsWith("/")) return false;

            int firstSpace = text.IndexOf(' ');
            var name = (firstSpace < 0 ? text.Substring(1) : text.Substring(1, firstSpace - 1)).Trim().ToLowerInvariant();
            var arg = firstSpace < 0 ? "" : text.Substring(firstSpace + 1).Trim();
            // A lone "/" is not treated as a command and is sent to the model as ordinary text.
            if (name.Length == 0) return false;

            var cmd = SlashCommands.All.Find(c => c.Name == name);
            if (cmd == null)
            {
                // Unknown commands are still consumed (true is returned), so a typo never reaches
                // the model.
                WriteMessage("System", $"Unbekannter Befehl \"/{name}\". Tippe \"/\" fuer eine Liste verfuegbarer Befehle.", MessageKind.System);
                return true;
            }
            // AiHint commands return false and are sent to the model as a normal message.
            if (cmd.Kind == SlashCommandKind.AiHint) return false;

            switch (cmd.Name)
            {
                case "model": HandleModelCommand(arg); break;
                case "agent": HandleAgentCommand(arg); break;
                case "limit": HandleLimitCommand(arg); break;
                case "neu": BtnClear_Click(this, null!); break;
                case "verlauf": HandleVerlaufCommand(arg); break;
                case "leseanfragen": HandleLeseanfragenCommand(arg); break;
                case "betadaten": HandleBetadatenCommand(arg); break;
                case "diagnose": OpenDiagnosticsWindow(); break;
                case "einstellungen": BtnSettings_Click(this, null!); break;
                case "version": WriteMessage("System", $"Kidge Version {GetVersionString()}", MessageKind.System); break;
                case "plan": HandlePlanCommand(); break;
                case "werkzeuge": HandleWerkzeugeCommand(arg); break;
                case "tokens": HandleTokensCommand(); break;
                case "name": HandleNameCommand(arg); break;
                case "testnewervers": _ = ShowUpdateBannerForTestAsync(); break;
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive and ignores surrounding spaces. "EIN" gives true, "Nein" gives false,
        /// and anything else fails with value false.
        /// </summary>
        private static bool TryParseOnOff(string s, out bool value)
        {
            switch (s.Trim().ToLowerInvariant())
            {
                case "an": case "on": case "ja": case "ein": case "true":
                    value = true;
                    return true;
                case "aus": case "off": case "nein": case "false":
                    value = false;
                    return true;
                default:
                    value = false;
                    return false;
            }
        }

        private void HandleModelCommand(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                var current = ModelRegistry.FindById(_settings.Model);
                WriteMessage("System", $"Aktuelles Modell: {current.DisplayName} ({current.Provider}). Beispiel: \"/model sonnet\".", MessageKind.System);
                return;
            }

            var query = arg.Trim().ToLowerInvariant();
            // Takes the first implemented model, in ModelRegistry order, whose id, display name or
            // provider contains the query. A query that matches only a provider name picks that
            // provider's first listed model.
            var match = ModelRegistry.Models.Find(m => m.Implemented
                && (m.ModelId.ToLowerInvariant().Contains(query)
                    || m.DisplayName.ToLowerInvariant().Contains(query)
                    || m.Provider.ToLowerInvariant().Contains(query)));

            if (match == null)
            {
                WriteMessage("System", $"Kein einsatzbereites Modell gefunden fuer \"{arg}\". Einstellungen oeffnen (\"/einstellungen\") fuer die volle Liste.", MessageKind.System);
                return;
            }

            _settings.Provider = match.Provider;
            _settings.Model = match.ModelId;
            // Switching to a model without a default base URL stores an empty string, which clears
            // any earlier custom URL.
            _settings.BaseUrl = match.DefaultBaseUrl ?? "";
            _settings.Save();

            (_client as IDisposable)?.Dispose();
            _client = ChatClientFactory.Create(_settings, _tools);
            WireClient();

            // Only warns about a missing key and does not block the switch. The first request then
            // fails inside the client.
            var needsKey = match.NeedsApiKey && string.IsNullOrWhiteSpace(_settings.CurrentApiKey);
            WriteMessage("System",
                $"Modell gewechselt zu {match.DisplayName} ({match.Provider})."
                + (needsKey ? $" ACHTUNG: noch kein API-Key fuer {match.Provider} hinterlegt - in den Einstellungen ergaenzen." : ""),
                MessageKind.System);
        }

        private void HandleAgentCommand(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                WriteMessage("System", $"Agent-Modus ist aktuell {(_settings.AgentModeEnabled ? "AN" : "AUS")}.", MessageKind.System);
                return;
            }
            if (!TryParseOnOff(arg, out var enabled))
            {
                WriteMessage("System", "Bitte \"/agent an\" oder \"/agent aus\" verwenden.", MessageKind.System);
                return;
            }

            // Written both to settings and to the live client's permissions, so the change takes
            // effect without recreating the client.
            _settings.AgentModeEnabled = enabled;
            _client.Permissions.AgentModeEnabled = enabled;
            _settings.Save();
            UpdateTitle();
            WriteMessage("System", $"Agent-Modus jetzt {(enabled ? "AN" : "AUS")}.", MessageKind.System);
        }

        private void HandleLimitCommand(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                var current = _settings.AutoContinueBudget >= 0 ? _settings.AutoContinueBudget.ToString() : "unbegrenzt";
                WriteMessage("System", $"Aktuelles Auto-Weiterarbeiten-Limit: {current}.", MessageKind.System);
                return;
            }

            var q = arg.Trim().ToLowerInvariant();
            // These words and "-1" are checked before number parsing, so "-1" means unlimited
            // while "-2" fails the range check below.
            bool unlimited = q is "unbegrenzt" or "aus" or "unlimited" or "-1";
            if (unlimited)
            {
                _settings.AutoContinueBudget = -1;
                _settings.Save();
                WriteMessage("System", "Auto-Weiterarbeiten-Limit auf \"unbegrenzt\" gesetzt - die KI hoert nach eigenem Ermessen auf, sobald die Aufgabe wirklich fertig ist.", MessageKind.System);
                return;
            }

            // Accepts 0 through 50. For example, "6" sets 6, while "51" or "abc" show the usage
            // hint and change nothing.
            if (!int.TryParse(q, out var n) || n < 0 || n > 50)
            {
                WriteMessage("System", "Bitte eine Zahl zwischen 0 und 50, oder \"unbegrenzt\"/\"aus\" fuer kein Limit angeben, z. B. \"/limit 6\".", MessageKind.System);
                return;
            }
            _settings.AutoContinueBudget = n;
            _settings.Save();
            WriteMessage("System", $"Auto-Weiterarbeiten-Limit auf {n} gesetzt.", MessageKind.System);
        }

        private void HandleVerlaufCommand(string arg)
        {
            // Maps the German level words to the enum. Any other word, including an empty
            // argument, shows the current level instead of changing it.
            var level = arg.Trim().ToLowerInvariant() switch
            {
                "locker" => (ChatCompressionLevel?)ChatCompressionLevel.Light,
                "standard" => ChatCompressionLevel.Standard,
                "kompakt" => ChatCompressionLevel.Aggressive,
                _ => null
            };

            if (level == null)
            {
                WriteMessage("System", $"Aktuelle Kompressionsstufe: {_settings.ChatCompressionLevel}. Optionen: locker/standard/kompakt.", MessageKind.System);
                return;
            }

            _settings.ChatCompressionLevel = level.Value;
            _settings.Save();
            WriteMessage("System", $"Chat-Kompressionsstufe auf \"{arg.Trim().ToLowerInvariant()}\" gesetzt.", MessageKind.System);
        }

        private void HandleLeseanfragenCommand(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                WriteMessage("System", $"Freigabe fuer Lese-Werkzeuge ist aktuell {(_settings.ConfirmReadToolsToo ? "AN" : "AUS")}.", MessageKind.System);
                return;
            }
            if (!TryParseOnOff(arg, out var enabled))
            {
                WriteMessage("System", "Bitte \"/leseanfragen an\" oder \"/leseanfragen aus\" verwenden.", MessageKind.System);
                return;
            }
            // Like /agent, this updates both the stored setting and the running client's
            // permissions.
            _settings.ConfirmReadToolsToo = enabled;
            _client.Permissions.ConfirmReadToolsToo = enabled;
            _settings.Save();
            WriteMessage("System", $"Freigabe fuer Lese-Werkzeuge jetzt {(enabled ? "AN" : "AUS")}.", MessageKind.System);
        }

        private void HandleBetadatenCommand(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                WriteMessage("System", $"Beta-Diagnosedaten-Freigabe ist aktuell {(_settings.ShareBetaData ? "AN" : "AUS")}.", MessageKind.System);
                return;
            }
            if (!TryParseOnOff(arg, out var enabled))
            {
                WriteMessage("System", "Bitte \"/betadaten an\" oder \"/betadaten aus\" verwenden.", MessageKind.System);
                return;
            }
            _settings.ShareBetaData = enabled;
            // Switches logging on or off at once, in addition to saving the setting.
            BetaLog.Enabled = enabled;
            _settings.Save();
            WriteMessage("System", $"Beta-Diagnosedaten-Freigabe jetzt {(enabled ? "AN" : "AUS")}.", MessageKind.System);
        }

        private void HandlePlanCommand()
        {
            if (!_tools.Plan.Active)
            {
                WriteMessage("System", "Kein aktiver Aufgabenplan.", MessageKind.System);
                return;
            }
            // Done steps are the total minus the open steps. With 5 steps and 2 open the message
            // reads "3/5".
            var done = _tools.Plan.Steps.Count - _tools.Plan.OpenSteps.Count();
            WriteMessage("System", $"Aufgabenplan: {done}/{_tools.Plan.Steps.Count} Schritte erledigt.\n{_tools.Plan.OpenStepsSummary()}", MessageKind.System);
        }

        private void HandleWerkzeugeCommand(string arg)
        {
            var matches = ToolRegistry.SearchTools(arg ?? "");
            if (matches.Count == 0)
            {
                WriteMessage("System", $"Keine Werkzeuge gefunden fuer \"{arg}\".", MessageKind.System);
                return;
            }
            // At most 15 tools are listed, and the suffix reports how many matched in total.
            var shown = matches.Count > 15 ? matches.GetRange(0, 15) : matches;
            var lines = new List<string>();
            foreach (var m in shown)
            {
                // Each match is serialised and read back, so only its JSON "name" and
                // "description" properties are used, whatever its .NET type.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(m));
                lines.Add($"- {doc.RootElement.GetProperty("name").GetString()}: {doc.RootElement.GetProperty("description").GetString()}");
            }
            var extra = matches.Count > 15 ? $" (erste 15 von {matches.Count} gezeigt)" : "";
            WriteMessage("System", $"Werkzeugsuche \"{arg}\"{extra}:\n" + string.Join("\n", lines), MessageKind.System);
        }

        private void HandleTokensCommand()
        {
            var usage = _client.Usage;
            // The estimate and threshold come from the compactor for the current level, so they
            // show how close the chat is to the next compaction.
            var (historyTokens, compactThreshold) = ChatCompactor.GetContextInfo(_history, _settings.ChatCompressionLevel);

            var lines = new List<string>
            {
                $"Sitzungsverbrauch (echte Werte aus den API-Antworten, seit dem letzten \"/neu\"):",
                $"- {usage.RequestCount} Anfragen, {usage.InputTokens} Eingabe-Tokens, {usage.OutputTokens} Ausgabe-Tokens"
            };
            if (usage.CacheCreationInputTokens > 0 || usage.CacheReadInputTokens > 0)
                lines.Add($"- davon Prompt-Cache: {usage.CacheCreationInputTokens} neu geschrieben, {usage.CacheReadInputTokens} aus dem Cache gelesen (guenstiger als normale Eingabe-Tokens)");
            if (usage.WebSearchRequests > 0)
                lines.Add($"- {usage.WebSearchRequests} native Websuche(n) (Claude, ${usage.WebSearchRequests * 0.01:0.00} bei $10/1000 Suchen, zusaetzlich zu den Tokens oben)");
            lines.Add($"Aktuelle Verlaufsgroesse (Schaetzung): ~{historyTokens} Token (Komprimierung greift ab ~{compactThreshold} bei Stufe \"{_settings.ChatCompressionLevel}\").");
            lines.Add("Nicht verfuegbar: Gesamt-Kontingent/-Budget beim Anbieter (z. B. \"X % des Monatsguthabens\") - braucht einen separaten Admin-API-Key, nicht den normalen Chat-Key.");

            WriteMessage("System", string.Join("\n", lines), MessageKind.System);
        }

        /// <summary>
        /// Prefers the informational version attribute, then the assembly version, and finally the
        /// text "unbekannt" when neither is available.
        /// </summary>
        private static string GetVersionString()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            if (info.Length > 0 && info[0] is System.Reflection.AssemblyInformationalVersionAttribute av)
                return av.InformationalVersion;
            return asm.GetName().Version?.ToString() ?? "unbekannt";
        }
    }
}
