/*
 * Builds and runs the modal court picker. CourtsAsync creates a CourtSelectionDialog, shows it,
 * and returns the picker's draft only when the user confirms. The constructor copies the caller's
 * items into a new draft and builds a header with a status line, a count and the selected list.
 * Below that it adds four tabs (search, portals, saved sets, regional selections) and a
 * coverage-preview area, all inside one height-capped scroller. It then stores every control in
 * readonly fields, wires the event handlers and draws the initial state. The handlers share the
 * draft, the `changing` guard, `editingRegion` and the dialog-lifetime cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    /// <summary>
    /// The court picker. A cancelled picker returns null and leaves the caller's selection as it
    /// was; kinds (the case kinds as JSON) and instances go to the coverage preview.
    /// </summary>
    private static async Task<CourtSelection?> CourtsAsync(MainPage page, CourtSelection initial, string kinds, JsonElement? instances)
    {
        // Building the picker creates and wires every control before ShowAsync, so the dialog is
        // fully populated when it first appears.
        var picker = new CourtSelectionDialog(page, initial, kinds, instances);
        // Only the primary button ("Готово") yields the draft. The close button or any other
        // dismissal yields null, so the caller keeps its existing selection.
        return await picker.dialog.ShowAsync() == ContentDialogResult.Primary ? picker.draft : null;
    }

    private sealed partial class CourtSelectionDialog
    {
        /// <summary>
        /// The working selection, built from the initial items in the constructor. It is exactly
        /// what CourtsAsync hands back on confirm.
        /// </summary>
        internal readonly CourtSelection draft;
        internal readonly ContentDialog dialog;
        private readonly MainPage page;
        private readonly AppViewModel vm;
        private readonly string owner;
        private readonly bool connected;
        private readonly string kinds;
        private readonly JsonElement? instances;
        // One token source for the whole dialog: Closed cancels it, so any work still
        // running after the dialog shuts stops instead of touching closed controls.
        private readonly CancellationTokenSource lifetime = new();
        private readonly CancellationToken token;
        private readonly TextBlock status, count, searchStatus, setsStatus, regionStatus, planStatus;
        private readonly ListView selected, results, sets, regionalTypes;
        private readonly Pivot tabs;
        private readonly AutoSuggestBox query, regionSearch;
        private readonly ComboBox field, type;
        private readonly Button searchButton, more, loadSets, useSet, saveSet, applyRegion, preview;
        private readonly List<(CheckBox Box, string Id)> portalBoxes;
        private readonly TextBox setTitle, regionalTitle, regions, parentCourt, exclusions;
        private readonly CheckBox allRegions;
        private readonly ScrollViewer planPanel, viewport;
        /// <summary>
        /// The regional selection being edited, if any. When set, applying the region form replaces
        /// that item at its index in the draft instead of adding a new one.
        /// </summary>
        private CourtSetItem? editingRegion;
        /// <summary>
        /// Raised while the code itself rewrites text, so that text-change handlers checking it
        /// ignore edits the user did not type.
        /// </summary>
        private bool changing;
        private int version, queryVersion, offset, total;
        private string searchKey = "";
        private CourtSetFeatures? features;
        private readonly List<(string Code, string Name)> types = new();

        internal CourtSelectionDialog(MainPage page, CourtSelection initial, string kinds, JsonElement? instances)
        {
            var draft = new CourtSelection(initial.Items);
            // The connection state is read once here. It fixes the status texts and the visibility
            // of the search filters for the whole life of the dialog.
            var vm = page.Vm; var owner = vm.Scope; var connected = vm.IsConnected;
            // The lifetime field initializer runs before this body, so its token is already
            // available to capture.
            var token = lifetime.Token;
            var status = Id(Text(connected
                ? "Загружаем возможности Soltedex…"
                : "Встроенный список судов Москвы. Полный каталог, другие регионы и наборы доступны после входа в Soltedex."), "CourtPickerStatus");
            var selected = Id(new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 80 }, "CourtSelectedList");
            var count = Id(Text(""), "CourtSelectedCount");
            var tabs = Id(new Pivot(), "CourtPickerTabs");

            // Вкладка 1: поиск.
            var searchPanel = new Grid { RowSpacing = 8 };
            // Five rows in array order: query row, filters, results, "show more" and search
            // status. The star row gives the results list all the remaining height.
            foreach (var h in new GridLength[] { GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
                searchPanel.RowDefinitions.Add(new RowDefinition { Height = h });
            var query = Id(new AutoSuggestBox { Header = "Найти суд", PlaceholderText = "Например, Ковровский" }, "CourtSearchQuery");
            // The field and type filters appear only when connected, and their enclosing filters
            // grid is collapsed under the same condition.
            var field = Id(new ComboBox { Header = "Искать по", ItemsSource = new[] { "Название", "Код суда", "Адрес" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = connected ? Visibility.Visible : Visibility.Collapsed }, "CourtSearchField");
            var type = Id(new ComboBox { Header = "Тип суда", HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = connected ? Visibility.Visible : Visibility.Collapsed }, "CourtSearchType");
            // The first entry, tagged with an empty string, is the "all types" choice and starts
            // selected.
            type.Items.Add(new ComboBoxItem { Content = "Все типы", Tag = "" });
            type.SelectedIndex = 0;
            var searchButton = Id(new Button { Content = "Найти" }, "CourtSearchButton");
            // The "show more" button starts collapsed.
            var more = Id(new Button { Content = "Показать ещё", Visibility = Visibility.Collapsed }, "CourtSearchMore");
            var results = Id(new ListView { SelectionMode = ListViewSelectionMode.None, MinHeight = 32 }, "CourtSearchResults");
            var searchStatus = Id(Text(""), "CourtSearchStatus");
            var filters = new Grid { ColumnSpacing = 8, Visibility = connected ? Visibility.Visible : Visibility.Collapsed };
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filters.Children.Add(field);
            Grid.SetColumn(type, 1);
            filters.Children.Add(type);
            var controls = new Grid { ColumnSpacing = 8 };
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            controls.Children.Add(query);
            Grid.SetColumn(searchButton, 1);
            searchButton.VerticalAlignment = VerticalAlignment.Bottom;
            controls.Children.Add(searchButton);
            // Pairing each element with its index makes the array order the row order. Reordering
            // the array moves the controls between the five rows defined above.
            foreach (var (element, row) in new FrameworkElement[] { controls, filters, results, more, searchStatus }.Select((e, i) => (e, i)))
            {
                Grid.SetRow(element, row);
                searchPanel.Children.Add(element);
            }
            tabs.Items.Add(Id(new PivotItem { Header = Dialogs.TabHeader("Поиск"), Content = searchPanel }, "CourtTabSearch", "Поиск"));

            // Вкладка 2: порталы.
            var portalPanel = new StackPanel { Spacing = 12 };
            portalPanel.Children.Add(Text("Портал охватывает все указанные в его названии суды. Региональные выборки с исключениями добавляются отдельно."));
            var portalBoxes = new List<(CheckBox Box, string Id)>();
            // The Moscow city set and the Supreme Court set get no checkbox here. Every other
            // portal name becomes one box, tracked with its key.
            foreach (var p in CourtSetItem.PortalNames.Where(p => p.Key is not (CourtSetItem.MoscowCitySet or CourtSetItem.SupremeCourtSet)))
            {
                // Each portal box gets an element id of "CourtPortal-" followed by its key, e.g.
                // "CourtPortal-X" for key X.
                var box = Id(new CheckBox { Content = p.Value }, "CourtPortal-" + p.Key);
                portalBoxes.Add((box, p.Key));
                portalPanel.Children.Add(box);
            }
            tabs.Items.Add(Id(new PivotItem
            {
                Header = Dialogs.TabHeader("Порталы"),
                Content = new ScrollViewer { Content = portalPanel }
            }, "CourtTabPortals", "Порталы"));

            // Вкладка 3: наборы.
            var setsPanel = new StackPanel { Spacing = 12 };
            var sets = Id(new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 128 }, "CourtSavedSets");
            // All three set buttons start disabled. Only the handlers wired below can make them
            // usable.
            var loadSets = Id(new Button { Content = "Обновить наборы", IsEnabled = false }, "CourtLoadSets");
            var useSet = Id(new Button { Content = "Добавить выбранный набор", IsEnabled = false }, "CourtUseSet");
            var setTitle = Id(new TextBox { Header = "Название нового набора", MaxLength = 255 }, "CourtSetTitle");
            var saveSet = Id(new Button { Content = "Сохранить выбранные суды как набор", IsEnabled = false }, "CourtSaveSet");
            var setsStatus = Id(Text(connected ? "Проверяем поддержку наборов сервером." : "Войдите в Soltedex, чтобы использовать личные наборы судов."), "CourtSetsStatus");
            foreach (var item in new UIElement[] { setsStatus, loadSets, sets, useSet, setTitle, saveSet }) setsPanel.Children.Add(item);
            tabs.Items.Add(Id(new PivotItem
            {
                Header = Dialogs.TabHeader("Наборы"),
                Content = new ScrollViewer { Content = setsPanel }
            }, "CourtTabSets", "Наборы"));

            // Вкладка 4: региональные выборки.
            var regionPanel = new StackPanel { Spacing = 12 };
            var regionStatus = Id(Text(connected ? "Выберите регионы и типы судов. Исключения действуют только внутри этой выборки." : "Региональные выборки выполняются в Soltedex. Для их создания войдите в аккаунт."), "CourtRegionStatus");
            var regionalTitle = Id(new TextBox { Header = "Название выборки", MaxLength = 500 }, "CourtRegionTitle");
            var regionSearch = Id(new AutoSuggestBox { Header = "Добавить регион по названию", PlaceholderText = "Например, Владимирская" }, "CourtRegionSearch");
            // Region codes are typed as a comma-separated list, the same format the suggestion
            // handler writes back, e.g. "33, 77".
            var regions = Id(new TextBox { Header = "Коды выбранных регионов", PlaceholderText = "33, 77" }, "CourtRegionCodes");
            var allRegions = Id(new CheckBox { Content = "Все регионы" }, "CourtAllRegions");
            var parentCourt = Id(new TextBox { Header = "Подчинённость — код вышестоящего суда, необязательно", PlaceholderText = "Например, 33OS0000" }, "CourtRegionParent");
            // Multiple selection. Each selected item's Tag is read as a type code when the
            // selection is applied, and choosing none means all types, per the header.
            var regionalTypes = Id(new ListView { Header = "Типы судов — пусто означает все", SelectionMode = ListViewSelectionMode.Multiple, Height = 112 }, "CourtRegionTypes");
            var exclusions = Id(new TextBox { Header = "Исключить суды по кодам", PlaceholderText = "Например, 33RS0006", AcceptsReturn = true, MaxHeight = 80 }, "CourtRegionExclusions");
            var applyRegion = Id(new Button { Content = "Добавить выборку", IsEnabled = false }, "CourtApplyRegion");
            var newRegion = Id(new Button { Content = "Новая выборка" }, "CourtNewRegion");
            foreach (var item in new UIElement[] { regionStatus, regionalTitle, regionSearch, regions, allRegions, parentCourt, regionalTypes, exclusions, applyRegion, newRegion }) regionPanel.Children.Add(item);
            tabs.Items.Add(Id(new PivotItem
            {
                Header = Dialogs.TabHeader("Выборки"),
                Content = new ScrollViewer { Content = regionPanel }
            }, "CourtTabRegions", "Выборки"));

            var preview = Id(new Button { Content = "Проверить охват", IsEnabled = false }, "CourtPlanButton");
            var planStatus = Id(Text(""), "CourtPlanStatus");
            // The plan area stays collapsed until a coverage check has something to show.
            var planPanel = new ScrollViewer { Content = planStatus, MaxHeight = 64, Visibility = Visibility.Collapsed };
        
            // Вся панель — внутри одного ScrollViewer, чтобы помещалась на любом экране.
            var pickerPanel = new Grid { MinWidth = 320, MaxWidth = 520, Height = 560, RowSpacing = 8 };
            // Six rows: status, count, selected list, tabs (the star row that absorbs spare
            // height), preview button and plan area.
            foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
                pickerPanel.RowDefinitions.Add(new RowDefinition { Height = height });
            foreach (var (element, row) in new FrameworkElement[] { status, count, selected, tabs, preview, planPanel }.Select((e, i) => (e, i)))
            {
                Grid.SetRow(element, row);
                pickerPanel.Children.Add(element);
            }
            // The height cap is the page height minus 240, held between 300 and 560. A 700-pixel
            // page gives 460, a 400-pixel page gives 300 (not 160), and a 1000-pixel page gives
            // 560.
            var viewport = Id(new ScrollViewer
            {
                Content = pickerPanel,
                MaxHeight = Math.Clamp(page.ActualHeight - 240, 300, 560),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Disabled
            }, "CourtPickerScroll");

            // The dialog gets the scroller as its content, "Готово" as the primary button and
            // "Отмена" as the close button.
            var dialog = Dialog(page, "Суды и область поиска", viewport, "Готово", "Отмена");
            (this.draft, this.dialog, this.page, this.vm, this.owner, this.connected, this.kinds, this.instances, this.token) = (draft, dialog, page, vm, owner, connected, kinds, instances, token);
            (this.status, this.count, this.searchStatus, this.setsStatus, this.regionStatus, this.planStatus) = (status, count, searchStatus, setsStatus, regionStatus, planStatus);
            (this.selected, this.results, this.sets, this.regionalTypes, this.tabs, this.query, this.regionSearch, this.field, this.type) = (selected, results, sets, regionalTypes, tabs, query, regionSearch, field, type);
            (this.searchButton, this.more, this.loadSets, this.useSet, this.saveSet, this.applyRegion, this.preview, this.portalBoxes) = (searchButton, more, loadSets, useSet, saveSet, applyRegion, preview, portalBoxes);
            (this.setTitle, this.regionalTitle, this.regions, this.parentCourt, this.exclusions, this.allRegions, this.planPanel, this.viewport) = (setTitle, regionalTitle, regions, parentCourt, exclusions, allRegions, planPanel, viewport);

            // Each box's click passes that box's own (CheckBox, key) pair to PortalChanged.
            foreach (var p in portalBoxes)
                p.Box.Click += (_, _) => PortalChanged(p);
            // The false flag marks a fresh search from the button or Enter; true marks the "show
            // more" button.
            searchButton.Click += async (_, _) => await Search(false);
            more.Click += async (_, _) => await Search(true);
            query.QuerySubmitted += async (_, _) => await Search(false);
            // Only user typing starts court input, and never while `changing` is raised. The
            // returned task is discarded, so the handler does not wait for it.
            query.TextChanged += (sender, args) => { if (!changing && args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) _ = RunCourtInput(); };
            regionSearch.TextChanged += (_, e) =>
            {
                // Suggestions are at most 12 matching regions, shown by their ToString text.
                if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                    regionSearch.ItemsSource = CourtReferences.Regions.Where(r => r.Matches(regionSearch.Text)).Take(12).Select(r => r.ToString()).ToList();
            };
            regionSearch.SuggestionChosen += (_, e) =>
            {
                // The chosen string is mapped back by comparing ToString output, so suggestions
                // and lookup depend on the same text form.
                var region = CourtReferences.Regions.First(r => r.ToString() == (string)e.SelectedItem);
                // The chosen code is appended to the parsed codes and duplicates are dropped, so
                // picking region 77 again turns "33, 77" into "33, 77", not "33, 77, 77".
                regions.Text = string.Join(", ", CourtSelection.Codes(regions.Text).Append(region.Code).Distinct());
                regionSearch.Text = "";
                // The region's name fills the title only when the title is still empty, so a title
                // the user typed is kept.
                if (regionalTitle.Text.Length == 0) regionalTitle.Text = region.Name;
            };
            // Checking "all regions" clears and disables the codes box. Unchecking re-enables it
            // but does not restore the cleared codes. `changing` is raised around the text write.
            allRegions.Click += (_, _) => { changing = true; regions.Text = allRegions.IsChecked == true ? "" : regions.Text; regions.IsEnabled = allRegions.IsChecked != true; changing = false; };
            applyRegion.Click += (_, _) =>
            {
                // CourtSelection.Regional validates and builds the item from the form. On success
                // it is added, or swapped into the edited item's slot, and then the form is reset
                // and the view redrawn. If Regional throws an ArgumentException, the draft and the
                // form stay as they were and only the message is shown.
                try { var value = CourtSelection.Regional(regionalTitle.Text, regions.Text, regionalTypes.SelectedItems.OfType<ListViewItem>().Select(t => (string)t.Tag), allRegions.IsChecked.GetValueOrDefault(), exclusions.Text, editingRegion, parentCourt.Text); if (editingRegion is null) draft.Add(value, true); else draft.Items[draft.Items.IndexOf(editingRegion)] = value; ClearRegion(); Refresh(); regionStatus.Text = "Выборка добавлена. Проверьте её охват перед запуском."; }
                catch (ArgumentException error) { regionStatus.Text = error.Message; }
            };
            newRegion.Click += (_, _) => ClearRegion();
            loadSets.Click += async (_, _) => await LoadSavedAsync();
            // The set, preview and confirm buttons use named handlers rather than inline lambdas.
            useSet.Click += AddSetClick;
            saveSet.Click += SaveSetClick;
            preview.Click += PreviewClick;
            dialog.PrimaryButtonClick += PrimaryClick;

            // WatchSize keeps the picker within the page while it is open; DialogOpened loads the
            // server's features, court types and the catalog without holding up the first drawing.
            dialog.Opened += WatchSize;
            // Both handlers run on Opened, in the order they are attached.
            dialog.Opened += DialogOpened;
            dialog.Closed += DialogClosed;

            // Draw runs last, after every field is assigned and every handler attached, so the
            // first view reflects the draft copied from the caller.
            Draw();
        }
    }
}
