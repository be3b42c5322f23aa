#pragma warning disable 1591

namespace Talvino.App
{
    /// <summary>
    /// MainWindow.
    /// </summary>
    public sealed partial class MainWindow : 
        global::Microsoft.UI.Xaml.Window, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class MainWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainWindow_Bindings
        {
            private partial class MainWindow_obj1_BindingsTracking
            {
                /// <summary>
                /// Keeps at most one PropertyChanged subscription, on the object last passed in.
                /// Passing the same object again does nothing, so handlers never stack up. Passing null
                /// only detaches from the previous object.
                /// </summary>
                public void UpdateChildListeners_ViewModel_MultiSelection(global::Talvino.App.ViewModels.EntrySelectionViewModel obj)
                {
                    if (obj != cache_ViewModel_MultiSelection)
                    {
                        if (cache_ViewModel_MultiSelection != null)
                        {
                            // The handler is detached before the reference is dropped; otherwise the
                            // old selection object would keep raising events into this tracker after
                            // it was replaced.
                            cache_ViewModel_MultiSelection.PropertyChanged -= PropertyChanged_ViewModel_MultiSelection;
                            cache_ViewModel_MultiSelection = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_MultiSelection = obj;
                            obj.PropertyChanged += PropertyChanged_ViewModel_MultiSelection;
                        }
                    }
                }
                
                /// <summary>
                /// Registers a dependency-property callback on SelectedValue. Each change is copied
                /// back into the bound source through UpdateTwoWay_18, provided the binding object can
                /// still be resolved.
                /// </summary>
                public void RegisterTwoWayListener_18(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedValueProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_18_SelectedValue();
                        }
                    });
                }
                
                /// <summary>
                /// Same pattern as the combo box listener, but it watches TextProperty. Whenever the
                /// text changes it calls the matching UpdateTwoWay method, and the next four listeners
                /// work the same way for their own text boxes.
                /// </summary>
                public void RegisterTwoWayListener_26(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_26_Text();
                        }
                    });
                }
                
                public void RegisterTwoWayListener_44(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_44_Text();
                        }
                    });
                }
                
                public void RegisterTwoWayListener_77(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_77_Text();
                        }
                    });
                }
                
                public void RegisterTwoWayListener_86(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_86_Text();
                        }
                    });
                }
                
                public void RegisterTwoWayListener_181(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) =>
                    {
                        MainWindow_obj1_Bindings bindings = this.TryGetBindingObject();
                        if (bindings != null)  // A binding object may not be available if the application is in the process of shutting down.
                        {
                            bindings.UpdateTwoWay_181_Text();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// MainWindow_obj118_Bindings.
        /// </summary>
        private partial class MainWindow_obj118_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Talvino.App.MainWindow.IMainWindow_Bindings
        {
            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// DataContextChangedHandler(Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.FrameworkElement, DataContextChangedEventArgs args)
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            // IDataTemplateComponent

            /// <summary>
            /// ProcessBindings for Talvino.App.ViewModels.CustomFieldItemViewModel.
            /// </summary>
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            global::Microsoft.UI.Xaml.Controls.StackPanel element118 = this.obj118.Target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                            if(element118 != (global::Microsoft.UI.Xaml.Controls.StackPanel)null)
                            {
                                element118.DataContextChanged -= new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.FrameworkElement, global::Microsoft.UI.Xaml.DataContextChangedEventArgs>(DataContextChangedHandler);
                            }
                        }

                        initialized = true;
                        break;
                }

                Update_(global::WinRT.CastExtensions.As<global::Talvino.App.ViewModels.CustomFieldItemViewModel>(item), 1 << (int)phase);
            }

            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            
            /// <summary>
            /// Initialize()
            /// </summary>
            public void Initialize()
            {
                if(!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);

                initialized = true;
            }

            /// <summary>
            /// StopTracking()
            /// </summary>
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            /// <summary>
            /// DisconnectUnloadedObject(int connectionId)
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot(object newDataRoot)
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Talvino.App.ViewModels.CustomFieldItemViewModel>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ methods

            // Update_ (global::Talvino.App.ViewModels.CustomFieldItemViewModel obj, int phase)
            private void Update_(global::Talvino.App.ViewModels.CustomFieldItemViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_IsHidden(obj.IsHidden, phase);
                        Update_RevealTooltip(obj.RevealTooltip, phase);
                        Update_RevealGlyph(obj.RevealGlyph, phase);
                        Update_Name(obj.Name, phase);
                        Update_DisplayValue(obj.DisplayValue, phase);
                    }
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj119, obj, null /* No fallback value */);
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj120, obj, null /* No fallback value */);
                }
            }

            // Update_IsHidden(bool obj, int phase)
            private void Update_IsHidden(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_IsHidden_Cast_IsHidden_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_IsHidden_Cast_IsHidden_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_IsHidden_Cast_IsHidden_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj119, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_RevealTooltip(string obj, int phase)
            private void Update_RevealTooltip(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj119, (string) obj, null /* No fallback value */);
                }
            }

            // Update_RevealGlyph(string obj, int phase)
            private void Update_RevealGlyph(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj121, (string) obj, null /* No fallback value */);
                }
            }

            // Update_Name(string obj, int phase)
            private void Update_Name(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj122, (string) obj, null /* No fallback value */);
                }
            }

            // Update_DisplayValue(string obj, int phase)
            private void Update_DisplayValue(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj123, (string) obj, null /* No fallback value */);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class MainWindow_obj118_BindingsTracking
            {
                // Note: 'bindingsTrackingObject' must be a weak reference.
                private global::System.WeakReference<global::Talvino.App.MainWindow.MainWindow_obj118_Bindings> weakRefToBindingObj; 

                public MainWindow_obj118_BindingsTracking(global::Talvino.App.MainWindow.MainWindow_obj118_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::Talvino.App.MainWindow.MainWindow_obj118_Bindings>(obj);
                }

                public global::Talvino.App.MainWindow.MainWindow_obj118_Bindings TryGetBindingObject()
                {
                    global::Talvino.App.MainWindow.MainWindow_obj118_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::Talvino.App.MainWindow.MainWindow_obj118_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;

                        global::Talvino.App.ViewModels.CustomFieldItemViewModel dataRoot = sender as global::Talvino.App.ViewModels.CustomFieldItemViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataRoot != null)
                            {
                                bindingObj.Update_IsHidden(dataRoot.IsHidden, DATA_CHANGED);
                                bindingObj.Update_RevealTooltip(dataRoot.RevealTooltip, DATA_CHANGED);
                                bindingObj.Update_RevealGlyph(dataRoot.RevealGlyph, DATA_CHANGED);
                                bindingObj.Update_Name(dataRoot.Name, DATA_CHANGED);
                                bindingObj.Update_DisplayValue(dataRoot.DisplayValue, DATA_CHANGED);

                            }
                            return;
                        }
                        switch (propName)
                        {
                            case "IsHidden":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IsHidden(dataRoot.IsHidden, DATA_CHANGED);
                                }
                                break;
                            case "RevealTooltip":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_RevealTooltip(dataRoot.RevealTooltip, DATA_CHANGED);
                                }
                                break;
                            case "RevealGlyph":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_RevealGlyph(dataRoot.RevealGlyph, DATA_CHANGED);
                                }
                                break;
                            case "Name":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_Name(dataRoot.Name, DATA_CHANGED);
                                }
                                break;
                            case "DisplayValue":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_DisplayValue(dataRoot.DisplayValue, DATA_CHANGED);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                public void UpdateChildListeners_(global::Talvino.App.ViewModels.CustomFieldItemViewModel obj)
                {
                    global::Talvino.App.MainWindow.MainWindow_obj118_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {

                        if (bindingObj.dataRoot != null)
                        { 
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            };
        };

        /// <summary>
        /// MainWindow_obj162_Bindings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.TalvinoVtableClasses.Talvino_App_MainWindow_MainWindow_obj118_BindingsWinRTTypeDetails))]
        private class MainWindow_obj162_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Talvino.App.MainWindow.IMainWindow_Bindings
        {
            private global::Talvino.App.ViewModels.EntryListItemViewModel dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj162;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj163;
            private global::Microsoft.UI.Xaml.Controls.Border obj164;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj165;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj166;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj167;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj168;
            private global::Talvino.App.Controls.VaultIconView obj169;

            private MainWindow_obj162_BindingsTracking bindingsTracking;

            /// <summary>
            /// MainWindow_obj162_Bindings 
            /// </summary>
            public MainWindow_obj162_Bindings()
            {
                this.bindingsTracking = new global::Talvino.App.MainWindow.MainWindow_obj162_Bindings.MainWindow_obj162_BindingsTracking(this);
            }

            /// <summary>
            /// Connect(int connectionId, object target)
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 162:
                        {
                            this.obj162 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        }
                        break;

                    case 163:
                        {
                            this.obj163 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        }
                        break;

                    case 164:
                        {
                            this.obj164 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        }
                        break;

                    case 165:
                        {
                            this.obj165 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        }
                        break;

                    case 166:
                        {
                            this.obj166 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;

                    case 167:
                        {
                            this.obj167 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;

                    case 168:
                        {
                            this.obj168 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;

                    case 169:
                        {
                            this.obj169 = global::WinRT.CastExtensions.As<global::Talvino.App.Controls.VaultIconView>(target);
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// DataContextChangedHandler(Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.FrameworkElement, DataContextChangedEventArgs args)
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }

            // IDataTemplateComponent

            /// <summary>
            /// ProcessBindings for Talvino.App.ViewModels.EntryListItemViewModel.
            /// </summary>
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        this.SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            global::Microsoft.UI.Xaml.Controls.Grid element162 = this.obj162.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                            if(element162 != (global::Microsoft.UI.Xaml.Controls.Grid)null)
                            {
                                element162.DataContextChanged -= new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.FrameworkElement, global::Microsoft.UI.Xaml.DataContextChangedEventArgs>(DataContextChangedHandler);
                            }
                        }

                        initialized = true;
                        break;
                }

                Update_(global::WinRT.CastExtensions.As<global::Talvino.App.ViewModels.EntryListItemViewModel>(item), 1 << (int)phase);
            }

            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            
            /// <summary>
            /// Initialize()
            /// </summary>
            public void Initialize()
            {
                if(!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);

                initialized = true;
            }

            /// <summary>
            /// StopTracking()
            /// </summary>
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            /// <summary>
            /// DisconnectUnloadedObject(int connectionId)
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot(object newDataRoot)
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Talvino.App.ViewModels.EntryListItemViewModel>(newDataRoot);
                    return true;
                }
                return false;
            }

            // Update_ methods

            // Update_ (global::Talvino.App.ViewModels.EntryListItemViewModel obj, int phase)
            private void Update_(global::Talvino.App.ViewModels.EntryListItemViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_IsMultiSelected(obj.IsMultiSelected, phase);
                        Update_IsMultiSelectMode(obj.IsMultiSelectMode, phase);
                        Update_HasTotp(obj.HasTotp, phase);
                        Update_IsFavorite(obj.IsFavorite, phase);
                        Update_Title(obj.Title, phase);
                        Update_Username(obj.Username, phase);
                        Update_HasUsername(obj.HasUsername, phase);
                        Update_CategoryName(obj.CategoryName, phase);
                        Update_ShowCategoryChip(obj.ShowCategoryChip, phase);
                        Update_IconName(obj.IconName, phase);
                        Update_IconColor(obj.IconColor, phase);
                    }
                }
            }

            // Update_IsMultiSelected(bool obj, int phase)
            private void Update_IsMultiSelected(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(this.obj163, (bool?)obj, null /* No fallback value */);
                }
            }

            // Update_IsMultiSelectMode(bool obj, int phase)
            private void Update_IsMultiSelectMode(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_IsMultiSelectMode_Cast_IsMultiSelectMode_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_IsMultiSelectMode_Cast_IsMultiSelectMode_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_IsMultiSelectMode_Cast_IsMultiSelectMode_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj163, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_HasTotp(bool obj, int phase)
            private void Update_HasTotp(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_HasTotp_Cast_HasTotp_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_HasTotp_Cast_HasTotp_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_HasTotp_Cast_HasTotp_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj164, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_IsFavorite(bool obj, int phase)
            private void Update_IsFavorite(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_IsFavorite_Cast_IsFavorite_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_IsFavorite_Cast_IsFavorite_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_IsFavorite_Cast_IsFavorite_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj165, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_Title(string obj, int phase)
            private void Update_Title(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj166, (string) obj, null /* No fallback value */);
                }
            }

            // Update_Username(string obj, int phase)
            private void Update_Username(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj167, (string) obj, null /* No fallback value */);
                }
            }

            // Update_HasUsername(bool obj, int phase)
            private void Update_HasUsername(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_HasUsername_Cast_HasUsername_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_HasUsername_Cast_HasUsername_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_HasUsername_Cast_HasUsername_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj167, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_CategoryName(string obj, int phase)
            private void Update_CategoryName(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj168, (string) obj, null /* No fallback value */);
                }
            }

            // Update_ShowCategoryChip(bool obj, int phase)
            private void Update_ShowCategoryChip(bool obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    Update_ShowCategoryChip_Cast_ShowCategoryChip_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);
                }
            }
            // Update_ShowCategoryChip_Cast_ShowCategoryChip_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            private void Update_ShowCategoryChip_Cast_ShowCategoryChip_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj168, (global::Microsoft.UI.Xaml.Visibility) obj);
                }
            }

            // Update_IconName(string obj, int phase)
            private void Update_IconName(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Talvino_App_Controls_VaultIconView_IconName(this.obj169, (string) obj, null /* No fallback value */);
                }
            }

            // Update_IconColor(string obj, int phase)
            private void Update_IconColor(string obj, int phase)
            {
                 if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                 {
                    global::Talvino.App.MainWindow.XamlBindingSetters.Set_Talvino_App_Controls_VaultIconView_IconColor(this.obj169, (string) obj, null /* No fallback value */);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class MainWindow_obj162_BindingsTracking
            {
                // Note: 'bindingsTrackingObject' must be a weak reference.
                private global::System.WeakReference<global::Talvino.App.MainWindow.MainWindow_obj162_Bindings> weakRefToBindingObj; 

                public MainWindow_obj162_BindingsTracking(global::Talvino.App.MainWindow.MainWindow_obj162_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::Talvino.App.MainWindow.MainWindow_obj162_Bindings>(obj);
                }

                public global::Talvino.App.MainWindow.MainWindow_obj162_Bindings TryGetBindingObject()
                {
                    global::Talvino.App.MainWindow.MainWindow_obj162_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::Talvino.App.MainWindow.MainWindow_obj162_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;

                        global::Talvino.App.ViewModels.EntryListItemViewModel dataRoot = sender as global::Talvino.App.ViewModels.EntryListItemViewModel;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataRoot != null)
                            {
                                bindingObj.Update_IsMultiSelected(dataRoot.IsMultiSelected, DATA_CHANGED);
                                bindingObj.Update_IsMultiSelectMode(dataRoot.IsMultiSelectMode, DATA_CHANGED);
                                bindingObj.Update_HasTotp(dataRoot.HasTotp, DATA_CHANGED);
                                bindingObj.Update_IsFavorite(dataRoot.IsFavorite, DATA_CHANGED);
                                bindingObj.Update_Title(dataRoot.Title, DATA_CHANGED);
                                bindingObj.Update_Username(dataRoot.Username, DATA_CHANGED);
                                bindingObj.Update_HasUsername(dataRoot.HasUsername, DATA_CHANGED);
                                bindingObj.Update_CategoryName(dataRoot.CategoryName, DATA_CHANGED);
                                bindingObj.Update_ShowCategoryChip(dataRoot.ShowCategoryChip, DATA_CHANGED);
                                bindingObj.Update_IconName(dataRoot.IconName, DATA_CHANGED);
                                bindingObj.Update_IconColor(dataRoot.IconColor, DATA_CHANGED);

                            }
                            return;
                        }
                        switch (propName)
                        {
                            case "IsMultiSelected":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IsMultiSelected(dataRoot.IsMultiSelected, DATA_CHANGED);
                                }
                                break;
                            case "IsMultiSelectMode":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IsMultiSelectMode(dataRoot.IsMultiSelectMode, DATA_CHANGED);
                                }
                                break;
                            case "HasTotp":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_HasTotp(dataRoot.HasTotp, DATA_CHANGED);
                                }
                                break;
                            case "IsFavorite":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IsFavorite(dataRoot.IsFavorite, DATA_CHANGED);
                                }
                                break;
                            case "Title":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_Title(dataRoot.Title, DATA_CHANGED);
                                }
                                break;
                            case "Username":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_Username(dataRoot.Username, DATA_CHANGED);
                                }
                                break;
                            case "HasUsername":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_HasUsername(dataRoot.HasUsername, DATA_CHANGED);
                                }
                                break;
                            case "CategoryName":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_CategoryName(dataRoot.CategoryName, DATA_CHANGED);
                                }
                                break;
                            case "ShowCategoryChip":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_ShowCategoryChip(dataRoot.ShowCategoryChip, DATA_CHANGED);
                                }
                                break;
                            case "IconName":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IconName(dataRoot.IconName, DATA_CHANGED);
                                }
                                break;
                            case "IconColor":
                                if (dataRoot != null)
                                {
                                    bindingObj.Update_IconColor(dataRoot.IconColor, DATA_CHANGED);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                public void UpdateChildListeners_(global::Talvino.App.ViewModels.EntryListItemViewModel obj)
                {
                    global::Talvino.App.MainWindow.MainWindow_obj162_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {

                        if (bindingObj.dataRoot != null)
                        { 
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            };
        };

        /// <summary>
        /// MainWindow_obj198_Bindings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.TalvinoVtableClasses.Talvino_App_MainWindow_MainWindow_obj118_BindingsWinRTTypeDetails))]
        private partial class MainWindow_obj198_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::Talvino.App.MainWindow.IMainWindow_Bindings
        {
            private global::Talvino.App.ViewModels.CategoryItemViewModel dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;

            // Fields for each control that has bindings.
            private global::System.WeakReference obj198;
            private global::Microsoft.UI.Xaml.Controls.Border obj199;
            private global::Microsoft.UI.Xaml.Controls.Border obj200;
            private global::Microsoft.UI.Xaml.Controls.Grid obj201;
            private global::Talvino.App.Controls.VaultIconView obj202;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj203;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj204;

            private MainWindow_obj198_BindingsTracking bindingsTracking;

            /// <summary>
            /// MainWindow_obj198_Bindings 
            /// </summary>
            public MainWindow_obj198_Bindings()
            {
                this.bindingsTracking = new global::Talvino.App.MainWindow.MainWindow_obj198_Bindings.MainWindow_obj198_BindingsTracking(this);
            }

            /// <summary>
            /// Connect(int connectionId, object target)
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 198:
                        {
                            this.obj198 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        }
                        break;

                    case 199:
                        {
                            this.obj199 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        }
                        break;

                    case 200:
                        {
                            this.obj200 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        }
                        break;

                    case 201:
                        {
                            this.obj201 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        }
                        break;

                    case 202:
                        {
                            this.obj202 = global::WinRT.CastExtensions.As<global::Talvino.App.Controls.VaultIconView>(target);
                        }
                        break;

                    case 203:
                        {
                            this.obj203 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;

                    case 204:
                        {
                            this.obj204 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// DataContextChangedHandler(Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.FrameworkElement, DataContextChangedEventArgs args)
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                this.Recycle();
            }
        };
    }
}

#pragma warning restore 1591
