using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace InventorKI.AddIn.UI
{
    /// <summary>
    /// Chrome for controls whose default look is light: built from XAML strings the way
    /// SettingsPanel builds its combo-box chrome, taking colours from the control they style.
    /// </summary>
    public static class DarkTemplates
    {
        private const string Ns = @"xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""";

        /// <summary>A scroll viewer with a thin vertical bar and no horizontal bar.</summary>
        public static ControlTemplate MinimalScrollViewer { get; } = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate " + Ns + @" TargetType=""ScrollViewer"">
  <Grid>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <ScrollContentPresenter Grid.Column=""0"" CanContentScroll=""{TemplateBinding CanContentScroll}"" />
    <ScrollBar x:Name=""PART_VerticalScrollBar"" Grid.Column=""1"" Width=""6"" Opacity=""0.5""
               Value=""{TemplateBinding VerticalOffset}"" Maximum=""{TemplateBinding ScrollableHeight}""
               ViewportSize=""{TemplateBinding ViewportHeight}""
               Visibility=""{TemplateBinding ComputedVerticalScrollBarVisibility}"" />
  </Grid>
</ControlTemplate>");

        public static ControlTemplate ContextMenu { get; } = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate " + Ns + @" TargetType=""ContextMenu"">
  <Border Background=""#2B2D31"" BorderBrush=""#44474D"" BorderThickness=""1"" CornerRadius=""4"" Padding=""2"">
    <StackPanel IsItemsHost=""True"" />
  </Border>
</ControlTemplate>");

        public static Style MenuItem { get; } = (Style)XamlReader.Parse(@"
<Style " + Ns + @" TargetType=""MenuItem"">
  <Setter Property=""Foreground"" Value=""#E6E6E6"" />
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""MenuItem"">
        <Border x:Name=""Bd"" Background=""Transparent"" Padding=""10,4"" CornerRadius=""3"">
          <ContentPresenter ContentSource=""Header"" />
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsHighlighted"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""Background"" Value=""#3C3F45"" />
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");

        public static ControlTemplate TabControl { get; } = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate " + Ns + @" TargetType=""TabControl"">
  <DockPanel Background=""{TemplateBinding Background}"">
    <TabPanel DockPanel.Dock=""Top"" IsItemsHost=""True"" Margin=""0,0,0,4"" />
    <ContentPresenter ContentSource=""SelectedContent"" />
  </DockPanel>
</ControlTemplate>");

        public static Style TabItem { get; } = (Style)XamlReader.Parse(@"
<Style " + Ns + @" TargetType=""TabItem"">
  <Setter Property=""Foreground"" Value=""#9A9DA3"" />
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""TabItem"">
        <Border x:Name=""Bd"" Background=""Transparent"" BorderBrush=""#F08A24"" BorderThickness=""0"" Padding=""10,5"">
          <ContentPresenter ContentSource=""Header"" TextElement.Foreground=""{TemplateBinding Foreground}"" />
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsSelected"" Value=""True"">
            <Setter TargetName=""Bd"" Property=""BorderThickness"" Value=""0,0,0,2"" />
            <Setter Property=""Foreground"" Value=""#E6E6E6"" />
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
    }
}
