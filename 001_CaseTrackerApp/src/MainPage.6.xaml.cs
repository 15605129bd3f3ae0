using System.Runtime.InteropServices;
using CaseTracker.App.Assistant;
using CaseTracker.App.Controls;
using CaseTracker.App.Notifications;
using CaseTracker.App.Platform;
using CaseTracker.App.ViewModels;
using CaseTracker.Core.Cases;
using CaseTracker.Core.Compliance;
using CaseTracker.Core.Demo;
using CaseTracker.Core.Integrations.Observations;
using CaseTracker.WinUI.Notifications;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Windows.Storage;
using Windows.UI;

namespace CaseTracker.App
{
    public sealed partial class MainPage : Page
    {
        private readonly AppViewModel _vm;
        private readonly LegalAidTermsWindow _legalAidTermsWindow;
        private CaseAssistantDrawer? _assistantDrawer;
        private bool _suppressSync;

        public MainPage()
        {
            _vm = new AppViewModel();
            _legalAidTermsWindow = new LegalAidTermsWindow(_vm);
            InitializeComponent();
#if !DEBUG
            DeveloperTabItem.Visibility = Visibility.Collapsed; // ship-build safety: Developer submenu behind DEBUG
#endif
            DeveloperDataPathText.Text = _vm.DataPath;
            UpdateLegalAidStatusBadge();
            // Assistant pane reset when reopened while empty
            _vm.AssistantPane.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(CaseTracker.App.Assistant.AssistantPaneViewModel.Open)
                    && _vm.AssistantPane.Open
                    && _vm.Assistant.Transcript.Count == 0
                    && !_vm.Assistant.IsWorking)
                {
                    _assistantDrawer?.ResetPaneSize();
                }
            };
            // Calendar: lawyer-proposed changes give the Changes tab a count-only badge.
            _vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(CaseTracker.App.ViewModels.AppViewModel.HasUnreadLawyerChanges))
                {
                    UpdateChangesBadge();
                }
            };
            // Shell mode and tab visibility follow the view model.
            _vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(_vm.IsDemo))
                {
                    ApplyShellMode();
                }

                if (args.PropertyName == nameof(_vm.HasObservations))
                {
                    ObservationsTabItem.Visibility = _vm.HasObservations ? Visibility.Visible : Visibility.Collapsed;
                }

                if (args.PropertyName == nameof(_vm.LegalHistory))
                {
                    _legalAidTermsWindow.RefreshLegalHistory();
                    UpdateLegalAidStatusBadge();
                }
                if (args.PropertyName == nameof(_vm.LegalProviderName)
                    || args.PropertyName == nameof(_vm.LegalTerms)
                    || args.PropertyName == nameof(_vm.IsLegalTermsNotice))
                {
                    _legalAidTermsWindow.RefreshLegalHistory();
                }
            };
            ApplyShellMode();
            Loaded += (s, e) =>
            {
                FreshnessChip.ContextFlyout = BuildFreshnessFlyout();
                ApplyInitialTheme();
                ApplyChromeBackdrop();
                _vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CaseTracker.App.ViewModels.AppViewModel.RuntimeInstallState)
                        || args.PropertyName == nameof(CaseTracker.App.ViewModels.AppViewModel.RuntimeDistressMessage))
                    {
                        ApplyTrafficLight();
                    }
                };

                NotificationHealthPresenter.Attach(
                    WindowChrome.HealthButton,
                    WindowChrome.ControlsHost,
                    Configuration.FromEnvironment(),
                    createEnvironment: () => new ShellNotificationEnvironment(
                        notificationDeliveryGate: new NotificationSyncDeliveryGate(),
                        syncAuthored: _vm.EditCoordinator));

                // Startup decides the first window only:
                // configured+linked -> Calendar (refresh pulls and applies quietly);
                // else Account directly (no setup wizard).
                if (_vm.IsDemo)
                {
                    ShowAccount();
                }
                else if (!_vm.CanEdit)
                {
                    _ = _vm.RefreshAsync();
                    ShowAccount();
                }
                else
                {
                    _ = _vm.RefreshAsync();
                    SidebarNav.SelectedItem = CalendarItem;
                }

                // Membership refresh.
                _ = _vm.ScheduleMembershipRefresh();
            };
        }

        private void OnSyncClick(object sender, RoutedEventArgs e) => _ = RunSyncAsync();

        private void OpenLegalTermsWindow()
        {
            _legalAidTermsWindow.RefreshLegalHistory();
            _legalAidTermsWindow.Activate();
        }

        private void ShowLegalTermsTab_Click(object sender, RoutedEventArgs e)
        {
            OpenLegalTermsWindow();
        }

        private void LegalAidStatusBadge_OnTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            OpenLegalTermsWindow();
        }

        private void UpdateLegalAidStatusBadge()
        {
            var notice = _vm.IsLegalTermsNotice;
            var text = _vm.LegalStatusBadgeText;
            LegalAidStatusBadge.Visibility = notice ? Visibility.Visible : Visibility.Collapsed;
            LegalAidStatusBadge.Background = new SolidColorBrush(notice
                ? ColorHelper.FromArgb(255, 255, 251, 235)
                : ColorHelper.FromArgb(255, 239, 253, 245));
            LegalAidStatusLabel.Text = text;
            LegalAidStatusLabel.Foreground = new SolidColorBrush(notice
                ? ColorHelper.FromArgb(255, 146, 64, 14)
                : ColorHelper.FromArgb(255, 21, 128, 61));
            LegalAidStatusMark.ImageSource = CaseTracker.App.AppResources.Image(notice ? "Glyphs/alert.svg" : "Glyphs/info.svg");
        }

        private void UpdateChangesBadge()
        {
            ChangesBadge.Visibility = _vm.HasUnreadLawyerChanges ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateLegalAidStatusBadgeBrushes()
        {
            var notice = _vm.IsLegalTermsNotice;
            LegalAidStatusBadge.Background = new SolidColorBrush(notice
                ? ThemedColor("ZennedexAttentionSoft", ColorHelper.FromArgb(255, 255, 251, 235))
                : ThemedColor("ZennedexActiveSoft", ColorHelper.FromArgb(255, 239, 253, 245)));
            LegalAidStatusLabel.Foreground = new SolidColorBrush(notice
                ? ThemedColor("ZennedexAttentionInkStrong", ColorHelper.FromArgb(255, 146, 64, 14))
                : ThemedColor("ZennedexActiveInk", ColorHelper.FromArgb(255, 21, 128, 61)));
        }
    }
}
