using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaseTracker.App.ViewModels;
using CaseTracker.Core;
using CaseTracker.Core.Soltedex;
using CaseTracker.Core.Parsing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    public static async Task<CourtSelection?> PickCourtsAsync(MainPage page, CourtSelection initial, IEnumerable<(string Code, string Name)>? kinds = null, IReadOnlyList<string>? instances = null)
    {
        // Edits go to a copy built from initial.Items, so the caller's selection stays untouched
        // when the dialog is cancelled; only this draft is returned, and only on confirmation.
        var draft = new CourtSelection(initial.Items);
        var vm = page.Vm; var owner = vm.Scope; var connected = vm.IsConnected;
        // One token source for the whole dialog: Closed cancels and disposes it, so any work still
        // running after the dialog shuts stops instead of touching closed controls.
        using var lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        var status = Id(Text(connected
            ? "Загружаем возможности Soltedex…"
            : "Встроенный список судов Москвы. Полный каталог, другие регионы и наборы доступны после входа в Soltedex."), "CourtPickerStatus");
        var selected = Id(new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 80 }, "CourtSelectedList");
        var count = Id(Text(""), "CourtSelectedCount");
        var tabs = Id(new Pivot(), "CourtPickerTabs");

        // Вкладка 1: поиск.
        var searchPanel = new Grid { RowSpacing = 8 };
        foreach (var h in new GridLength[] { GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            searchPanel.RowDefinitions.Add(new RowDefinition { Height = h });
        var query = Id(new AutoSuggestBox { Header = "Найти суд", PlaceholderText = "Например, Ковровский" }, "CourtSearchQuery");
        // The search-field and court-type filters appear only when connected; the built-in Moscow
        // list is searched by name alone.
        var field = Id(new ComboBox { Header = "Искать по", ItemsSource = new[] { "Название", "Код суда", "Адрес" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = connected ? Visibility.Visible : Visibility.Collapsed }, "CourtSearchField");
        var type = Id(new ComboBox { Header = "Тип суда", HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = connected ? Visibility.Visible : Visibility.Collapsed }, "CourtSearchType");
        // The empty Tag stands for "all types"; loaded court types are added after this first
        // item, and SelectedIndex 0 keeps it as the default.
        type.Items.Add(new ComboBoxItem { Content = "Все типы", Tag = "" });
        type.SelectedIndex = 0;
        var searchButton = Id(new Button { Content = "Найти" }, "CourtSearchButton");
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
        // Row index follows array order, so the order of this array must match the row definitions
        // above: the third element, results, gets the star row.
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
        // The Moscow city and Supreme Court sets are left out of the portal checkboxes, so those
        // two keys never get a box on this tab.
        foreach (var p in CourtSetItem.PortalNames.Where(p => p.Key is not (CourtSetItem.MoscowCitySet or CourtSetItem.SupremeCourtSet)))
        {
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
        var regions = Id(new TextBox { Header = "Коды выбранных регионов", PlaceholderText = "33, 77" }, "CourtRegionCodes");
        var allRegions = Id(new CheckBox { Content = "Все регионы" }, "CourtAllRegions");
        var parentCourt = Id(new TextBox { Header = "Подчинённость — код вышестоящего суда, необязательно", PlaceholderText = "Например, 33OS0000" }, "CourtRegionParent");
        var regionalTypes = Id(new ListView { Header = "Типы судов — пусто означает все", SelectionMode = ListViewSelectionMode.Multiple, Height = 112 }, "CourtRegionTypes");
        var exclusions = Id(new TextBox { Header = "Исключить суды по кодам", PlaceholderText = "Например, 33RS0006", AcceptsReturn = true, MaxHeight = 80 }, "CourtRegionExclusions");
        var applyRegion = Id(new Button { Content = "Добавить выборку", IsEnabled = false }, "CourtApplyRegion");
        var newRegion = Id(new Button { Content = "Новая выборка" }, "CourtNewRegion");
        CourtSetItem? editingRegion = null;
        foreach (var item in new UIElement[] { regionStatus, regionalTitle, regionSearch, regions, allRegions, parentCourt, regionalTypes, exclusions, applyRegion, newRegion }) regionPanel.Children.Add(item);
        tabs.Items.Add(Id(new PivotItem
        {
            Header = Dialogs.TabHeader("Выборки"),
            Content = new ScrollViewer { Content = regionPanel }
        }, "CourtTabRegions", "Выборки"));

        var preview = Id(new Button { Content = "Проверить охват", IsEnabled = false }, "CourtPlanButton");
        var planStatus = Id(Text(""), "CourtPlanStatus");
        var planPanel = new ScrollViewer { Content = planStatus, MaxHeight = 64, Visibility = Visibility.Collapsed };
        
        // Вся панель — внутри одного ScrollViewer, чтобы помещалась на любом экране.
        var pickerPanel = new Grid { MinWidth = 320, MaxWidth = 520, Height = 560, RowSpacing = 8 };
        // Only the tabs row takes the leftover height inside the fixed 560 height; status, list,
        // count, button and plan keep their natural size.
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            pickerPanel.RowDefinitions.Add(new RowDefinition { Height = height });
        // As in the search panel, array position is the row, and tabs must stay at index 3 to fill
        // the star row.
        foreach (var (element, row) in new FrameworkElement[] { status, count, selected, tabs, preview, planPanel }.Select((e, i) => (e, i)))
        {
            Grid.SetRow(element, row);
            pickerPanel.Children.Add(element);
        }
        var viewport = Id(new ScrollViewer
        {
            Content = pickerPanel,
            MaxHeight = Math.Clamp(page.ActualHeight - 240, 300, 560),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled
        }, "CourtPickerScroll");

        var dialog = Dialog(page, "Суды и область поиска", viewport, "Готово", "Отмена");

        // Set while code writes to controls itself; the Click and TextChanged handlers check it so
        // programmatic edits do not count as user actions.
        var changing = false;
        // Counters for search state: version and queryVersion tell a current request from a stale
        // one, offset is where "show more" resumes, and searchKey holds the query the offset
        // belongs to.
        int version = 0, queryVersion = 0, offset = 0, total = 0; var searchKey = "";
        CourtCapabilities? features = null; var types = new List<(string Code, string Name)>();
        foreach (var p in portalBoxes)
            p.Box.Click += (_, _) => { if (!changing) Set(p.Id, toggled: true); };
        searchButton.Click += async (_, _) => await Run(0);
        more.Click += async (_, _) => await Run(offset);
        query.QuerySubmitted += async (_, _) => await Run(0);
        // Only typed text starts a lookup; text set from code or by choosing a suggestion has
        // another Reason and is ignored here.
        query.TextChanged += (_, args) => { if (!changing && args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) _ = RunCourtInput(); };
        regionSearch.TextChanged += (_, args) => { if (!changing && args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) _ = RunRegionInput(); };
        // Choosing a region suggestion adds only its region code to the code list; the chosen
        // court itself is not added to the selection.
        regionSearch.SuggestionChosen += (_, args) =>
        {
            var item = args.SelectedItem as CourtSearchResult;
            if (item != null) AddRegionCode(item.RegionCode);
        };
        // "All regions" clears the code box and locks it so that explicit codes and the
        // all-regions flag are never set together; changing hides this write from the text
        // handlers.
        allRegions.Click += (_, _) => { changing = true; regions.Text = allRegions.IsChecked == true ? "" : regions.Text; regions.IsEnabled = allRegions.IsChecked != true; changing = false; };
        applyRegion.Click += async (_, _) => await ApplyRegionFilter();
        // Resets every field of the regional form and drops editingRegion, so the next apply adds
        // a new selection instead of replacing the one being edited.
        newRegion.Click += (_, _) =>
        {
            editingRegion = null;
            regionalTitle.Text = "";
            regions.Text = "";
            allRegions.IsChecked = false;
            parentCourt.Text = "";
            regionalTypes.SelectedItems.Clear();
            exclusions.Text = "";
            Draw();
        };
        loadSets.Click += async (_, _) => await LoadSets(true);
        useSet.Click += async (_, _) => await UseSet();
        saveSet.Click += async (_, _) => await SaveSet();
        preview.Click += async (_, _) => await PreviewSelection();
        // Cancelling the click keeps the dialog open while the selection fails validation.
        dialog.PrimaryButtonClick += (_, args) => { if (!Validate()) args.Cancel = true; };

        // Two Opened handlers are attached: this one marks the modal as open and draws at once,
        // and the next one loads data without holding up the first drawing.
        dialog.Opened += (_, _) => { OpenModal(); Draw(); };
        dialog.Opened += async (_, _) =>
        {
            // Failures in the capability and set loading are swallowed so the dialog stays usable
            // offline; the tabs then keep the text written for that case.
            try { await vm.System(t => owner.CourtCapabilitiesAsync(t)); } catch { }
            try { await LoadSets(false); } catch { }
        };
        // CloseModal pairs with OpenModal in Opened. The token source is disposed here, after
        // Cancel, because the using declaration does not release it until the method returns.
        dialog.Closed += (_, _) => { CloseModal(); lifetime.Cancel(); lifetime.Dispose(); Draw(); };

        Draw();
        // Validate runs again after Primary, so a draft that became invalid after the click is
        // still returned as null, the same as on cancel.
        return await (await dialog.ShowAsync() == ContentDialogResult.Primary && Validate() ? Task.FromResult<CourtSelection?>(draft) : Task.FromResult<CourtSelection?>(null));
    }
}
