using System;
using System.Linq;
using System.Threading.Tasks;
using CaseTracker.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Uri = System.Uri;

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// What the cases section shows: the list alone, the list beside the details, or the details
    /// alone.
    /// </summary>
    private enum CaseViewMode { List, Split, Detail }

    private const double MinCaseListWidth = 280, MaxCaseListWidth = 900, MinDetailWidth = 480;
    private CaseViewMode _caseView = CaseViewMode.List;

    /// <summary>
    /// Gives the history, case-change and document lists their run-time row templates and
    /// connects the timer that saves the case list width.
    /// </summary>
    private void InitializeCaseLayout()
    {
        HistoryList.ItemTemplate = CreateHistoryRowTemplate();
        CaseChangesList.ItemTemplate = CreateCaseChangeHistoryRowTemplate();
        DocumentsList.ItemTemplate = CreateDocumentRowTemplate();
        _layoutSaveTimer.Tick += LayoutSaveTimer_Tick;
    }

    private void RestoreCaseLayout(AppearanceSettings appearance)
    {
        // Normalize also brings the theme and palette indexes into the pickers' range before
        // Page_Loaded sets them.
        _caseListWidth = appearance.Normalize().CaseListWidth;
        ApplyLayout();
    }

    /// <summary>
    /// A page wide enough for the list and the details shows both side by side; a narrower one
    /// shows the details of a selected case, and the list otherwise.
    /// </summary>
    private void ApplyLayout()
    {
        _caseView = ActualWidth >= _caseListWidth + MinDetailWidth ? CaseViewMode.Split
            : Vm.HasSelection ? CaseViewMode.Detail : CaseViewMode.List;
        CaseListColumn.Width = _caseView == CaseViewMode.Split ? new GridLength(_caseListWidth)
            : new GridLength(_caseView == CaseViewMode.List ? 1 : 0, GridUnitType.Star);
        CaseDetailColumn.Width = new GridLength(_caseView == CaseViewMode.List ? 0 : 1, GridUnitType.Star);
        CaseListPane.Visibility = Visible(_caseView != CaseViewMode.Detail);
        CaseListSplitter.Visibility = Visible(_caseView == CaseViewMode.Split);
        CaseDetailPane.Visibility = Visible(_caseView != CaseViewMode.List);
        UpdateCaseNavigation();
    }

    /// <summary>
    /// The back button leads from the details of a case back to the list when the page is too
    /// narrow to show both.
    /// </summary>
    private void UpdateCaseNavigation() =>
        Navigation.IsBackEnabled = _section == "cases" && _caseView == CaseViewMode.Detail && Vm.SelectedCase is not null;

    private void Navigation_BackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args) =>
        Vm.SelectedCase = null;

    /// <summary>
    /// Brings a case opened from elsewhere (a change, an event, a notification) into view in the
    /// list and shows its details.
    /// </summary>
    private void ShowSelectedCase()
    {
        if (Vm.SelectedCase is { } row) CaseList.ScrollIntoView(row);
        ApplyLayout();
    }

    private void CaseListSplitter_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        _caseListWidth = Math.Clamp(_caseListWidth + e.Delta.Translation.X, MinCaseListWidth,
            Math.Max(MinCaseListWidth, Math.Min(MaxCaseListWidth, ActualWidth - MinDetailWidth)));
        ApplyLayout();
        // The width is saved once dragging has paused for the timer's interval, not on every move.
        _layoutSaveTimer.Stop();
        _layoutSaveTimer.Start();
    }

    private async void LayoutSaveTimer_Tick(object? sender, object e)
    {
        _layoutSaveTimer.Stop();
        try { await SaveAppearanceAsync(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Vm.Notify("Не удалось сохранить ширину списка дел.", true); }
    }

    /// <summary>
    /// The document row template is loaded at run time and cannot name a handler, so the link of
    /// each realized row is wired here; it is unwired first because containers are reused.
    /// </summary>
    private void DocumentsList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.ItemContainer.ContentTemplateRoot is Panel panel
            && panel.Children.OfType<HyperlinkButton>().FirstOrDefault() is { } link)
        {
            link.Click -= Document_Click;
            link.Click += Document_Click;
        }
    }

    private async void SelectorBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Selection can change while the page is still being set up; until _ready is set, the
        // panes keep their initial visibility.
        if (!_ready) return;
        // A missing item or tag gives null, which matches no case below, so all four panes become
        // hidden.
        var selectedTag = sender.SelectedItem?.Tag?.ToString();
        OverviewPane.Visibility = Visible(selectedTag == "overview");
        TimelinePane.Visibility = Visible(selectedTag == "timeline");
        CaseChangesPane.Visibility = Visible(selectedTag == "case-changes");
        HistoryPane.Visibility = Visible(selectedTag == "history");
        // History is reloaded each time its section is opened; CanExecute keeps a run already in
        // progress from being started again.
        if (selectedTag == "history" && Vm.RefreshHistoryCommand.CanExecute(null))
            await Vm.RefreshHistoryCommand.ExecuteAsync(null);
    }

    private async void LegalControlButton_Click(object sender, RoutedEventArgs e)
        => await LegalControlDialog.ShowAsync(this, Vm.SelectedCase?.Cards.Select(c => c.Id).ToArray(), null);

    private async Task OpenUriAsync(Uri uri)
    {
        try
        {
            // A false result means the launcher did not open the link, which is reported
            // separately from an exception.
            if (!await Launcher.LaunchUriAsync(uri))
                Vm.Notify("Не удалось открыть ссылку в браузере.", true);
        }
        catch (Exception ex)
        {
            Vm.Notify(ex.Message, true);
        }
    }

    private async void RemoveObservationButton_Click(object sender, RoutedEventArgs e)
    {
        var observation = Vm.SelectedObservation?.Item;
        // Only locally stored conditions are removed here; account queries are pointed to the
        // schedule instead.
        if (observation is null || observation.Scope != "local")
        {
            Vm.Notify("Запрос аккаунта можно приостановить через расписание.", false);
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить запрос?",
            Content = $"Условия «{observation.Title}» будут удалены с компьютера. Полученные дела и история сохранятся.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await Vm.RemoveObservationAsync();
    }

    private async void ResolveCaseConflictButton_Click(object sender, RoutedEventArgs e)
    {
        var conflict = await Vm.CaseConflictVersionAsync();
        // A null result means there is nothing to reconcile, so no dialog is shown.
        if (conflict is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Сверка дела с Soltedex",
            Content = $"{conflict.Data.Case.Number}\n{conflict.Data.Case.CourtName}\n\nПринять текущие сведения Soltedex и отменить неподтверждённое изменение статуса контроля? Версии карточки и история останутся доступны.",
            PrimaryButtonText = "Принять сведения Soltedex",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = ActualTheme
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await Vm.AcceptCaseConflictAsync(conflict);
    }
}
