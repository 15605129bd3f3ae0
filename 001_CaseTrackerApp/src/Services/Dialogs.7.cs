/*
 * Loads a court case card from a local file, prepares a «Живой контроль» request letter, and shows
 * the history of prepared letters. The import checks the demo mode, the file size and an HTTPS
 * source link before it reads the file and passes its text to the view model. The request form
 * takes snapshots of the scope, provider, cards and requests. It fills two multi-select lists and
 * recomputes the estimate on every selection change. It composes the order and letter only if the
 * scope is still the same after the dialog closes. The history view reloads the view model first
 * and turns any failure into a notification.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task ImportCardAsync(MainPage page)
    {
        // Demo data blocks import with a notice whose flag is false, unlike the failure notices
        // below, which pass true.
        if (page.Vm.IsDemo)
        {
            page.Vm.Notify("Для загрузки карточки из файла вернитесь к своим данным.", false);
            return;
        }
        var picker = new FileOpenPicker { FileTypeFilter = { ".json", ".html", ".htm" } };
        // In a desktop WinUI app the picker needs the main window's handle as its owner before it
        // can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker yields null, and that ends the import without a message.
        if (file is null) return;
        var properties = await file.GetBasicPropertiesAsync();
        // The size is in bytes and the limit is decimal, so a file of exactly 10,000,000 bytes is
        // still accepted.
        if (properties.Size > 10_000_000)
        {
            page.Vm.Notify("Файл больше 10 МБ.", true);
            return;
        }
        var source = Id(new TextBox { Header = "Ссылка на исходную карточку суда", PlaceholderText = "https://…", MaxLength = 2048 }, "ImportSourceUrl");
        var confirm = await Dialog(page, "Загрузка карточки из файла", source,
            "Загрузить", "Отмена").ShowAsync();
        if (confirm != ContentDialogResult.Primary) return;
        if (!Uri.TryCreate(source.Text.Trim(), UriKind.Absolute, out var sourceUri) || sourceUri.Scheme != "https")
        {
            page.Vm.Notify("Нужна HTTPS-ссылка на исходную карточку.", true);
            return;
        }
        // The file is read only after the link has been confirmed and validated.
        var text = await FileIO.ReadTextAsync(file);
        await page.Vm.ImportAsync(source.Text.Trim(), text);
    }

    /// <summary>
    /// The «Живой контроль» request form. The given cases start selected, through the request that
    /// covers them where there is one, and a question for the lawyer fills the comment.
    /// </summary>
    public static async Task LegalControlAsync(MainPage page, IEnumerable<Guid>? caseIds = null, string? question = null)
    {
        // Without edit rights the form is never shown and no message is given.
        if (!page.Vm.CanEdit)
            return;
        // The scope is captured so that the checks after the dialog and after mailing can detect a
        // scope switch made in the meantime.
        var scope = page.Vm.Scope;
        var provider = page.Vm.LegalProvider;
        var all = page.Vm.AvailableCards.ToList();
        var available = page.Vm.AvailableRequests.ToList();
        // Null case ids become an empty sequence, so the preset then selects nothing.
        var preset = LegalControl.Resolve(available, all, caseIds ?? []);
        var requestList = Id(new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 150 },
            "LegalRequestSelection", "Запросы для услуги «Живой контроль»");
        foreach (var request in available)
            requestList.Items.Add(Id(new ListViewItem
            {
                Content = request.Title + " · " + request.Input,
                Tag = request
            }, "LegalRequest-" + request.Id));
        var caseList = Id(new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 150 },
            "LegalCaseSelection", "Отдельные дела для услуги «Живой контроль»");
        // Cards with the same GroupKey share one row, tagged with the group's first card; its id
        // names the row.
        foreach (var group in all.GroupBy(MonitoringWorkspace.GroupKey))
        {
            var first = group.First();
            caseList.Items.Add(Id(new ListViewItem
            {
                Content = first.Data.Case.Number + " · " + first.Data.Case.CourtName,
                Tag = first
            }, "LegalCase-" + first.Id));
        }
        // Both local functions read the lists' current selection on every call, so the estimate,
        // validation and order all see the latest state.
        List<CaseTracker.Core.Observation> SelectedRequests() =>
            requestList.SelectedItems.OfType<ListViewItem>()
                .Select(item => item.Tag).OfType<CaseTracker.Core.Observation>().ToList();
        List<TrackedCase> SelectedCases() =>
            caseList.SelectedItems.OfType<ListViewItem>()
                .Select(item => item.Tag).OfType<TrackedCase>().ToList();
        var estimate = Id(Text("Выберите запросы или дела"), "LegalEstimate");
        // The estimate is the library's, from the same tariff the letter quotes.
        SelectionChangedEventHandler showEstimate = (_, _) => estimate.Text = LegalControl.Estimate(SelectedRequests(), SelectedCases(), all, provider).Caption;
        requestList.SelectionChanged += showEstimate;
        caseList.SelectionChanged += showEstimate;
        var name = Id(new TextBox { Header = "Ваше имя", MaxLength = 200 }, "LegalName");
        var contact = Id(new TextBox { Header = "Телефон или почта", MaxLength = 250 }, "LegalContact");
        var comment = Id(new TextBox { Header = "Комментарий", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MaxLength = 5000 }, "LegalComment");
        // A null question leaves the comment box empty.
        comment.Text = question ?? "";
        var panel = new StackPanel { Spacing = 12, MinWidth = 280, MaxWidth = 600 };
        foreach (UIElement item in new UIElement[]
        {
            Text(provider.Name),
            Text("Запросы мониторинга"),
            requestList,
            Text("Отдельные дела (стадии одного УИД считаются одним делом)"),
            caseList,
            estimate,
            name,
            contact,
            comment,
            Text("Расчёт предварительный. Письмо с таблицей дел откроется в почтовой программе. " +
                 "Вы отправляете письмо самостоятельно.")
        })
            panel.Children.Add(item);
        var dialog = Dialog(page, "Живой контроль", Scroll(panel),
            "Подготовить письмо", "Отмена");
        // The given cases are selected once the dialog has opened, so the estimate handlers above
        // count them.
        dialog.Opened += (_, _) =>
        {
            // The cast holds because every request row was tagged with an Observation above.
            foreach (var item in requestList.Items.OfType<ListViewItem>())
                item.IsSelected = preset.RequestIds.Contains(((CaseTracker.Core.Observation)item.Tag).Id);
            // A group row is selected when any snapshot card in the preset shares its GroupKey. A
            // preset id of a later stage therefore still selects the row of the first stage.
            foreach (var item in caseList.Items.OfType<ListViewItem>())
                item.IsSelected = all.Any(c => preset.CaseIds.Contains(c.Id) && MonitoringWorkspace.GroupKey(c) == MonitoringWorkspace.GroupKey((TrackedCase)item.Tag));
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open so the user can pick at least one request
            // or case.
            if (SelectedRequests().Count == 0 && SelectedCases().Count == 0)
            {
                page.Vm.Notify("Выберите хотя бы один запрос мониторинга или одно дело.", true);
                args.Cancel = true;
            }
        };
        // A closed dialog or a changed scope drops the form without composing anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || scope != page.Vm.Scope)
            return;
        var selectedRequests = SelectedRequests();
        var selectedCases = SelectedCases();
        // The tariff is built from the provider captured before the dialog, not from the view
        // model's current provider.
        var tariff = new LegalControlTariff(provider.First, provider.Next, provider.IncludedSources, provider.ExtraSource);
        // Selected cases go through LegalControl.Group before Compose receives them.
        var order = LegalControl.Compose(selectedRequests, LegalControl.Group(selectedCases), all, tariff);
        // The card list is the snapshot taken when the dialog opened, not the live collection.
        var letter = new LegalControlLetter(name.Text, contact.Text, "", comment.Text, order, all, tariff);
        await page.Vm.ExecuteAsync(async _ =>
        {
            var (mail, message) = await LegalControlMail.ComposeAsync(letter, provider.Email);
            // Only a letter that reached the mail program goes into the history.
            if (mail == LegalMailResult.Opened && scope == page.Vm.Scope)
                await page.Vm.RecordLegalControlAsync(order);
            // An empty message means nothing is shown; only a Failed result is flagged as an
            // error.
            if (message.Length > 0)
                page.Vm.Notify(message, mail == LegalMailResult.Failed);
        });
    }

    public static async Task ShowLegalHistoryAsync(MainPage page)
    {
        try
        {
            // The reload runs first so that the list shows current history rows. An exception from
            // the reload or the dialog is reported with its message.
            await page.Vm.ReloadAsync();
            var list = Id(new ListView
            {
                ItemsSource = page.Vm.LegalHistory.Select(row => row.Text).ToList(),
                MinWidth = 280,
                MaxHeight = 420
            }, "LegalOrderHistory", "История подготовленных писем");
            // Both buttons only close the dialog, so its result is ignored.
            await Dialog(page, "История подготовленных писем", list,
                "Готово", "Закрыть").ShowAsync();
        }
        catch (Exception ex)
        {
            page.Vm.Notify("Не удалось загрузить историю: " + ex.Message, true);
        }
    }
}
