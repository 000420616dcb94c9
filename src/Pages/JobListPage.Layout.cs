/*
 * Builds the job list page in code and binds its controls to the view model. The list and the map
 * share row 3, and IsListTab shows exactly one of them.
 */
using DalvaNex.Client.Behaviors;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Resources;
using Xamarin.Forms;

namespace DalvaNex.Client.Pages
{
    public partial class JobListPage : ContentPage
    {
        /// <summary>
        /// The casts on Application.Current.Resources need those keys to be registered before this
        /// runs.
        /// </summary>
        private void InitializeComponent()
        {
            var reverseBoolConverter = ( IValueConverter ) Application.Current.Resources[ "ReverseBoolConverter" ];

            SetValue( Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true );
            ControlTemplate = ( ControlTemplate ) Application.Current.Resources[ "ActivityIndicatorTemplate" ];

            // Title bar
            var titleGrid = new Grid();

            var pageTitle = new Label();
            pageTitle.SetBinding( Label.TextProperty, "PageTitle" );
            pageTitle.Style = ( Style ) Application.Current.Resources[ "PageHeaderLabel" ];
            titleGrid.Children.Add( pageTitle );

            var statusStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
            };

            var onlineIcon = new IconLabelButton();
            onlineIcon.SetBinding( VisualElement.IsVisibleProperty, "HaveConnection" );
            onlineIcon.SetValue( IconLabelButton.IconTextProperty, "\uDB81\uDDA9" );
            onlineIcon.DarkTextColor = ( Color ) Application.Current.Resources[ "MandatoryValidColor" ];
            onlineIcon.SetValue( IconLabelButton.IsDarkThemeProperty, true );
            onlineIcon.BackgroundColor = Color.Transparent;
            statusStack.Children.Add( onlineIcon );

            var offlineIcon = new IconLabelButton();
            offlineIcon.SetBinding( VisualElement.IsVisibleProperty,
                                    new Binding( "HaveConnection", converter: reverseBoolConverter ) );
            offlineIcon.SetValue( IconLabelButton.IconTextProperty, "\uDB82\uDD29" );
            offlineIcon.DarkTextColor = ( Color ) Application.Current.Resources[ "MandatoryInvalidColor" ];
            offlineIcon.SetValue( IconLabelButton.IsDarkThemeProperty, true );
            offlineIcon.BackgroundColor = Color.Transparent;
            statusStack.Children.Add( offlineIcon );

            var jobCountBadge = new Badge();
            jobCountBadge.SetBinding( Badge.BadgeTextProperty, "JobCount" );
            jobCountBadge.SetDynamicResource( VisualElement.BackgroundColorProperty, "ThemedPaperColor" );
            jobCountBadge.SetDynamicResource( Badge.BadgeTextColorProperty, "ThemedTextColor" );
            jobCountBadge.SetValue( Badge.BadgeFontSizeProperty, 16d );
            jobCountBadge.VerticalOptions = LayoutOptions.Center;
            jobCountBadge.Margin = new Thickness( 0, 0, 10, 0 );
            statusStack.Children.Add( jobCountBadge );

            titleGrid.Children.Add( statusStack );
            NavigationPage.SetTitleView( this, titleGrid );

            // Main layout
            InternalMainGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength( 44 ) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = new GridLength( 50 ) }
                }
            };

            // Search bar
            var searchGrid = new Grid
            {
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            searchGrid.SetDynamicResource( VisualElement.BackgroundColorProperty, "ThemedPaperColor" );
            Grid.SetRow( searchGrid, 0 );

            var searchIcon = new Label { Text = "\uDB80\uDF49" };
            Grid.SetColumn( searchIcon, 0 );
            searchIcon.SetDynamicResource( VisualElement.StyleProperty, "IconLabel" );
            searchIcon.Margin = new Thickness( 10, 0 );
            searchGrid.Children.Add( searchIcon );

            var searchEntry = new Entry();
            searchEntry.SetBinding( Entry.TextProperty, new Binding( "SearchText", BindingMode.TwoWay ) );
            searchEntry.Placeholder = AppResources.SearchJobs;
            Grid.SetColumn( searchEntry, 1 );
            searchEntry.SetDynamicResource( VisualElement.StyleProperty, "EntryStyle" );
            searchEntry.Margin = new Thickness( 0, 0, 10, 0 );
            var searchTextChanged = new EventToCommandBehavior();
            searchTextChanged.SetValue( EventToCommandBehavior.EventNameProperty, "TextChanged" );
            searchTextChanged.SetBinding( EventToCommandBehavior.CommandProperty, "SearchTextChangedCommand" );
            searchEntry.Behaviors.Add( searchTextChanged );
            searchGrid.Children.Add( searchEntry );

            var clearSearchIcon = new Label { Text = "\uDB80\uDD56" };
            Grid.SetColumn( clearSearchIcon, 2 );
            clearSearchIcon.SetDynamicResource( VisualElement.StyleProperty, "IconLabel" );
            clearSearchIcon.Margin = new Thickness( 10, 0 );
            var clearSearchTap = new TapGestureRecognizer();
            clearSearchTap.SetBinding( TapGestureRecognizer.CommandProperty, "ClearSearchCommand" );
            clearSearchIcon.GestureRecognizers.Add( clearSearchTap );
            searchGrid.Children.Add( clearSearchIcon );

            var markAllReadIcon = new Label { Text = "\uDB81\uDDE0" };
            markAllReadIcon.SetBinding( VisualElement.IsVisibleProperty, "MarkAllReadEnabled" );
            Grid.SetColumn( markAllReadIcon, 3 );
            markAllReadIcon.SetDynamicResource( VisualElement.StyleProperty, "IconLabel" );
            markAllReadIcon.Margin = new Thickness( 10, 0 );
            markAllReadIcon.TextColor = ( Color ) Application.Current.Resources[ "ComplementaryColor" ];
            var markAllReadTap = new TapGestureRecognizer();
            markAllReadTap.SetBinding( TapGestureRecognizer.CommandProperty, "MarkAllReadCommand" );
            markAllReadIcon.GestureRecognizers.Add( markAllReadTap );
            searchGrid.Children.Add( markAllReadIcon );

            var syncIcon = new Label { Text = "\uDB81\uDCE6" };
            Grid.SetColumn( syncIcon, 4 );
            syncIcon.SetDynamicResource( VisualElement.StyleProperty, "IconLabelAccent" );
            syncIcon.Margin = new Thickness( 10, 0 );
            var syncTap = new TapGestureRecognizer();
            syncTap.SetBinding( TapGestureRecognizer.CommandProperty, "SyncJobsCommand" );
            syncIcon.GestureRecognizers.Add( syncTap );
            searchGrid.Children.Add( syncIcon );

            // Messages: opens the list; the glyph shows an alert mark while any message is unread.
            var messagesIcon = new Label { Text = "\uDB80\uDDEE", Margin = new Thickness( 10, 0 ) };
            Grid.SetColumn( messagesIcon, 5 );
            messagesIcon.SetDynamicResource( VisualElement.StyleProperty, "IconLabel" );
            messagesIcon.Triggers.Add( new DataTrigger( typeof( Label ) )
            {
                Binding = new Binding( "HaveMessages" ), Value = true,
                Setters = { new Setter { Property = Label.TextProperty, Value = "\uDB81\uDECF" } }
            } );
            var messagesTap = new TapGestureRecognizer();
            messagesTap.SetBinding( TapGestureRecognizer.CommandProperty, "ShowMessagesCommand" );
            messagesIcon.GestureRecognizers.Add( messagesTap );
            searchGrid.Children.Add( messagesIcon );

            InternalMainGrid.Children.Add( searchGrid );

            // Route summary
            var routeSummaryGrid = new Grid
            {
                RowSpacing = 0,
                Padding = new Thickness( 8, 0, 8, 4 ),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            Grid.SetRow( routeSummaryGrid, 1 );
            routeSummaryGrid.SetDynamicResource( VisualElement.BackgroundColorProperty, "ThemedPaperColor" );
            routeSummaryGrid.SetBinding( VisualElement.IsVisibleProperty, "RoutingEnabled" );

            routeSummaryGrid.Children.Add( CreateSummaryColumn( AppResources.StartTime,
                                                                "RouteSummary.StartTimeFormatted", 0 ) );
            routeSummaryGrid.Children.Add( CreateSummaryColumn( AppResources.EstEndTime,
                                                                "RouteSummary.EndTimeFormatted", 2 ) );
            routeSummaryGrid.Children.Add( CreateSummaryColumn( AppResources.RemainingTime,
                                                                "RouteSummary.RemainingTimeFormatted", 4 ) );
            routeSummaryGrid.Children.Add( CreateSummaryColumn( AppResources.RemainingDistance,
                                                                "RouteSummary.RemainingDriveDistanceFormatted", 6 ) );

            InternalMainGrid.Children.Add( routeSummaryGrid );

            // Parent job header
            var parentGrid = new Grid
            {
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength( 10 ) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength( 30 ) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength( 5 ) }
                }
            };
            parentGrid.SetDynamicResource( VisualElement.BackgroundColorProperty, "ThemedPaperColor" );
            Grid.SetRow( parentGrid, 2 );
            parentGrid.SetBinding( VisualElement.IsVisibleProperty, "IsChildJobs" );

            var parentTitle = new Label();
            parentTitle.SetBinding( Label.TextProperty, "ParentTitle" );
            Grid.SetRow( parentTitle, 0 );
            Grid.SetColumn( parentTitle, 1 );
            parentTitle.Style = ( Style ) Application.Current.Resources[ "ListHeaderLabel" ];
            parentGrid.Children.Add( parentTitle );

            var showParentsIcon = new Label { Text = "\uDB83\uDCE1" };
            Grid.SetRow( showParentsIcon, 0 );
            Grid.SetColumn( showParentsIcon, 2 );
            showParentsIcon.Style = ( Style ) Application.Current.Resources[ "IconLabelAccent" ];
            var showParentsTap = new TapGestureRecognizer();
            showParentsTap.SetBinding( TapGestureRecognizer.CommandProperty, "ShowParentsCommand" );
            showParentsIcon.GestureRecognizers.Add( showParentsTap );
            parentGrid.Children.Add( showParentsIcon );

            InternalMainGrid.Children.Add( parentGrid );

            // Job list
            MainList = new LiteList();
            Grid.SetRow( MainList, 3 );
            MainList.SetValue( LiteList.IsClickableProperty, true );
            MainList.SetValue( LiteList.IsPullToRefreshEnabledProperty, true );
            MainList.SetBinding( LiteList.ItemsSourceProperty, "Jobs" );
            MainList.SetBinding( LiteList.SelectedItemProperty, new Binding
            {
                Mode = BindingMode.TwoWay, Path = "SelectedJob"
            } );
            MainList.SetBinding( LiteList.RefreshCommandProperty, "RefreshJobsCommand" );
            MainList.SetBinding( LiteList.IsRefreshingProperty, "IsRefreshing" );
            MainList.SetDynamicResource( LiteList.ItemHighlightColorProperty, "ThemedItemHighlightColor" );
            MainList.BackgroundColor = ( Color ) Application.Current.Resources[ "MenuBackgroundColor" ];
            MainList.SetBinding( VisualElement.IsVisibleProperty, "IsListTab" );

            MainList.SetValue( LiteList.ItemTemplateProperty, CreateJobItemTemplate() );

            InternalMainGrid.Children.Add( MainList );

            // Map area
            InternalMapGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            Grid.SetRow( InternalMapGrid, 3 );
            InternalMapGrid.SetBinding( VisualElement.IsVisibleProperty,
                                        new Binding( "IsListTab", converter: reverseBoolConverter ) );
            InternalMainGrid.Children.Add( InternalMapGrid );

            // Bottom buttons
            var jobListButtons = new JobListButtons();
            Grid.SetRow( jobListButtons, 4 );
            jobListButtons.SetBinding( JobListButtons.BulkChangeEnabledProperty, "BulkChangeEnabled" );
            jobListButtons.SetBinding( JobListButtons.RoutingEnabledProperty, "RoutingEnabled" );
            InternalMainGrid.Children.Add( jobListButtons );

            Content = InternalMainGrid;
        }

        /// <summary>
        /// Stacks a fixed title over a bound value. The callers pass even columns, so the star
        /// columns between them space the four summaries apart.
        /// </summary>
        private static StackLayout CreateSummaryColumn( string title, string valuePath, int column )
        {
            var titleLabel = new Label { Text = title };
            titleLabel.SetDynamicResource( VisualElement.StyleProperty, "ListLabel" );

            var valueLabel = new Label();
            valueLabel.SetBinding( Label.TextProperty, valuePath );
            valueLabel.SetDynamicResource( VisualElement.StyleProperty, "ListContent" );

            var summaryStack = new StackLayout
            {
                Spacing = 0,
                Children = { titleLabel, valueLabel }
            };
            Grid.SetRow( summaryStack, 0 );
            Grid.SetColumn( summaryStack, column );
            return summaryStack;
        }
    }
}
