#pragma warning disable 1591

namespace CaseTracker.App
{
    /// <summary>
    /// MainPage
    /// </summary>
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CaseTracker_AppVtableClasses.CaseTracker_App_MainPageWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    public sealed partial class MainPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CaseTracker_AppVtableClasses.CaseTracker_App_MainPage_MainPage_obj197_BindingsWinRTTypeDetails))]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private class MainPage_obj202_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::CaseTracker.App.MainPage.IMainPage_Bindings
        {
            private    global::CaseTracker.App.ViewModels.FactRow dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            bool removedDataContextHandler = false;
            // Fields for each control that has xBind bindings.
            private global::System.WeakReference obj202;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj203;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj204;

            // Update methods for each path node used in binding steps.
            private void Update_(global::CaseTracker.App.ViewModels.FactRow obj, int phase)
            {

                if (obj != null)
                {
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Label(obj.Label, phase);
                        this.Update_Value(obj.Value, phase);
                    }
                }
            }
            private void Update_Label(global::System.String obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj203, obj, null);
                }
            }
            private void Update_Value(global::System.String obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj204, obj, null);
                }
            }

            // IComponentConnector impl
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                case 202:
                    this.obj202 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>());
                    break;
                case 203:
                    this.obj203 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                case 204:
                    this.obj204 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                    break;
                default:
                    break;
                }
            }

            // IComponentConnector2 impl
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            // IDataTemplateComponent impl
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            // IDataTemplateComponent impl
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            // IDataTemplateComponent impl
            public void ResetTemplate()
            {
                Recycle();
            }
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    this.SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = obj202.Target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                        if (element is not null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(item.As<global::CaseTracker.App.ViewModels.FactRow>(), 1 << phase);
            }

            public void Recycle()
            {
                
            }

            // IMainPage_Bindings impl
            public void Initialize()
            {
                if (!this.initialized)
                {
                    this.Update();
                }
            }
            
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::CaseTracker.App.ViewModels.FactRow>();
                    return true;
                }
                {
                    return false;
                }
            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CaseTracker_AppVtableClasses.CaseTracker_App_MainPage_MainPage_obj197_BindingsWinRTTypeDetails))]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        private class MainPage_obj206_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::CaseTracker.App.MainPage.IMainPage_Bindings
        {
            private    global::CaseTracker.App.ViewModels.StageRow dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            bool removedDataContextHandler = false;
            // Fields for each control that has xBind bindings.
            private global::System.WeakReference obj206;

            // Update methods for each path node used in binding steps.
            private void Update_(global::CaseTracker.App.ViewModels.StageRow obj, int phase)
            {

                if (obj != null)
                {
                    if((phase & ((1 << 31) | (1 << 0))) != 0)
                    {
                        this.Update_Label(obj.Label, phase);
                    }
                }
            }
            private void Update_Label(global::System.String obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 0))) != 0)
                {
                    if(this.obj206.Target as global::Microsoft.UI.Xaml.Controls.TextBlock != null)
                    {
                        MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj206.Target as global::Microsoft.UI.Xaml.Controls.TextBlock, obj, null);
                    }
                    if(this.obj206.Target as global::Microsoft.UI.Xaml.Controls.TextBlock != null)
                    {
                        MainPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj206.Target as global::Microsoft.UI.Xaml.Controls.TextBlock, obj, null);
                    }
                }
            }

            // IComponentConnector impl
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                case 206:
                    this.obj206 = new global::System.WeakReference(target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>());
                    break;
                default:
                    break;
                }
            }

            // IComponentConnector2 impl
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            // IDataTemplateComponent impl
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            // IDataTemplateComponent impl
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            // IDataTemplateComponent impl
            public void ResetTemplate()
            {
                Recycle();
            }
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    this.SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = obj206.Target as global::Microsoft.UI.Xaml.Controls.TextBlock;
                        if (element is not null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(item.As<global::CaseTracker.App.ViewModels.StageRow>(), 1 << phase);
            }

            public void Recycle()
            {
                
            }

            // IMainPage_Bindings impl
            public void Initialize()
            {
                if (!this.initialized)
                {
                    this.Update();
                }
            }
            
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = newDataRoot.As<global::CaseTracker.App.ViewModels.StageRow>();
                    return true;
                }
                {
                    return false;
                }
            }

        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2609")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CaseTracker_AppVtableClasses.CaseTracker_App_MainPage_MainPage_obj1_BindingsWinRTTypeDetails))]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        private partial class MainPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::CaseTracker.App.MainPage.IMainPage_Bindings
        {
            private    global::CaseTracker.App.MainPage dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            // Fields for each control that has xBind bindings.
            private global::Microsoft.UI.Xaml.Controls.ScrollViewer obj41;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj42;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj43;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj44;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj45;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj46;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj47;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj48;
            private global::Microsoft.UI.Xaml.Controls.Button obj49;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj53;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj54;
            private global::Microsoft.UI.Xaml.Controls.Button obj55;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj56;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj58;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj59;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj60;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj70;
            private global::Microsoft.UI.Xaml.Controls.Button obj71;
            private global::Microsoft.UI.Xaml.Controls.Button obj72;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj73;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj74;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj75;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj76;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj77;
            private global::Microsoft.UI.Xaml.Controls.Button obj79;
            private global::Microsoft.UI.Xaml.Controls.Button obj80;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj84;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj85;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj88;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj95;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj96;
            private global::Microsoft.UI.Xaml.Controls.Button obj97;
            private global::Microsoft.UI.Xaml.Controls.Button obj98;
            private global::Microsoft.UI.Xaml.Controls.ListView obj99;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj100;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj101;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj102;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj103;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj104;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj105;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj106;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj107;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj108;
            private global::Microsoft.UI.Xaml.Controls.ListView obj120;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj121;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj123;
            private global::Microsoft.UI.Xaml.Controls.CalendarDatePicker obj129;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj131;
            private global::Microsoft.UI.Xaml.Controls.ListView obj132;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj133;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj135;
            private global::Microsoft.UI.Xaml.Controls.Button obj136;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj146;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj147;
            private global::Microsoft.UI.Xaml.Controls.Button obj149;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj157;
            private global::Microsoft.UI.Xaml.Controls.ListView obj158;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj159;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj167;
            private global::Microsoft.UI.Xaml.Controls.ListView obj168;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj169;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj184;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj185;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj186;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj187;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj188;
            private global::Microsoft.UI.Xaml.Controls.Button obj189;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj190;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj191;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj193;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj194;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj195;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj209;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj210;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj211;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj212;
            private global::Microsoft.UI.Xaml.Controls.Button obj213;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj214;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj216;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj220;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj222;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj223;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj224;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj226;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj227;
            private global::Microsoft.UI.Xaml.Controls.ListView obj229;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj231;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj232;
            private global::Microsoft.UI.Xaml.Controls.SelectorBarItem obj237;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj238;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj239;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj240;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj241;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj242;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj243;
            private global::Microsoft.UI.Xaml.Controls.AppBarButton obj244;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj246;
            private global::Microsoft.UI.Xaml.Controls.ListView obj247;
            private global::Microsoft.UI.Xaml.Controls.InfoBar obj249;
            private global::Microsoft.UI.Xaml.Controls.InfoBar obj250;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj251;
            private global::Microsoft.UI.Xaml.Controls.Button obj252;
            private MainPage_obj1_BindingsTracking bindingsTracking;
            private global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();

            public MainPage_obj1_Bindings()
            {
                
                this.bindingsTracking = new MainPage_obj1_BindingsTracking(this);
            }
        }
    }
}
