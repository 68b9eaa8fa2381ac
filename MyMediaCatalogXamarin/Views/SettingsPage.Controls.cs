/*
 * Builds the settings screen entirely in code: the styles, controls and overlays that the
 * constructor and handlers in SettingsPage.xaml.cs fill and use.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyMediaCatalogXamarin.Views
{
	public partial class SettingsPage : ContentPage
	{
        /// <summary>
        /// Created in InitializeComponent and used by the constructor and the handlers, so they stay
        /// null until it has run.
        /// </summary>
        private Xamarin.Forms.Switch CheckForUpdatesOnStart;
        private Picker DatabaseOverride;
        private Xamarin.Forms.Switch ContinuousScan;
        private Picker ColorTheme;
        /// <summary>
        /// Both overlays start hidden. Making one visible covers the page, because it sits above
        /// the scroll view in the root grid.
        /// </summary>
        private ContentView PleaseWaitContentView;
        private ContentView ProgressContentView;
        /// <summary>
        /// Progress runs from 0 to 1 and starts empty.
        /// </summary>
        private ProgressBar ProgressContentViewProgressBar;

        /// <summary>
        /// Registers the page styles before building any control, because CreateLabel,
        /// CreateSettingButton and CreateSeparator look them up by key. The root Grid puts the
        /// scroll view and both grey overlays in its single cell, with later children drawn on top,
        /// so a visible overlay covers the whole page.
        /// </summary>
        private void InitializeComponent()
        {
            ResourceDictionary appResources = Application.Current.Resources;
            object primaryTextColor = appResources["PrimaryTextColor"];

            Style settingLabelTitle = new Style(typeof(Label));
            settingLabelTitle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Title, typeof(Label)) });
            settingLabelTitle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            settingLabelTitle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = primaryTextColor });

            Style settingLabelDetail = new Style(typeof(Label));
            settingLabelDetail.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Body, typeof(Label)) });
            settingLabelDetail.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = primaryTextColor });

            Style settingButton = new Style(typeof(Button));
            settingButton.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 6 });
            settingButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = appResources["FrameColor"] });
            settingButton.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.Transparent });
            settingButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Default, typeof(Button)) });
            settingButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = primaryTextColor });
            settingButton.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5) });
            settingButton.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });

            Style pickerStyle = new Style(typeof(Picker));
            pickerStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = appResources["EntryBackgroundColor"] });
            pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = primaryTextColor });

            Style separatorStyle = new Style(typeof(BoxView));
            separatorStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            separatorStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            separatorStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 1d });
            separatorStyle.Setters.Add(new Setter { Property = BoxView.ColorProperty, Value = primaryTextColor });
            separatorStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(30, 15) });

            Style switchStyle = new Style(typeof(Xamarin.Forms.Switch));
            switchStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = (Color)new OnPlatform<Color> { WinPhone = Color.White } });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.FlowDirectionProperty, Value = FlowDirection.RightToLeft });

            Resources = new ResourceDictionary();
            Resources.Add("SettingLabelTitle", settingLabelTitle);
            Resources.Add("SettingLabelDetail", settingLabelDetail);
            Resources.Add("SettingButton", settingButton);
            Resources.Add("Picker", pickerStyle);
            Resources.Add("Separator", separatorStyle);
            Resources.Add("Switch", switchStyle);

            Appearing += ContentPage_Appearing;
            Style = (Style)appResources["ContentPageStyle"];
            Title = "Settings";

            StackLayout settingsLayout = new StackLayout { Padding = new Thickness(12) };

            settingsLayout.Children.Add(CreateLabel("Media Database Management", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Manage your media database.", "SettingLabelDetail"));

            Grid databaseGrid = new Grid();
            databaseGrid.ColumnDefinitions.Add(new ColumnDefinition());
            databaseGrid.ColumnDefinitions.Add(new ColumnDefinition());
            databaseGrid.RowDefinitions.Add(new RowDefinition());
            databaseGrid.RowDefinitions.Add(new RowDefinition());
            databaseGrid.Children.Add(CreateSettingButton("Backup", BtnBackupDatabase_Click), 0, 0);
            databaseGrid.Children.Add(CreateSettingButton("Restore", BtnRestoreDatabase_Click), 1, 0);
            databaseGrid.Children.Add(CreateSettingButton("Maintenance", BtnDatabaseMaintenance_Click), 0, 1);
            databaseGrid.Children.Add(CreateSettingButton("Delete", BtnDeleteDatabase_Click), 1, 1);
            settingsLayout.Children.Add(databaseGrid);

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Dropbox", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Sign into or out of Dropbox for backup/restore/export.", "SettingLabelDetail"));
            StackLayout dropboxLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            dropboxLayout.Children.Add(CreateSettingButton("Sign In", BtnSignIntoDropbox_Click));
            dropboxLayout.Children.Add(CreateSettingButton("Sign Out", BtnSignOutOfDropbox_Click));
            settingsLayout.Children.Add(dropboxLayout);

            StackLayout syncLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            Label syncLabel = CreateLabel("Sync Database On Startup", "SettingLabelTitle");
            syncLabel.HorizontalOptions = LayoutOptions.Start;
            syncLayout.Children.Add(syncLabel);
            CheckForUpdatesOnStart = new Xamarin.Forms.Switch { Margin = new Thickness(5) };
            CheckForUpdatesOnStart.Toggled += CheckForUpdatesOnStart_Toggled;
            CheckForUpdatesOnStart.Style = (Style)Resources["Switch"];
            CheckForUpdatesOnStart.HorizontalOptions = LayoutOptions.EndAndExpand;
            syncLayout.Children.Add(CheckForUpdatesOnStart);
            settingsLayout.Children.Add(syncLayout);
            settingsLayout.Children.Add(CreateLabel("On startup, check Dropbox to see if a newer backup version of your catalog is available.", "SettingLabelDetail"));

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Data Lookup Service", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Set the default data lookup service.", "SettingLabelDetail"));
            DatabaseOverride = new Picker { Margin = new Thickness(5) };
            DatabaseOverride.SelectedIndexChanged += DatabaseOverride_SelectedIndexChanged;
            DatabaseOverride.Style = (Style)Resources["Picker"];
            settingsLayout.Children.Add(DatabaseOverride);

            StackLayout scanLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            Label scanLabel = CreateLabel("Continuous Scan", "SettingLabelTitle");
            scanLabel.HorizontalOptions = LayoutOptions.Start;
            scanLayout.Children.Add(scanLabel);
            ContinuousScan = new Xamarin.Forms.Switch { Margin = new Thickness(5) };
            ContinuousScan.Toggled += ContinuousScan_Toggled;
            ContinuousScan.Style = (Style)Resources["Switch"];
            ContinuousScan.HorizontalOptions = LayoutOptions.EndAndExpand;
            scanLayout.Children.Add(ContinuousScan);
            settingsLayout.Children.Add(scanLayout);
            settingsLayout.Children.Add(CreateLabel("Skip new item screen when scanning/typing UPC codes.", "SettingLabelDetail"));

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Color Theme", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Theme changes occur on restart.", "SettingLabelDetail"));
            ColorTheme = new Picker { Margin = new Thickness(5) };
            ColorTheme.SelectedIndexChanged += ColorTheme_SelectedIndexChanged;
            ColorTheme.Style = (Style)Resources["Picker"];
            settingsLayout.Children.Add(ColorTheme);

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Custom Field Names", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Modify custom field names for your media.", "SettingLabelDetail"));
            settingsLayout.Children.Add(CreateSettingButton("Custom Field Names", BtnCustomFieldNames_Click));

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Import CSV ", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateLabel("Import a CSV file from local storage into your media database.", "SettingLabelDetail"));
            settingsLayout.Children.Add(CreateSettingButton("Import CSV", BtnImportCsv_Click));

            settingsLayout.Children.Add(CreateSeparator());

            settingsLayout.Children.Add(CreateLabel("Subscription", "SettingLabelTitle"));
            settingsLayout.Children.Add(CreateSettingButton("Learn More", BtnSubscriptionLearnMore_Click));

            ScrollView scrollView = new ScrollView { Content = settingsLayout };

            PleaseWaitContentView = new ContentView
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(128, 128, 128, 192),
                Padding = new Thickness(10, 0),
                Content = new ActivityIndicator { VerticalOptions = LayoutOptions.Center, IsVisible = true, IsRunning = true }
            };
            AbsoluteLayout.SetLayoutBounds(PleaseWaitContentView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(PleaseWaitContentView, AbsoluteLayoutFlags.All);

            ProgressContentViewProgressBar = new ProgressBar { VerticalOptions = LayoutOptions.Center, IsVisible = true, Progress = 0 };
            ProgressContentView = new ContentView
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(128, 128, 128, 192),
                Padding = new Thickness(10, 0),
                Content = ProgressContentViewProgressBar
            };
            AbsoluteLayout.SetLayoutBounds(ProgressContentView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressContentView, AbsoluteLayoutFlags.All);

            Grid rootGrid = new Grid();
            rootGrid.Children.Add(scrollView);
            rootGrid.Children.Add(PleaseWaitContentView);
            rootGrid.Children.Add(ProgressContentView);

            Content = rootGrid;
        }

        /// <summary>
        /// The key must be one registered in InitializeComponent, or the Resources lookup throws.
        /// </summary>
        private Label CreateLabel(string text, string styleKey)
        {
            return new Label { Text = text, Style = (Style)Resources[styleKey] };
        }

        /// <summary>
        /// The Clicked handler is attached to a fresh button, so each button carries only the
        /// handler passed here. The "SettingButton" style must already be registered.
        /// </summary>
        private Button CreateSettingButton(string text, EventHandler clicked)
        {
            Button button = new Button { Text = text };
            button.Clicked += clicked;
            button.Style = (Style)Resources["SettingButton"];
            return button;
        }

        /// <summary>
        /// The style makes a one-unit-high line in the primary text colour, inset 30 at each side
        /// and 15 above and below.
        /// </summary>
        private BoxView CreateSeparator()
        {
            return new BoxView { Style = (Style)Resources["Separator"] };
        }
    }
}
