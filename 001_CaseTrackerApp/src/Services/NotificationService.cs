/*
 * Shows Windows app notifications for case changes and turns a click on one into opening that
 * case's card. Register subscribes once and also handles a launch that came from a notification.
 * Clicks reach Handle, which moves to the UI thread. There it either opens the card or parks the
 * request in _pending until Attach supplies the page.
 */
using CaseTracker.Core;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.Foundation;

namespace CaseTracker.App.Services;

public static class NotificationService
{
    private static bool _registered;
    private static MainPage? _page;
    /// <summary>
    /// Holds only the latest click that arrived before a page was attached, and a newer click
    /// replaces an older one.
    /// </summary>
    private static (Guid Id, string Scope)? _pending;

    public static string? Register()
    {
        if (_registered || App.IsTestProfile) return null;
        try
        {
            AppNotificationManager.Default.NotificationInvoked += Invoked;
            AppNotificationManager.Default.Register();
            _registered = true;
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (activation.Kind == ExtendedActivationKind.AppNotification
                && activation.Data is AppNotificationActivatedEventArgs args) Handle(args);
            return null;
        }
        catch (Exception)
        {
            // Unsubscribes on failure, so a later Register call does not attach the handler twice.
            AppNotificationManager.Default.NotificationInvoked -= Invoked;
            return "Windows не разрешила зарегистрировать уведомления. Данные и проверки доступны.";
        }
    }

    public static void Attach(MainPage page)
    {
        _page = page;
        if (_pending is { } pending) { _pending = null; page.OpenCard(pending.Id, pending.Scope); }
    }
    private static void Invoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args) => Handle(args);
    private static void Handle(AppNotificationActivatedEventArgs args)
    {
        // Notifications lacking a parsable case GUID or a scope argument are ignored.
        if (!args.Arguments.TryGetValue("case", out var value) || !Guid.TryParse(value, out var id)
            || !args.Arguments.TryGetValue("scope", out var scope)) return;
        App.MainWindow.DispatcherQueue.TryEnqueue(() =>
        {
            if (_page is null) _pending = (id, scope); else _page.OpenCard(id, scope);
            App.MainWindow.Activate();
        });
    }

    public static void Show(CaseChange change)
    {
        // Changes without a case id are never shown, because a click needs the id to open a card.
        // Show failures are swallowed.
        if (!_registered || change.CaseId is not { } id || App.IsTestProfile) return;
        try
        {
            var notification = new AppNotificationBuilder()
                .AddArgument("case", id.ToString()).AddArgument("scope", change.Scope)
                .AddText(change.Title).AddText(change.Description).BuildNotification();
            notification.Expiration = DateTimeOffset.UtcNow.AddDays(7);
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception) { }
    }
}
