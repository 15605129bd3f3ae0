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
    /// Builds and shows the court-set dialog. Every async continuation checks Alive() before
    /// touching controls, because the dialog is only valid for the account scope and connection
    /// state captured when it opened.
    /// </summary>
    public static async Task AddCourtBatchAsync(AppViewModel vm, XamlRoot root, CancellationToken token)
    {
        // Snapshot of scope and connection; Alive() compares against these, so switching account
        // or connectivity silently turns every pending result into a no-op.
        string owner = vm.Scope;
        bool connected = vm.IsConnected;
        var page = (MainPage)root.Content;
        var viewport = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(18, 14, 22, 14), MaxHeight = 560 };
        // Keeps the scrollable area within the page: a 900-pixel-high page gives 660, clamped to
        // 560; a 500-pixel page gives 260, raised to the 300 floor.
        void Resize(object sender, SizeChangedEventArgs e) => viewport.MaxHeight = Math.Clamp(page.ActualHeight - 240, 300, 560);
        bool Alive() => !token.IsCancellationRequested && owner == vm.Scope && connected == vm.IsConnected;
        // Offline mode uses the fixed local preview feature set instead of asking the server, so
        // features is only null when the server returns null.
        CourtSetFeatures? features = connected ? await vm.GetCourtSetFeaturesAsync(token) : CourtSetFeatures.LocalPreview;
        // Linked source so coverage checks are also cancelled when the dialog closes, not only
        // when the outer token is cancelled.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        page.SizeChanged += Resize;

        // The offline type list differs from the online one because local search only covers the
        // courts available without signing in.
        List<(string code, string name)> types = connected
            ? new() { ("MagistrateCourt", "Мировые суды"), ("CommonJurisdictionCourt", "Суды общей юрисдикции"), ("MilitaryCourt", "Военные суды"), ("ArbitrationCourt", "Арбитражные суды") }
            : new() { ("MagistrateCourt", "Мировые суды"), ("MoscowUniversalDistrictCourt", "Районные суды Москвы"), ("MoscowUniversalDistrictMagistrateCourt", "Мировые суды Москвы") };
        // Comma-joined codes of the visible types; the coverage check is limited to these kinds.
        string kinds = string.Join(",", types.Select(t => t.code));

        CourtSetItem? editingRegion = null;
        var regionalTitle = new TextBox { Header = "Название" };
        var regions = new TextBox { Header = "Коды регионов" };
        var allRegions = new CheckBox { Content = "Все регионы" };
        var exclusions = new TextBox { Header = "Исключения" };
        var parentCourt = new TextBox { Header = "Вышестоящий суд" };
        var regionSearch = new AutoSuggestBox { PlaceholderText = "Найти регион" };
        var regionalTypes = new ListView { SelectionMode = ListViewSelectionMode.Multiple };
        foreach (var kind in types) regionalTypes.Items.Add(Id(new ListViewItem { Content = kind.name, Tag = kind.code }, "CourtRegionType-" + kind.code, null));
        var applyRegion = new Button { Content = "Добавить выборку" };
        var clearRegion = new Button { Content = "Очистить" };
        var regionStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .72 };
        var tabs = new Pivot();

        // Set while Refresh rebuilds the lists, so handlers can tell programmatic changes from
        // user changes.
        var changing = false;
        // Bumped on every Refresh; a coverage result is shown only if the version is unchanged
        // since the check started, so edits made meanwhile discard it.
        var version = 0;
        var planStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .78 };
        var planPanel = new ScrollViewer { Visibility = Visibility.Collapsed, MaxHeight = 300, Padding = new Thickness(12), Content = planStatus };
        var selected = new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 220 };
        var draft = new CourtSelection();
        var count = new TextBlock { Opacity = .72 };
        var portalPanel = new StackPanel { Spacing = 4 };
        // Offline, only the "moscow" portal is offered.
        var portalBoxes = DictionariesModel.CourtSetPortals.Where(p => connected || p.Key == "moscow").Select(p => { var box = new CheckBox { Content = p.Value, Tag = p.Key }; portalPanel.Children.Add(Id(box, "CourtPortal-" + p.Key, p.Value)); return (box, p.Key); }).ToList();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // queryVersion orders overlapping searches and debounces; offset/total drive paging;
        // searchKey is the query of the page currently listed.
        int queryVersion = 0, offset = 0, total = 0; string searchKey = "";
        var query = new AutoSuggestBox { PlaceholderText = "Название, код или адрес суда" };
        var field = new ComboBox { ItemsSource = new[] { "Название", "Код", "Адрес" }, SelectedIndex = 0 };
        var type = new ComboBox();
        type.Items.Add(new ComboBoxItem { Content = "Все типы", Tag = "" });
        foreach (var kind in types) type.Items.Add(new ComboBoxItem { Content = kind.name, Tag = kind.code });
        type.SelectedIndex = 0;
        var results = new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 320 };
        var searchStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .72 };
        var more = Id(new Button { Content = "Показать ещё", Visibility = Visibility.Collapsed }, "CourtMore", null);
        var searchButton = Id(new Button { Content = "Найти", MinWidth = 142 }, "CourtSearchAction", null);

        var loadSets = new Button { Content = "Загрузить наборы", IsEnabled = features?.SavedSets ?? false };
        var sets = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 220 };
        var setsStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .72 };
        var setTitle = new TextBox { PlaceholderText = "Название набора" };
        var saveSet = new Button { Content = "Сохранить набор" };
        var useSet = new Button { Content = "Использовать набор" };
        var preview = new Button { Content = "Проверить охват" };
        // Last coverage result, reused by save and apply; it is not cleared on Refresh, so it can
        // describe an older draft.
        JsonElement? instances = null;

        void ClearRegion()
        {
            editingRegion = null; regionalTitle.Text = ""; regions.Text = ""; allRegions.IsChecked = false; exclusions.Text = ""; parentCourt.Text = ""; regions.IsEnabled = regionSearch.IsEnabled = parentCourt.IsEnabled = true;
            regionalTypes.SelectedItems.Clear(); applyRegion.Content = "Добавить выборку";
        }
        // Rebuilds the selected list and portal checkboxes from draft; it also invalidates any
        // coverage result that has been shown.
        void Refresh()
        {
            changing = true;
            try
            {
                version++; planStatus.Text = ""; planPanel.Visibility = Visibility.Collapsed; selected.Items.Clear(); selected.Visibility = draft.Items.Any() ? Visibility.Visible : Visibility.Collapsed; count.Text = $"Выбрано элементов: {draft.Items.Count}";
                foreach (var item in draft.Items)
                {
                    var row = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch }; row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    var label = Text(item.DisplayName + (item.Court?.Code is { Length: > 0 } courtCode ? " · " + courtCode : ""));
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                    // Only regional selections are editable, and only when the server supports
                    // court sets.
                    if (item.Kind == "selection" && features?.CourtSets == true)
                    {
                        var edit = Id(new Button { Content = new SymbolIcon(Symbol.Edit) }, "CourtEdit-" + item.Id, "Изменить выборку " + item.DisplayName);
                        // Loads the stored selection JSON back into the form; each property is
                        // read only when the selection is a JSON object, so a missing or
                        // non-object value leaves the field empty.
                        edit.Click += (_, _) => { editingRegion = item; regionalTitle.Text = item.Title ?? ""; exclusions.Text = string.Join(", ", item.Exclude); var selectionValue = item.Selection; parentCourt.Text = selectionValue is { ValueKind: JsonValueKind.Object } selectionElement && selectionElement.TryGetProperty("parent_code", out var parentCode) ? parentCode.GetString() ?? "" : ""; regions.Text = selectionValue is { ValueKind: JsonValueKind.Object } selectionDetails && selectionDetails.TryGetProperty("regions", out var stored) ? string.Join(", ", stored.EnumerateArray().Select(c => c.ToString())) : ""; allRegions.IsChecked = selectionValue is { ValueKind: JsonValueKind.Object } checkedSelection && checkedSelection.TryGetProperty("all_regions", out var checkedFlag) && checkedFlag.ValueKind == JsonValueKind.True; regions.IsEnabled = regionSearch.IsEnabled = parentCourt.IsEnabled = !allRegions.IsChecked.GetValueOrDefault();
                            // A stored type code that is not in the current list (for example, one
                            // saved online and opened offline) gets a temporary entry, so it is
                            // kept when the selection is saved again. Then the dialog switches to
                            // the selection tab, index 3.
                            regionalTypes.SelectedItems.Clear(); string[] selectedTypes = selectionValue is { ValueKind: JsonValueKind.Object } typeSelection && typeSelection.TryGetProperty("types", out var storedTypes) ? storedTypes.EnumerateArray().Select(t => t.GetString() ?? "").ToArray() : []; foreach (var code in selectedTypes) { var existing = regionalTypes.Items.OfType<ListViewItem>().FirstOrDefault(t => (string)t.Tag == code); if (existing is null) { existing = Id(new ListViewItem { Content = code, Tag = code }, "CourtRegionType-" + code, null); regionalTypes.Items.Add(existing); } regionalTypes.SelectedItems.Add(existing); } applyRegion.Content = "Сохранить выборку"; tabs.SelectedIndex = 3; };
                        actions.Children.Add(edit);
                    }
                    var remove = Id(new Button { Content = new SymbolIcon(Symbol.Cancel) }, "CourtRemove-" + item.Id, "Убрать " + item.DisplayName);
                    remove.Click += (_, _) => { draft.Remove(item); Refresh(); }; actions.Children.Add(remove);
                    row.Children.Add(label); Grid.SetColumn(actions, 1); row.Children.Add(actions); selected.Items.Add(Id(new ListViewItem { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch }, "CourtSelected-" + item.Id, item.DisplayName));
                }
                // Portal boxes mirror draft contents; changing guards their handlers against this
                // write.
                foreach (var portal in portalBoxes) portal.box.IsChecked = draft.Items.Any(i => i.Portal == portal.Key);
            }
            finally { changing = false; }
        }
        // Runs a search; append loads the next page of the same query. Each call takes a new
        // generation, and results from a superseded call are dropped.
        async Task Search(bool append)
        {
            var generation = ++queryVersion;
            string text = query.Text.Trim();
            string fieldKey = new[] { "name", "code", "address" }[Math.Clamp(field.SelectedIndex, 0, 2)];
            string typeKey = (type.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            string key = $"{text}|{fieldKey}|{typeKey}";
            // A changed text, field or type forces a fresh first page, even when "Показать ещё"
            // was pressed.
            if (key != searchKey) append = false;
            if (!append) { offset = 0; results.Items.Clear(); more.Visibility = Visibility.Collapsed; }
            // Offset captured before awaiting, because a concurrent call may reset the shared
            // offset.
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
                    // Checked before updating offset/total, so a stale page cannot move the paging
                    // state.
                    if (generation != queryVersion || !Alive()) return;
                    offset = result.NextOffset;
                    total = result.Total;
                }
                else
                {
                    // Local search returns every match at once; setting offset to total hides the
                    // more button.
                    courts = CourtReferences.LocalCourts.Where(c => c.Matches(text)).ToList();
                    total = courts.Count;
                    offset = total;
                }
                if (!Alive() || generation != queryVersion)
                    return;
                searchKey = key;
                foreach (var court in courts)
                {
                    var address = court.Extra.GetValueOrDefault("address");
                    var card = new StackPanel { Spacing = 4 }; card.Children.Add(Text(court.Name + (court.Code is { Length: > 0 } code ? " · " + code : "") + (address.ValueKind == JsonValueKind.String ? "\n" + address.GetString() : "")));
                    // Automation id falls back from code to external id to the court's position in
                    // the local list.
                    var add = Id(new Button { Content = "Добавить" }, "CourtAdd-" + (court.Code ?? court.ExternalId?.ToString() ?? CourtReferences.LocalCourts.ToList().IndexOf(court).ToString()), "Добавить " + court.Name);
                    // The button is disabled after one add, to avoid duplicate draft entries from
                    // the same card.
                    add.Click += (_, _) => { draft.Add(new CourtSetItem(court.Code, court.Name, connected ? court.SupportLevel : null, court.Source, null, court.Extra)); add.IsEnabled = false; Refresh(); };
                    card.Children.Add(add); results.Items.Add(new ListViewItem { Content = card });
                }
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
                // Buttons are re-enabled only by the latest live search, so an older call
                // finishing cannot unlock them mid-request.
                if (Alive() && generation == queryVersion)
                {
                    searchButton.IsEnabled = true;
                    more.IsEnabled = true;
                }
            }
        }
        async Task LoadSavedAsync()
        {
            loadSets.IsEnabled = false;
            try
            {
                var items = await vm.GetSavedCourtSetsAsync(token);
                if (!Alive()) return;
                sets.Items.Clear();
                foreach (var set in items) sets.Items.Add(Id(new ListViewItem { Content = set.Title, Tag = set }, "CourtSavedSet-" + set.Id, null));
                setsStatus.Text = items.Count == 0 ? "Сохранённых наборов пока нет. Можно сохранить текущий выбор." : "Добавляется копия состава. Последующая правка запроса не изменит личный набор.";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error) { if (Alive()) setsStatus.Text = error.Message; }
            finally
            {
                // Restores the button according to the feature flag rather than simply enabling
                // it.
                if (Alive())
                    loadSets.IsEnabled = features?.SavedSets ?? false;
            }
        }

        searchButton.Click += async (_, _) => await Search(false);
        more.Click += async (_, _) => await Search(true);
        query.QuerySubmitted += async (_, _) => await Search(false);
        // Debounce: each keystroke takes a generation, and only the search whose 350 ms delay ends
        // without newer input runs. Programmatic text changes are ignored.
        query.TextChanged += async (_, e) =>
        {
            if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
                return;
            var generation = ++queryVersion;
            try
            {
                await Task.Delay(350, token);
                if (Alive() && generation == queryVersion)
                    await Search(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        };
        regionSearch.TextChanged += (_, e) =>
        {
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                regionSearch.ItemsSource = CourtReferences.Regions.Where(r => r.Matches(regionSearch.Text)).Take(12).Select(r => r.ToString()).ToList();
        };
        regionSearch.SuggestionChosen += (_, e) =>
        {
            // Suggestions are matched back by display string; First throws if no region has that
            // string.
            var region = CourtReferences.Regions.First(r => r.ToString() == (string)e.SelectedItem);
            // Appends the chosen code to the typed list without duplicates.
            regions.Text = string.Join(", ", CourtSelection.Codes(regions.Text).Append(region.Code).Distinct());
            regionSearch.Text = "";
            if (regionalTitle.Text.Length == 0) regionalTitle.Text = region.Name;
        };
        // Selecting all regions disables the region and parent-court inputs and clears the parent
        // court, so they cannot narrow it.
        allRegions.Click += (_, _) => { regions.IsEnabled = regionSearch.IsEnabled = parentCourt.IsEnabled = !allRegions.IsChecked.GetValueOrDefault(); if (allRegions.IsChecked.GetValueOrDefault()) parentCourt.Text = ""; };
        applyRegion.Click += (_, _) =>
        {
            // Regional validates input and throws ArgumentException, whose message is shown to the
            // user. In edit mode it replaces the item in place, keeping its position.
            try { var value = CourtSelection.Regional(regionalTitle.Text, regions.Text, regionalTypes.SelectedItems.OfType<ListViewItem>().Select(t => (string)t.Tag), allRegions.IsChecked.GetValueOrDefault(), exclusions.Text, editingRegion, parentCourt.Text); if (editingRegion is null) draft.Add(value, true); else draft.Items[draft.Items.IndexOf(editingRegion)] = value; ClearRegion(); Refresh(); regionStatus.Text = "Выборка добавлена. Проверьте её охват перед запуском."; }
            catch (ArgumentException error) { regionStatus.Text = error.Message; }
        };
        clearRegion.Click += (_, _) => ClearRegion();
        loadSets.Click += async (_, _) => await LoadSavedAsync();
        preview.Click += async (_, _) =>
        {
            int requested = version;
            preview.IsEnabled = false;
            planStatus.Text = "Проверяем охват…";
            planPanel.Visibility = Visibility.Visible;
            try
            {
                instances = await vm.GetCourtSetInstancesAsync(draft, kinds, lifetime.Token);
                if (!Alive() || requested != version) return;
                planStatus.Text = instances is { ValueKind: JsonValueKind.Array } found ? $"Судов в выборке: {found.GetArrayLength()}" : "Состав выборки проверен.";
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception error) { if (Alive() && requested == version) planStatus.Text = error.Message; }
            finally
            {
                if (Alive()) preview.IsEnabled = true;
            }
        };
        // Replaces the whole draft with a copy of the saved set, and clears the selection so the
        // same set can be chosen again.
        useSet.Click += (_, _) =>
        {
            if (sets.SelectedItem is not ListViewItem item || item.Tag is not SavedCourtSet saved) return;
            draft.ReplaceWith(saved.Selection);
            Refresh();
            sets.SelectedItem = null;
        };
        saveSet.Click += async (_, _) =>
        {
            saveSet.IsEnabled = false;
            try
            {
                // Saves together with the last coverage result, if any.
                await vm.SaveCourtSetAsync(setTitle.Text, draft, instances);
                setTitle.Text = ""; await LoadSavedAsync();
            }
            catch (Exception error) { setsStatus.Text = error.Message; }
            finally
            {
                saveSet.IsEnabled = true;
            }
        };

        static StackPanel Stack(params UIElement[] children) { var panel = new StackPanel { Spacing = 8 }; foreach (var child in children) panel.Children.Add(child); return panel; }
        tabs.Items.Add(new PivotItem { Header = "Поиск", Content = Stack(query, field, type, searchButton, results, searchStatus, more) });
        tabs.Items.Add(new PivotItem { Header = "Порталы", Content = portalPanel });
        tabs.Items.Add(new PivotItem { Header = "Выбрано", Content = Stack(count, selected, preview, planPanel, status) });
        tabs.Items.Add(new PivotItem { Header = "Выборка", Content = Stack(regionalTitle, regionSearch, regions, parentCourt, allRegions, regionalTypes, exclusions, applyRegion, clearRegion, regionStatus) });
        tabs.Items.Add(new PivotItem { Header = "Наборы", Content = Stack(loadSets, sets, useSet, setTitle, saveSet, setsStatus) });
        viewport.Content = tabs;
        Refresh();

        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = "Добавить суды", Content = viewport, PrimaryButtonText = "Добавить", DefaultButton = ContentDialogButton.Primary,
            CloseButtonText = "Отмена"
        };
        // Applying failures keep the dialog open and show the error on the selected tab.
        ContentDialogButtonClickEventHandler confirm = (_, x) =>
        {
            try
            {
                draft.ApplyTo(vm, instances);
            }
            catch (Exception error) { status.Text = error.Message; x.Cancel = true; }
        };
        dialog.PrimaryButtonClick += confirm;
        // Always unhooks handlers and cancels pending coverage checks when the dialog closes,
        // however it closes.
        try { await dialog.ShowAsync(); } finally { page.SizeChanged -= Resize; dialog.PrimaryButtonClick -= confirm; lifetime.Cancel(); }
    }
}
