/*
 * Builds four dialog flows for MainPage: viewing a saved request's found cases and runs, editing
 * its server schedule or settling a conditions conflict, confirming an account email with an
 * optional resend, and restoring one owner's data from a database file. Each flow reads its state
 * from page.Vm, lays out controls with the shared helpers Dialog, Text, Id and Scroll, and acts
 * only when the user presses the primary button. RequestsAsync and RestoreAsync capture Vm.Scope
 * before awaiting and compare it afterwards, so a choice made for one owner is not applied after
 * the scope has switched.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task RequestsAsync(MainPage page)
    {
        // Returns silently when no observation with an item is selected; ScheduleAsync, by
        // contrast, shows a notice in the same case.
        if (page.Vm.SelectedObservation?.Item == null) return;
        // Captured before the dialog opens and compared at the end, so a case picked while the
        // scope changed is not opened under a different owner.
        var scope = page.Vm.Scope;
        var panel = new StackPanel { Spacing = 12, MinWidth = 280, MaxWidth = 600 };
        panel.Children.Add(Text(page.Vm.RequestConditions));
        panel.Children.Add(Text($"Найденные дела: {page.Vm.RequestCases.Count}"));
        var cases = Id(new ListView { ItemsSource = page.Vm.RequestCases, MaxHeight = 160,
            SelectionMode = ListViewSelectionMode.Single }, "RequestCases", "Найденные дела");
        panel.Children.Add(cases);
        panel.Children.Add(Text("Запуски этого запроса"));
        var runs = Id(new ListView
        {
            ItemsSource = page.Vm.RequestRuns.Select(r => r.Date + " · " + r.Detail).ToList(),
            MaxHeight = 200
        }, "RequestRuns", "Запуски этого запроса");
        panel.Children.Add(runs);
        panel.Children.Add(Text("Принятие команды сервером не означает завершённую проверку. Частичный результат и ошибки показываются в журнале."));
        // A card opens only when all three hold: Primary was pressed, the scope is unchanged, and
        // a CaseRow is selected; pressing Primary with nothing selected just closes the dialog.
        if (await Dialog(page, page.Vm.RequestSummary, Scroll(panel), "Открыть выбранное дело", "Закрыть").ShowAsync()
            == ContentDialogResult.Primary && scope == page.Vm.Scope
            && cases.SelectedItem is CaseRow row)
            page.OpenCard(row.Card.Id, scope);
    }

    public static async Task ScheduleAsync(MainPage page)
    {
        if (page.Vm.SelectedObservation?.Item is not { } item) { page.Vm.Notify("Выберите запрос.", false); return; }
        if (!page.Vm.IsConnected)
        {
            await Dialog(page, "Серверное расписание", Text("Войдите в Soltedex: запрос присоединится к аккаунту вместе с делами и историей. После этого можно включить расписание."),
                "Понятно", "Закрыть").ShowAsync();
            return;
        }
        // A conflicting item gets a reconciliation dialog instead of the schedule editor; the user
        // can only accept the server version or cancel, and the schedule must be opened again
        // afterwards.
        if (item.Conflict)
        {
            var server = await page.Vm.ConflictVersionAsync(item);
            // A null server version ends the flow here without any message.
            if (server == null) return;
            var message = Text("Ваши условия: " + item.Title + "\n" + item.Input
                + "\n\nУсловия Soltedex: " + server.Title + "\n" + server.Input
                + "\n\nПринять серверную версию? Ваше неподтверждённое изменение будет отменено.");
            if (await Dialog(page, "Сверка условий", message, "Принять условия Soltedex", "Отмена").ShowAsync() != ContentDialogResult.Primary) return;
            await page.Vm.AcceptConflictAsync(server);
            return;
        }
        var frequency = SchedulePicker("ScheduleFrequency", item.Schedule);
        var active = Id(new ToggleSwitch { Header = "Серверный мониторинг", OnContent = "Активно",
            OffContent = "Приостановлено", IsOn = item.Active }, "ScheduleActive");
        var panel = new StackPanel { Spacing = 16, MinWidth = 320 };
        panel.Children.Add(Text(item.Title));
        panel.Children.Add(frequency);
        panel.Children.Add(active);
        panel.Children.Add(Text("Новые условия начнут действовать после подтверждения Soltedex. Закрытие приложения не останавливает сервер."));
        // The returned delegate cleans up the preview; the finally block runs it even if ShowAsync
        // throws.
        var preview = AddSchedulePricePreview(page, item, frequency, panel);
        ContentDialogResult result; try
        {
            result = await Dialog(page, "Расписание запроса", panel, "Сохранить в Soltedex", "Отмена").ShowAsync();
        }
        finally
        {
            preview();
        }
        if (result == ContentDialogResult.Primary)
            await page.Vm.SaveScheduleAsync(item, frequency.SelectedIndex, active.IsOn);
    }

    /// <summary>
    /// Returns the next account screen: SignIn on the primary button, Register after the retry
    /// button, Close otherwise.
    /// </summary>
    private static async Task<AccountScreen> Confirm(MainPage page, AccountDraft draft)
    {
        var message = Id(Text(ConfirmText(draft)), "SoltedexConfirmText");
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false,
            IsOpen = draft.ConfirmProblem != null, Message = draft.ConfirmProblem ?? "" };
        var resendError = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };
        var resend = Id(new Button { Content = "Отправить письмо ещё раз",
            HorizontalAlignment = HorizontalAlignment.Stretch }, "SoltedexResend");
        var retry = Id(new Button { Content = "Повторить регистрацию",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = draft.ConfirmProblem != null ? Visibility.Visible : Visibility.Collapsed }, "SoltedexRetryRegister");
        var panel = new StackPanel { Spacing = 12, MinWidth = 320, MaxWidth = 420 };
        panel.Children.Add(Text("Ссылка из письма открывается на сайте и включает учётную запись."));
        panel.Children.Add(error);
        panel.Children.Add(message);
        panel.Children.Add(resendError);
        panel.Children.Add(resend);
        panel.Children.Add(retry);
        var dialog = Dialog(page, "Подтвердите почту", panel, "Перейти ко входу", "Закрыть");
        // The retry path is recorded in navigated and next because Hide makes ShowAsync report
        // None, the same result as the Close button.
        var alive = true; var navigated = false; var next = AccountScreen.Close;
        void retryEvent(object? s, RoutedEventArgs a) { next = AccountScreen.Register; navigated = true; dialog.Hide(); }
        // While resending, every way out except Close is disabled. The finally block re-enables
        // them only if the dialog is still open.
        // async void because it is an event handler: every exception has to be caught inside, or
        // it would reach the UI thread unhandled.
        async void resendEvent(object? s, RoutedEventArgs a)
        {
            if (s is not Button b) return; b.IsEnabled = false; resendError.IsOpen = false;
            retry.IsEnabled = false;
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                using var client = new SoltedexClient();
                await client.ResendConfirmationAsync(draft.Server, draft.Email);
                // If the dialog closed during the await, the draft and controls are left
                // untouched.
                if (!alive) return;
                draft.ConfirmProblem = null;
                draft.ConfirmationResent = true;
                error.IsOpen = false;
                message.Text = ConfirmText(draft);
                retry.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                if (!alive) return;
                resendError.Message = AccountProblem(ex);
                resendError.IsOpen = true;
            }
            finally
            {
                if (alive)
                {
                    resend.IsEnabled = true;
                    retry.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = true;
                }
            }
        }
        // Closed clears the password once the dialog is gone; alive stops a resend still running
        // afterwards from re-enabling buttons that are no longer shown.
        dialog.Closed += (s, a) => { alive = false; draft.Password = ""; };
        retry.Click += retryEvent; resend.Click += resendEvent;
        var result = await dialog.ShowAsync();
        // Runs on every path once the dialog has returned, whether the user signs in, retries or
        // closes.
        draft.Problem = null;
        if (!navigated) return result == ContentDialogResult.Primary ? AccountScreen.SignIn : AccountScreen.Close;
        // Yielding lets the hidden dialog finish closing before the caller shows the register
        // screen, since WinUI allows only one open ContentDialog at a time.
        await Task.Yield();
        return next;
    }

    public static async Task RestoreAsync(MainPage page)
    {
        if (!page.Vm.CanEdit) return;
        var scope = page.Vm.Scope;
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".db", ".sqlite" } };
        // In a desktop WinUI app the picker must be tied to the window handle before it can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        // A null file means the user cancelled; a changed scope means the owner switched while the
        // picker was open.
        if (file == null || scope != page.Vm.Scope) return;
        var message = "Восстановить данные текущего владельца из «" + file.Name + "»?"
            + "\n\nТекущие дела, история и очередь этого владельца будут заменены. Перед заменой создаётся резервная копия. Данные других аккаунтов сохраняются. Удалённые после создания копии записи могут появиться до следующей синхронизации.";
        var dialog = Dialog(page, "Восстановление данных", Text(message), "Восстановить", "Отмена");
        // Enter falls to Cancel, because a restore replaces the owner's cases, history and queue.
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || scope != page.Vm.Scope) return;
        // Restore and reload share one ExecuteAsync call and token, so the view is reloaded only
        // after the restore has finished.
        await page.Vm.ExecuteAsync(async t =>
        {
            // Uses the captured scope, the same one the user confirmed, not whatever Vm.Scope is
            // now.
            await page.Vm.Repository.RestoreOwnerAsync(scope, file.Path, t);
            await page.Vm.ReloadAsync(t);
        }, false);
    }
}
