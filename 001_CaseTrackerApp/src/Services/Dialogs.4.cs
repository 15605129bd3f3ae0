/*
 * Handles the events of a court selection dialog and shows the Soltedex account dialog. The court
 * dialog edits a shared draft of court set items by adding courts, portals and saved sets. It can
 * also save the draft as a named set, preview its coverage, and check it before the dialog may
 * close. On opening it loads the server's features, then the court types, then the catalog. After
 * every await the handlers call Same() so that results for an account or connection that has since
 * changed are not shown. AccountAsync shows a summary for a signed-in, connected user, or else
 * steps through the sign-in screens until one returns Close.
 */
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;

namespace CaseTracker.App.Services;

/// <summary>Common ContentDialog helpers.</summary>
public static partial class Dialogs
{
    private sealed partial class CourtSelectionDialog
    {
        /// <summary>
        /// Merges the items of the selected saved set into the draft and redraws. If AddSaved
        /// throws ArgumentException, its message is shown in setsStatus instead.
        /// </summary>
        internal void AddSetClick(object sender, RoutedEventArgs e)
        {
            // A null selection and an item whose Tag is not a SavedCourtSet both return here.
            if (sets.SelectedItem is not ListViewItem { Tag: SavedCourtSet set })
            {
                return;
            }
            try
            {
                draft.AddSaved(set.Items);
                Render();
                setsStatus.Text = "Набор добавлен в выбранные суды.";
            }
            catch (ArgumentException exception)
            {
                setsStatus.Text = exception.Message;
            }
        }

        internal async void SaveSetClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the save is awaited, so a second click can't start a
            // parallel save.
            saveSet.IsEnabled = false;
            try
            {
                if (draft.Items.Count == 0)
                {
                    // An empty draft is reported by throwing, so the message reaches the general
                    // catch and appears in setsStatus like any server error.
                    throw new ArgumentException("Сначала выберите суды, портал или региональную выборку.");
                }
                await vm.SaveCourtSetAsync(
                    setTitle.Text,
                    draft.Items.Select(i => i.Copy()).ToList(),
                    token);
                // The account may have changed during the await, and then the reload would show
                // another account's sets.
                if (Same())
                {
                    await LoadSetsAsync();
                    setsStatus.Text = "Набор сохранён в Soltedex.";
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this dialog's own token ends silently. An
                // OperationCanceledException from another source goes to the general catch and is
                // shown.
                return;
            }
            catch (Exception exception)
            {
                if (Same())
                {
                    setsStatus.Text = exception.Message;
                }
            }
            finally
            {
                if (Same())
                {
                    // A null features value (never loaded, or loading failed) keeps the button
                    // disabled.
                    saveSet.IsEnabled = features?.SavedSets ?? false;
                }
            }
        }

        internal async void PreviewClick(object sender, RoutedEventArgs e)
        {
            // The selection version is captured before the await. If version differs when the
            // preview returns, the plan describes an older selection and is dropped.
            int selectionVersion = version;
            preview.IsEnabled = false;
            planPanel.Visibility = Visibility.Visible;
            planStatus.Text = "Проверяем охват…";
            try
            {
                var plan = await vm.PreviewCourtSetAsync(
                    draft.Items.Select(i => i.Copy()).ToList(),
                    kinds, instances, token);
                if (Same() && selectionVersion == version)
                {
                    // For example, Targets 3, Searches 6, TooMany false and no warnings give
                    // "Источников: 3, поисков: 6.". TooMany appends the limit hint, and each
                    // warning goes on its own line.
                    planStatus.Text =
                        $"Источников: {plan.Targets}, поисков: {plan.Searches}." +
                        (plan.TooMany
                            ? $" Превышен лимит {plan.MaxTargets}: сузьте выбор."
                            : "") +
                        (plan.Warnings.Count > 0
                            ? "\n" + string.Join("\n", plan.Warnings)
                            : "");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                if (Same() && selectionVersion == version)
                {
                    planStatus.Text = "Охват не подтверждён. " + exception.Message;
                }
            }
            finally
            {
                if (Same())
                {
                    // The preview button is re-enabled only when the server reported CourtSets
                    // support.
                    preview.IsEnabled = features?.CourtSets ?? false;
                }
            }
        }

        /// <summary>
        /// Setting e.Cancel keeps the dialog open. The checks run in order: account change first,
        /// then an empty draft, then size. 200 items pass and 201 are rejected.
        /// </summary>
        internal void PrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs e)
        {
            if (!Same())
            {
                status.Text = "Аккаунт изменился. Откройте выбор судов заново.";
                e.Cancel = true;
            }
            else if (draft.Items.Count == 0)
            {
                status.Text = "Выберите хотя бы один суд, портал или выборку.";
                e.Cancel = true;
            }
            else if (draft.Items.Count > 200)
            {
                status.Text = "В наборе судов не больше 200 элементов. Уберите лишние элементы.";
                e.Cancel = true;
            }
        }

        internal async void DialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs e)
        {
            // A disconnected dialog skips features and court types and goes straight to the
            // catalog load at the end.
            if (connected)
            {
                try
                {
                    // If this call fails, features stays as it was. The other handlers treat a
                    // null value as no support.
                    features = await vm.GetCourtSetFeaturesAsync(token);
                    if (!Same())
                    {
                        return;
                    }
                    status.Text = features.CourtSets
                        ? "Добавьте суды, порталы или выборки в общий список."
                        : "Этот сервер поддерживает только прежний каталог. Наборы и региональные выборки недоступны.";
                    preview.IsEnabled = applyRegion.IsEnabled = features.CourtSets;
                    // The saved-set buttons need both CourtSets and SavedSets.
                    loadSets.IsEnabled = useSet.IsEnabled = saveSet.IsEnabled =
                        features.CourtSets && features.SavedSets;
                    setsStatus.Text = features.SavedSets
                        ? "Нажмите «Обновить наборы»."
                        : "Сервер не поддерживает личные наборы.";
                    Render();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    if (Same())
                    {
                        status.Text = "Наборы и выборки недоступны. Каталог можно использовать отдельно. " + exception.Message;
                        setsStatus.Text = status.Text;
                    }
                }
                // Court types load in their own try block, so a failure to read features doesn't
                // prevent loading them.
                try
                {
                    types.AddRange(await vm.CourtTypesAsync(token));
                    if (!Same())
                    {
                        return;
                    }
                    // Each type's tag and label fill both the type combo box and the regional type
                    // list. The list items get the automation id "CourtRegionType-" plus the tag.
                    foreach ((string tagText, string label) in types)
                    {
                        type.Items.Add(new ComboBoxItem { Content = label, Tag = tagText });
                        regionalTypes.Items.Add(Id(new ListViewItem
                        {
                            Content = label,
                            Tag = tagText,
                        }, "CourtRegionType-" + tagText, null));
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    if (Same())
                    {
                        regionStatus.Text = "Типы судов недоступны. " + exception.Message;
                    }
                }
            }
            // The catalog loads whether or not the device is connected, as long as the account is
            // unchanged.
            if (Same())
            {
                await LoadCatalogAsync(false);
            }
        }

        internal void WatchSize(ContentDialog sender, ContentDialogOpenedEventArgs e)
        {
            // The size handler is attached when the dialog opens and detached in DialogClosed, so
            // the page doesn't keep calling into a closed dialog.
            page.SizeChanged += PageSizeChanged;
        }

        internal void DialogClosed(ContentDialog sender, ContentDialogClosedEventArgs e)
        {
            page.SizeChanged -= PageSizeChanged;
            // Cancelling lifetime on close lets any pending operation that observes it stop.
            lifetime.Cancel();
        }

        internal bool SameAccount()
        {
            // The account counts as changed if either the scope or the connected state differs
            // from the values stored in owner and connected.
            return owner == vm.Scope && connected == vm.IsConnected;
        }

        private bool Same() => SameAccount();

        internal void EditItem(CourtSetItem item)
        {
            EditRegion(item);
        }

        internal void RemoveItem(CourtSetItem item)
        {
            // If the removed item is the one open in the region editor, found by reference rather
            // than by equality, the editor is reset so it doesn't keep editing a detached item.
            draft.Items.Remove(item);
            if (ReferenceEquals(editingRegion, item))
            {
                ResetRegion();
            }
            Render();
        }

        internal static bool IsPortal(CourtSetItem item, string portal) =>
            item.Kind == "portal" && item.Portal == portal;

        internal void PortalChanged((CheckBox Box, string Portal) p)
        {
            // While changing is set, checkbox updates don't modify the draft.
            if (changing)
            {
                return;
            }
            // An indeterminate (null) IsChecked counts as unchecked and removes the portal.
            if (p.Box.IsChecked.GetValueOrDefault())
            {
                try
                {
                    draft.Add(new CourtSetItem
                    {
                        Kind = "portal",
                        Portal = p.Portal,
                    }, true);
                }
                catch (ArgumentException exception)
                {
                    status.Text = exception.Message;
                }
            }
            else
            {
                // RemoveAll drops every item for this portal, including duplicates.
                draft.Items.RemoveAll(i => IsPortal(i, p.Portal));
            }
            Render();
        }

        /// <summary>
        /// Folds ё to е on both sides and compares ordinally, ignoring case. For example, the name
        /// "Ёлкинский" matches the search text "елк".
        /// </summary>
        internal static bool Matches(CourtSetCourt court, string text) =>
            court.Name.Replace('ё', 'е').Replace('Ё', 'Е')
                .Contains(text.Replace('ё', 'е').Replace('Ё', 'Е'), StringComparison.OrdinalIgnoreCase);

        internal void AddCourt(Button add, CourtSetCourt court)
        {
            try
            {
                // Add returns false when the court is already in the draft. The button then reads
                // "Уже в наборе" and the draft is unchanged.
                bool added = draft.Add(new CourtSetItem { Court = court }, true);
                Render();
                add.Content = added ? "Добавлен" : "Уже в наборе";
                // The accessible name joins the button's new text with the court name, so a screen
                // reader can tell one add button from another.
                AutomationProperties.SetName(add, add.Content?.ToString() + " " + court.Name);
            }
            catch (ArgumentException exception)
            {
                status.Text = exception.Message;
            }
        }
    }

    /// <summary>Shows the Soltedex account and top-up guidance.</summary>
    public static async Task AccountAsync(MainPage page)
    {
        // A connected user who doesn't need to sign in gets the summary dialog. Everyone else
        // enters the sign-in flow below.
        if (page.Vm.IsConnected && !page.Vm.SoltedexSignInRequired)
        {
            // Refresh the authoritative wallet and plan when the dialog
            // opens, otherwise a stale event-time billing status misleads.
            await page.Vm.RefreshBillingAsync(default);
            StackPanel panel = new()
            {
                Spacing = 12,
                MaxWidth = 460,
            };
            panel.Children.Add(Text(page.Vm.AccountLabel + "\n" +
                page.Vm.AccessCaption + "\n\n" + page.Vm.BillingCaption));
            panel.Children.Add(TopUp(page, "AccountDialogTopUp"));
            panel.Children.Add(Text("Дела, запросы и история принадлежат этому аккаунту. Локальные проверки бесплатны. Только серверные обходы расходуют лимит тарифа, затем средства со счёта. Пополнение доступно на сайте Soltedex."));
            ContentDialog dialog = Dialog(page, "Soltedex", panel, "Понятно", "Закрыть");
            dialog.SecondaryButtonText = "Выйти";
            // Only the secondary "Выйти" button signs out. The primary and close buttons just
            // dismiss the dialog.
            if (await dialog.ShowAsync() == ContentDialogResult.Secondary)
            {
                await page.Vm.SignOutAsync();
            }
            return;
        }
        // The draft is created once and shared by all account screens, so values entered on one
        // screen are still there on the next.
        AccountDraft draft = new()
        {
            Server = page.Vm.SoltedexServer,
        };
        try
        {
            // Each screen returns the next screen to show. The loop ends on Close, and any
            // unrecognised value also maps to Close.
            AccountScreen next = AccountScreen.SignIn;
            while (next != AccountScreen.Close)
                next = next switch
                {
                    AccountScreen.SignIn => await ShowSignIn(page, draft),
                    AccountScreen.Register => await Register(page, draft),
                    AccountScreen.Confirm => await Confirm(page, draft),
                    AccountScreen.PasswordSent => await ShowPasswordSent(page, draft),
                    _ => AccountScreen.Close,
                };
        }
        finally
        {
            // Both password fields are cleared even when a screen throws, so the draft doesn't
            // keep them after the flow ends.
            draft.Password = "";
            draft.PasswordAgain = "";
        }
    }
}
