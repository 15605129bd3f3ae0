/*
 * Builds two modal WinUI dialogs on a MainPage: a registration form that reads and writes an
 * AccountDraft and returns which account screen comes next, and a viewer for one stored snapshot
 * that can save its raw JSON, open its source links and compare versions. The registration dialog
 * checks input locally, then calls the server through a short-lived SoltedexClient while a
 * deferral holds the dialog open. A success or a 502 leads to the confirmation screen; a 409 or
 * any other failure cancels the close and shows the message inline. The draft is the shared state:
 * exit paths copy the fields back into it, keeping or wiping passwords depending on the path.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>
    /// The result defaults to SignIn, so the back button, the "taken" button and Отмена all return
    /// to sign-in; only a successful or 502 registration yields Confirm. Pressing Отмена does not
    /// call Sync, so edits made in this dialog are not copied into the draft.
    /// </summary>
    private static async Task<AccountScreen> Register(MainPage page, AccountDraft draft)
    {
        var grid = new StackPanel { Spacing = 14, Width = 420 };
        grid.Children.Add(new TextBlock { Text = "Данные участника", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        var lastName = new TextBox { Header = "Фамилия", Text = draft.LastName };
        var firstName = new TextBox { Header = "Имя", Text = draft.FirstName };
        var secondName = new TextBox { Header = "Отчество", Text = draft.SecondName };
        var birth = new CalendarDatePicker { Header = "Дата рождения", Date = draft.Birth };
        var email = new TextBox { Header = "E-mail", Text = draft.Email };
        // The server comes from the draft and cannot be edited here, but it is still checked by
        // ValidateServer before any request.
        var server = new TextBox { Header = "Сервер", Text = draft.Server, IsReadOnly = true, IsTabStop = false };
        var password = new PasswordBox { Header = "Пароль", Password = draft.Password };
        var again = new PasswordBox { Header = "Пароль ещё раз", Password = draft.PasswordAgain };
        var consent = new CheckBox { Content = "Согласен на обработку персональных данных", IsChecked = draft.Consent };
        // Set to false by the Closed handler; the async handler checks it after each await so a
        // dialog closed during the request is not updated.
        var alive = true;
        var next = AccountScreen.SignIn;
        var error = new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Error };
        var dialog = new ContentDialog { Title = "Создать аккаунт", Content = grid, CloseButtonText = "Отмена",
            PrimaryButtonText = "Создать аккаунт", DefaultButton = ContentDialogButton.Primary, XamlRoot = page.XamlRoot };
        // Copies every field into the draft, turning null text into empty strings. With
        // keepSecrets false, both passwords are wiped from the draft and from the boxes, so they
        // do not carry over to the next screen.
        void Sync(bool keepSecrets)
        {
            draft.LastName = lastName.Text ?? "";
            draft.FirstName = firstName.Text ?? "";
            draft.SecondName = secondName.Text ?? "";
            draft.Email = email.Text ?? "";
            draft.Server = server.Text ?? "";
            draft.Birth = birth.Date;
            draft.Consent = consent.IsChecked == true;
            if (keepSecrets)
            {
                draft.Password = password.Password;
                draft.PasswordAgain = again.Password;
            }
            else
            {
                draft.Password = "";
                draft.PasswordAgain = "";
                password.Password = "";
                again.Password = "";
            }
        }
        var back = new Button { Content = "Назад ко входу", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, -6, 0, 0) };
        // Keeps the passwords in the draft, so reopening the form restores them, and clears the
        // previous error and email-taken flag.
        back.Click += (_, _) => { Sync(true); draft.Problem = null; draft.EmailTaken = false; next = AccountScreen.SignIn; dialog.Hide(); };
        var taken = new Button { Content = "Войти под этой почтой", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, -6, 0, 0) };
        // Wipes the passwords, since the user moves to signing in with the existing address.
        taken.Click += (_, _) => { Sync(false); draft.Problem = null; draft.EmailTaken = false; next = AccountScreen.SignIn; dialog.Hide(); };
        var privacy = new HyperlinkButton { Content = "Политика конфиденциальности" };
        privacy.Click += async (_, _) =>
        {
            try
            {
                // A false result (nothing opened the link) and a thrown exception both end as an
                // error notification rather than an unhandled failure.
                if (!await global::Windows.System.Launcher.LaunchUriAsync(new Uri("https://casetracker.example/privacy-policy.php")))
                    page.Vm.Notify("Не удалось открыть ссылку в браузере.", true);
            }
            catch (Exception ex) { page.Vm.Notify(ex.Message, true); }
        };
        // Disables everything that could start another action while a request runs; the close
        // button stays enabled, so the dialog can still close mid-request.
        void SetBusy(bool busy)
        {
            dialog.IsPrimaryButtonEnabled = !busy;
            back.IsEnabled = !busy;
            taken.IsEnabled = !busy;
            privacy.IsEnabled = !busy;
        }
        grid.Children.Add(lastName);
        grid.Children.Add(firstName);
        grid.Children.Add(secondName);
        grid.Children.Add(birth);
        grid.Children.Add(email);
        grid.Children.Add(server);
        grid.Children.Add(password);
        grid.Children.Add(again);
        grid.Children.Add(consent);
        grid.Children.Add(privacy);
        grid.Children.Add(error);
        grid.Children.Add(taken);
        grid.Children.Add(back);
        dialog.Closed += (_, _) => alive = false;

        async void TryRegister(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the dialog from closing until Complete runs in finally; setting
            // args.Cancel before that keeps it open.
            var deferral = args.GetDeferral();
            try
            {
                // All checks share one message: for example a password of exactly 8 characters
                // passes the length check but still fails if the repeat box differs.
                var required = !string.IsNullOrWhiteSpace(lastName.Text) && !string.IsNullOrWhiteSpace(firstName.Text);
                var emailOk = SoltedexClient.LooksLikeEmail((email.Text ?? "").Trim());
                var passOk = password.Password.Length >= 8;
                var consented = consent.IsChecked == true;
                if (!required || !emailOk || !passOk || !consented || password.Password != again.Password)
                {
                    args.Cancel = true;
                    error.Message =
                        "Заполните фамилию и имя, укажите почту, пароль от 8 символов и согласие на обработку данных.";
                    error.IsOpen = true;
                    return;
                }
                // ValidateServer reports a bad address by throwing ArgumentException, whose
                // message is shown as is.
                try { SoltedexClient.ValidateServer(server.Text); }
                catch (ArgumentException ex) { args.Cancel = true; error.Message = ex.Message; error.IsOpen = true; return; }
                // The draft must hold the current values before the request, because RegisterAsync
                // reads them from the draft.
                Sync(true);
                draft.Problem = null;
                draft.EmailTaken = false;
                error.IsOpen = false;
                // Hides the sign-in shortcut that a previous 409 may have shown.
                taken.Visibility = Visibility.Collapsed;
                SetBusy(true);
                // The client is disposed when the try block exits, whichever path it takes.
                using var client = new SoltedexClient();
                await client.RegisterAsync(draft.Server, draft.Email, draft.Password,
                    draft.LastName, draft.FirstName, draft.SecondName, BirthText(draft.Birth));
                // If the dialog closed while waiting, nothing more is touched; finally still
                // completes the deferral.
                if (!alive) return;
                // Success leaves args.Cancel unset, so the dialog closes once the deferral
                // completes and Register returns Confirm with passwords wiped.
                Sync(false);
                draft.Problem = null;
                draft.ConfirmProblem = null;
                draft.ConfirmationResent = false;
                next = AccountScreen.Confirm;
            }
            catch (SoltedexException ex) when (ex.Status == 502)
            {
                // A 502 also moves to confirmation, but keeps the passwords and stores the server
                // message as ConfirmProblem for that screen.
                if (!alive) return;
                Sync(true);
                draft.Problem = null;
                draft.EmailTaken = false;
                draft.ConfirmProblem = ex.Message;
                draft.ConfirmationResent = false;
                next = AccountScreen.Confirm;
            }
            catch (SoltedexException ex) when (ex.Status == 409)
            {
                if (!alive) return;
                // A 409 keeps the dialog open, marks the email as taken and reveals the button for
                // signing in with that address.
                args.Cancel = true;
                draft.Problem = ex.Message;
                draft.EmailTaken = true;
                error.Message = ex.Message;
                error.IsOpen = true;
                taken.Visibility = Visibility.Visible;
                SetBusy(false);
            }
            catch (Exception ex)
            {
                if (!alive) return;
                // Any other failure, including network errors, is turned into text by
                // AccountProblem and shown inline with the dialog left open.
                var message = AccountProblem(ex);
                args.Cancel = true;
                draft.EmailTaken = false;
                taken.Visibility = Visibility.Collapsed;
                draft.Problem = message;
                error.Message = message;
                error.IsOpen = true;
                SetBusy(false);
            }
            finally
            {
                // Runs on every path, including early returns, so the dialog is never left waiting
                // on the deferral.
                deferral.Complete();
            }
        }

        // The handler is attached only once the controls it uses are built; ShowAsync returns
        // after the dialog closes, when next is final.
        dialog.PrimaryButtonClick += TryRegister;
        await dialog.ShowAsync();
        return next;
    }

    /// <summary>
    /// Shows one saved snapshot with its raw JSON, source links, a save button and a comparison
    /// view that replaces the dialog's content.
    /// </summary>
    public static async Task PreservationHistory(MainPage page, SnapshotView snapshot)
    {
        var dialog = new ContentDialog
        {
            Title = "История этой проверки",
            CloseButtonText = "Готово",
            XamlRoot = page.XamlRoot,
        };
        async void SaveRaw(object _, RoutedEventArgs __)
        {
            var destination = new FileSavePicker
            {
                SuggestedFileName = "soltedex-v" + snapshot.VersionNo + "-" + snapshot.At.ToString("yyyy-MM-dd") + ".json",
            };
            destination.FileTypeChoices.Add("Исходные данные Soltedex", [".json"]);
            // In a desktop WinUI app the picker must be tied to the main window handle before it
            // can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(destination, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var chosen = await destination.PickSaveFileAsync();
            // A cancelled picker returns null and nothing is written.
            if (chosen is null) return;
            await Windows.Storage.FileIO.WriteTextAsync(chosen, snapshot.Json);
            page.Vm.Notify("Исходные данные сохранены: " + chosen.Path, false);
        }
        void Compare(object _, RoutedEventArgs __)
        {
            // Lists the view model's snapshots by VersionNo; nothing is selected at first, so Show
            // starts with the placeholder text.
            var picker = new ComboBox
            {
                Header = "С какой версией сравнивать",
                ItemsSource = page.Vm.Snapshots,
                DisplayMemberPath = "VersionNo",
                SelectedValuePath = "VersionNo",
            };
            var detail = new TextBox
            {
                Text = "Сохранённых версий карточки пока нет.",
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 520,
            };
            // Starts with the current snapshot's JSON and switches to the selected version's JSON
            // once one is picked.
            var raw = new TextBox
            {
                Text = snapshot.Json,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas"),
                MaxHeight = 520,
            };
            void Show()
            {
                if (picker.SelectedItem is not SnapshotView selected)
                {
                    detail.Text = "Сохранённых версий карточки пока нет.";
                    return;
                }
                raw.Text = selected.Json;
                // Both the selected version and its stored Prior are parsed with the selected
                // timestamp; a null result means the format was not recognised.
                var selectedData = MonitoringSnapshotSerializer.Deserialize(selected.Json, selected.At);
                var selectedCard = selectedData?.Canonical;
                var priorData = MonitoringSnapshotSerializer.Deserialize(selected.Prior, selected.At);
                var prior = priorData?.Canonical;
                if (selectedCard is null)
                {
                    detail.Text = "Формат данных версии не распознан; исходные данные доступны ниже.";
                    return;
                }
                if (prior is null)
                {
                    detail.Text = "Это первая доступная версия карточки. Предыдущей версии для сравнения нет.";
                    return;
                }
                // The selected card is passed through MergeMissing with the prior one, and the
                // diff then runs against that merged card rather than the raw one.
                var mergedSelected = CaseFacts.MergeMissing(prior, selectedCard);
                var changes = CaseFacts.Diff(prior, mergedSelected).ToList();
                var extra = new List<FieldChange>();
                // Reports a field only when both values are non-empty and differ: a court going
                // from empty to a name is not listed here.
                void Facts(string field, string before, string after)
                {
                    if (before.Length > 0 && after.Length > 0 && before != after)
                        extra.Add(new FieldChange(field, before, after));
                }
                Facts("Суд", prior.Case.CourtName, mergedSelected.Case.CourtName);
                Facts("УИД", prior.Case.Uid, mergedSelected.Case.Uid);
                Facts("Дата поступления", prior.Case.ReceiptDate, mergedSelected.Case.ReceiptDate);
                Facts("Дата решения", prior.Case.DecisionDate, mergedSelected.Case.DecisionDate);
                // Documents are compared as joined "type date url" lines, so a reordered list also
                // counts as a change.
                Facts("Документы",
                    string.Join("\n", prior.Documents.Select(d => d.Type + " " + d.Date + " " + d.Url)),
                    string.Join("\n", mergedSelected.Documents.Select(d => d.Type + " " + d.Date + " " + d.Url)));
                changes.AddRange(extra);
                // Empty before or after values are shown as a dash.
                detail.Text = changes.Count == 0
                    ? "В опубликованных полях изменений не обнаружено."
                    : string.Join("\n\n", changes.Select(change =>
                        $"{change.Field}\nБыло: {(change.Before.Length > 0 ? change.Before : "—")}\nСтало: {(change.After.Length > 0 ? change.After : "—")}"));
            }
            picker.SelectionChanged += (_, _) => Show();
            // Fills the views once for the initial, empty selection; later picks go through the
            // SelectionChanged handler.
            Show();
            // One ContentDialog may be open at a time, so the comparison replaces the open dialog's content.
            dialog.Title = "Сравнение версий";
            dialog.Content = new StackPanel { Spacing = 12, Width = 640, Children = { picker, detail, raw } };
        }
        var links = new StackPanel { Spacing = 12 };
        // Links appear only for non-blank URLs; the Uri constructor throws if a stored URL is not
        // a valid absolute address.
        if (!string.IsNullOrWhiteSpace(snapshot.SourceUrl))
            links.Children.Add(new HyperlinkButton { Content = "Открыть карточку с наличием документов", NavigateUri = new Uri(snapshot.SourceUrl) });
        if (!string.IsNullOrWhiteSpace(snapshot.DocumentsUrl))
            links.Children.Add(new HyperlinkButton { Content = "Открыть список документов", NavigateUri = new Uri(snapshot.DocumentsUrl) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var save = new Button { Content = "Скачать исходные данные" };
        save.Click += SaveRaw;
        buttons.Children.Add(save);
        var compare = new Button { Content = "Сравнить с другой версией" };
        compare.Click += Compare;
        buttons.Children.Add(compare);
        var panel = new StackPanel { Spacing = 14, Width = 680 };
        panel.Children.Add(new TextBlock { Text = "Сохранённые исходные данные", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(buttons);
        panel.Children.Add(links);
        // Shown without wrapping in a monospace font so the JSON keeps its layout.
        var raw = new TextBox
        {
            Text = snapshot.Json,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"),
            MaxHeight = 520,
        };
        panel.Children.Add(raw);
        dialog.Content = panel;
        await dialog.ShowAsync();
    }
}
