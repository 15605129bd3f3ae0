/*
 * Shows the Soltedex account dialogs: sign-in, the password-reset notice, registration and
 * sign-out confirmation, each a ContentDialog built in code through the Dialog helper. The three
 * account screens share one AccountDraft that carries typed values from screen to screen, and each
 * returns an AccountScreen naming the next screen to open, or Close. Sign-in and registration
 * switch screens from buttons on the form: the button sets a local next value and calls Hide, and
 * after the dialog has closed the method yields once before returning that value. Sign-in passes
 * the credentials to page.Vm.SignInAsync after its dialog closes, while registration calls
 * SoltedexClient.RegisterAsync itself while its dialog stays open.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>Вход в Soltedex: собственный диалог. ContentDialogResult знает только
    /// Primary/Secondary/None — третьей кнопки там нет, поэтому «Забыли пароль?» и
    /// «Создать аккаунт» — отдельные кнопки на самой форме.</summary>
    private static async Task<AccountScreen> SignInAsync(MainPage page, AccountDraft draft)
    {
        // The login and server fields are prefilled from the draft, so coming back from
        // registration or the reset notice keeps what was typed.
        var email = Id(new TextBox { Header = "Email или логин", Text = draft.Email, MaxLength = 250 },
            "SoltedexLogin");
        // The password box starts empty because the sign-in password is never written to the
        // draft.
        var password = Id(
            new PasswordBox { Header = "Пароль", PasswordRevealMode = PasswordRevealMode.Peek },
            "SoltedexPassword");
        var server = Id(new TextBox { Header = "Адрес сервера", Text = draft.Server, MaxLength = 500 },
            "SoltedexServer");
        // The error bar starts closed and opens only when the empty-field check fails.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false };
        var forgot = Id(new Button { Content = "Забыли пароль?", HorizontalAlignment = HorizontalAlignment.Stretch },
            "SoltedexForgotPassword");
        var create = Id(new Button { Content = "Создать аккаунт", HorizontalAlignment = HorizontalAlignment.Stretch },
            "SoltedexCreateAccount");

        var panel = new StackPanel { Spacing = 16, MinWidth = 320, MaxWidth = 420 };
        panel.Children.Add(Id(Text("После входа дела, запросы и история с этого компьютера " +
            "присоединятся к аккаунту и будут синхронизироваться. Серверное расписание включается отдельно."),
            "SoltedexAdoptionDescription"));
        panel.Children.Add(email);
        panel.Children.Add(password);
        panel.Children.Add(server);
        panel.Children.Add(error);
        panel.Children.Add(forgot);
        panel.Children.Add(create);

        var dialog = Dialog(page, "Вход в Soltedex", panel, "Войти");
        // next stays Close unless a form button changes it, and navigated separates leaving
        // through such a button from pressing Primary or dismissing the dialog.
        var next = AccountScreen.Close;
        var navigated = false;
        var alive = true;

        dialog.Closed += (_, _) => alive = false;

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A login made only of spaces counts as empty, but the password is checked only for
            // being empty, so a password of spaces passes.
            if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Password))
            {
                // Cancelling keeps the dialog open so the user can fill in what is missing.
                args.Cancel = true;
                error.Message = "Введите email или логин и пароль.";
                error.IsOpen = true;
            }
        };

        forgot.Click += (_, _) =>
        {
            next = AccountScreen.PasswordSent;
            navigated = true;
            // Hide closes the dialog without Primary, so ShowAsync returns None and only the
            // navigated flag tells this exit apart from Close.
            dialog.Hide();
        };
        create.Click += (_, _) =>
        {
            next = AccountScreen.Register;
            navigated = true;
            dialog.Hide();
        };

        var result = await dialog.ShowAsync();
        // The password is copied to a local variable and the box is cleared, so the secret never
        // reaches the draft.
        var secret = password.Password;
        password.Password = "";
        // Writing the text back with ?? "" keeps the draft fields non-null for the next screen.
        draft.Email = email.Text ?? "";
        draft.Server = server.Text ?? "";
        if (navigated)
        {
            // Следующий диалог открывается только после того, как этот закроется до конца.
            await Task.Yield();
            return next;
        }
        // Only Primary signs in, and the call runs after the dialog has closed, so its errors do
        // not appear on this form.
        if (result == ContentDialogResult.Primary)
            await page.Vm.SignInAsync(draft.Server, draft.Email, secret);
        return AccountScreen.Close;
    }

    /// <summary>Сообщение после запроса сброса пароля. «Вернуться ко входу» показывают
    /// всегда — человеку не обязательно знать, есть ли у адреса учётка.</summary>
    private static async Task<AccountScreen> ForgotPasswordAsync(MainPage page, AccountDraft draft)
    {
        var panel = new StackPanel { Spacing = 12, MinWidth = 320, MaxWidth = 420 };
        panel.Children.Add(Text("Новый пароль задаётся на сайте по ссылке из письма."));
        // Trim drops spaces around the address so the message shows it cleanly.
        panel.Children.Add(Text($"Если для {draft.Email.Trim()} есть активная учётная запись, " +
            $"мы отправили письмо со ссылкой. Учётка, которая ещё не подтверждена, это письмо " +
            $"не получит: сначала откройте ссылку из письма о регистрации."));

        var dialog = Dialog(page, "Проверьте почту", panel, "Вернуться ко входу", "Закрыть");
        // Primary returns to sign-in, and every other result, including the Close button or Esc,
        // ends the flow.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? AccountScreen.SignIn : AccountScreen.Close;
    }

    /// <summary>Регистрация: карточка контакта и учётная запись создаются разом. Если email
    /// уже занят, диалог предлагает войти с этим email.</summary>
    private static async Task<AccountScreen> RegisterAsync(MainPage page, AccountDraft draft)
    {
        // These values come from the draft, so the form refills after a round trip to sign-in.
        var lastName = Id(new TextBox { Header = "Фамилия", Text = draft.LastName, MaxLength = 100 },
            "SoltedexLastName");
        var firstName = Id(new TextBox { Header = "Имя", Text = draft.FirstName, MaxLength = 100 },
            "SoltedexFirstName");
        var secondName = Id(new TextBox { Header = "Отчество", Text = draft.SecondName, MaxLength = 100 },
            "SoltedexSecondName");
        // Необязательное поле. MinDate 1900 отсекает даты, которые всё равно не сохранить.
        var birth = Id(new CalendarDatePicker
        {
            Header = "Дата рождения",
            PlaceholderText = "Необязательно",
            Date = draft.Birth,
            MinDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero),
            MaxDate = DateTimeOffset.Now
        }, "SoltedexBirthDate");
        var email = Id(new TextBox { Header = "Электронная почта", Text = draft.Email, MaxLength = 250 },
            "SoltedexRegisterEmail");
        // Повтор пароля — защита от опечатки: пароль скрыт, второго шанса увидеть, что
        // вбито не то, у человека нет.
        var password = Id(new PasswordBox { Header = "Пароль", Password = draft.Password, PasswordRevealMode = PasswordRevealMode.Peek },
            "SoltedexRegisterPassword");
        var again = Id(new PasswordBox { Header = "Повторите пароль", Password = draft.PasswordAgain, PasswordRevealMode = PasswordRevealMode.Peek },
            "SoltedexRegisterPasswordAgain");
        var server = Id(new TextBox { Header = "Адрес сервера", Text = draft.Server, MaxLength = 500 },
            "SoltedexRegisterServer");
        var consent = Id(new CheckBox
        {
            // TextWrapping: иначе длинная строка согласия обрезается.
            Content = new TextBlock { Text = "Я соглашаюсь на обработку персональных данных", TextWrapping = TextWrapping.Wrap },
            IsChecked = draft.Consent
        }, "SoltedexConsent");
        var privacy = Id(new HyperlinkButton
        {
            Content = "Политика конфиденциальности", Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left
        }, "SoltedexPrivacy");

        // The error bar and the "sign in with this email" button start visible only when the draft
        // already carries a problem or the EmailTaken flag.
        var error = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false, IsOpen = draft.Problem != null, Message = draft.Problem ?? "" };
        var taken = Id(new Button { Content = "Войти с этим email", HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = draft.EmailTaken ? Visibility.Visible : Visibility.Collapsed },
            "SoltedexEmailTaken");
        var back = Id(new Button { Content = "Уже есть аккаунт? Войти", HorizontalAlignment = HorizontalAlignment.Stretch },
            "SoltedexHaveAccount");

        var panel = new StackPanel { Spacing = 12, MinWidth = 320, MaxWidth = 420 };
        panel.Children.Add(Text("По этим данным будут созданы карточка контакта и учётная запись."));
        panel.Children.Add(lastName);
        panel.Children.Add(firstName);
        panel.Children.Add(secondName);
        panel.Children.Add(birth);
        panel.Children.Add(Text("Необязательно. Поможет найти вас, если вы уже есть в базе Soltedex."));
        panel.Children.Add(email);
        panel.Children.Add(password);
        panel.Children.Add(Text("Не менее 8 символов"));
        panel.Children.Add(again);
        panel.Children.Add(server);
        panel.Children.Add(consent);
        panel.Children.Add(privacy);
        panel.Children.Add(error);
        panel.Children.Add(taken);
        panel.Children.Add(back);

        // The tall form is wrapped in Scroll so it fits inside the dialog.
        var dialog = Dialog(page, "Регистрация в Soltedex", Scroll(panel), "Зарегистрироваться");
        var next = AccountScreen.Close;
        var alive = true;

        dialog.Closed += (_, _) => alive = false;
        privacy.Click += async (_, _) =>
        {
            // The privacy address is the server text plus "/privacy". If the result is not an
            // absolute URI, for example a server typed without a scheme, the click does nothing.
            if (Uri.TryCreate(draft.Server + "/privacy", UriKind.Absolute, out var uri))
                await Windows.System.Launcher.LaunchUriAsync(uri);
        };
        // Both buttons go to sign-in, and the email written to the draft below then fills the
        // sign-in form.
        back.Click += (_, _) => { next = AccountScreen.SignIn; dialog.Hide(); };
        taken.Click += (_, _) => { next = AccountScreen.SignIn; dialog.Hide(); };
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral keeps the dialog open while the registration call runs; a failure
            // cancels the close, so the form keeps its input and shows the error.
            var deferral = args.GetDeferral();
            try
            {
                // This check throws inside the try so the message reaches the error bar through
                // the same catch as server errors. The 8-character minimum shown on the form is
                // not checked here.
                if (password.Password != again.Password || consent.IsChecked != true)
                    throw new ArgumentException("Повторите пароль и подтвердите согласие на обработку данных.");
                // The client is disposed as soon as the registration call returns or fails.
                using var client = new SoltedexClient();
                await client.RegisterAsync(server.Text ?? "", email.Text ?? "", password.Password,
                    lastName.Text ?? "", firstName.Text ?? "", secondName.Text, BirthText(birth.Date));
                // On success the password is cleared and the dialog closes as Primary, and since
                // next is still Close the method ends the flow.
                password.Password = "";
                alive = false;
            }
            catch (Exception e)
            {
                // Cancelling the close keeps every field as typed so the user can correct it and
                // try again.
                args.Cancel = true;
                error.Message = e.Message;
                error.IsOpen = true;
                // An email already in use offers signing in with it.
                taken.Visibility = e is SoltedexException { Status: 409 } ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { deferral.Complete(); }
        };

        try
        {
            // ShowAsync itself can throw, for example while another dialog is open. The error then
            // goes to the page notification and the draft is left unchanged.
            await dialog.ShowAsync();
        }
        catch (Exception e)
        {
            alive = false;
            page.Vm.Notify(e.Message, true);
            return AccountScreen.Close;
        }
        // What was typed goes back into the draft on every exit path, so the next screen opens
        // with it.
        draft.LastName = lastName.Text ?? "";
        draft.FirstName = firstName.Text ?? "";
        draft.SecondName = secondName.Text ?? "";
        draft.Birth = birth.Date;
        draft.Email = email.Text ?? "";
        draft.Server = server.Text ?? "";
        draft.Consent = consent.IsChecked == true;
        // Close returns at once, and only a switch to sign-in yields first so the next dialog
        // opens after this one has fully closed.
        if (next is AccountScreen.Close) return AccountScreen.Close;
        await Task.Yield();
        return next;
    }

    public static async Task ConfirmSignOutAsync(MainPage page)
    {
        var dialog = Dialog(page, "Выйти из Soltedex?",
            Text("Данные аккаунта перестанут показываться в приложении. Серверные запросы продолжат выполняться. Для остановки приостановите их в разделе «Запросы»."),
            "Выйти");
        // Only the Primary button signs out, and Cancel or Esc leave the account signed in.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await page.Vm.SignOutAsync();
    }
}
