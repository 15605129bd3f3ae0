/*
 * Applies theme and color choices to the window immediately, then saves them with the notification
 * flag and case list width; import errors become notifications.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using CaseTracker.App.Services;

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Caught here because an exception escaping an async void handler reaches no awaiting
        // caller.
        try { await Dialogs.ImportAsync(this); } catch (Exception ex) { Vm.Notify($"Не удалось загрузить карточку из файла: {ex.Message}", true); }
    }
    async void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped before the page is ready and while saved settings are being restored into the
        // pickers.
        if (!_ready || _restoringAppearance) return;
        ApplyAppearance();
        // Applied before saving, so a failed save leaves the new look in place.
        try { await SaveAppearanceAsync(); } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { Vm.Notify("Оформление применено, но настройку не удалось сохранить.", true); }
    }
    private void ApplyAppearance()
    {
        _timelineFlyout?.Hide();
        // Index 0, or any other value such as -1, falls back to the system default.
        var theme = ThemePicker.SelectedIndex switch { 1 => ElementTheme.Light, 2 => ElementTheme.Dark, _ => ElementTheme.Default };
        App.MainWindow.ApplyAppearance(theme, ColorSchemePicker.SelectedIndex);
        CourtTimeline.Refresh();
    }
    /// <summary>
    /// Saves the raw picker indices, not the mapped theme.
    /// </summary>
    private Task SaveAppearanceAsync() => _appearanceStore.SaveAsync(new AppearanceSettings
    {
        ThemeMode = ThemePicker.SelectedIndex,
        ColorScheme = ColorSchemePicker.SelectedIndex,
        NotificationsEnabled = Vm.NotificationsEnabled,
        CaseListWidth = _caseListWidth
    });
}
