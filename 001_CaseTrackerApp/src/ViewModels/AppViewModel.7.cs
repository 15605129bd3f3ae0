/*
 * Reacts to changes of the generated observable properties. Choosing a case rebuilds the stage
 * rows and keeps the earlier stage selected when a card with the same Id and Scope exists. Stage
 * and observation changes refresh the details and command availability, and filter, sort or unread
 * changes reapply the current search.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CaseTracker.Core;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    partial void OnSelectedCaseChanged(CaseRow? value)
    {
        // Captured before the list is cleared so the earlier card can still be matched.
        var selected = SelectedStage?.Card;
        // Makes OnSelectedStageChanged return early during the rebuild, so details update once,
        // below.
        _updatingStages = true;
        try
        {
            Stages.Clear();
            foreach (var card in value?.Cards ?? [])
                Stages.Add(new(card));
            // Otherwise falls back to the last stage, or null when there are no cards.
            SelectedStage = Stages.FirstOrDefault(s => selected is not null && s.Card.Id == selected.Id && s.Card.Scope == selected.Scope)
                ?? Stages.LastOrDefault();
        }
        finally { _updatingStages = false; }
        UpdateDetails();
        CheckSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedCards));
    }

    partial void OnSelectedStageChanged(StageRow? value)
    {
        if (_updatingStages) return;
        UpdateDetails();
        CheckSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedObservationChanged(ObservationRow? value)
    {
        UpdateRequestDetails();
        OnPropertyChanged(nameof(CanEditSelectedObservation));
        OnPropertyChanged(nameof(CanRemoveObservation));
        RunObservationCommand.NotifyCanExecuteChanged();
    }

    partial void OnCalendarDateChanged(DateTimeOffset? value) => UpdateCalendar();
    partial void OnCaseFilterIndexChanged(int value) => Filter(_search);
    partial void OnCaseSortIndexChanged(int value) => Filter(_search);
    partial void OnUnreadOnlyChanged(bool value) => Filter(_search);

    /// <summary>
    /// Cases without a stored preference count as unpinned.
    /// </summary>
    bool IsPinned(TrackedCase c) => _preferences.GetValueOrDefault(c.Id)?.Pinned ?? false;
}
