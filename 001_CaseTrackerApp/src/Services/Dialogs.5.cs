/*
 * Builds three dialogs on the main page. The first lets the user choose whether to check the
 * selected card on this computer or on the server through a linked request, then runs the matching
 * view-model action. The other two confirm server spending: one for a single run, one for turning
 * on a schedule. Both confirmations make Cancel the default, hide themselves when their token is
 * cancelled, and return true only when the primary button was pressed and the token is still not
 * cancelled.
 */
using System.Text.Json;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CaseTracker.App.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task RunObservationOptionsAsync(MainPage page)
    {
        // The server route is also gated by the local command's CanExecute: if it returns false,
        // no dialog appears at all.
        if (!page.Vm.CheckSelectedCommand.CanExecute(null)) return;

        var serverRequests = page.Vm.ServerRequestsForSelectedCard;
        // An empty-string fallback covers having no selected stage. directCard then decides which
        // options are enabled and which texts are shown.
        var directCard = KnownCase.IsKadCaseUrl(page.Vm.SelectedStage?.Card.Url ?? "");
        var mode = Id(new RadioButtons { Header = "Где проверить" }, "CheckMethod");
        // Index 1 is the server option because it is added second. It is preselected only for an
        // IsKadCaseUrl card that has at least one server request. Such a card with zero requests
        // starts on index 0, the disabled local option.
        mode.SelectedIndex = directCard && serverRequests.Count > 0 ? 1 : 0;
        mode.Items.Add(Id(new RadioButton { Content = "На этом компьютере", IsEnabled = !directCard }, "CheckOnComputer"));
        mode.Items.Add(Id(new RadioButton { Content = "В Soltedex", IsEnabled = serverRequests.Count > 0 }, "CheckOnServer"));
        var request = Id(new ComboBox
        {
            Header = "Связанный запрос Soltedex",
            ItemsSource = serverRequests,
            SelectedIndex = serverRequests.Count > 0 ? 0 : -1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        }, "CheckServerRequest");
        // The request picker starts collapsed and is only toggled here, on each selection change,
        // between visible for the server option and collapsed otherwise.
        mode.SelectionChanged += (_, _) => request.Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        // The text depends on three facts: directCard, whether any server requests exist, and, for
        // other cards, whether the card's Scope starts with the server prefix.
        var explanation = directCard
            ? "Поиск выполняется в Soltedex; карточка содержит опубликованные инстанции дела.\n" + (serverRequests.Count > 0
                ? "Локальная проверка карточки КАД недоступна. Серверная проверка запускает связанный запрос целиком."
                : "Поиск в арбитраже выполняется в Soltedex. Войдите в аккаунт: на этом компьютере такой запрос не сохраняется и не запускается.")
            : "Проверка на этом компьютере бесплатна: лимит тарифа и деньги Soltedex не расходуются.\n" + ((page.Vm.SelectedStage?.Card.Scope.StartsWith("soltedex:", StringComparison.Ordinal) ?? false)
                ? "Проверка в приложении обновит эту карточку. Полученная версия будет сохранена в Soltedex; при проблеме связи останется в очереди отправки до синхронизации."
                : "Локальная проверка обновит карточку на компьютере и сохранится в её истории.");
        var panel = new StackPanel { Spacing = 16, MinWidth = 300, MaxWidth = 420 };
        panel.Children.Add(mode);
        panel.Children.Add(request);
        panel.Children.Add(Text(explanation));
        panel.Children.Add(Text(directCard
            ? serverRequests.Count > 0
                ? "Серверная проверка запускает связанный запрос целиком: он может охватывать другие дела."
                : "Для проверки карточки КАД нужен связанный запрос Soltedex. Локальная проверка этой карточки недоступна."
            : serverRequests.Count > 0
                ? "Серверная проверка запускает связанный запрос целиком: он может охватывать другие дела."
                : "Для серверной проверки нужен активный подтверждённый запрос Soltedex этой карточки. Локально можно проверить её и при приостановленном запросе."));

        // Any result other than Primary, such as Cancel or dismissal, ends without action.
        if (await Dialog(page, "Проверить сейчас", panel, "Проверить", "Отмена").ShowAsync() != ContentDialogResult.Primary)
            return;
        // A direct card still left on index 0 (for example, with no requests to pick) only posts a
        // notice and runs nothing.
        if (directCard && mode.SelectedIndex != 1)
        {
            page.Vm.Notify("Поиск в арбитраже выполняется в Soltedex. Войдите в аккаунт: на этом компьютере такой запрос не сохраняется и не запускается.", true);
            return;
        }
        // A server run needs the server option and a selected ObservationRow. If either is missing
        // on a non-direct card, the local check runs instead.
        if (mode.SelectedIndex == 1 && request.SelectedItem is ObservationRow row)
            await page.Vm.RunServerForSelectedAsync(row.Item);
        else if (!directCard)
            await page.Vm.CheckSelectedCommand.ExecuteAsync(null);
    }

    public static async Task<bool> ConfirmCheckDeltaAsync(MainPage page, CaseTracker.Core.ServerRunPlan plan, System.Threading.CancellationToken token = default)
    {
        // An already-cancelled token throws before any UI is built.
        token.ThrowIfCancellationRequested();
        var panel = new StackPanel { Spacing = 12, MaxWidth = 500 };
        panel.Children.Add(Id(Text(plan.Description), "ServerRunPrice"));
        // The current message is repeated only when it is an error containing that specific
        // phrase.
        if (page.Vm.MessageIsError && page.Vm.Message.Contains("Новый расчёт"))
            panel.Children.Add(Text(page.Vm.Message));
        panel.Children.Add(Text("Это серверные запросы к сайтам, а не количество дел или судов. Списание не превысит показанную сумму. Проверка на компьютере бесплатна."));
        panel.Children.Add(TopUp(page, "ServerRunTopUp"));
        var dialog = Dialog(page, "Подтвердить серверную проверку", new ScrollViewer { Content = panel, MaxHeight = 460 }, "Запустить в Soltedex", "Отмена");
        // With Close as the default button, pressing Enter cancels instead of starting the paid
        // run.
        dialog.DefaultButton = ContentDialogButton.Close;
        // Cancelling hides the dialog, so ShowAsync completes with a non-Primary result. The
        // registration is disposed when the method returns.
        using var registration = token.Register(() => dialog.Hide());
        // The second check rejects a Primary result if cancellation arrived while the dialog was
        // open.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && !token.IsCancellationRequested;
    }

    public static async Task<bool> ConfirmCheckEnableAsync(MainPage page, string estimate, System.Threading.CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var panel = new StackPanel { Spacing = 12, MaxWidth = 500 };
        panel.Children.Add(Id(Text(estimate), "ConfirmSchedulePrice"));
        panel.Children.Add(Text(page.Vm.BillingCaption));
        panel.Children.Add(Text("Обходы выполняются даже при закрытом приложении. Сначала расходуется лимит тарифа, затем средства со счёта. Расписание можно приостановить в разделе «Запросы»."));
        panel.Children.Add(TopUp(page, "ScheduleTopUp"));
        var dialog = Dialog(page, "Расходы расписания Soltedex", panel, "Включить расписание", "Отмена");
        // This works the same way as the run confirmation: Enter cancels, and cancelling the token
        // hides the dialog and yields false.
        dialog.DefaultButton = ContentDialogButton.Close;
        using var registration = token.Register(() => dialog.Hide());
        return await dialog.ShowAsync() == ContentDialogResult.Primary && !token.IsCancellationRequested;
    }

}
