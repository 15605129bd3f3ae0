/*
 * Keeps the dialog's selected-court list in step with the draft, runs paged court searches (remote
 * when connected, over the local reference list otherwise), debounces typed queries, loads saved
 * court sets, and loads a stored regional selection back into the editor. The async methods share
 * two guards before they write to controls. Alive() ties them to the dialog token and Same(). The
 * queryVersion counter lets only the newest search or debounce publish results. Refresh holds the
 * changing flag true for its whole rebuild, including the portal checkbox writes.
 */
using System.Text.Json;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using CaseTracker.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>
    /// The court picker's search, selected list, regional selections and saved sets.
    /// Every async continuation checks Alive() before
    /// touching controls, because the dialog is only valid for the account scope and connection
    /// state captured when it opened.
    /// </summary>
    private sealed partial class CourtSelectionDialog
    {
        /// <summary>
        /// Cancellation is tested first, so Same() is not evaluated once the token is cancelled.
        /// </summary>
        private bool Alive() => !token.IsCancellationRequested && Same();

        /// <summary>
        /// The viewport follows the page height less 240, bounded to 300..560: a 700 page gives
        /// 460, a 400 page gives 300, and a 1000 page gives 560.
        /// </summary>
        void Resize(object sender, SizeChangedEventArgs e) => viewport.MaxHeight = Math.Clamp(page.ActualHeight - 240, 300, 560);

        private void PageSizeChanged(object sender, SizeChangedEventArgs e) => Resize(sender, e);

        void ClearRegion()
        {
            // A null editingRegion, together with the add caption set below, puts the editor back
            // in add mode. The region inputs are re-enabled because EditRegion disables them for
            // an all-regions selection.
            editingRegion = null;
            regionalTitle.Text = "";
            regions.Text = "";
            allRegions.IsChecked = false;
            parentCourt.Text = "";
            regionalTypes.SelectedItems.Clear();
            exclusions.Text = "";
            regions.IsEnabled = regionSearch.IsEnabled = parentCourt.IsEnabled = true;
            applyRegion.Content = "Добавить выборку";
        }

        private void ResetRegion() => ClearRegion();

        private void EditRegion(CourtSetItem item)
        {
            // Selection is read as a JSON object with optional parent_code, regions and
            // all_regions keys, and every read re-checks ValueKind, so a missing or non-object
            // selection leaves that field empty. Region entries are joined through ToString, so
            // [12, 34] shows as "12, 34". all_regions counts only when it is literally true, and
            // then the region inputs are disabled.
            editingRegion = item; regionalTitle.Text = item.Title ?? ""; exclusions.Text = string.Join(", ", item.Exclude); var selectionValue = item.Selection; parentCourt.Text = selectionValue is { ValueKind: JsonValueKind.Object } selectionElement && selectionElement.TryGetProperty("parent_code", out var parentCode) ? parentCode.GetString() ?? "" : ""; regions.Text = selectionValue is { ValueKind: JsonValueKind.Object } selectionDetails && selectionDetails.TryGetProperty("regions", out var stored) ? string.Join(", ", stored.EnumerateArray().Select(c => c.ToString())) : ""; allRegions.IsChecked = selectionValue is { ValueKind: JsonValueKind.Object } checkedSelection && checkedSelection.TryGetProperty("all_regions", out var checkedFlag) && checkedFlag.ValueKind == JsonValueKind.True; regions.IsEnabled = regionSearch.IsEnabled = parentCourt.IsEnabled = !allRegions.IsChecked.GetValueOrDefault();
            // A stored type code with no matching list item gets a new item tagged with that code,
            // so the list shows every type the saved selection holds. The editor then switches to
            // tab index 3.
            regionalTypes.SelectedItems.Clear(); string[] selectedTypes = selectionValue is { ValueKind: JsonValueKind.Object } typeSelection && typeSelection.TryGetProperty("types", out var storedTypes) ? storedTypes.EnumerateArray().Select(t => t.GetString() ?? "").ToArray() : []; foreach (var code in selectedTypes) { var existing = regionalTypes.Items.OfType<ListViewItem>().FirstOrDefault(t => (string)t.Tag == code); if (existing is null) { existing = Id(new ListViewItem { Content = code, Tag = code }, "CourtRegionType-" + code, null); regionalTypes.Items.Add(existing); } regionalTypes.SelectedItems.Add(existing); } applyRegion.Content = "Сохранить выборку"; tabs.SelectedIndex = 3;
        }

        void Refresh()
        {
            changing = true;
            try
            {
                // version is bumped on every rebuild. The plan status and plan panel are cleared
                // because the selection they described has changed. The selected list is hidden
                // when the draft is empty.
                version++; planStatus.Text = ""; planPanel.Visibility = Visibility.Collapsed; selected.Items.Clear(); selected.Visibility = draft.Items.Any() ? Visibility.Visible : Visibility.Collapsed; count.Text = $"Выбрано элементов: {draft.Items.Count}";
                foreach (var item in draft.Items)
                {
                    var row = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch }; row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    var label = Text(item.DisplayName + (item.Court?.Code is { Length: > 0 } courtCode ? " · " + courtCode : ""));
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                    // The edit button appears only for selection items and only when features
                    // reports CourtSets as true; a null features hides it.
                    if (item.Kind == "selection" && features?.CourtSets == true)
                    {
                        var edit = Id(new Button { Content = new SymbolIcon(Symbol.Edit) }, "CourtEdit-" + item.Id, "Изменить выборку " + item.DisplayName);
                        // Each lambda captures its own item, so the handlers stay bound to the row
                        // they were built for.
                        edit.Click += (_, _) => EditItem(item);
                        actions.Children.Add(edit);
                    }
                    var remove = Id(new Button { Content = new SymbolIcon(Symbol.Cancel) }, "CourtRemove-" + item.Id, "Убрать " + item.DisplayName);
                    remove.Click += (_, _) => RemoveItem(item); actions.Children.Add(remove);
                    row.Children.Add(label); Grid.SetColumn(actions, 1); row.Children.Add(actions); selected.Items.Add(Id(new ListViewItem { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch }, "CourtSelected-" + item.Id, item.DisplayName));
                }
                // Each portal checkbox is checked exactly when the draft holds a matching portal
                // item.
                foreach (var portal in portalBoxes) portal.Box.IsChecked = draft.Items.Any(i => IsPortal(i, portal.Id));
            }
            finally { changing = false; }
        }

        private void Render() => Refresh();

        private void Draw() => Refresh();

        async Task Search(bool append)
        {
            // Each search takes a new generation; any result that arrives after a newer generation
            // exists is dropped.
            var generation = ++queryVersion;
            string text = query.Text.Trim();
            // The field index is clamped, so no selection (-1) searches by name.
            string fieldKey = new[] { "name", "code", "address" }[Math.Clamp(field.SelectedIndex, 0, 2)];
            string typeKey = (type.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            string key = $"{text}|{fieldKey}|{typeKey}";
            // If the query, field or type changed, a "more" request restarts from offset 0 instead
            // of appending a page of a different query.
            if (key != searchKey) append = false;
            if (!append) { offset = 0; results.Items.Clear(); more.Visibility = Visibility.Collapsed; }
            // The offset is captured before the await, so the request uses the page boundary at
            // the moment of the call.
            int requested = offset;
            searchButton.IsEnabled = false;
            more.IsEnabled = false;
            searchStatus.Text = "Ищем суды…";
            try
            {
                IReadOnlyList<CourtSetCourt> courts;
                if (connected)
                {
                    var result = await vm.SearchCourtsPageAsync(text, fieldKey, typeKey, requested, token);
                    courts = result.Items;
                    // Stale or closed results return before offset and total are touched, so an
                    // older page cannot overwrite newer paging state.
                    if (generation != queryVersion || !Alive()) return;
                    offset = result.NextOffset;
                    total = result.Total;
                }
                else
                {
                    // Offline, the whole filtered local list arrives as one page, and setting
                    // offset to total hides the "more" button.
                    courts = CourtReferences.LocalCourts.Where(c => Matches(c, text)).ToList();
                    total = courts.Count;
                    offset = total;
                }
                if (!Alive() || generation != queryVersion)
                    return;
                // searchKey is recorded only after results are accepted, so a failed search does
                // not mark its query as the one to append to.
                searchKey = key;
                foreach (var court in courts)
                {
                    var address = court.Extra.GetValueOrDefault("address");
                    var card = new StackPanel { Spacing = 4 }; card.Children.Add(Text(court.Name + (court.Code is { Length: > 0 } code ? " · " + code : "") + (address.ValueKind == JsonValueKind.String ? "\n" + address.GetString() : "")));
                    // The button ID falls back from the code to the ExternalId to the court's
                    // position in the local list; IndexOf yields -1 for a court not in that list.
                    var add = Id(new Button { Content = "Добавить" }, "CourtAdd-" + (court.Code ?? court.ExternalId?.ToString() ?? CourtReferences.LocalCourts.ToList().IndexOf(court).ToString()), "Добавить " + court.Name);
                    add.Click += (_, _) => AddCourt(add, court);
                    card.Children.Add(add); results.Items.Add(new ListViewItem { Content = card });
                }
                // With offset 20 and total 57, the status reads 20 of 57 and "more" stays visible.
                more.Visibility = offset < total ? Visibility.Visible : Visibility.Collapsed;
                searchStatus.Text = total == 0 ? connected ? "Суды не найдены. Измените название, код, адрес или тип." : "В локальном списке совпадений нет. Для поиска других судов войдите в Soltedex." : "Показано " + offset + " из " + total + ". Добавьте нужные суды.";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (Alive() && generation == queryVersion)
                {
                    searchStatus.Text = "Поиск недоступен. " + error.Message;
                    more.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                // Only the current generation re-enables the buttons; a stale search leaves them
                // to the newer search that disabled them.
                if (Alive() && generation == queryVersion)
                {
                    searchButton.IsEnabled = true;
                    more.IsEnabled = true;
                }
            }
        }

        // Debounce: each keystroke takes a generation, and only the search whose 350 ms delay ends
        // without newer input runs.
        private async Task RunCourtInput()
        {
            // Typing also bumps queryVersion, so each keystroke invalidates any in-flight Search;
            // Search then takes a generation of its own.
            var generation = ++queryVersion;
            try
            {
                // For keystrokes at 0, 100 and 200 ms, the first two wake with stale generations,
                // and only the third searches, at 550 ms.
                await Task.Delay(350, token);
                if (Alive() && generation == queryVersion)
                    await Search(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        private Task LoadCatalogAsync(bool append) => Search(append);

        async Task LoadSavedAsync()
        {
            // The load button stays disabled during the load and returns only if features allows
            // saved sets.
            loadSets.IsEnabled = false;
            try
            {
                var items = await vm.GetSavedCourtSetsAsync(token);
                if (!Alive()) return;
                sets.Items.Clear();
                // The Tag carries the whole set object, so the list item can return the set it
                // shows.
                foreach (var set in items) sets.Items.Add(Id(new ListViewItem { Content = set.Title, Tag = set }, "CourtSavedSet-" + set.Id, null));
                setsStatus.Text = items.Count == 0 ? "Сохранённых наборов пока нет. Можно сохранить текущий выбор." : "Добавляется копия состава. Последующая правка запроса не изменит личный набор.";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error) { if (Alive()) setsStatus.Text = error.Message; }
            finally
            {
                if (Alive())
                    loadSets.IsEnabled = features?.SavedSets ?? false;
            }
        }

        private Task LoadSetsAsync() => LoadSavedAsync();
    }
}
