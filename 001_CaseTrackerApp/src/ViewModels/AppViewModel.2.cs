/*
 * Holds the bindable state of the app's main view model: status and message text, selections,
 * detail fields for the chosen case, account and billing captions, and list filter settings. Each
 * property is a partial declaration whose body the MVVM Toolkit generator supplies, raising
 * PropertyChanging and PropertyChanged whenever a new, unequal value is assigned. Some properties
 * also re-announce derived names such as StatusText or AccountStatus, so controls bound to those
 * refresh without separate calls. The parameterless constructor builds a CaseRepository over
 * casetracker.db in App.DataDirectory and chains to another constructor with three null arguments.
 */
using System;
using System.IO;
using CaseTracker.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Any write here also raises change notifications for StatusText and StatusDetails, so the
    /// status area picks up progress without its own notification call.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusDetails))]
    public partial string ProgressText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusDetails))]
    public partial string Message { get; set; }

    [ObservableProperty]
    public partial bool MessageIsError { get; set; }

    [ObservableProperty]
    public partial bool MessageOpen { get; set; }

    [ObservableProperty]
    public partial string AccountNotice { get; set; }

    [ObservableProperty]
    public partial bool AccountNoticeOpen { get; set; }

    /// <summary>
    /// Like ProgressText and Message, assigning this re-notifies StatusText and StatusDetails;
    /// assigning the same string again raises nothing, since the generated setter skips equal
    /// values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusDetails))]
    public partial string BackgroundExchangeError { get; set; }

    [ObservableProperty]
    public partial CaseRow? SelectedCase { get; set; }

    [ObservableProperty]
    public partial StageRow? SelectedStage { get; set; }

    [ObservableProperty]
    public partial string DetailTitle { get; set; }

    [ObservableProperty]
    public partial string DetailNumber { get; set; }

    [ObservableProperty]
    public partial string DetailCourt { get; set; }

    [ObservableProperty]
    public partial string DetailStatus { get; set; }

    /// <summary>
    /// Unlike the other detail fields, this one feeds StatusText, though not StatusDetails.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string DetailFreshness { get; set; }

    [ObservableProperty]
    public partial string DetailError { get; set; }

    [ObservableProperty]
    public partial string DetailErrorTitle { get; set; }

    [ObservableProperty]
    public partial string DetailNext { get; set; }

    [ObservableProperty]
    public partial string DetailUpcoming { get; set; }

    [ObservableProperty]
    public partial string LawyerStatus { get; set; }

    [ObservableProperty]
    public partial ObservationRow? SelectedObservation { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? CalendarDate { get; set; }

    [ObservableProperty]
    public partial string HistoryNotice { get; set; }

    /// <summary>
    /// Flipping this re-notifies AccountStatus, AccountButtonLabel and ShowAccountStatus together,
    /// so the account status and button text refresh in one change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountStatus))]
    [NotifyPropertyChangedFor(nameof(AccountButtonLabel))]
    [NotifyPropertyChangedFor(nameof(ShowAccountStatus))]
    public partial bool SoltedexSignInRequired { get; set; }

    [ObservableProperty]
    public partial string BillingCaption { get; set; }

    [ObservableProperty]
    public partial string AccessCaption { get; set; }

    [ObservableProperty]
    public partial bool NotificationsEnabled { get; set; }

    /// <summary>
    /// Plain indices; the generated setter only stores and notifies, so nothing here bounds them.
    /// </summary>
    [ObservableProperty]
    public partial int CaseFilterIndex { get; set; }

    [ObservableProperty]
    public partial int CaseSortIndex { get; set; }

    [ObservableProperty]
    public partial bool UnreadOnly { get; set; }

    [ObservableProperty]
    public partial string DashboardSummary { get; set; }

    [ObservableProperty]
    public partial int PendingCount { get; set; }

    [ObservableProperty]
    public partial string SyncStatus { get; set; }

    [ObservableProperty]
    public partial string LastExchange { get; set; }

    [ObservableProperty]
    public partial string? DetailNote { get; set; }

    /// <summary>
    /// The selected card's MonitoringMode, an index into PortfolioLabels.Modes.
    /// </summary>
    [ObservableProperty]
    public partial int DetailMode { get; set; }

    [ObservableProperty]
    public partial string PinLabel { get; set; }

    [ObservableProperty]
    public partial string NoteStatus { get; set; }

    [ObservableProperty]
    public partial string RequestSummary { get; set; }

    [ObservableProperty]
    public partial string RequestConditions { get; set; }

    // Production uses the parameterless constructor which wires the real ones up.
    public AppViewModel() : this(new CaseRepository(Path.Combine(App.DataDirectory, "casetracker.db")), null, null, null) { }
}
