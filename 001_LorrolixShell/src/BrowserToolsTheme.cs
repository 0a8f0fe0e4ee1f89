/*
 * Gives embedded browser tools a themed ComboBox style and a check for whether keyboard focus is
 * inside an open drop-down. The style is parsed from XAML once, when the class is first used, and
 * every brush comes from a DynamicResource key, so the one shared instance follows theme changes.
 * Its template lets a non-focusable ToggleButton open the list through a two-way binding to
 * IsDropDownOpen and shows the list in the PART_Popup named part. The popup is kept at least as
 * wide as the box, and the list is capped at a height of 220 with scrolling. Highlighted rows
 * switch to the ChromeHover brush.
 */
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Shared chrome styles for embedded browser tools.</summary>
internal static class BrowserToolsTheme
{
    /// <summary>
    /// Returns true only when focus is on a ComboBox, or on an item whose owning ItemsControl is a
    /// ComboBox, and that box's drop-down is open; with no focused element, or focus anywhere else,
    /// it returns false.
    /// </summary>
    internal static bool InOpenDropDown()
    {
        // The as-cast turns a null or non-DependencyObject focused element into null, which then
        // falls through to false.
        var element = System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject;
        // When focus is on a ComboBoxItem, the item is mapped back to its owner; an item hosted by
        // any other ItemsControl yields null.
        var box = element as ComboBox ?? (element as ComboBoxItem is { } item ? ItemsControl.ItemsControlFromItemContainer(item) as ComboBox : null);
        return box is { } && box.IsDropDownOpen;
    }
    // Parsed once and shared; the style is stateless and its brushes follow the theme through dynamic resources.
    internal static System.Windows.Style ComboStyle { get; } = (System.Windows.Style)
        System.Windows.Markup.XamlReader.Parse(
        """
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
  <Setter Property="Foreground" Value="{DynamicResource ChromeText}" />
  <Setter Property="Background" Value="{DynamicResource ChromeInput}" />
  <Setter Property="BorderBrush" Value="{DynamicResource ChromeDivider}" />
  <Setter Property="Padding" Value="6,5" />
  <Setter Property="ItemContainerStyle"><Setter.Value><Style TargetType="ComboBoxItem">
    <Setter Property="Foreground" Value="{DynamicResource ChromeText}" />
    <Setter Property="Padding" Value="8,6" />
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBoxItem">
      <Border x:Name="Row" Background="Transparent" CornerRadius="8" Padding="{TemplateBinding Padding}"><ContentPresenter /></Border>
      <ControlTemplate.Triggers><Trigger Property="IsHighlighted" Value="True"><Setter TargetName="Row" Property="Background" Value="{DynamicResource ChromeHover}" /></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style></Setter.Value></Setter>
  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox">
    <Grid>
      <ToggleButton Focusable="False" Foreground="{TemplateBinding Foreground}" IsChecked="{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}">
        <ToggleButton.Template><ControlTemplate TargetType="ToggleButton">
          <Border Background="{DynamicResource ChromeInput}" BorderBrush="{DynamicResource ChromeDivider}" BorderThickness="1" CornerRadius="10" Padding="12,9">
            <Grid><Grid.ColumnDefinitions><ColumnDefinition Width="*" /><ColumnDefinition Width="20" /></Grid.ColumnDefinitions>
              <ContentPresenter TextElement.Foreground="{DynamicResource ChromeText}" Content="{Binding SelectionBoxItem, RelativeSource={RelativeSource AncestorType=ComboBox}}"
                ContentTemplate="{Binding SelectionBoxItemTemplate, RelativeSource={RelativeSource AncestorType=ComboBox}}"
                ContentTemplateSelector="{Binding ItemTemplateSelector, RelativeSource={RelativeSource AncestorType=ComboBox}}" VerticalAlignment="Center" />
              <Path Data="M0,0 L5,5 L10,0" Stroke="{DynamicResource ChromeText}" StrokeThickness="1.4" StrokeStartLineCap="Round" StrokeEndLineCap="Round" StrokeLineJoin="Round" Width="10" Height="6" HorizontalAlignment="Center" VerticalAlignment="Center" Grid.Column="1"/>
            </Grid>
          </Border>
        </ControlTemplate></ToggleButton.Template>
      </ToggleButton>
      <Popup x:Name="PART_Popup" Placement="Bottom" VerticalOffset="4" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False">
        <Border Background="{DynamicResource ChromeBackground}" BorderBrush="{DynamicResource ChromeDivider}" BorderThickness="1" CornerRadius="14" Padding="6"
          MinWidth="{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"><ScrollViewer MaxHeight="220"><ItemsPresenter /></ScrollViewer></Border>
      </Popup>
    </Grid>
  </ControlTemplate></Setter.Value></Setter>
</Style>
""");
}
