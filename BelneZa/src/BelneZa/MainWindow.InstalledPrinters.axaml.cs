/*
 * Builds in code the row shown for each installation result in MainWindow.
 * CreateInstalledPrinterTemplate wraps the window's name scope in a service container and passes
 * it to InstalledPrinterItem.Build. Build lays out a two-row grid: a status image spanning both
 * rows, then sign ID and active mark columns, then the queue name with the location beneath it.
 * Item fields bind to the row's DataContext. The visibility of the sign ID and active mark columns
 * instead binds to the window's view model, through the element named "OwnerWindow" in that scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelneZa;

public partial class MainWindow : Window
{
    private partial class InstalledPrinterItem
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // With a null provider, or one that has no INameScope service, nameScope is null.
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            // The two star rows split the height equally: the upper row holds the queue name and
            // the lower row holds the location.
            var grid = new Grid();
            var rowDefinitions = new RowDefinitions();
            rowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            rowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            grid.RowDefinitions = rowDefinitions;
            // The tooltip is attached to the whole grid, so hovering anywhere on the row shows the
            // item's ToolTipText.
            grid.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

            // Column 0 sizes to the status image. Column 3 is star-sized and takes whatever width
            // is left.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
            // Columns with the same SharedSizeGroup name take one common width across grids inside
            // a shared size scope, so sign IDs line up from row to row.
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0, GridUnitType.Auto),
                SharedSizeGroup = "SignIDSizeGroup"
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0, GridUnitType.Auto),
                SharedSizeGroup = "IsActiveSizeGroup"
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var imageResultOk = new Image
            {
                Stretch = Stretch.UniformToFill,
                Width = 16,
                Margin = new Thickness(5, 0, 15, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The OK and NOK images share column 0 and both span the two rows. Their opposite
            // IsFailed bindings decide which one is visible.
            grid.Children.Add(imageResultOk);
            Grid.SetColumn(imageResultOk, 0);
            Grid.SetRow(imageResultOk, 0);
            Grid.SetRowSpan(imageResultOk, 2);
            // The "!" prefix negates the bound value, so this image shows when IsFailed is false.
            imageResultOk.Bind(Visual.IsVisibleProperty, new Binding("!IsFailed"));
            // The source follows the "ImageResultOK" resource looked up from this image, and
            // updates if the resource resolved for that key changes.
            imageResultOk.Bind(Image.SourceProperty, imageResultOk.GetResourceObservable("ImageResultOK"));

            var imageResultNok = new Image
            {
                Stretch = Stretch.UniformToFill,
                Width = 16,
                Margin = new Thickness(5, 0, 15, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(imageResultNok);
            Grid.SetColumn(imageResultNok, 0);
            Grid.SetRow(imageResultNok, 0);
            Grid.SetRowSpan(imageResultNok, 2);
            imageResultNok.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            imageResultNok.Bind(Image.SourceProperty, imageResultNok.GetResourceObservable("ImageResultNOK"));

            var signIdText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            grid.Children.Add(signIdText);
            signIdText.Bind(TextBlock.TextProperty, new Binding("SignID"));
            signIdText.VerticalAlignment = VerticalAlignment.Center;
            signIdText.Margin = new Thickness(0, 0, 5, 0);
            // Sign ID and active mark appear only when the window's own view model allows.
            // The row's DataContext is the result item, so the binding reaches the window through
            // the element named "OwnerWindow" in this name scope. The scope is held weakly so the
            // row does not keep it alive.
            signIdText.Bind(Visual.IsVisibleProperty, new Binding("DataContext.InstallTab_IsSignIDColumnVisible")
            {
                ElementName = "OwnerWindow",
                NameScope = new WeakReference<INameScope>(nameScope)
            });
            Grid.SetColumn(signIdText, 1);
            Grid.SetRow(signIdText, 0);

            // The active mark uses the same pattern as the sign ID: the text comes from the item,
            // while its visibility follows the window's view model.
            var activeMarkText = new TextBlock();
            grid.Children.Add(activeMarkText);
            activeMarkText.Bind(TextBlock.TextProperty, new Binding("ActiveMark"));
            activeMarkText.VerticalAlignment = VerticalAlignment.Center;
            activeMarkText.Margin = new Thickness(0, 0, 5, 0);
            activeMarkText.Bind(Visual.IsVisibleProperty, new Binding("DataContext.InstallTab_IsActiveMarkColumnVisible")
            {
                ElementName = "OwnerWindow",
                NameScope = new WeakReference<INameScope>(nameScope)
            });
            Grid.SetColumn(activeMarkText, 2);
            Grid.SetRow(activeMarkText, 0);

            var queueNameText = new TextBlock();
            grid.Children.Add(queueNameText);
            queueNameText.Bind(TextBlock.TextProperty, new Binding("QueueName"));
            queueNameText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(queueNameText, 3);
            Grid.SetRow(queueNameText, 0);

            var locationText = new TextBlock
            {
                FontStyle = FontStyle.Italic,
                FontSize = 12
            };
            grid.Children.Add(locationText);
            // Like the images, the brush is taken from a resource lookup rather than a fixed
            // colour.
            locationText.Bind(TextBlock.ForegroundProperty, locationText.GetResourceObservable("LocationBrush"));
            locationText.VerticalAlignment = VerticalAlignment.Center;
            locationText.Bind(TextBlock.TextProperty, new Binding("PrinterLocation"));
            // The location shares column 3 with the queue name and sits in the lower row.
            Grid.SetColumn(locationText, 3);
            Grid.SetRow(locationText, 1);

            return grid;
        }
    }

    /// <summary>
    /// The item template of the installation results: one entry built by InstalledPrinterItem.Build,
    /// whose "OwnerWindow" bindings find this window in the window's name scope.
    /// </summary>
    private FuncDataTemplate<ObservablePrinterListItem> CreateInstalledPrinterTemplate()
    {
        return new FuncDataTemplate<ObservablePrinterListItem>((item, scope) =>
        {
            // The scope argument passed to the callback is not used. Instead, the window's own
            // name scope is registered, so "OwnerWindow" resolves in this window.
            var services = new System.ComponentModel.Design.ServiceContainer();
            services.AddService(typeof(INameScope), NameScope.GetNameScope(this));
            // Build returns object, so the cast is required because the template callback must
            // return a Control.
            return (Control)InstalledPrinterItem.Build(services);
        });
    }
}
