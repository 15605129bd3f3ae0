using CaseTracker.App.Services;
using CaseTracker.App.ViewModels;
using CommunityToolkit.WinUI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using System;
using System.Threading.Tasks;
#if WINDOWS
using DirectoryPicker = Windows.Storage.Pickers.FolderPicker;
#endif

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    public MainViewModel Vm { get; }

    public MainPage()
    {
        Vm = ((App)App.Current).Vm;
        InitializeComponent();
        BindViewModel();
        Loaded += (s, e) => UpdateLayout();
        Loaded += OnLoaded;
    }

    private void Bind(FrameworkElement target, DependencyProperty property, string path)
    {
        target.SetBinding(property, new Binding
        {
            Source = Vm,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
        });
    }

    private void BindViewModel()
    {
        // Billing top-up links (header, settings tab and phone layout).
        Bind(TopUpLink, HyperlinkButton.NavigateUriProperty, nameof(Vm.TopUpUri));
        Bind(SettingsTopUpLink, HyperlinkButton.NavigateUriProperty, nameof(Vm.TopUpUri));
        Bind(PhoneTopUpLink, HyperlinkButton.NavigateUriProperty, nameof(Vm.TopUpUri));

        // Header: account, workspace and status.
        Bind(AccountNameText, TextBlock.TextProperty, nameof(Vm.AccountName));
        Bind(AccountNameText, ToolTipService.ToolTipProperty, nameof(Vm.AccountName));
        Bind(AccountButton, ContentControl.ContentProperty, nameof(Vm.AccountButtonLabel));
        Bind(WorkspaceText, TextBlock.TextProperty, nameof(Vm.WorkspaceLabel));
        Bind(WorkspaceText, ToolTipService.ToolTipProperty, nameof(Vm.ModeDescription));
        Bind(BusyRing, ProgressRing.IsActiveProperty, nameof(Vm.IsBusy));
        Bind(CancelButton, ButtonBase.CommandProperty, nameof(Vm.CancelCommand));
        Bind(StatusTextBlock, TextBlock.TextProperty, nameof(Vm.StatusText));
        Bind(ModeDescriptionText, TextBlock.TextProperty, nameof(Vm.ModeDescription));
        Bind(SyncStatusText, TextBlock.TextProperty, nameof(Vm.SyncStatus));
        Bind(StatusDetailsText, TextBlock.TextProperty, nameof(Vm.StatusDetails));

        // Settings tab.
        Bind(DataPathText, TextBlock.TextProperty, nameof(Vm.DataPath));
        Bind(LastExchangeText, TextBlock.TextProperty, nameof(Vm.LastExchange));
        Bind(NotificationsSwitch, ToggleSwitch.IsOnProperty, nameof(Vm.NotificationsEnabled));

        // Legal data tab.
        Bind(LegalHistoryList, ItemsControl.ItemsSourceProperty, nameof(Vm.LegalHistory));
        Bind(CoverageList, ItemsControl.ItemsSourceProperty, nameof(Vm.Coverage));
        Bind(LegalProviderText, TextBlock.TextProperty, nameof(Vm.LegalProviderName));
        Bind(LegalTermsText, TextBlock.TextProperty, nameof(Vm.LegalTerms));

        // Observations tab.
        Bind(ObservationList, ItemsControl.ItemsSourceProperty, nameof(Vm.Observations));
        Bind(ObservationList, Selector.SelectedItemProperty, nameof(Vm.SelectedObservation));
        Bind(ObservationNameBox, Control.IsEnabledProperty, nameof(Vm.CanEditSelectedObservation));
        Bind(ObservationQueryBox, Control.IsEnabledProperty, nameof(Vm.CanEditSelectedObservation));
        Bind(SaveObservationButton, Control.IsEnabledProperty, nameof(Vm.CanEditSelectedObservation));
        Bind(RunObservationButton, ButtonBase.CommandProperty, nameof(Vm.RunObservationCommand));
        Bind(RunAllServerButton, ButtonBase.CommandProperty, nameof(Vm.RunAllServerCommand));
        Bind(RemoveObservationButton, Control.IsEnabledProperty, nameof(Vm.CanRemoveObservation));

        // Calendar and workload.
        Bind(CalendarEventList, ItemsControl.ItemsSourceProperty, nameof(Vm.CalendarEvents));
        Bind(WorkloadList, ItemsControl.ItemsSourceProperty, nameof(Vm.Workload));
        Bind(CalendarPicker, CalendarDatePicker.DateProperty, nameof(Vm.CalendarDate));

        // Change feed.
        Bind(ChangeList, ItemsControl.ItemsSourceProperty, nameof(Vm.Changes));
        Bind(UnreadOnlyToggle, ToggleButton.IsCheckedProperty, nameof(Vm.UnreadOnly));
        Bind(ReadAllButton, ButtonBase.CommandProperty, nameof(Vm.ReadAllCommand));

        // Case detail.
        Bind(HistoryNoticeText, TextBlock.TextProperty, nameof(Vm.HistoryNotice));
        Bind(DetailHistoryList, ItemsControl.ItemsSourceProperty, nameof(Vm.DetailHistory));
        Bind(RefreshHistoryButton, ButtonBase.CommandProperty, nameof(Vm.RefreshHistoryCommand));
        Bind(DetailChangeList, ItemsControl.ItemsSourceProperty, nameof(Vm.DetailChanges));
        Bind(StageList, ItemsControl.ItemsSourceProperty, nameof(Vm.Stages));
        Bind(StageList, Selector.SelectedItemProperty, nameof(Vm.SelectedStage));
        Bind(DetailTitleText, TextBlock.TextProperty, nameof(Vm.DetailTitle));
        Bind(DetailNextText, TextBlock.TextProperty, nameof(Vm.DetailNext));
        Bind(DetailFreshnessText, TextBlock.TextProperty, nameof(Vm.DetailFreshness));
        Bind(CaseModeBox, ItemsControl.ItemsSourceProperty, nameof(Vm.CaseModes));
        Bind(CaseModeBox, Selector.SelectedIndexProperty, nameof(Vm.DetailMode));
        Bind(PinButton, ContentControl.ContentProperty, nameof(Vm.PinLabel));
        Bind(PinButton, ButtonBase.CommandProperty, nameof(Vm.TogglePinCommand));
        Bind(PhonePinButton, AppBarButton.LabelProperty, nameof(Vm.PinLabel));
        Bind(PhonePinButton, ButtonBase.CommandProperty, nameof(Vm.TogglePinCommand));
        Bind(NoteBox, TextBox.TextProperty, nameof(Vm.DetailNote));
        Bind(NoteStatusText, TextBlock.TextProperty, nameof(Vm.NoteStatus));

        // Controls that only work while editing is allowed.
        foreach (var control in new Control[]
        {
            AccountButton, DataDirectoryButton, ApiKeyButton, SyncNowButton, ResetConnectionButton,
            AcceptLegalButton, RefreshLegalButton, AddObservationButton, AddServerObservationButton,
            ReadAllButton, AddCaseButton, CaseModeBox, PinButton, NoteBox,
            PhoneAddCaseButton, PhoneRemoveCaseButton, PhonePinButton, PhoneRefreshButton,
            PhoneDataDirectoryButton, PhoneApiKeyButton, PhoneAccountButton, PhoneNotificationsSwitch,
        })
        {
            Bind(control, Control.IsEnabledProperty, nameof(Vm.CanEdit));
        }
    }

    private async void OnLoaded(object? sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await Vm.InitializeAsync();
        await Vm.LoadClientSettingsAsync();

        // On mobile, TabletGrid is the main content area (no right panel).
        bool isMobile = TabletGrid.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        if (isMobile)
        {
            // Move the server-tab TabView into the TabletGrid row 5 so its
            // content is visible and functional on mobile.
            var serverTabs = RightPanel.FindName("ServerTabs") as Microsoft.UI.Xaml.Controls.TabView;
            if (serverTabs is not null)
            {
                var parent = serverTabs.Parent as Microsoft.UI.Xaml.Controls.Grid;
                parent?.Children.Remove(serverTabs);
                Grid.SetRow(serverTabs, 5);
                TabletGrid.Children.Add(serverTabs);
            }

            // Fix column widths for tablet: the case list gets more space
            // so its row text stays readable.
            const double CalOuter  = 330;
            const double ColGap    = 16;   // estimated gap between CaseList and CalendarCard
            const double SBreak    = 820;
            const double dColFloor = 220;
            double screenW = Microsoft.UI.Xaml.Window.Current?.Bounds.Width ?? SBreak;
            if (screenW < SBreak)
            {
                UpdateLayout();
                if (CaseList.ActualWidth < 10)
                {
                    screenW = 1280;   // desktop fallback when ActualWidth not yet ready
                }
                else
                {
                    double mwU    = screenW - 32;
                    double colGapU = CaseList.Margin.Right + CalendarCard.Margin.Left;
                    double caseLoadU = CaseList.Margin.Left;
                    double caseInnerU = Math.Max(460, mwU - CalOuter - colGapU - caseLoadU - CalendarCard.Margin.Right);
                    double calInnerU  = CalendarCard.ActualWidth - 44;
                    double ColLoadU = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36;
                    double ColActionsU = 24 + 36 + 108 + Math.Min(caseInnerU, 340) * 0.20 + 360;
                    double ColTitleU = Math.Max(dColFloor, caseInnerU - ColLoadU - ColActionsU);
                    double ColNextU = Math.Min(Math.Max(dColFloor, Math.Min(caseInnerU, 340) * 0.20), ColTitleU * 0.30);
                    ColTitleU = Math.Max(dColFloor, caseInnerU - ColLoadU - ColActionsU - ColNextU);
                    ColTitleU = Math.Max(ColTitleU, caseInnerU - (ColLoadU + ColActionsU + 360));
                    double FTitleU     = Math.Max(dColFloor, ColTitleU - 6);
                    double ColBackupU  = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36 + FTitleU + ColNextU + ColActionsU;
                    CaseListRow.Width  = new Microsoft.UI.Xaml.GridLength(CaseList.Margin.Left + ColBackupU,      Microsoft.UI.Xaml.GridUnitType.Pixel);
                    CalendarCol.Width  = new Microsoft.UI.Xaml.GridLength(CalendarCard.Margin.Right + CalOuter,   Microsoft.UI.Xaml.GridUnitType.Pixel);
                    BottomGrid.Width   = new Microsoft.UI.Xaml.GridLength(screenW - 32, Microsoft.UI.Xaml.GridUnitType.Pixel);
                    CaseList.UpdateLayout();
                    double dColLoadU = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36;
                    double dFTitleU  = Math.Max(dColFloor, (ColBackupU - dColLoadU - ColActionsU - ColNextU) - 6);
                    double dColTitleU = dFTitleU + 6;
                    double dColNameU  = FTitleU + 6 + ColNextU + ColActionsU;
                    foreach (var item in CaseList.Items)
                    {
                        if (CaseList.ContainerFromItem(item) is Microsoft.UI.Xaml.Controls.ListViewItem row &&
                            row.FindDescendant<Microsoft.UI.Xaml.Controls.ItemsControl>() is Microsoft.UI.Xaml.Controls.ItemsControl io)
                        {
                            if (io.Items.Count >= 8)
                            {
                                if (io.ContainerFromIndex(2) is Microsoft.UI.Xaml.FrameworkElement eT) eT.Width = dFTitleU;
                                if (io.ContainerFromIndex(6) is Microsoft.UI.Xaml.FrameworkElement eN) eN.Width = dColTitleU;
                                if (io.ContainerFromIndex(7) is Microsoft.UI.Xaml.FrameworkElement eA) eA.Width = dColNameU;
                            }
                        }
                    }
                    CaseList.InvalidateMeasure(); CaseList.UpdateLayout();
                    return;
                }
            }

            // Account for any PhoneGrid fractional width (Star rounding).
            double phoneW = PhoneGrid.ActualWidth > 0 ? PhoneGrid.ActualWidth : screenW;
            double mw     = phoneW - 32;

            double colGap  = CaseList.Margin.Right + CalendarCard.Margin.Left;
            double caseLoad = CaseList.Margin.Left;
            double caseInner = Math.Max(460, mw - CalOuter - colGap - caseLoad - CalendarCard.Margin.Right);

            // Card.Padding = 22 each side → inner = ActualWidth − 44.
            double calInner = CalendarCard.ActualWidth - 44;

            double ColLoad     = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36;
            double ColActions  = 24 + 36 + 108
                               + Math.Min(caseInner, 340) * 0.20
                               + 360;
            double ColTitle    = Math.Max(dColFloor, caseInner - ColLoad - ColActions);
            double ColNext     = Math.Min(Math.Max(dColFloor, Math.Min(caseInner, 340) * 0.20), ColTitle * 0.30);
            ColTitle           = Math.Max(dColFloor, caseInner - ColLoad - ColActions - ColNext);
            ColTitle           = Math.Max(ColTitle, caseInner - (ColLoad + ColActions + 360));

            // Title = ColTitle − 6 (cell padding).
            double FTitle = Math.Max(dColFloor, ColTitle - 6);

            // Back-compute so CaseList folds to exactly caseInner: FTitle absorbs any breathing room.
            double ColBackup   = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36 + FTitle + ColNext + ColActions;
            CaseListRow.Width  = new Microsoft.UI.Xaml.GridLength(CaseList.Margin.Left + ColBackup, Microsoft.UI.Xaml.GridUnitType.Pixel);
            CalendarCol.Width  = new Microsoft.UI.Xaml.GridLength(CalendarCard.Margin.Right + CalOuter, Microsoft.UI.Xaml.GridUnitType.Pixel);
            BottomGrid.Width   = new Microsoft.UI.Xaml.GridLength(mw, Microsoft.UI.Xaml.GridUnitType.Pixel);
            
            // Measure CaseList at these widths and put any extra ActualWidth into the title column only.
            CaseList.UpdateLayout();
            double deltaExtra = (caseInner > 10 && CaseList.ActualWidth > caseInner + 4) ? CaseList.ActualWidth - caseInner : 0;
            double FTitleFinal   = Math.Max(FTitle, ColTitle + deltaExtra);
            ColBackup   = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36 + FTitleFinal + ColNext + ColActions;
            CaseListRow.Width = new Microsoft.UI.Xaml.GridLength(CaseList.Margin.Left + ColBackup, Microsoft.UI.Xaml.GridUnitType.Pixel);
            
            double calInnerF = CalendarCard.ActualWidth - 44;
            double sbW      = colGap + calInnerF + SBreak * 0.78;

            // Sync every visible row's Title + Actions column to the header.
            // ColLoad is the same for all rows because they share the same cell padding.
            // Title = ColBackup − ColLoadDelta − ColActions − ColNext − 6.
            double ColLoadDelta = CaseList.Padding.Left + CaseList.BorderThickness.Left + 36;
            double dFTitle  = Math.Max(dColFloor, ColBackup - ColLoadDelta - ColActions - ColNext - 6);
            double dColTitle = dFTitle + 6;
            double dColName  = FTitleFinal + 6 + ColNext + ColActions;

            foreach (var item in CaseList.Items)
            {
                if (CaseList.ContainerFromItem(item) is Microsoft.UI.Xaml.Controls.ListViewItem row &&
                    row.FindDescendant<Microsoft.UI.Xaml.Controls.ItemsControl>() is Microsoft.UI.Xaml.Controls.ItemsControl io)
                {
                    if (io.Items.Count >= 8)
                    {
                        if (io.ContainerFromIndex(2) is Microsoft.UI.Xaml.FrameworkElement eT) eT.Width = dFTitle;
                        if (io.ContainerFromIndex(6) is Microsoft.UI.Xaml.FrameworkElement eN) eN.Width = dColTitle;
                        if (io.ContainerFromIndex(7) is Microsoft.UI.Xaml.FrameworkElement eA) eA.Width = dColName;
                    }
                }
            }

            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()
                .TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => Settle(6));
            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()
                .TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => UpdateLayout());
        }
    }

    private async void OnAddCaseClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var dialog = new AddCaseDialog
        {
            XamlRoot = XamlRoot,
            ShortTitle = Vm.NewShortTitle,
            CaseNumber = Vm.NewCaseNumber,
            Court = Vm.NewCourt,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            Vm.NewShortTitle = dialog.ShortTitle;
            Vm.NewCaseNumber = dialog.CaseNumber;
            Vm.NewCourt = dialog.Court;
            await Vm.AddCaseAsync();
        }
    }

    private async void OnRemoveCaseClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Remove case",
            Content = $"Remove {Vm.SelectedCase?.Title}?",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            return;
        }

        await Vm.RemoveCaseAsync();
    }

    private async void OnDataDirectoryClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
#if WINDOWS
        try
        {
            var picker = new DirectoryPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
            picker.FileTypeFilter.Add("*");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.AppWindow));
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                await Vm.ChooseDataDirectoryAsync(folder.Path);
            }
        }
        catch
        {
            Vm.StatusText = "Saugyklos kataloga keisti nepavyko.";
        }
#endif
    }
    private async void OnApiKeyClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var dialog = new ApiKeyDialog { XamlRoot = XamlRoot, ApiKey = Vm.ApiKey };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        Vm.ApiKey = dialog.ApiKey;
        await Vm.SaveConnectionAsync();
    }

    private async void OnAccountClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var dialog = new AccountDialog { XamlRoot = XamlRoot, Name = Vm.AccountName };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await Vm.RenameAccountAsync(dialog.Name);
    }

    private async void OnEditDisabledPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (Vm.CanEdit)
        {
            return;
        }

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Redaguoti galima atvykus į centralinę?",
            Content = $"Šis kompiuteris dirba vietoje \"{Vm.LocalUserName}\". Joks redagavimas — bylų sąrašas ar duomenų valdymas — dabar nepasiekia suderintojo, kol jūs neprisijunkite (pvz., VPN / VDI, jei dirbate nuotoliniu būdu).",
            PrimaryButtonText = "Nusiskaityti",
            CloseButtonText = "Atgal",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        await dialog.ShowAsync();
    }

    private async void OnAboutClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var developer = AppVersion.Developer;
        var email = AppVersion.DeveloperEmail;
        var link = new Microsoft.UI.Xaml.Documents.Hyperlink
        {
            NavigateUri = new Uri("mailto:" + email),
            Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = email } },
        };
        var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph
        {
            Inlines =
            {
                new Microsoft.UI.Xaml.Documents.Run { Text = AppVersion.ProductName + "\nVersija: " + AppVersion.Current + "\nProgramavo: " + developer + "\n" },
                link,
            },
        };
        var content = new Microsoft.UI.Xaml.Controls.RichTextBlock();
        content.IsTextSelectionEnabled = true;
        content.Blocks.Add(paragraph);
        await new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "",
            Content = content,
            CloseButtonText = "Atlikta",
            XamlRoot = XamlRoot,
        }.ShowAsync();
    }

    private async void OnTopUpClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await Vm.LoadBillingAsync();
        await new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Papildyti DI paskyrą",
            Content = $"Jūsų {Vm.AccountName} DI paskyros balansas yra beveik senkantis. Kas mėnesį viskas virsta nuliu.\n\nPapildyti DI paskyrą galima Margina panelėje: {Vm.TopUpUri?.AbsoluteUri}",
            PrimaryButtonText = "Atgal",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        }.ShowAsync();
    }

    private void OnHyperlinkNavigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        if (e.SourcePageType == typeof(LegalPage) && e.Parameter is string url)
        {
            _ = Task.Run(async () =>
                await Windows.System.Launcher.LaunchUriAsync(new Uri(url)));
        }
    }

    private void OnCaseSelectionChanged(object sender, SelectionChangedEventArgs e) { }

    private void OnSearchBlurred(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { }

    private async void OnCalendarDateChanged(object sender, DatePickerValueChangedEventArgs e)
    {
        Vm.CalendarDate = e.NewDate;
        await Vm.NavigateCalendarAsync();
    }

    private async void OnNotificationsToggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Vm.SetNotificationsEnabled(NotificationsSwitch.IsOn);
        await Vm.SaveClientSettingsAsync();
    }

    private async void OnHearingJoinClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await Vm.PromoteSelectedChangesAsync();
    }
}
