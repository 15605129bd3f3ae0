using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task RequestsAsync(MainPage page)
    {
        if (page.Vm.SelectedObservation?.Item == null) return;
        // The scope is captured before the dialog opens; if it changes while the dialog is up, the
        // selected case is not opened under the new scope.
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
        // The case opens only when the primary button was pressed, the scope is unchanged and a
        // row is selected; otherwise the dialog just closes.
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
        // A conflicting item never reaches the schedule editor: the user either accepts the server
        // version or leaves, and nothing is saved here.
        if (item.Conflict)
        {
            var server = await page.Vm.ConflictVersionAsync(item);
            // A null server version ends the call with no dialog shown.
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
        var preview = AddSchedulePricePreview(page, item, frequency, panel);
        // The finally block makes sure the price preview's cleanup runs even if showing the dialog
        // throws.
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

    public static async Task RestoreAsync(MainPage page)
    {
        if (!page.Vm.CanEdit) return;
        // The scope is checked again after the file picker and after the confirmation, so a backup
        // is never imported into another owner's data.
        var scope = page.Vm.Scope;
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".db", ".sqlite" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        if (file == null || scope != page.Vm.Scope) return;
        var message = "Восстановить данные текущего владельца из «" + file.Name + "»?"
            + "\n\nТекущие дела, история и очередь этого владельца будут заменены. Перед заменой создаётся резервная копия. Данные других аккаунтов сохраняются. Удалённые после создания копии записи могут появиться до следующей синхронизации.";
        var dialog = Dialog(page, "Восстановление данных", Text(message), "Восстановить", "Отмена");
        // Close is the default button, so pressing Enter cancels this destructive replacement.
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || scope != page.Vm.Scope) return;
        await page.Vm.ExecuteAsync(async t =>
        {
            await page.Vm.Repository.RestoreOwnerAsync(scope, file.Path, t);
            await page.Vm.ReloadAsync(t);
        }, false);
    }
}
