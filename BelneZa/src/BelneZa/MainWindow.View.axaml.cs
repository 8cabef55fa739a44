using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using AnimatedImage.Avalonia;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using Avalonia.Interactivity;
using System.Net.Http;

namespace BelneZa;

public partial class MainWindow : Window
{
    internal TextBox InstallTab_SearchTextBox;
    internal ListBox InstallTab_PrintersListBox;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Width = 386;
        Height = 552;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        this[!TopmostProperty] = new Binding("IsTopMost");
        this[!IconProperty] = new Binding("Icon");
        this[!TitleProperty] = new Binding("Title");
        Closing += OnClosing;
        Name = "OwnerWindow";
        nameScope.Register("OwnerWindow", this);

        Styles.Add(new Style(x => x.OfType<TabControl>().Descendant().OfType<WrapPanel>())
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });

        var root = new DockPanel { LastChildFill = true };
        Content = root;

        var header = new Panel { Margin = new Thickness(20, 20, 20, 10) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var customLogo = new Image();
        customLogo[!Image.SourceProperty] = new Binding("CustomLogo");
        customLogo[!IsVisibleProperty] = new Binding("UseCustomLogo");
        header.Children.Add(customLogo);

        var defaultLogo = new Image();
        defaultLogo[!Image.SourceProperty] = new DynamicResourceExtension("TorrarioLogo");
        defaultLogo[!IsVisibleProperty] = new Binding("!UseCustomLogo");
        header.Children.Add(defaultLogo);

        var tabs = new TabControl { Name = "Tabs" };
        DockPanel.SetDock(tabs, Dock.Top);
        nameScope.Register("Tabs", tabs);
        tabs[!TabControl.SelectedIndexProperty] = new Binding("SelectedTab");
        root.Children.Add(tabs);

        tabs.Items.Add(CreateStatusTab(nameScope));
        tabs.Items.Add(CreateInstallTab(nameScope));
        tabs.Items.Add(CreateDriverConfigTab(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private TabItem CreateStatusTab(NameScope nameScope)
    {
        var tab = new TabItem { Name = "StatusTab", Header = "Status" };
        nameScope.Register("StatusTab", tab);

        var panel = new DockPanel
        {
            LastChildFill = true,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        tab.Content = panel;

        panel.Children.Add(CreateBusyAnimation());

        var statusText = new TextBlock
        {
            Name = "StatusText",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(statusText, Dock.Top);
        nameScope.Register("StatusText", statusText);
        statusText[!TextBlock.TextProperty] = new Binding("StatusTab_InformationalText");
        panel.Children.Add(statusText);

        var helpButton = CreateHelpButton(VerticalAlignment.Bottom, OnClick_StatusTab_Help);
        DockPanel.SetDock(helpButton, Dock.Bottom);
        helpButton.Margin = new Thickness(10, 0, 0, 10);
        panel.Children.Add(helpButton);

        return tab;
    }

    private TabItem CreateInstallTab(NameScope nameScope)
    {
        var tab = new TabItem { Name = "InstallTab", Header = "Install" };
        nameScope.Register("InstallTab", tab);

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(10)
        };
        tab.Content = grid;

        // Printer selection
        var selectionPanel = new DockPanel { LastChildFill = true };
        Grid.SetRow(selectionPanel, 0);
        selectionPanel[!IsVisibleProperty] = new Binding("InstallTab_ShowPrinterList");
        grid.Children.Add(selectionPanel);

        var description = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 20),
            TextWrapping = TextWrapping.WrapWithOverflow
        };
        DockPanel.SetDock(description, Dock.Top);
        description[!TextBlock.TextProperty] = new Binding("InstallTab_SelectPrinterToAdd");
        selectionPanel.Children.Add(description);

        var searchTextBox = new TextBox
        {
            Name = "InstallTab_SearchTextBox",
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(searchTextBox, Dock.Top);
        searchTextBox[!TextBox.WatermarkProperty] = new Binding("InstallTab_SearchForPrinter");
        nameScope.Register("InstallTab_SearchTextBox", searchTextBox);
        searchTextBox[!IsEnabledProperty] = new Binding("!InstallTab_IsInstallationStarted");
        searchTextBox.TextChanged += OnTextChanged_InstallTab_SearchTextBox;
        var searchImage = new Image
        {
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        searchImage[!Image.SourceProperty] = new DynamicResourceExtension("ImageSearch");
        searchTextBox.InnerLeftContent = searchImage;
        InstallTab_SearchTextBox = searchTextBox;
        selectionPanel.Children.Add(searchTextBox);

        var printersListBox = new ListBox
        {
            Name = "InstallTab_PrintersListBox",
            SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle
        };
        DockPanel.SetDock(printersListBox, Dock.Top);
        nameScope.Register("InstallTab_PrintersListBox", printersListBox);
        printersListBox[!ItemsControl.ItemsSourceProperty] = new Binding("InstallTab_FilteredPrinterList");
        printersListBox[!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("TextControlBorderBrush");
        printersListBox.BorderThickness = new Thickness(1);
        printersListBox.CornerRadius = new CornerRadius(0);
        printersListBox.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        printersListBox.SelectionChanged += OnSelectionChanged_InstallTab_PrintersListBox;
        printersListBox[!IsEnabledProperty] = new Binding("!InstallTab_IsInstallationStarted");
        Grid.SetIsSharedSizeScope(printersListBox, true);
        printersListBox.Margin = new Thickness(0, 0, 0, 15);
        printersListBox.Styles.Add(CreatePrinterItemStyle());
        printersListBox.Styles.Add(CreateResourceStyle(
            x => x.OfType<ListBoxItem>().NthChild(2, 0),
            TemplatedControl.BackgroundProperty, "SystemListLowColor"));
        AddPrinterItemHoverStyles(printersListBox);
        printersListBox.ItemTemplate = CreateAvailablePrinterTemplate();
        InstallTab_PrintersListBox = printersListBox;
        selectionPanel.Children.Add(printersListBox);

        // Install result
        var resultPanel = new DockPanel { LastChildFill = true };
        Grid.SetRow(resultPanel, 0);
        resultPanel[!IsVisibleProperty] = new Binding("InstallTab_ShowInstallationResults");
        grid.Children.Add(resultPanel);

        var resultText = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 30),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.WrapWithOverflow
        };
        DockPanel.SetDock(resultText, Dock.Top);
        resultText[!TextBlock.TextProperty] = new Binding("InstallTab_PrinterInstallationStatus");
        resultPanel.Children.Add(resultText);

        var installedListBox = new ListBox { SelectionMode = SelectionMode.Single };
        DockPanel.SetDock(installedListBox, Dock.Top);
        installedListBox[!ItemsControl.ItemsSourceProperty] = new Binding("InstallTab_InstallationResults");
        installedListBox[!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("TextControlBorderBrush");
        installedListBox.BorderThickness = new Thickness(1);
        installedListBox.CornerRadius = new CornerRadius(0);
        installedListBox.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        installedListBox.IsEnabled = true;
        Grid.SetIsSharedSizeScope(installedListBox, true);
        installedListBox.Margin = new Thickness(0, 0, 0, 15);
        installedListBox.ItemContainerTheme = new ControlTheme(typeof(ListBoxItem))
        {
            BasedOn = Application.Current?.FindResource(typeof(ListBoxItem)) as ControlTheme,
            Setters = { new Setter(Control.TagProperty, new Binding("IsFailed")) }
        };
        installedListBox.Styles.Add(CreatePrinterItemStyle());
        AddPrinterItemHoverStyles(installedListBox);
        installedListBox.Styles.Add(CreateResourceStyle(
            x => x.OfType<ListBoxItem>().PropertyEquals(Control.TagProperty, "true"),
            TemplatedControl.BackgroundProperty, "InstalledNOKBrush"));
        installedListBox.Styles.Add(CreateResourceStyle(
            x => x.OfType<ListBoxItem>().PropertyEquals(Control.TagProperty, "false"),
            TemplatedControl.BackgroundProperty, "InstalledOKBrush"));
        installedListBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters = { new Setter(ListBoxItem.IsSelectedProperty, false) }
        });
        installedListBox.ItemTemplate = CreateInstalledPrinterTemplate();
        resultPanel.Children.Add(installedListBox);

        // Install progress
        var progressBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0x08000000),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 0, 15)
        };
        Grid.SetRow(progressBorder, 0);
        progressBorder[!Border.BorderBrushProperty] = new DynamicResourceExtension("TextControlBorderBrush");
        progressBorder[!IsVisibleProperty] = new Binding("InstallTab_ShowNoPrinters");
        grid.Children.Add(progressBorder);

        var progressPanel = new DockPanel { LastChildFill = true };
        progressBorder.Child = progressPanel;

        progressPanel.Children.Add(CreateBusyAnimation());

        var progressText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.Bold
        };
        DockPanel.SetDock(progressText, Dock.Top);
        progressText[!TextBlock.TextProperty] = new Binding("InstallTab_NoPrintersText1");
        progressPanel.Children.Add(progressText);

        var detailText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 25, 0, 0),
            FontSize = 13
        };
        DockPanel.SetDock(detailText, Dock.Top);
        detailText[!IsVisibleProperty] = new Binding("InstallTab_IsVisible_NoPrintersText2");
        detailText[!TextBlock.TextProperty] = new Binding("InstallTab_NoPrintersText2");
        progressPanel.Children.Add(detailText);

        // Progress bar and buttons
        var footer = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);

        var progressBar = new ProgressBar
        {
            Margin = new Thickness(0, 0, 0, 10),
            Height = 22
        };
        Grid.SetRow(progressBar, 0);
        progressBar[!ProgressBar.ValueProperty] = new Binding("InstallTab_ProgressPercentage");
        progressBar[!ProgressBar.ShowProgressTextProperty] = new Binding("InstallTab_IsInstallationStarted");
        footer.Children.Add(progressBar);

        var helpButton = CreateHelpButton(VerticalAlignment.Center, OnClick_InstallTab_Help);
        Grid.SetRow(helpButton, 1);
        footer.Children.Add(helpButton);

        var addButton = CreateActionButton("InstallTab_IsVisible_Add", "InstallTab_Add", OnClick_InstallTab_Add);
        addButton[!IsEnabledProperty] = new Binding("InstallTab_IsEnabled_Add");
        footer.Children.Add(addButton);

        footer.Children.Add(CreateActionButton("InstallTab_IsVisible_Cancel", "InstallTab_Cancel", OnClick_InstallTab_Cancel));

        footer.Children.Add(CreateActionButton("InstallTab_ShowInstallationResults", "InstallTab_Finish", OnClick_InstallTab_Finish));

        return tab;
    }

    private TabItem CreateDriverConfigTab(NameScope nameScope)
    {
        var tab = new TabItem { Name = "DriverConfigTab" };
        nameScope.Register("DriverConfigTab", tab);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("50,*"),
            RowDefinitions = new RowDefinitions("Auto,*,*,*,*,*"),
            Margin = new Thickness(10, 10, 10, 20)
        };
        tab.Content = grid;

        grid.Styles.Add(new Style(x => x.OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TextControlBackground")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TextControlBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6))
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<Border>().Class("IsDone"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InstalledOKBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("InstalledOKBorderBrush"))
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<Border>().Class("IsInProgress"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InstallingBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("InstallingBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(3))
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlDisabledChromeDisabledLowBrush"))
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("IsDone"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("IsInProgress"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
            }
        });

        var title = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 30),
            FontSize = 24
        };
        Grid.SetRow(title, 0);
        Grid.SetColumn(title, 0);
        Grid.SetColumnSpan(title, 2);
        title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextControlForeground");
        title.FontWeight = FontWeight.Bold;
        title[!TextBlock.TextProperty] = new Binding("DriverConfigurationTab_Header");
        grid.Children.Add(title);

        AddDriverConfigStep(grid, 1, "DriverConfigurationTab_Step1_InProgress", "DriverConfigurationTab_Step1_Done", "DriverConfigurationTab_Step1_Text");
        AddDriverConfigStep(grid, 2, "DriverConfigurationTab_Step2_InProgress", "DriverConfigurationTab_Step2_Done", "DriverConfigurationTab_Step2_Text");
        AddDriverConfigStep(grid, 3, "DriverConfigurationTab_Step3_InProgress", "DriverConfigurationTab_Step3_Done", "DriverConfigurationTab_Step3_Text");
        AddDriverConfigStep(grid, 4, "DriverConfigurationTab_Step4_InProgress", "DriverConfigurationTab_Step4_Done", "DriverConfigurationTab_Step4_Text");
        AddDriverConfigStep(grid, 5, "DriverConfigurationTab_Step5_InProgress", "DriverConfigurationTab_Step5_Done", "DriverConfigurationTab_Step5_Text");

        return tab;
    }

    private static void AddDriverConfigStep(Grid grid, int row, string inProgressPath, string donePath, string textPath)
    {
        var border = new Border();
        Grid.SetRow(border, row);
        Grid.SetColumn(border, 0);
        Grid.SetColumnSpan(border, 2);
        border.BindClass("IsInProgress", new Binding(inProgressPath), null);
        border.BindClass("IsDone", new Binding(donePath), null);
        grid.Children.Add(border);

        var doneImage = new Image { Margin = new Thickness(10, 0, 10, 0) };
        Grid.SetRow(doneImage, row);
        Grid.SetColumn(doneImage, 0);
        doneImage[!Visual.IsVisibleProperty] = new Binding(donePath);
        doneImage.Stretch = Stretch.Uniform;
        doneImage[!Image.SourceProperty] = new DynamicResourceExtension("ImageResultOK");
        grid.Children.Add(doneImage);

        var text = new TextBlock();
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        text.BindClass("IsInProgress", new Binding(inProgressPath), null);
        text.BindClass("IsDone", new Binding(donePath), null);
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.FontSize = 13;
        text[!TextBlock.TextProperty] = new Binding(textPath);
        grid.Children.Add(text);
    }

    private static Image CreateBusyAnimation()
    {
        var image = new Image();
        DockPanel.SetDock(image, Dock.Top);
        image[!ImageBehavior.AnimatedSourceProperty] = new Binding("AnimatedLoaderResource");
        image.Margin = new Thickness(0, 50, 0, 25);
        image.HorizontalAlignment = HorizontalAlignment.Center;
        image.VerticalAlignment = VerticalAlignment.Center;
        image.Stretch = Stretch.None;
        return image;
    }

    private static Button CreateHelpButton(VerticalAlignment verticalAlignment, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = verticalAlignment,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        button.Click += onClick;

        var image = new Image { Stretch = Stretch.None };
        image[!Image.SourceProperty] = new DynamicResourceExtension("ImageHelp");
        button.Content = image;
        return button;
    }

    private static Button CreateActionButton(string visiblePath, string contentPath, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(button, 1);
        button[!Visual.IsVisibleProperty] = new Binding(visiblePath);
        button.Click += onClick;
        button[!ContentControl.ContentProperty] = new Binding(contentPath);
        return button;
    }

    private static Style CreatePrinterItemStyle()
    {
        return new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundAltMediumLowBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x300000FF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5, 1, 5, 1))
            }
        };
    }

    private static void AddPrinterItemHoverStyles(ListBox listBox)
    {
        listBox.Styles.Add(CreateResourceStyle(
            x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            ContentPresenter.BackgroundProperty, "SystemListMediumColor"));
        listBox.Styles.Add(CreateResourceStyle(
            x => x.OfType<ListBoxItem>().Class(":pointerover").Class(":selected").Template().OfType<ContentPresenter>(),
            ContentPresenter.BackgroundProperty, "SystemAccentColor"));
    }

    private static Style CreateResourceStyle(Func<Selector?, Selector> selector, AvaloniaProperty property, string resourceKey)
    {
        return new Style(selector)
        {
            Setters = { new Setter(property, new DynamicResourceExtension(resourceKey)) }
        };
    }
}
