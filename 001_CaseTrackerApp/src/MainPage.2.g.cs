#pragma warning disable 1591

namespace CaseTracker.App
{
    partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

#line hidden

        private partial class MainPage_obj1_Bindings
            : global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IMainPage_Bindings
        {

                // Update methods for each path node used in binding steps.
                private void Update_Vm_Facts(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.FactRow> obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_Facts(obj);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj193, obj, null);
                    }
                }
                private void Update_Vm_Documents(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.DocumentRow> obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_Documents(obj);
                    if (obj != null)
                    {
                        if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                        {
                            Update_Vm_Documents_Count(obj.Count, phase);
                        }
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj195, obj, null);
                    }
                }
                private void Update_Vm_Documents_Count(int obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_MultipleOrOne_952128554(phase);
                }

                private void Update_CaseTracker_App_MainPage_M_MultipleOrOne_952128554(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_MultipleOrOne_952128554"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_MultipleOrOne_952128554);
                    }
                }
                private void Update_Vm_DetailCourt(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj209, obj, null);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj209, obj, null);
                    }
                }
                private void Update_Vm_DetailUpcoming(global::System.String obj, int phase)
                {
                    if (obj != null)
                    {
                        Update_CaseTracker_App_MainPage_M_TextVisible_3205998953(phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj210, obj, null);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj210, obj, null);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_TextVisible_3205998953(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_TextVisible_3205998953"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_TextVisible_3205998953);
                    }
                }
                private void Update_Vm_LawyerStatus(global::System.String obj, int phase)
                {
                    if (obj != null)
                    {
                        Update_CaseTracker_App_MainPage_M_TextVisible_26559786(phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj211, obj, null);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj211, obj, null);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_TextVisible_26559786(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_TextVisible_26559786"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_TextVisible_26559786);
                    }
                }
                private void Update_Vm_DetailStatus(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj212, obj, null);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj212, obj, null);
                    }
                }
                private void Update_Vm_DetailErrorTitle(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj213, obj, null);
                    }
                }
                private void Update_Vm_DetailError(global::System.String obj, int phase)
                {
                    if (obj != null)
                    {
                        Update_CaseTracker_App_MainPage_M_TextVisible_3068665949(phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj214, obj, null);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_TextVisible_3068665949(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_TextVisible_3068665949"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_TextVisible_3068665949);
                    }
                }
                private void Update_Vm_DetailNumber(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj216, obj, null);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj216, obj, null);
                    }
                }
                private void Update_Vm_IsNewFinding(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_3902102307(phase);
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_3902102307(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_3902102307"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_3902102307);
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_3902102307"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_3902102307);
                    }
                }
                private void Update_Vm_CanModifyLocalCard(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_3590414461(phase);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj226, obj);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_3590414461(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_3590414461"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_3590414461);
                    }
                }
                private void Update_Vm_HasCaseConflict(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_1506773102(phase);
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_1506773102(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_1506773102"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_1506773102);
                    }
                }
                private void Update_Vm_Cases(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CaseRow> obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_Cases(obj);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj229, obj, null);
                    }
                }
                private void Update_Vm_SelectedCase(global::CaseTracker.App.ViewModels.CaseRow obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj229, obj, null);
                    }
                }
                private void Update_Vm_CaseFilters(global::System.String[] obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj231, obj, null);
                    }
                }
                private void Update_Vm_CaseFilterIndex(global::System.Int32 obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(obj231, obj);
                    }
                }
                private void Update_Vm_CaseSorts(global::System.String[] obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj232, obj, null);
                    }
                }
                private void Update_Vm_CaseSortIndex(global::System.Int32 obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(obj232, obj);
                    }
                }
                private void Update_Vm_HasSelection(global::System.Boolean obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj237, obj);
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj241, obj);
                    }
                }
                private void Update_Vm_CheckAllCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_CheckAllCommand(obj);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj239, obj, null);
                    }
                }
                private void Update_Vm_SyncCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_SyncCommand(obj);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj240, obj, null);
                    }
                }
                private void Update_Vm_DashboardSummary(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj246, obj, null);
                    }
                }
                private void Update_Vm_UpcomingEvents(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.EventRow> obj, int phase)
                {
                    this.bindingsTracking.UpdateChildListeners_Vm_UpcomingEvents(obj);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj247, obj, null);
                    }
                }
                private void Update_Vm_AccountNoticeOpen(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_1059560587(phase);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_IsOpen(obj249, obj);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_1059560587(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_1059560587"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_1059560587);
                    }
                }
                private void Update_Vm_AccountNotice(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj249, obj, null);
                    }
                }
                private void Update_Vm_MessageOpen(global::System.Boolean obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_IsOpen(obj250, obj);
                    }
                }
                private void Update_Vm_MessageIsError(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_685606781(phase);
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_685606781(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_685606781"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_685606781);
                    }
                }
                private void Update_Vm_Message(global::System.String obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::CaseTracker.App.MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj250, obj, null);
                    }
                }
                private void Update_Vm_BillingRefused(global::System.Boolean obj, int phase)
                {
                    Update_CaseTracker_App_MainPage_M_Visible_3281980949(phase);
                }
                private void Update_CaseTracker_App_MainPage_M_Visible_3281980949(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Visible_3281980949"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Visible_3281980949);
                    }
                }
                private void Update_CaseTracker_App_MainPage_M_Not_1098265731(int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.PendingFunctionBindings["CaseTracker_App_MainPage_M_Not_1098265731"] = new InvokeFunctionDelegate(Invoke_CaseTracker_App_MainPage_M_Not_1098265731);
                    }
                }
                private void UpdateTwoWay_77_IsOn()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Boolean objConvert = (global::System.Boolean)(this.obj77.IsOn);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.NotificationsEnabled = objConvert;
                    }
                }
                private void UpdateTwoWay_99_SelectedItem()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::CaseTracker.App.ViewModels.ObservationRow obj = (global::CaseTracker.App.ViewModels.ObservationRow)(((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.obj99).SelectedItem);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.SelectedObservation = obj;
                    }
                }
                private void UpdateTwoWay_129_Date()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.DateTime objConvert = (global::System.DateTime)(this.obj129.Date);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.CalendarDate = objConvert;
                    }
                }
                private void UpdateTwoWay_135_IsChecked()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Boolean objConvert = ((global::System.Boolean)(((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.obj135).IsChecked));
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.UnreadOnly = objConvert;
                    }
                }
                private void UpdateTwoWay_184_SelectedItem()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::CaseTracker.App.ViewModels.StageRow obj = (global::CaseTracker.App.ViewModels.StageRow)(((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.obj184).SelectedItem);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.SelectedStage = obj;
                    }
                }
                private void UpdateTwoWay_229_SelectedItem()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::CaseTracker.App.ViewModels.CaseRow obj = (global::CaseTracker.App.ViewModels.CaseRow)(((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.obj229).SelectedItem);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.SelectedCase = obj;
                    }
                }
                private void UpdateTwoWay_231_SelectedIndex()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Int32 objConvert = ((global::System.Int32)(((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.obj231).SelectedIndex));
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.CaseFilterIndex = objConvert;
                    }
                }
                private void UpdateTwoWay_232_SelectedIndex()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Int32 objConvert = ((global::System.Int32)(((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.obj232).SelectedIndex));
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.CaseSortIndex = objConvert;
                    }
                }
                private void UpdateTwoWay_249_IsOpen()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Boolean objConvert = (global::System.Boolean)(this.obj249.IsOpen);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.AccountNoticeOpen = objConvert;
                    }
                }
                private void UpdateTwoWay_250_IsOpen()
                {
                    if (this.initialized && this.dataRoot != null && (object)this.dataRoot.Vm != null)
                    {
                        global::System.Boolean objConvert = (global::System.Boolean)(this.obj250.IsOpen);
                        ((global::CaseTracker.App.MainPage)this.dataRoot).Vm.MessageOpen = objConvert;
                    }
                }

                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
                private partial class MainPage_obj1_BindingsTracking
                {
                    System.WeakReference<MainPage_obj1_Bindings> weakRefToBindingObj; 

                    public MainPage_obj1_BindingsTracking(MainPage_obj1_Bindings obj)
                    {
                        weakRefToBindingObj = new System.WeakReference<MainPage_obj1_Bindings>(obj);
                    }

                    public MainPage_obj1_Bindings TryGetBindingObject()
                    {
                        MainPage_obj1_Bindings bindingObject = null;
                        if (weakRefToBindingObj != null)
                        {
                            weakRefToBindingObj.TryGetTarget(out bindingObject);
                            if (bindingObject == null)
                            {
                                weakRefToBindingObj = null;
                                ReleaseAllListeners();
                            }
                        }
                        return bindingObject;
                    }

                    public void ReleaseAllListeners()
                    {
                        UpdateChildListeners_Navigation(null);
                        UpdateChildListeners_Vm(null);
                        UpdateChildListeners_Vm_LegalHistory(null);
                        UpdateChildListeners_Vm_Coverage(null);
                        UpdateChildListeners_Vm_Observations(null);
                        UpdateChildListeners_Vm_RunObservationCommand(null);
                        UpdateChildListeners_Vm_RunAllServerCommand(null);
                        UpdateChildListeners_Vm_CalendarEvents(null);
                        UpdateChildListeners_Vm_Workload(null);
                        UpdateChildListeners_Vm_Changes(null);
                        UpdateChildListeners_Vm_ReadAllCommand(null);
                        UpdateChildListeners_Vm_DetailHistory(null);
                        UpdateChildListeners_Vm_RefreshHistoryCommand(null);
                        UpdateChildListeners_Vm_DetailChanges(null);
                        UpdateChildListeners_Vm_Stages(null);
                        UpdateChildListeners_Vm_TogglePinCommand(null);
                        UpdateChildListeners_Vm_Facts(null);
                        UpdateChildListeners_Vm_Documents(null);
                        UpdateChildListeners_Vm_Cases(null);
                        UpdateChildListeners_Vm_CheckAllCommand(null);
                        UpdateChildListeners_Vm_SyncCommand(null);
                        UpdateChildListeners_Vm_UpcomingEvents(null);
                    }

                    private global::Microsoft.UI.Xaml.Controls.NavigationView cache_Navigation = default(global::Microsoft.UI.Xaml.Controls.NavigationView); 

                    private long tokenDPC_Navigation_IsPaneOpen;

                    private global::CaseTracker.App.ViewModels.AppViewModel cache_Vm = default(global::CaseTracker.App.ViewModels.AppViewModel); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.LegalHistoryRow> cache_Vm_LegalHistory = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.LegalHistoryRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CoverageRow> cache_Vm_Coverage = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CoverageRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.ObservationRow> cache_Vm_Observations = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.ObservationRow>); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_RunObservationCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_RunAllServerCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.EventRow> cache_Vm_CalendarEvents = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.EventRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.WeekLoad> cache_Vm_Workload = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.WeekLoad>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.ChangeRow> cache_Vm_Changes = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.ChangeRow>); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_ReadAllCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.HistoryRow> cache_Vm_DetailHistory = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.HistoryRow>); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_RefreshHistoryCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CaseChangeHistoryRow> cache_Vm_DetailChanges = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CaseChangeHistoryRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.StageRow> cache_Vm_Stages = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.StageRow>); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_TogglePinCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.FactRow> cache_Vm_Facts = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.FactRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.DocumentRow> cache_Vm_Documents = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.DocumentRow>); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CaseRow> cache_Vm_Cases = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.CaseRow>); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_CheckAllCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand cache_Vm_SyncCommand = default(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand); 

                    private global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.EventRow> cache_Vm_UpcomingEvents = default(global::System.Collections.ObjectModel.ObservableCollection<global::CaseTracker.App.ViewModels.EventRow>); 


                    public void DependencyPropertyChanged_Navigation_IsPaneOpen(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                    {
                        MainPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            global::Microsoft.UI.Xaml.Controls.NavigationView senderObj = sender as global::Microsoft.UI.Xaml.Controls.NavigationView;
                            if (senderObj != null)
                            {
                                bindings.Update_Navigation_IsPaneOpen(senderObj.IsPaneOpen, DATA_CHANGED);
                            }
                            bindings.CompleteUpdate(DATA_CHANGED);
                        }
                    }

                    public void UpdateChildListeners_Navigation(global::Microsoft.UI.Xaml.Controls.NavigationView obj)
                    {
                        if (obj != cache_Navigation)
                        {
                            if (cache_Navigation != null)
                            {
                                cache_Navigation.UnregisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpenProperty, tokenDPC_Navigation_IsPaneOpen);
                                cache_Navigation = null;
                            }
                            if (obj != null)
                            {
                                cache_Navigation = obj;
                                tokenDPC_Navigation_IsPaneOpen = obj.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpenProperty, DependencyPropertyChanged_Navigation_IsPaneOpen);
                            }
                        }
                    }
                }
        }
    }
}

#pragma warning restore 1591
