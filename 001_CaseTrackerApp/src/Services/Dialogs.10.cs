using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task ConfirmSignOutAsync(MainPage page)
    {
        var dialog = Dialog(page, "Выйти из Soltedex?",
            Text("Данные аккаунта перестанут показываться в приложении. Серверные запросы продолжат выполняться. Для остановки приостановите их в разделе «Запросы»."),
            "Выйти");
        // Any result other than Primary keeps the user signed in.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await page.Vm.SignOutAsync();
    }
}
