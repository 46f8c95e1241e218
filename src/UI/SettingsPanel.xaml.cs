/*
 * Lets the user edit a shared Settings object in a WPF panel. The constructor copies the current
 * values into the controls while _initializing holds back the model-change handler. After that,
 * the provider and model selection handlers keep the API key, base URL and notes in step with the
 * chosen model. Save and the diagnostics link write the controls back into _settings, persist them
 * and raise Closed(true). Cancel only raises Closed(false) and leaves _settings untouched.
 * ApplyTheme caches ChatTheme.Current in _theme, which the hover and feedback handlers reuse, and
 * the ComboBox chrome is parsed from XAML strings once per type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using InventorKI.AddIn.Core;

namespace InventorKI.AddIn.UI
{
    /// <summary>Settings page: model picker, API key, behavior toggles, beta diagnostics, feedback section.</summary>
    public partial class SettingsPanel : UserControl
    {
        /// <summary>
        /// Shared instance that SaveSettings mutates in place, so the caller sees the new values
        /// through its own reference once Save has run.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Optional callback invoked only by the diagnostics link, after the settings are saved and
        /// Closed has been raised; null means nothing extra happens.
        /// </summary>
        private readonly Action? _openDiagnostics;
        /// <summary>
        /// Filled only by ApplyTheme at the end of the constructor; the hover and feedback handlers
        /// rely on that having run.
        /// </summary>
        private ChatTheme _theme;

        /// <summary>
        /// Raised with true after SaveSettings has persisted the values (Save button or diagnostics
        /// link), and with false from Cancel without writing anything.
        /// </summary>
        public event Action<bool>? Closed; // bool = whether the settings were saved (saved vs cancelled)

        /// <summary>
        /// Tracks which of the two API-key boxes is showing; SaveSettings and the toggle read the
        /// text from whichever box this says is current.
        /// </summary>
        private bool _apiKeyVisible;
        /// <summary>
        /// True for the whole constructor, so the selection events fired while the initial values
        /// are assigned neither reset the model index nor overwrite the stored key and base URL.
        /// </summary>
        private bool _initializing = true;

        public SettingsPanel(Settings settings, Action? openDiagnostics)
        {
            // Must run before any named control is touched, because the fields behind those names
            // are assigned here.
            InitializeComponent();
            _settings = settings;
            _openDiagnostics = openDiagnostics;

            // Each ModelInfo shows its ModelDropdownLabel, both in the list and in the closed box.
            CmbModel.ItemTemplate = ModelItemTemplate;
            CmbProvider.ItemsSource = ModelRegistry.Providers();
            var selected = ModelRegistry.FindById(settings.Model);
            // The provider is selected first so that CmbProvider_SelectionChanged fills the model
            // list for it; only then can the next line match the saved model against an item in
            // that list.
            CmbProvider.SelectedItem = selected.Provider;
            CmbModel.SelectedItem = selected;

            // Both key boxes start with the same value, so the first toggle shows the stored key.
            TxtApiKeyHidden.Password = settings.CurrentApiKey;
            TxtApiKeyVisible.Text = settings.CurrentApiKey;
            TxtBaseUrl.Text = settings.BaseUrl;
            ChkConfirmReadTools.IsChecked = settings.ConfirmReadToolsToo;
            ChkAgentMode.IsChecked = settings.AgentModeEnabled;
            ChkTrackToolGaps.IsChecked = settings.TrackToolGaps;
            ChkShareBetaData.IsChecked = settings.ShareBetaData;
            ChkSaveChatHistory.IsChecked = settings.SaveChatHistoryLocally;
            TxtWebSearchKey.Password = settings.WebSearchApiKey;
            // Hides the website, imprint and privacy link blocks whose URLs are blank.
            UpdateFeedbackInfoVisibility();
            // Any level other than Light or Aggressive falls back to the Standard radio button.
            switch (settings.ChatCompressionLevel)
            {
                case ChatCompressionLevel.Light: RadioCompressionLight.IsChecked = true; break;
                case ChatCompressionLevel.Aggressive: RadioCompressionAggressive.IsChecked = true; break;
                default: RadioCompressionStandard.IsChecked = true; break;
            }

            // Cleared before the update calls, so later user selections run the full handlers.
            _initializing = false;
            // The model handler was suppressed during setup, so the notes and field visibility for
            // the initial model are computed here once.
            UpdateNotesForSelection();
            UpdateConfirmReadToolsOverrideState();
            ApplyTheme();
        }

        /// <summary>
        /// Falls back to the first registry model when nothing is selected or the item is not a
        /// ModelInfo, so callers always get a model object.
        /// </summary>
        private ModelInfo SelectedModel()
        {
            return CmbModel.SelectedItem as ModelInfo ?? ModelRegistry.Models[0];
        }

        /// <summary>
        /// The model list is refreshed on every provider change, including during setup. Outside
        /// setup, selecting index 0 fires CmbModel_SelectionChanged for that provider's first
        /// model. During setup it is skipped, so the constructor can still pick the saved model.
        /// </summary>
        private void CmbProvider_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var provider = CmbProvider.SelectedItem as string;
            if (string.IsNullOrEmpty(provider)) return;
            CmbModel.ItemsSource = ModelRegistry.ModelsForProvider(provider);
            if (_initializing) return;
            CmbModel.SelectedIndex = 0;
        }

        /// <summary>
        /// Ignored during setup so the key and base URL loaded from settings survive. Later, the
        /// key comes from the per-provider store (empty when none is stored) and the base URL
        /// resets to the model's default, discarding any typed URL. For example, switching to a
        /// provider with no stored key clears both key boxes.
        /// </summary>
        private void CmbModel_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            var m = SelectedModel();
            var key = _settings.ApiKeysByProvider.TryGetValue(m.Provider, out var stored) ? stored : "";
            TxtApiKeyHidden.Password = key;
            TxtApiKeyVisible.Text = key;
            TxtBaseUrl.Text = m.DefaultBaseUrl ?? "";
            UpdateNotesForSelection();
        }

        /// <summary>
        /// Picks the compatibility text from the model's Format and Compatibility, then shows the
        /// key rows only when the model needs a key and the base URL only for the OpenAI and
        /// AzureOpenAI formats.
        /// </summary>
        private void UpdateNotesForSelection()
        {
            var m = SelectedModel();
            if (m.Format == ApiFormat.OpenAI || m.Format == ApiFormat.AzureOpenAI)
            {
                // Azure models get a different lead-in sentence; the rest of the note is shared
                // with the OpenAI format.
                string prefix = m.Format == ApiFormat.AzureOpenAI ? "Azure OpenAI Service (eigene Ressourcen-URL unten eintragen). " : "OpenAI-kompatibles Format, ";
                // Good and Limited have their own texts; any other compatibility value gets the
                // third, most cautious text.
                TxtCompatNote.Text = m.Compatibility switch
                {
                    Compatibility.Good => prefix + "solider Tool-Use. Bildansichten (capture_views) werden per Zusatznachricht mitgeschickt - wirkt nur bei vision-fähigen Modellen.",
                    Compatibility.Limited => prefix + "Tool-Use vorhanden aber unzuverlässiger als bei Claude - bei komplexen Mehrschritt-Aufgaben mit Fehlern rechnen.",
                    _ => prefix + "agentisches Arbeiten nur eingeschränkt - für einfachere Aufgaben/Tests gedacht, nicht für komplexe Mehrschritt-Konstruktion.",
                };
            }
            else
            {
                // For other formats only Good is singled out; every other compatibility value
                // shares the second text.
                TxtCompatNote.Text = m.Compatibility == Compatibility.Good
                    ? "Volle Unterstützung: agentischer Ablauf, Selbstkontrolle und Bild-Ansichten."
                    : "Gut unterstützt. Bei sehr komplexen Aufgaben ist ein stärkeres Claude-Modell zuverlässiger.";
            }
            TxtKeyNote.Text = m.NeedsApiKey
                ? "API-Key des jeweiligen Anbieters. Wird pro Anbieter gespeichert."
                : "Für lokale Modelle ist kein API-Key nötig.";

            // Label, input row and note are hidden together. The key text stays in the boxes and
            // is still saved.
            var keyVis = m.NeedsApiKey ? Visibility.Visible : Visibility.Collapsed;
            TxtApiKeyLabel.Visibility = keyVis;
            GridApiKeyRow.Visibility = keyVis;
            TxtKeyNote.Visibility = keyVis;

            // Hiding the URL box does not clear it; SaveSettings writes TxtBaseUrl.Text regardless
            // of its visibility.
            var baseUrlVis = (m.Format == ApiFormat.OpenAI || m.Format == ApiFormat.AzureOpenAI) ? Visibility.Visible : Visibility.Collapsed;
            TxtBaseUrlLabel.Visibility = baseUrlVis;
            TxtBaseUrl.Visibility = baseUrlVis;
        }

        /// <summary>
        /// With agent mode on, the read-tool confirmation checkbox is locked and a note explains
        /// why. Its checked state is kept and still saved.
        /// </summary>
        private void UpdateConfirmReadToolsOverrideState()
        {
            bool agentModeOn = ChkAgentMode.IsChecked == true;
            ChkConfirmReadTools.IsEnabled = !agentModeOn;
            TxtConfirmReadToolsOverriddenNote.Visibility = agentModeOn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Re-syncs the lock whenever the agent-mode checkbox changes, so the note and enabled
        /// state follow the box live.
        /// </summary>
        private void ChkAgentMode_CheckedChanged(object? sender, RoutedEventArgs e)
        {
            UpdateConfirmReadToolsOverrideState();
        }

        /// <summary>Collapse the link blocks whose URL is empty.</summary>
        private void UpdateFeedbackInfoVisibility()
        {
            // Whitespace-only URLs count as empty, the same test the click handlers use before
            // opening a link.
            BorderWebsiteLink.Visibility = string.IsNullOrWhiteSpace(_settings.WebsiteUrl) ? Visibility.Collapsed : Visibility.Visible;
            BorderImpressumLink.Visibility = string.IsNullOrWhiteSpace(_settings.ImpressumUrl) ? Visibility.Collapsed : Visibility.Visible;
            BorderDatenschutzLink.Visibility = string.IsNullOrWhiteSpace(_settings.DatenschutzUrl) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Async void event handler; the status text drives all user feedback, and success is
        /// judged only by the returned bool.
        /// </summary>
        private async void BtnSendFeedback_Click(object sender, MouseButtonEventArgs e)
        {
            // Trimmed before the emptiness test, so whitespace-only feedback is ignored without
            // any status message.
            string message = TxtFeedbackInput.Text.Trim();
            if (string.IsNullOrEmpty(message))
                return;
            // Upload not configured: say so instead of attempting a send that can only fail.
            if (!TelemetryUploader.IsConfigured(_settings))
            {
                // Stops before building or sending anything when uploading is not configured.
                TxtFeedbackStatus.Text = "Feedback-Versand ist in dieser Beta-Vorabversion noch nicht verfügbar.";
                TxtFeedbackStatus.Foreground = _theme.TextSecondary;
                return;
            }
            // Set before the await so the sending message shows while the upload runs; the
            // continuation updates the controls afterward.
            TxtFeedbackStatus.Text = "Wird gesendet …";
            TxtFeedbackStatus.Foreground = _theme.TextSecondary;
            // The email is optional and is passed trimmed, even when empty.
            string email = TxtFeedbackEmail.Text.Trim();
            bool ok = await TelemetryUploader.SendAsync(_settings, "feedback", message, email);
            if (ok)
            {
                TxtFeedbackStatus.Text = "Danke für dein Feedback!";
                TxtFeedbackStatus.Foreground = _theme.StripeAssistant;
                // The message is cleared only on success, so a failed send keeps the text for a
                // retry; the email field is kept either way.
                TxtFeedbackInput.Clear();
            }
            else
            {
                TxtFeedbackStatus.Text = "Feedback konnte nicht gesendet werden (keine Verbindung?). Bitte später erneut versuchen.";
                TxtFeedbackStatus.Foreground = _theme.StripeError;
            }
        }

        private void BtnOpenWebsite_Click(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_settings.WebsiteUrl)) return;
            // Shell execution hands the URL to the system's default handler. Any launch exception
            // is caught, so a failed open leaves the panel unchanged.
            try { Process.Start(new ProcessStartInfo(_settings.WebsiteUrl) { UseShellExecute = true }); } catch { }
        }

        private void BtnOpenImpressum_Click(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_settings.ImpressumUrl)) return;
            // Same open pattern as the website link, for the imprint URL.
            try { Process.Start(new ProcessStartInfo(_settings.ImpressumUrl) { UseShellExecute = true }); } catch { }
        }

        private void BtnOpenDatenschutz_Click(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_settings.DatenschutzUrl)) return;
            // Same open pattern as the website link, for the privacy URL.
            try { Process.Start(new ProcessStartInfo(_settings.DatenschutzUrl) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// The two boxes are not linked, so the current box's text is copied into the other before
        /// swapping, and the flag flips last. A key edited while visible is therefore not lost when
        /// hidden again.
        /// </summary>
        private void BtnToggleApiKey_Click(object sender, MouseButtonEventArgs e)
        {
            if (_apiKeyVisible)
            {
                TxtApiKeyHidden.Password = TxtApiKeyVisible.Text;
                TxtApiKeyHidden.Visibility = Visibility.Visible;
                TxtApiKeyVisible.Visibility = Visibility.Collapsed;
                TxtToggleApiKey.Text = "Anzeigen";
            }
            else
            {
                TxtApiKeyVisible.Text = TxtApiKeyHidden.Password;
                TxtApiKeyVisible.Visibility = Visibility.Visible;
                TxtApiKeyHidden.Visibility = Visibility.Collapsed;
                TxtToggleApiKey.Text = "Verbergen";
            }
            _apiKeyVisible = !_apiKeyVisible;
        }

        private void SaveSettings()
        {
            // SelectedModel's fallback means a model is always saved, even with an empty
            // selection.
            var m = SelectedModel();
            _settings.Provider = m.Provider;
            _settings.Model = m.ModelId;
            _settings.BaseUrl = TxtBaseUrl.Text.Trim();
            // Only the box currently showing holds the latest edits, so the key is read from it.
            var key = _apiKeyVisible ? TxtApiKeyVisible.Text : TxtApiKeyHidden.Password;
            // Surrounding spaces are trimmed first, then any run of single or double quotes at
            // either end; for example ` "abc" ` becomes `abc`. Quotes inside the key are kept.
            _settings.CurrentApiKey = key.Trim().Trim('"', '\'');
            _settings.ConfirmReadToolsToo = ChkConfirmReadTools.IsChecked == true;
            _settings.AgentModeEnabled = ChkAgentMode.IsChecked == true;
            _settings.TrackToolGaps = ChkTrackToolGaps.IsChecked == true;
            _settings.ShareBetaData = ChkShareBetaData.IsChecked == true;
            _settings.SaveChatHistoryLocally = ChkSaveChatHistory.IsChecked == true;
            // The web-search key has no visible mode, so it always comes from the password box.
            _settings.WebSearchApiKey = TxtWebSearchKey.Password.Trim();
            // Light wins if checked, then Aggressive; anything else saves Standard, matching the
            // constructor's fallback.
            _settings.ChatCompressionLevel = RadioCompressionLight.IsChecked == true ? ChatCompressionLevel.Light :
                (RadioCompressionAggressive.IsChecked == true ? ChatCompressionLevel.Aggressive : ChatCompressionLevel.Standard);
            // Persisted only after every field is assigned, so the stored values come from a
            // single pass over the controls.
            _settings.Save();
        }

        private void BtnSave_Click(object sender, MouseButtonEventArgs e)
        {
            SaveSettings();
            // Raised after saving so handlers of Closed see the updated values.
            Closed?.Invoke(true);
        }

        private void BtnCancel_Click(object sender, MouseButtonEventArgs e)
        {
            Closed?.Invoke(false);
        }

        private void BtnOpenDiagnostics_Click(object sender, MouseButtonEventArgs e)
        {
            // Saving before leaving keeps the edits made in this panel, then the panel closes and
            // the diagnostics callback runs last.
            SaveSettings();
            Closed?.Invoke(true);
            _openDiagnostics?.Invoke();
        }

        private void DiagnosticsLink_MouseEnter(object sender, MouseEventArgs e)
        {
            // Uses the cached theme from ApplyTheme; the leave handler restores the input
            // background, matching the initial look.
            if (sender is Border b)
                b.Background = _theme.ButtonHoverBackground;
        }

        private void DiagnosticsLink_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Border b)
                b.Background = _theme.InputBackground;
        }

        private void ApplyTheme()
        {
            // The theme is read once here; a later change to ChatTheme.Current reaches this panel
            // only if ApplyTheme runs again.
            var t = ChatTheme.Current;
            _theme = t;
            this.Background = t.InputBackground;
            TabsMain.Background = t.InputBackground;
            TabsMain.Foreground = t.TextPrimary;
            TabsMain.BorderBrush = t.SeparatorBrush;
            // The template and style swaps are guarded so a failure leaves the default look and
            // the panel still opens.
            try
            {
                TabsMain.Template = DarkTemplates.TabControl;
                foreach (var item in TabsMain.Items)
                    ((TabItem)item).Style = DarkTemplates.TabItem;
            }
            catch { /* fall back to the default chrome rather than failing to open settings */ }
            BorderDiagnosticsLink.Background = t.InputBackground;
            BorderDiagnosticsLink.BorderBrush = t.SeparatorBrush;
            IcoOpenDiagnostics.Foreground = t.TextSecondary;
            TxtOpenDiagnosticsTitle.Foreground = t.TextPrimary;
            TxtOpenDiagnosticsNote.Foreground = t.TextSecondary;
            // Labels in the model section share the primary text color.
            foreach (var tb in new[] { TxtProviderLabel, TxtModelLabel, TxtCompatNote, TxtApiKeyLabel, TxtKeyNote, TxtBaseUrlLabel })
                tb.Foreground = t.TextPrimary;
            CmbProvider.Background = t.InputBackground; CmbProvider.Foreground = t.TextPrimary; CmbProvider.BorderBrush = t.SeparatorBrush;
            CmbModel.Background = t.InputBackground; CmbModel.Foreground = t.TextPrimary; CmbModel.BorderBrush = t.SeparatorBrush;
            // The parsed ComboBox template and item style replace the default chrome; the catch
            // keeps the default on failure.
            try
            {
                CmbProvider.Template = ComboBoxTemplate;
                CmbProvider.ItemContainerStyle = ComboBoxItemStyle;
                CmbModel.Template = ComboBoxTemplate;
                CmbModel.ItemContainerStyle = ComboBoxItemStyle;
            }
            catch { /* fall back to the default chrome rather than failing to open settings */ }
            TxtApiKeyHidden.Background = t.InputBackground; TxtApiKeyHidden.Foreground = t.TextPrimary; TxtApiKeyHidden.BorderBrush = t.SeparatorBrush;
            TxtApiKeyVisible.Background = t.InputBackground; TxtApiKeyVisible.Foreground = t.TextPrimary; TxtApiKeyVisible.BorderBrush = t.SeparatorBrush;
            TxtBaseUrl.Background = t.InputBackground; TxtBaseUrl.Foreground = t.TextPrimary; TxtBaseUrl.BorderBrush = t.SeparatorBrush;
            TxtWebSearchKeyLabel.Foreground = t.TextPrimary;
            TxtWebSearchKeyNote.Foreground = t.TextSecondary;
            TxtWebSearchKey.Background = t.InputBackground; TxtWebSearchKey.Foreground = t.TextPrimary; TxtWebSearchKey.BorderBrush = t.SeparatorBrush;
            ChkConfirmReadTools.Foreground = t.TextPrimary;
            TxtConfirmReadToolsOverriddenNote.Foreground = t.TextSecondary;
            ChkAgentMode.Foreground = t.TextPrimary;
            TxtAgentModeWarning.Foreground = t.TextSecondary;
            ChkTrackToolGaps.Foreground = t.TextPrimary;
            TxtTrackToolGapsNote.Foreground = t.TextSecondary;
            ChkShareBetaData.Foreground = t.TextPrimary;
            TxtShareBetaDataNote.Foreground = t.TextSecondary;
            ChkSaveChatHistory.Foreground = t.TextPrimary;
            TxtSaveChatHistoryNote.Foreground = t.TextSecondary;
            TxtChatCompressionLabel.Foreground = t.TextPrimary;
            foreach (var rb in new[] { RadioCompressionLight, RadioCompressionStandard, RadioCompressionAggressive })
                rb.Foreground = t.TextPrimary;
            // These buttons get only their background and border here; their text colors are set
            // on the inner text blocks below.
            foreach (var b in new[] { BtnToggleApiKey, BtnCancel, BtnSave })
            {
                b.Background = t.InputBackground; b.BorderBrush = t.SeparatorBrush;
            }
            TxtToggleApiKey.Foreground = t.TextPrimary;
            TxtCancel.Foreground = t.TextPrimary;
            TxtSave.Foreground = t.TextPrimary;
            TxtFeedbackLabel.Foreground = t.TextPrimary;
            TxtFeedbackNote.Foreground = t.TextSecondary;
            TxtFeedbackInput.Background = t.InputBackground; TxtFeedbackInput.Foreground = t.TextPrimary; TxtFeedbackInput.BorderBrush = t.SeparatorBrush;
            TxtFeedbackEmailLabel.Foreground = t.TextSecondary;
            TxtFeedbackEmail.Background = t.InputBackground; TxtFeedbackEmail.Foreground = t.TextPrimary; TxtFeedbackEmail.BorderBrush = t.SeparatorBrush;
            BtnSendFeedback.Background = t.InputBackground; BtnSendFeedback.BorderBrush = t.SeparatorBrush;
            TxtSendFeedback.Foreground = t.TextPrimary;
            // Resets the feedback status to the neutral color; the send handler switches it to the
            // success or error brush.
            TxtFeedbackStatus.Foreground = t.TextSecondary;
            BorderWebsiteLink.Background = t.InputBackground; BorderWebsiteLink.BorderBrush = t.SeparatorBrush;
            TxtWebsiteLink.Foreground = t.TextPrimary;
            BorderImpressumLink.Background = t.InputBackground; BorderImpressumLink.BorderBrush = t.SeparatorBrush;
            TxtImpressumLink.Foreground = t.TextPrimary;
            BorderDatenschutzLink.Background = t.InputBackground; BorderDatenschutzLink.BorderBrush = t.SeparatorBrush;
            TxtDatenschutzLink.Foreground = t.TextPrimary;
            TxtCopyright.Foreground = t.TextSecondary;
        }

        // ---- themed chrome for the ComboBox/ComboBoxItem (built in code) ----

        private const string ModelItemTemplateXaml = @"
<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
              xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <TextBlock Text=""{Binding ModelDropdownLabel}"" />
</DataTemplate>";

        /// <summary>
        /// The toggle button is bound two-way to IsDropDownOpen and fills the box, while the
        /// content presenter ignores hit tests so clicks reach the toggle. The popup is at least as
        /// wide as the box and scrolls past 220 pixels of height.
        /// </summary>
        private const string ComboBoxTemplateXaml = @"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                  xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                  TargetType=""ComboBox"">
  <Grid TextElement.Foreground=""{TemplateBinding Foreground}"">
    <ToggleButton x:Name=""ToggleButton"" Focusable=""False"" ClickMode=""Press""
                  IsChecked=""{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
      <ToggleButton.Template>
        <ControlTemplate TargetType=""ToggleButton"">
          <Border Background=""{Binding Background, RelativeSource={RelativeSource AncestorType=ComboBox}}""
                  BorderBrush=""{Binding BorderBrush, RelativeSource={RelativeSource AncestorType=ComboBox}}""
                  BorderThickness=""1"" CornerRadius=""2"">
            <Grid>
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width=""*"" />
                <ColumnDefinition Width=""20"" />
              </Grid.ColumnDefinitions>
              <TextBlock Grid.Column=""1"" Text=""&#9662;""
                         Foreground=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=ComboBox}}""
                         HorizontalAlignment=""Center"" VerticalAlignment=""Center"" FontSize=""9"" />
            </Grid>
          </Border>
        </ControlTemplate>
      </ToggleButton.Template>
    </ToggleButton>
    <ContentPresenter IsHitTestVisible=""False""
                      Content=""{TemplateBinding SelectionBoxItem}""
                      ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                      Margin=""6,3,22,3"" VerticalAlignment=""Center"" HorizontalAlignment=""Left"" />
    <Popup x:Name=""Popup"" Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}""
           AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Slide"">
      <Border Background=""{Binding Background, RelativeSource={RelativeSource TemplatedParent}}""
              BorderBrush=""{Binding BorderBrush, RelativeSource={RelativeSource TemplatedParent}}""
              BorderThickness=""1"" MaxHeight=""220""
              MinWidth=""{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"">
        <ScrollViewer SnapsToDevicePixels=""True"" HorizontalScrollBarVisibility=""Disabled"">
          <ItemsPresenter KeyboardNavigation.DirectionalNavigation=""Contained"" />
        </ScrollViewer>
      </Border>
    </Popup>
  </Grid>
</ControlTemplate>";

        /// <summary>
        /// IsEnabled binds to Implemented on each item's data, so items whose data has Implemented
        /// false are faded to 0.45 opacity and cannot be picked. The highlight reuses the
        /// ComboBox's border brush as its background.
        /// </summary>
        private const string ComboBoxItemStyleXaml = @"
<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBoxItem"">
  <Setter Property=""Padding"" Value=""6,4"" />
  <Setter Property=""Background"" Value=""{Binding Background, RelativeSource={RelativeSource AncestorType=ComboBox}}"" />
  <Setter Property=""Foreground"" Value=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=ComboBox}}"" />
  <Setter Property=""IsEnabled"" Value=""{Binding Implemented}"" />
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ComboBoxItem"">
        <Border x:Name=""Bd"" Background=""{TemplateBinding Background}"" Padding=""{TemplateBinding Padding}"">
          <ContentPresenter TextElement.Foreground=""{TemplateBinding Foreground}"" />
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsHighlighted"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background""
                    Value=""{Binding BorderBrush, RelativeSource={RelativeSource AncestorType=ComboBox}}"" />
          </Trigger>
          <Trigger Property=""IsEnabled"" Value=""False"">
            <Setter TargetName=""Bd"" Property=""Opacity"" Value=""0.45"" />
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";

        /// <summary>
        /// Parsed once when the type is initialized and shared by every panel instance.
        /// </summary>
        private static readonly System.Windows.Controls.ControlTemplate ComboBoxTemplate = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(ComboBoxTemplateXaml);

        private static readonly System.Windows.Style ComboBoxItemStyle = (System.Windows.Style)XamlReader.Parse(ComboBoxItemStyleXaml);

        /// <summary>
        /// Shows ModelDropdownLabel for each ModelInfo; the constructor sets it as the model list's
        /// item template.
        /// </summary>
        private static readonly System.Windows.DataTemplate ModelItemTemplate = (System.Windows.DataTemplate)XamlReader.Parse(ModelItemTemplateXaml);
    }
}
