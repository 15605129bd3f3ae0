using System;
using System.Linq;
using System.Threading.Tasks;
using CaseTracker.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Uri = System.Uri;

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Declared here but not referenced by any member in this part of the class.
    /// </summary>
    private enum CaseViewMode { List, Split, Detail }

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
