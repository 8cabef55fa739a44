/*
 * Builds, in code rather than markup, the item template of the printer list.
 * CreateAvailablePrinterTemplate wraps BuildPrinterListItem in a FuncDataTemplate that ignores its
 * item and scope arguments. Each entry therefore gets a fresh grid, and its bindings resolve
 * against whatever data context the list gives that entry. The grid shows a selection checkbox,
 * two optional columns whose visibility follows flags on the window's data context, and the queue
 * name with the location beneath it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Avalonia.Controls.Primitives;
using Newtonsoft.Json;
using Avalonia.Logging;
using System.Diagnostics.Eventing.Reader;
using Avalonia.Interactivity;
using Avalonia.Media.TextFormatting;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls.Templates;
namespace BelneZa;

/// <summary>
/// Main class of this project
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the content of one entry in the printer list.
    /// </summary>
    private static Control BuildPrinterListItem()
    {
        // Two equal star rows hold the queue name on top and the location below it.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(1, GridUnitType.Star)),
                new RowDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        // Binding the tooltip on the grid makes it appear anywhere over the entry, not just over
        // one text block.
        grid.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // SharedSizeGroup gives this auto column one common width across entries inside a shared
        // size scope, so sign IDs line up even though every entry is its own grid.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "SignIDSizeGroup" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "IsActiveSizeGroup" });
        // The star column takes the remaining width for both the name and the location text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var selectedCheckBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectedCheckBox, 0);
        Grid.SetRow(selectedCheckBox, 0);
        // Spanning both rows centres the checkbox vertically across the whole two-line entry.
        Grid.SetRowSpan(selectedCheckBox, 2);
        // The checkbox binds to the containing ListBoxItem's IsSelected, not to the printer item,
        // so it mirrors the row's selection state in the list.
        selectedCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
        });
        grid.Children.Add(selectedCheckBox);

        var signIdText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        signIdText.Bind(TextBlock.TextProperty, new Binding("SignID"));
        // Visibility comes from the window's DataContext rather than from the item, so one flag
        // shows or hides this column in every entry at once.
        signIdText.Bind(Visual.IsVisibleProperty, new Binding("DataContext.InstallTab_IsSignIDColumnVisible")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) }
        });
        Grid.SetColumn(signIdText, 1);
        Grid.SetRow(signIdText, 0);
        grid.Children.Add(signIdText);

        var isActiveText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        isActiveText.Bind(TextBlock.TextProperty, new Binding("ActiveMark"));
        isActiveText.Bind(Visual.IsVisibleProperty, new Binding("DataContext.InstallTab_IsActiveMarkColumnVisible")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainWindow) }
        });
        Grid.SetColumn(isActiveText, 2);
        Grid.SetRow(isActiveText, 0);
        grid.Children.Add(isActiveText);

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("QueueName"));
        Grid.SetColumn(nameText, 3);
        Grid.SetRow(nameText, 0);
        grid.Children.Add(nameText);

        var locationText = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource reference lets the foreground follow later changes to the
        // LocationBrush resource instead of fixing it at build time.
        locationText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LocationBrush"));
        locationText.Bind(TextBlock.TextProperty, new Binding("PrinterLocation"));
        Grid.SetColumn(locationText, 3);
        Grid.SetRow(locationText, 1);
        grid.Children.Add(locationText);

        return grid;
    }

    /// <summary>
    /// The item template of the printer list: one entry built by BuildPrinterListItem.
    /// </summary>
    private static FuncDataTemplate<ObservablePrinterListItem> CreateAvailablePrinterTemplate()
    {
        // The item and scope arguments are unused; the data reaches the controls only through the
        // bindings set in BuildPrinterListItem.
        return new FuncDataTemplate<ObservablePrinterListItem>((item, scope) => BuildPrinterListItem());
    }
}
