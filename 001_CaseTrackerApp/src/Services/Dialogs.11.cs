using CaseTracker.App.Models;
using CaseTracker.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.WinUI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;
using System.Text.Json;

namespace CaseTracker.App.Services;

public static partial class Dialogs
{
    private enum AccountScreen { SignIn, Register, Confirm, PasswordSent, Close }

    /// <summary>
    /// Shows saved versions of the active case card, each compared against the version just before
    /// it in the list order.
    /// </summary>
    public static async Task ShowSnapshotsAsync(MainPage page)
    {
        // Snapshots must be loaded before the picker is built, because the initial selection is
        // taken from their count.
        await page.Vm.LoadSnapshotsAsync();
        // Starts on the last version; with an empty list the index is -1, so nothing is selected
        // and Refresh clears both boxes.
        var picker = new ComboBox { Header = "Версия карточки", ItemsSource = page.Vm.Snapshots, SelectedIndex = page.Vm.Snapshots.Count - 1, HorizontalAlignment = HorizontalAlignment.Stretch }.Id("SnapshotPicker");
        var detail = new TextBox { Header = "Изменения по сравнению с предыдущей версией", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 220, MaxHeight = 340 }.Id("SnapshotComparison");
        var raw = new TextBox { Header = "Исходные данные карточки", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 220 }.Id("SnapshotRaw");

        void Refresh()
        {
            if (picker.SelectedItem is not CaseSnapshotModel current)
            {
                detail.Text = string.Empty;
                raw.Text = string.Empty;
                return;
            }

            var index = picker.SelectedIndex;
            // The first version has no predecessor, so it is compared against null.
            var previous = index <= 0 ? null : page.Vm.Snapshots[index - 1];
            // Without an active case view model no comparison is made and the text reads as having
            // no changes.
            var changes = page.Vm.ActiveViewModel?.Snapshots is { } snapshots
                ? CaseSnapshot.Compare(ToCore(previous), ToCore(current))
                : [];
            detail.Text = changes.Count == 0 ? "Изменений нет." : string.Join(Environment.NewLine, changes.Select(change => $"{change.Name}: {change.PreviousValue} → {change.CurrentValue}"));
            raw.Text = current.Content;
        }

        picker.SelectionChanged += (_, _) => Refresh();
        // Fills the boxes for the initial selection, which is set before the handler is attached.
        Refresh();
        var host = new StackPanel { Spacing = 12, MinWidth = 280, MaxWidth = 600 };
        host.Children.Add(picker);
        host.Children.Add(detail);
        host.Children.Add(Text("Если в версии карточки есть не все сведения, отсутствующие поля не считаются удалёнными. Исходные данные сохранены без изменений."));
        host.Children.Add(new Expander { Header = "Исходные данные", Content = raw, HorizontalAlignment = HorizontalAlignment.Stretch }.Id("SnapshotRawExpander"));
        await Dialog(page, "Версии карточки", Scroll(host), "Готово", "Закрыть").ShowAsync();
    }
}
