/*
 * Pins or unpins a group of cases, marks case changes as read, and saves a case note.
 * `_preferenceGate` lets only one preference save run at a time, and `_preferences` is the
 * in-memory cache that each save updates. The pin and read paths reload afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaseTracker.Core;
using CaseTracker.Core.Parsing;
using System.Text.Json;
using System.Threading;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    private async Task TogglePinAsync(TrackedCase card, CancellationToken token)
    {
        await _preferenceGate.WaitAsync(token);
        try
        {
            // Pin state is decided for the whole group. If any card in it is pinned, all are
            // unpinned. For example, with three cards and one pinned, all three become unpinned.
            var cards = PreferenceCards(card);
            var items = GroupPreferences(
                card,
                GroupNote(cards),
                !cards.Any(c => _preferences.GetValueOrDefault(c.Id)?.Pinned == true));
            await Repository.SavePreferencesAsync(card.Scope, items, token);
            foreach (var item in items) _preferences[item.CaseId] = item;
        }
        finally { _preferenceGate.Release(); }
        // The reload runs after the gate is released, so it does not hold up other preference
        // saves.
        await ReloadAsync(token);
        SelectCard(card.Id, card.Scope);
    }

    private async Task MarkAllChangesReadAsync(CaseChange? change, CancellationToken token)
    {
        // A null change selects every change. Otherwise only the change whose id and scope both
        // match is selected.
        var changes = _allChanges.Where(c =>
            change is null || c.Id == change.Id && c.Scope == change.Scope).ToList();
        foreach (var item in changes) item.IsRead = true;
        await Repository.CommitAsync(Scope, changes.Select(c => new StoredRecord(
            "change", c.Id.ToString(), JsonSerializer.Serialize(c, CaseRepository.Json))).ToList(), token: token);
        await ReloadAsync(token);
    }

    public async Task SaveNoteAsync(string? value)
    {
        var card = SelectedStage?.Card;
        // Returns early when no card is selected, in demo mode, or when the note is unchanged.
        if (card is null || IsDemo || DetailNote == value) return;
        // Scope and id are captured before any await, so the later checks can tell if the user
        // switched card or scope meanwhile.
        var scope = card.Scope;
        var id = card.Id;
        DetailNote = value;
        var cards = PreferenceCards(card);
        var items = GroupPreferences(card, value, cards.Any(c => _preferences.GetValueOrDefault(c.Id)?.Pinned == true));
        foreach (var item in items) _preferences[item.CaseId] = item;
        NoteStatus = "Сохраняем заметку…";
        await _preferenceGate.WaitAsync();
        try
        {
            await Repository.SavePreferencesAsync(scope, items);
            // Success is only shown if the same card is still open and the note was not edited
            // again since.
            if (Scope == scope && SelectedStage?.Card.Id == id && DetailNote == value) NoteStatus = "Заметка сохранена на этом устройстве";
        }
        catch (Exception ex)
        {
            if (Scope == scope)
            {
                NoteStatus = "Заметка не сохранена";
                Notify("Не удалось сохранить заметку: " + UserError(ex), true);
            }
        }
        finally { _preferenceGate.Release(); }
    }
}
