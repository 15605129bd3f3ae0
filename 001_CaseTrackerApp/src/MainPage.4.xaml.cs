/*
 * Mirrors view-model state onto named page elements by hand. ConnectVmBindings subscribes to the
 * current view model's PropertyChanged and runs a full refresh. After that, each property change,
 * or edit to the Stages or Documents collections, refreshes only the elements tied to that
 * property name. Fields hold the currently subscribed view model and collections so their handlers
 * can be removed before new instances are attached.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CaseTracker.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaseTracker.App;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Instance whose PropertyChanged is subscribed; kept apart from Vm so the handler can be
    /// removed from the old instance once Vm returns a different one.
    /// </summary>
    private AppViewModel? _boundVm;
    /// <summary>
    /// Collection instances currently watched; null when the property is null or does not implement
    /// INotifyCollectionChanged.
    /// </summary>
    private INotifyCollectionChanged? _boundStages;
    private INotifyCollectionChanged? _boundDocuments;

    // Keeps state-driven captions and visibility in step with the view model.
    private void ConnectVmBindings()
    {
        // Detaching first keeps repeated calls from stacking handlers; otherwise each change would
        // trigger one refresh per earlier call.
        if(_boundVm!=null)_boundVm.PropertyChanged-=VmBinding_PropertyChanged;
        _boundVm=Vm;
        if(_boundVm!=null)_boundVm.PropertyChanged+=VmBinding_PropertyChanged;
        // A null name forces a full refresh, and that pass also subscribes to the current Stages
        // and Documents collections.
        UpdateVmBindings(null);
    }

    private void VmBinding_PropertyChanged(object? sender,PropertyChangedEventArgs e)=>UpdateVmBindings(e.PropertyName);

    /// <summary>
    /// Adding or removing items raises no PropertyChanged on the view model, so this routes
    /// collection edits through the Stages branch to recount.
    /// </summary>
    private void StagesBinding_CollectionChanged(object? sender,NotifyCollectionChangedEventArgs e)=>UpdateVmBindings(nameof(AppViewModel.Stages));

    private void DocumentsBinding_CollectionChanged(object? sender,NotifyCollectionChangedEventArgs e)=>UpdateVmBindings(nameof(AppViewModel.Documents));

    private void UpdateVmBindings(string? property)
    {
        // Reads the field, not Vm, so updates always come from the instance whose events are being
        // handled.
        var vm=_boundVm;
        if(vm==null)return;
        // An empty or null name, which PropertyChanged uses for "everything changed", makes every
        // branch below run.
        bool all=string.IsNullOrEmpty(property);
        // For property "IsBusy", Is("IsBusy") is true and Is("IsDemo") is false, so only the busy
        // block updates.
        bool Is(string name)=>all||property==name;

        if(Is(nameof(AppViewModel.IsDemo)))
        {
            var visible=Visible(vm.IsDemo);
            DemoBadge.Visibility=visible;
            DemoActionButton.Visibility=visible;
            // The live-mode notice takes the opposite state of the demo badge and button.
            LiveModeNotice.Visibility=Hidden(vm.IsDemo);
        }
        // A null caption is shown as empty text rather than left unchanged.
        if(Is(nameof(AppViewModel.AccountStatus)))AccountStatusText.Text=vm.AccountStatus??string.Empty;
        if(Is(nameof(AppViewModel.ShowAccountStatus)))AccountStatusText.Visibility=Visible(vm.ShowAccountStatus);
        if(Is(nameof(AppViewModel.AccessCaption)))
        {
            AccessCaptionText.Text=vm.AccessCaption??string.Empty;
            PaneAccessCaptionText.Text=vm.AccessCaption??string.Empty;
        }
        if(Is(nameof(AppViewModel.ShowAccountAccess)))AccessCaptionText.Visibility=Visible(vm.ShowAccountAccess);
        if(Is(nameof(AppViewModel.BillingCaption)))
        {
            BillingCaptionText.Text=vm.BillingCaption??string.Empty;
            PaneBillingCaptionText.Text=vm.BillingCaption??string.Empty;
        }
        if(Is(nameof(AppViewModel.HasBillingAccount)))
        {
            var visible=Visible(vm.HasBillingAccount);
            BillingCaptionText.Visibility=visible;
            TopUpLink.Visibility=visible;
            PaneBillingCaptionText.Visibility=visible;
            PaneTopUpLink.Visibility=visible;
        }
        if(Is(nameof(AppViewModel.AccountName)))AccountNameText.Visibility=TextVisible(vm.AccountName);
        if(Is(nameof(AppViewModel.IsConnected)))
        {
            ConnectPrompt.Visibility=Hidden(vm.IsConnected);
            var visible=Visible(vm.IsConnected);
            ConnectedHeader.Visibility=visible;
            ConnectedObservationActions.Visibility=visible;
            ConnectedCaseActions.Visibility=visible;
        }
        if(Is(nameof(AppViewModel.IsBusy)))
        {
            var visible=Visible(vm.IsBusy);
            BusyIndicator.Visibility=visible;
            CancelButton.Visibility=visible;
            // The demo action stays visible in demo mode but cannot be pressed while work is
            // running.
            DemoActionButton.IsEnabled=Not(vm.IsBusy);
        }
        if(Is(nameof(AppViewModel.StatusDetails)))StatusDetailsText.Visibility=TextVisible(vm.StatusDetails);
        if(Is(nameof(AppViewModel.HasLegalHistory)))NoLegalHistoryText.Visibility=Hidden(vm.HasLegalHistory);
        if(Is(nameof(AppViewModel.HasObservations)))NoObservationsText.Visibility=Hidden(vm.HasObservations);
        if(Is(nameof(AppViewModel.HasEvents)))NoEventsText.Visibility=Hidden(vm.HasEvents);
        if(Is(nameof(AppViewModel.HasUnreadLawyerChanges)))UnreadLawyerBadge.Visibility=Visible(vm.HasUnreadLawyerChanges);
        if(Is(nameof(AppViewModel.HasChanges)))NoChangesText.Visibility=Hidden(vm.HasChanges);
        if(Is(nameof(AppViewModel.NoCases)))NoCasesPanel.Visibility=Visible(vm.NoCases);
        if(Is(nameof(AppViewModel.NoSearchResults)))NoSearchResultsText.Visibility=Visible(vm.NoSearchResults);
        if(Is(nameof(AppViewModel.HistoryNotice)))HistoryNoticeText.Visibility=TextVisible(vm.HistoryNotice);
        if(Is(nameof(AppViewModel.HasHistory)))NoHistoryText.Visibility=Hidden(vm.HasHistory);
        if(Is(nameof(AppViewModel.HasServerHistory)))ServerHistoryPanel.Visibility=Visible(vm.HasServerHistory);
        if(Is(nameof(AppViewModel.HasDetailChanges)))NoDetailChangesText.Visibility=Hidden(vm.HasDetailChanges);
        if(Is(nameof(AppViewModel.Stages)))
        {
            var stages=vm.Stages;
            // Resubscribes only when a different instance arrives. Each collection edit re-enters
            // this branch with the same instance, so the handler is not added again.
            if(!ReferenceEquals(_boundStages,stages))
            {
                if(_boundStages!=null)_boundStages.CollectionChanged-=StagesBinding_CollectionChanged;
                // A collection without change notifications leaves the field null, so only
                // replacing the whole property triggers a recount.
                _boundStages=stages as INotifyCollectionChanged;
                if(_boundStages!=null)_boundStages.CollectionChanged+=StagesBinding_CollectionChanged;
            }
            // When Stages is null the selector keeps whatever visibility it had.
            if(stages!=null)StageSelector.Visibility=Multiple(stages.Count);
        }
        if(Is(nameof(AppViewModel.Documents)))
        {
            var documents=vm.Documents;
            if(!ReferenceEquals(_boundDocuments,documents))
            {
                if(_boundDocuments!=null)_boundDocuments.CollectionChanged-=DocumentsBinding_CollectionChanged;
                _boundDocuments=documents as INotifyCollectionChanged;
                if(_boundDocuments!=null)_boundDocuments.CollectionChanged+=DocumentsBinding_CollectionChanged;
            }
            // When Documents is null the panel keeps its previous visibility.
            if(documents!=null)DocumentsPanel.Visibility=MultipleOrOne(documents.Count);
        }
        if(Is(nameof(AppViewModel.DetailUpcoming)))DetailUpcomingText.Visibility=TextVisible(vm.DetailUpcoming);
        if(Is(nameof(AppViewModel.LawyerStatus)))LawyerStatusText.Visibility=TextVisible(vm.LawyerStatus);
        if(Is(nameof(AppViewModel.DetailError)))DetailErrorPanel.Visibility=TextVisible(vm.DetailError);
        if(Is(nameof(AppViewModel.IsNewFinding)))
        {
            // Badge and follow-up actions for a new finding always appear and disappear together.
            var visible=Visible(vm.IsNewFinding);
            NewFindingBadge.Visibility=visible;
            NewFindingActions.Visibility=visible;
        }
        if(Is(nameof(AppViewModel.CanModifyLocalCard)))LocalCardActions.Visibility=Visible(vm.CanModifyLocalCard);
        if(Is(nameof(AppViewModel.HasCaseConflict)))CaseConflictNotice.Visibility=Visible(vm.HasCaseConflict);
        if(Is(nameof(AppViewModel.AccountNoticeOpen)))AccountNoticePanel.Visibility=Visible(vm.AccountNoticeOpen);
        if(Is(nameof(AppViewModel.MessageIsError)))MessageErrorIcon.Visibility=Visible(vm.MessageIsError);
        if(Is(nameof(AppViewModel.BillingRefused)))BillingRefusedNotice.Visibility=Visible(vm.BillingRefused);
    }
}
