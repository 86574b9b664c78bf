using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using Application.NDI.Router;

using Components.UI.Controls;
using Components.UI.Styles;
using System.Diagnostics;
using Newtonsoft.Json;
using NewTek;

using Clipboard = System.Windows.Clipboard;
using ControlsHelper = Components.UI.Controls.ControlsHelper;
using DataObject = System.Windows.DataObject;
using MediaElement = System.Windows.Controls.MediaElement;
using NdiSourceControl = Components.UI.Controls.NdiSourceControl;
using Path = System.Windows.Shapes.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace Application.NDI.Router
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// When true, clicks on input, output and preset buttons open that button's properties
        /// popup instead of routing or applying a preset. PropertyChanged is raised only when the
        /// value really changes.
        /// </summary>
        public bool EditMode
        {
            get => _editMode;
            set
            {
                // Check.
                if (_editMode.Equals(value)) return;

                // Set.
                _editMode = value;

                // Notify.
                NotifyPropertyChanged("EditMode");
            }
        }

        /// <summary>
        /// LoadRouterSettings replaces this whole collection with the deserialized one. The setter
        /// notifies so bindings switch to the new instance; assigning the same reference does
        /// nothing. New items carry no subscription from this window, which is why
        /// HandleRoutingNameChangedEvent is called again after a load.
        /// </summary>
        public ObservableCollection<RouterOutputModel> RouterOutputModels
        {
            get => _routerOutputModels;
            set
            {
                // Only update if value is not the same as current value.
                if (_routerOutputModels == value) return;

                // Set private.
                _routerOutputModels = value;

                // Notify.
                NotifyPropertyChanged("RouterOutputModels");
            }
        }

        /// <summary>
        /// Also replaced wholesale by LoadRouterSettings; the reference check keeps a repeated
        /// assignment from raising a notification.
        /// </summary>
        public ObservableCollection<RouterInputModel> RouterInputModels
        {
            get => _routerInputModels;
            set
            {
                // Only update if value is not the same as current value.
                if (_routerInputModels == value) return;

                // Set private.
                _routerInputModels = value;

                // Notify.
                NotifyPropertyChanged("RouterInputModels");
            }
        }

        /// <summary>
        /// Unlike inputs and outputs, this collection is left as it is when a preset is loaded, so
        /// preset buttons survive preset recalls.
        /// </summary>
        public ObservableCollection<RouterPresetModel> RouterPresetModels
        {
            get => _routerPresetModels;
            set
            {
                // Only update if value is not the same as current value.
                if (_routerPresetModels == value) return;

                // Set private.
                _routerPresetModels = value;

                // Notify.
                NotifyPropertyChanged("RouterPresetModels");
            }
        }

        /// <summary>
        /// Name of the cross-process event that a second launch sets to wake the process already
        /// running.
        /// </summary>
        const string _uniqueEventName = "ApplicationNdiRouterUI";
        /// <summary>
        /// Auto-reset, so each Set releases exactly one wait in the background loop started by the
        /// constructor.
        /// </summary>
        private EventWaitHandle _eventWaitHandle;

        /// <summary>
        /// Named mutex that marks the single running instance; closed and released in
        /// WindowClose_Clicked.
        /// </summary>
        private Mutex _instanceMutex = null;
        /// <summary>
        /// True only when this process created the mutex, meaning no other instance held it.
        /// </summary>
        private bool _mutexAcquired = false;

        /// <summary>
        /// Default file for LoadRouterSettings and SaveRouterSettings when no path is passed; set
        /// once in the constructor.
        /// </summary>
        private string _serializationPath = null;

        // [private]
        private bool _editMode;
        /// <summary>
        /// Set by a /autorun command-line argument; makes the window start minimized.
        /// </summary>
        private bool _isAutoRun = false;

        private ObservableCollection<RouterInputModel> _routerInputModels = new ObservableCollection<RouterInputModel>();
        private ObservableCollection<RouterOutputModel> _routerOutputModels = new ObservableCollection<RouterOutputModel>();
        private ObservableCollection<RouterPresetModel> _routerPresetModels = new ObservableCollection<RouterPresetModel>();
        /// <summary>
        /// Holds whatever was last deserialized or prepared for saving. LoadRouterSettings replaces
        /// it, and it may become null if deserialization fails.
        /// </summary>
        private SerializationModel _serializationModel = new SerializationModel();

        /// <summary>
        /// Popups that are open at the moment, kept current by the callbacks registered in
        /// HandlePopupActions.
        /// </summary>
        private List<Popup> _openedPopups = new List<Popup>();

        /// <summary>
        /// The order matters here: the single-instance check runs first, then the registry
        /// permission check, then settings load or default fill-up, then command-line parsing, and
        /// InitializeComponent only after the models are ready. The early returns skip
        /// InitializeComponent entirely.
        /// </summary>
        public MainWindow(List<string> cmdLineArgs)
        {
            // NDI Router requires only one logged on instance.
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, _uniqueEventName);
            // The Global\ prefix makes the mutex visible across all Windows sessions. The out flag
            // reports whether this call created it; if it already existed, this thread does not
            // own it.
            _instanceMutex = new Mutex(true, "Global\\NDIRouter", out _mutexAcquired);

            // If there's already an instance of NDI Router, close this one.
            if (!_mutexAcquired)
            {
                // Wakes the running instance's waiting task so it restores its own window. This
                // window then closes without loading any settings.
                _eventWaitHandle.Set();
                Close();

                return;
            }

            // Launch task for handling second instance.
            Task.Run(() =>
            {
                // Wait for signal that another instance wants to launch.
                while (_eventWaitHandle.WaitOne())
                {
                    // The wait runs on a pool thread, so the window changes are posted to the UI
                    // dispatcher. WaitOne with no timeout only returns true, so this loop keeps
                    // waiting for the life of the process.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Show existing application to user.
                        ((MainWindow)System.Windows.Application.Current.MainWindow).WindowState = WindowState.Normal;
                        ((MainWindow)System.Windows.Application.Current.MainWindow).Show();
                        ((MainWindow)System.Windows.Application.Current.MainWindow).Activate();
                        ((MainWindow)System.Windows.Application.Current.MainWindow).Focus();
                    }));
                }
            });

            // Registry.GetValue returns the default 1 when the value is absent from an existing
            // key, and null when the key itself is missing. The as int? cast also gives null for
            // non-integer values. Only a present integer other than 1, for example 0, disables the
            // app.
            int? permissionFlag = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\NDI\Permissions", "app.router", 1) as int?;

            if (permissionFlag != null && permissionFlag != 1)
            {
                MessageBox.Show("This application is disabled.\n\nPlease contact your administrator.");
                // The mutex is disposed before Close so that a later launch can take it.
                _instanceMutex.Dispose();
                Close();
                return;
            }

            // Registers this window's popup open and close callbacks once, keyed by this
            // instance's hash code.
            HandlePopupActions();

            _serializationPath = Utilities.GetSerializationPath();

            // The load is attempted only when the file exists. Either a missing file or a false
            // result (failed or short load) leads to PopulateRouterModels, which tops up whatever
            // collections are now in place.
            if (!File.Exists(_serializationPath) || !LoadRouterSettings())
            {
                PopulateRouterModels();
            }

            for (int i = 0; i < cmdLineArgs.Count; ++i)
            {
                // Matching ignores case and surrounding spaces, so " /AutoRun " also switches
                // autorun on.
                if (cmdLineArgs[i].Trim().ToLower().Equals("/autorun"))
                {
                    _isAutoRun = true;
                }
            }
            // Subscribes to every output created or loaded above, so that a routing-name change
            // retargets the Studio Monitor button.
            HandleRoutingNameChangedEvent();
            // The named elements used by the handlers, such as VideoPreviewMediaElement and the
            // popups, exist only after this call.
            InitializeComponent();

            // The state is set here and again in MainWindow_Loaded, so autorun starts minimized
            // and a normal launch starts in the normal state.
            if (_isAutoRun)
            {
                WindowState = WindowState.Minimized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Reapplies the autorun window state once the window has loaded.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isAutoRun)
            {
                WindowState = WindowState.Minimized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Loads inputs, outputs and, unless loadingPreset is set, presets from filePath (by
        /// default the settings file). It returns false when deserialization yields null or any
        /// collection is shorter than the Default* settings. Live NDI routing handles of the
        /// current outputs are parked in a shared table before the swap and destroyed at the end.
        /// </summary>
        private bool LoadRouterSettings(string filePath = "", bool loadingPreset = false)
        {
            if (String.IsNullOrEmpty(filePath))
                filePath = _serializationPath;

            if (_serializationModel == null)
                _serializationModel = new SerializationModel();

            // Each output that owns a live routing handle has it moved into
            // RouterOutputModel.RouterOutputInstances together with its routing name, and the
            // handle is zeroed on the model, so the old model no longer holds it when it is reset
            // and replaced.
            for (int i = 0; i < _routerOutputModels.Count; ++i)
            {
                var routingController = _routerOutputModels[i].RouterController;
                if (routingController != null && routingController.RoutingInstancePtr != IntPtr.Zero)
                {
                    RouterOutputModel.RouterOutputInstances.Add(routingController.RoutingInstancePtr, _routerOutputModels[i].RoutingName);
                    routingController.RoutingInstancePtr = IntPtr.Zero;
                }
            }

            // Resets the model that is about to be replaced, before it is overwritten by the
            // deserialized one.
            _serializationModel.ResetAll(false);

            // A null result counts as a failed load. In that case the current collections are not
            // reassigned and stay on screen.
            _serializationModel = Serializer.Deserialize<SerializationModel>(filePath);
            bool loadedAll = _serializationModel != null;

            if (_serializationModel != null)
            {
                RouterInputModels = _serializationModel.RouterInputModels;
                RouterOutputModels = _serializationModel.RouterOutputModels;

                // A preset file's own preset list is ignored, so recalling a preset never changes
                // the preset buttons.
                if (!loadingPreset)
                {
                    RouterPresetModels = _serializationModel.RouterPresetModels;
                }

                // For example, with DefaultNumSources at 8 and a file holding 6 inputs, the data
                // is still applied, but the method returns false so the caller can fill up the
                // rest.
                if (_routerInputModels.Count < Properties.Settings.Default.DefaultNumSources ||
                        _routerOutputModels.Count < Properties.Settings.Default.DefaultNumDestinations ||
                        _routerPresetModels.Count < Properties.Settings.Default.DefaultNumPresets)
                {
                    loadedAll = false;
                }
            }

            // Every handle still in the shared table after deserialization is destroyed through
            // the NDI library; zero pointers are skipped.
            foreach (var pair in RouterOutputModel.RouterOutputInstances)
            {
                if (pair.Key != IntPtr.Zero)
                {
                    NDIlib.routing_destroy(pair.Key);
                }
            }

            // Emptied so that the next load starts with a clean table.
            RouterOutputModel.RouterOutputInstances.Clear();

            // False when deserialization failed or the layout is short, so the caller fills it up.
            return loadedAll;
        }

        /// <summary>
        /// Removes each output's handler before adding it, so repeated calls (at startup and after
        /// every preset load) leave exactly one subscription per output.
        /// </summary>
        private void HandleRoutingNameChangedEvent()
        {
            for (int i = 0; i < _routerOutputModels.Count; ++i)
            {
                _routerOutputModels[i].OnRoutingNameChanged -= OnRoutingNameChanged;
                _routerOutputModels[i].OnRoutingNameChanged += OnRoutingNameChanged;
            }
        }

        /// <summary>
        /// Points the serialization model at the live collections and writes it to filePath, or to
        /// the settings file by default. With savingPreset set, the preset list is not reassigned,
        /// so the file gets whatever preset list the model last held.
        /// </summary>
        private void SaveRouterSettings(string filePath = "", bool savingPreset = false)
        {
            if (String.IsNullOrEmpty(filePath))
                filePath = _serializationPath;

            if (_serializationModel == null)
                _serializationModel = new SerializationModel();

            _serializationModel.RouterInputModels = _routerInputModels;
            _serializationModel.RouterOutputModels = _routerOutputModels;

            if (!savingPreset)
            {
                _serializationModel.RouterPresetModels = _routerPresetModels;
            }
            Serializer.Serialize(_serializationModel, filePath);
        }

        /// <summary>
        /// Fills the existing collections up to the NumInputs, NumOutputs and NumPresets settings,
        /// with indexes after the last one (0 to N-1 when empty).
        /// </summary>
        private void PopulateRouterModels()
        {
            RouterBaseModel.FillUp(_routerInputModels, Properties.Settings.Default.NumInputs, i => new RouterInputModel(i));
            RouterBaseModel.FillUp(_routerOutputModels, Properties.Settings.Default.NumOutputs, i => new RouterOutputModel(i, ""));
            RouterBaseModel.FillUp(_routerPresetModels, Properties.Settings.Default.NumPresets, i => new RouterPresetModel(i));
        }

        /// <summary>
        /// Keeps _openedPopups in step with PopupHelper: popups are added when opened and removed
        /// when closed.
        /// </summary>
        protected void HandlePopupActions()
        {
            PopupHelper.ListOfActions2PerformWhenIsOpened.Add(GetHashCode(),
                delegate (Popup popup)
                {
                    _openedPopups.Add(popup);
                });

            PopupHelper.ListOfActions2PerformWhenIsClosed.Add(GetHashCode(),
                delegate (Popup popup, bool mouse)
                {
                    if (_openedPopups.Contains(popup))
                    {
                        // RemoveAll drops every occurrence, in case the same popup was added more
                        // than once.
                        _openedPopups.RemoveAll(p => p == popup);
                    }
                });
        }

        private bool BuildSourceUri(string machineName, string sourceName, out Uri builtUri)
        {
            return Uri.TryCreate(string.Format("ndi:///{0}/{1}?low_quality=true&video=true&audio=false&rgb=true&newtek",
                WebUtility.UrlEncode(machineName), WebUtility.UrlEncode(sourceName)), UriKind.Absolute, out builtUri);
        }

        /// <summary>
        /// Splits a "MACHINE (Stream)" name at the first '(' and a ')' that must be the last
        /// character. "PC (A (B))" gives name "PC" and subName "A (B)". The name is trimmed but
        /// subName is not. Text without a closing bracket at the end goes wholly to name.
        /// </summary>
        private void ParseNDISourceName(string ndiName, out string name, out string subName)
        {
            name = subName = string.Empty;
            try
            {
                int l = ndiName.IndexOf("(");
                int rIdx = (ndiName.EndsWith(")")) ? ndiName.Length - 1 : -1;

                if (l < 0 || rIdx < 0 || rIdx < l)
                {
                    // No bracket or isn't closed, assign everything to name.
                    name = ndiName;
                    return;
                }

                name = ndiName.Substring(0, l).Trim();
                subName = ndiName.Substring(l + 1, rIdx - l - 1);
            }
            catch
            {
                // A null ndiName throws at IndexOf, so both outputs end up empty.
                name = subName = string.Empty; // Reset to empty on any error.
            }
        }

        /// <summary>
        /// Shows an input's source in the preview. A null item becomes "None", which has no
        /// bracket, so it parses as machine "None" with an empty stream and still builds a URI. An
        /// empty FullName leaves the preview unchanged.
        /// </summary>
        private void SetVideoPreview(NdiSourceControl.SourceItem sourceItem)
        {
            var sourceFullName = sourceItem == null ? "None" : sourceItem.FullName;

            if (string.IsNullOrEmpty(sourceFullName))
            {
                return;
            }

            ParseNDISourceName(sourceFullName, out string machine, out string stream);

            if (!string.IsNullOrEmpty(machine))
            {
                if (BuildSourceUri(machine, stream, out Uri uri))
                {
                    // Clearing Source first makes setting the same URI again count as a change,
                    // which reloads the stream.
                    VideoPreviewMediaElement.Source = null;
                    VideoPreviewMediaElement.Source = uri;
                    VideoPreviewMediaElement.ToolTip = sourceFullName;
                }
            }
        }

        /// <summary>
        /// Previews an output by its routing name on this machine's name, rather than by the input
        /// it carries; the tooltip shows the selected source. Outputs with no routing name leave
        /// the preview unchanged.
        /// </summary>
        private void SetVideoPreview(RouterOutputModel routerOutputModel)
        {
            if (routerOutputModel == null ||
                string.IsNullOrEmpty(routerOutputModel.RoutingName))
            {
                return;
            }

            if (BuildSourceUri(Utilities.FindMachineName(), routerOutputModel.RoutingName, out Uri uri))
            {
                VideoPreviewMediaElement.Source = null;
                VideoPreviewMediaElement.Source = uri;
                VideoPreviewMediaElement.ToolTip = routerOutputModel.SelectedSource;
            }
        }

        /// <summary>
        /// Routes the given input to every output that is currently selected, then updates the
        /// preview.
        /// </summary>
        private void SetInputRouterMapping(RouterInputModel routerInputModel)
        {
            // Get selected outputs.
            var selectedOutputs = new List<RouterOutputModel>();
            foreach (var output in _routerOutputModels)
            {
                if (output.IsSelected)
                {
                    selectedOutputs.Add(output);
                }
            }

            UpdateRoutingMapping(selectedOutputs, routerInputModel);

            // Select the last selected output as the one to display in video preview.
            // If no outputs are selected, display the selected input.
            if (selectedOutputs.Count > 0)
            {
                SetVideoPreview(selectedOutputs.Last());
            }
            else
            {
                SetVideoPreview(routerInputModel.SourceItem);
            }
        }

        /// <summary>
        /// Has the output refresh its routed source and makes it the target of the Studio Monitor
        /// button. Null is ignored.
        /// </summary>
        private void UpdateRoutedSource(RouterOutputModel routerOutputModel)
        {
            if (routerOutputModel != null)
            {
                routerOutputModel.UpdateRouterSelectedSource();
                OpenInStudioMonitorButton.DataContext = routerOutputModel;
            }
        }

        /// <summary>
        /// Assigns the same input object to each output in the list and refreshes each output's
        /// routing, in list order.
        /// </summary>
        private void UpdateRoutingMapping(List<RouterOutputModel> routerOutputModels, RouterInputModel routerInputModel)
        {
            foreach (var routerOutputModel in routerOutputModels)
            {
                routerOutputModel.RouterInputModel = routerInputModel;
                UpdateRoutedSource(routerOutputModel);
            }
        }

        /// <summary>
        /// Returns true only for a TextBox whose text matches no existing routing name, ignoring
        /// case. Because the output being edited is also compared, retyping its own name, or "out
        /// 1" against an existing "OUT 1", counts as invalid and just restores the old text.
        /// </summary>
        protected bool ValidateNDIRouterOutputNames(FrameworkElement srcElement)
        {
            if (srcElement is not TextBox textBox)
                return false;

            foreach (var routerOutputModel in _routerOutputModels)
            {
                if (String.Equals(textBox.Text, routerOutputModel.RoutingName, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Serializes the whole model behind the context menu to JSON under the
        /// RouterDataOject.Name clipboard format. Returns null when the menu's DataContext is not a
        /// RouterBaseModel.
        /// </summary>
        private DataObject GetDataObject(ContextMenu contextMenu)
        {
            var routerBaseModel = contextMenu.DataContext as RouterBaseModel;
            if (routerBaseModel != null)
            {
                var data = new RouterDataOject();
                data.RouterStyleDataJsonString = JsonConvert.SerializeObject(routerBaseModel);

                return new DataObject(RouterDataOject.Name, data.RouterStyleDataJsonString);
            }
            return null;
        }

        /// <summary>
        /// Copies only the listed appearance members from rhs onto lhs; labels, indexes and routing
        /// are not assigned.
        /// </summary>
        private void CopyButtonStyle(RouterBaseModel lhs, RouterBaseModel rhs)
        {
            lhs.FontSize = rhs.FontSize;
            lhs.FontStyle = rhs.FontStyle;
            lhs.FontWeight = rhs.FontWeight;
            lhs.ForegroundColor = rhs.ForegroundColor;
            lhs.BackgroundColor = rhs.BackgroundColor;
            lhs.IsBoldChecked = rhs.IsBoldChecked;
            lhs.IsFontLargeSizeChecked = rhs.IsFontLargeSizeChecked;
            lhs.IsFontMediumSizeChecked = rhs.IsFontMediumSizeChecked;
            lhs.IsFontSmallSizeChecked = rhs.IsFontSmallSizeChecked;
            lhs.IsFontStyleItalic = rhs.IsFontStyleItalic;
            lhs.IsTextDecorationUnderline = rhs.IsTextDecorationUnderline;
            lhs.TextDecorationCollection = rhs.TextDecorationCollection;
        }

        /// <summary>
        /// Raised by an output whose routing name changed; makes that output the Studio Monitor
        /// button's target.
        /// </summary>
        private void OnRoutingNameChanged(object sender, EventArgs e)
        {
            if (sender is RouterOutputModel routerOutputModel)
            {
                OpenInStudioMonitorButton.DataContext = routerOutputModel;
            }
        }

        /// <summary>
        /// Commits the label text to the model when the box loses focus, then clears keyboard
        /// focus. Elements with no Text binding are left untouched.
        /// </summary>
        private void OnButtonLabelLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement srcElement)
                return;

            // Need to explicitly update the binding source when we are leaving the TextBox.
            var bindingExpression = BindingOperations.GetBindingExpression(srcElement, TextBox.TextProperty);

            if (bindingExpression == null)
                return;

            bindingExpression.UpdateSource();

            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Tab commits non-empty text and reverts empty text to the model value. Enter reloads the
        /// text from the model, discarding what was typed.
        /// </summary>
        private void OnButtonLabelPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox srcElement)
                return;

            // Update every time the user types Enter or Tab.
            var bindingExpression = BindingOperations.GetBindingExpression(srcElement, TextBox.TextProperty);

            if (bindingExpression == null)
                return;

            if (e.Key == Key.Tab)
            {
                // Update binding target, so user can see what was typed in case of invalid data.
                if (!String.IsNullOrEmpty(srcElement.Text))
                {
                    bindingExpression.UpdateSource();
                }
                else
                {
                    bindingExpression.UpdateTarget();
                }
            }

            if (e.Key == Key.Enter)
            {
                // Update binding target, so user can see what was typed in case of invalid data.
                bindingExpression.UpdateTarget();
            }
        }

        /// <summary>
        /// Checking an input by any means takes the same path as a click.
        /// </summary>
        private void OnInputRouterRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            OnInputRadioButtonClick(sender, e);
        }

        /// <summary>
        /// In edit mode, opens the input properties popup at the button and routes nothing.
        /// Otherwise, clears the mixed-state mark on every input before routing the chosen one to
        /// the selected outputs.
        /// </summary>
        private void OnInputRadioButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton srcElement)
                return;

            if (EditMode)
            {
                InputButtonPropertiesPopup.PlacementTarget = srcElement;
                InputButtonPropertiesPopup.IsOpen = true;

                return;
            }

            ControlsHelper.ForEach(_routerInputModels, c =>
            {
                if (c != null)
                {
                    c.IsMixedState = false;
                }
            });

            if (srcElement.DataContext is RouterInputModel routerInputModel)
                SetInputRouterMapping(routerInputModel);
        }

        /// <summary>
        /// Receives the newly chosen source item as e and stores it on the input the popup is bound
        /// to. It does nothing while the popup has no input. The routing is redone only when that
        /// input is the selected one, so that outputs carrying it pick up the new source.
        /// </summary>
        private void OnSourceComboSelectedItemChangedEvent(object sender, object e)
        {
            if (sender is not NdiSourceControl.SourceCombo box)
                return;

            if (InputButtonPropertiesPopup.DataContext is not RouterInputModel routerInputModel)
                return;

            routerInputModel.SourceItem = e as NdiSourceControl.SourceItem;

            if (!routerInputModel.IsSelected)
                return;

            SetInputRouterMapping(routerInputModel);
        }

        /// <summary>
        /// In edit mode, toggles the output properties popup. With several outputs selected, the
        /// inputs they carry are compared: if any differ (A on input 1, B on input 2), every one of
        /// those inputs is marked mixed. With one output selected, that output's input is resolved
        /// and selected, and its routing is refreshed.
        /// </summary>
        private void OnRouterListViewItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListViewItem srcElement)
                return;

            if (EditMode)
            {
                OutputButtonPropertiesPopup.PlacementTarget = srcElement;
                OutputButtonPropertiesPopup.IsOpen = !OutputButtonPropertiesPopup.IsOpen;

                return;
            }

            if (srcElement.DataContext is not RouterOutputModel routerOutputModel)
                return;

            if (_routerOutputModels.Where(x => { return x != null && x.IsSelected; }).ToList().Count > 1)
            {
                // The clicked output's input loses its mixed and selected marks before the
                // comparison below.
                if (routerOutputModel.RouterInputModel != null && routerOutputModel.RouterInputModel.IsMixedState)
                {
                    routerOutputModel.RouterInputModel.IsMixedState = routerOutputModel.RouterInputModel.IsSelected = false;
                }

                List<RouterInputModel> selectedRouterInputs = _routerOutputModels.Where(x => { return x != null && x.IsSelected; }).Select(x => x.RouterInputModel).ToList();

                // The list has at least two entries here. Null inputs take part in the comparison,
                // so a selection where one output has an input and another has none counts as
                // mixed.
                if (!selectedRouterInputs.All(o => o == selectedRouterInputs.First()))
                {
                    selectedRouterInputs.ForEach(c =>
                    {
                        if (c != null)
                        {
                            c.IsMixedState = true;
                        }
                    });

                    return;
                }
            }
            else
            {
                if (routerOutputModel.RouterInputModel == null)
                {
                    // An output with no input is given the first input, or stays null when there
                    // are no inputs (and the method then returns below).
                    routerOutputModel.RouterInputModel = (_routerInputModels.Count > 0) ? _routerInputModels[0] : null;
                }
                else
                {
                    // Swaps in the object from the current input collection that has the same
                    // Index, so later flag changes reach the button actually shown.
                    foreach (var routerInputModel in _routerInputModels)
                    {
                        if (routerInputModel != null && routerOutputModel.RouterInputModel.Index == routerInputModel.Index)
                        {
                            routerOutputModel.RouterInputModel = routerInputModel;
                            break;
                        }
                    }
                }

                if (routerOutputModel.RouterInputModel == null)
                    return;

                if (!routerOutputModel.RouterInputModel.IsMixedState)
                {
                    routerOutputModel.RouterInputModel.IsSelected = true;
                    UpdateRoutedSource(routerOutputModel);

                    return;
                }
                
                // Clicking a single output while its input is mixed clears all mixed marks. The
                // input of the first selected output is then reselected.
                ControlsHelper.ForEach(_routerInputModels, c =>
                {
                    if (c != null)
                    {
                        c.IsMixedState = false;
                    }
                });

                var firstSelectedOutput = _routerOutputModels.FirstOrDefault(x => { return x != null && x.IsSelected; });
                if (firstSelectedOutput != null)
                {
                    if (firstSelectedOutput.RouterInputModel != null)
                    {
                        firstSelectedOutput.RouterInputModel.IsSelected = true;
                        UpdateRoutedSource(firstSelectedOutput);
                    }
                }
            }
        }

        /// <summary>
        /// In edit mode, opens the preset popup. Otherwise the Store toggle decides: when checked
        /// (null also counts as checked), the current inputs and outputs are saved to this preset's
        /// file and the toggle is unchecked; when not checked, an existing file is loaded and the
        /// routing-name handlers are re-subscribed.
        /// </summary>
        private void OnRouterPresetButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (EditMode)
            {
                PresetButtonPropertiesPopup.PlacementTarget = srcElement;
                PresetButtonPropertiesPopup.IsOpen = true;

                return;
            }

            if (srcElement.DataContext is not RouterPresetModel routerPresetModel)
                return;

            try
            {
                string fileloc = Utilities.GetPresetFilePath(routerPresetModel.Index);

                if (String.IsNullOrEmpty(fileloc))
                    return;

                if (PresetStoreButton.IsChecked ?? true)
                {
                    SaveRouterSettings(fileloc, savingPreset: true);
                    PresetStoreButton.IsChecked = false;
                }
                else if (File.Exists(fileloc))
                {
                    LoadRouterSettings(fileloc, loadingPreset: true);
                    HandleRoutingNameChangedEvent();
                }
            }
            catch (Exception ex)
            {
                // Any exception from saving or loading is only written to the trace.
                Trace.WriteLine(ex.Message, "Loading or Saving of the preset configuration failed!");
            }
        }

        /// <summary>
        /// Binds the input popup to the radio button it was opened on; other placement targets
        /// leave it unbound.
        /// </summary>
        private void OnInputButtonPropertiesPopupOpened(object sender, EventArgs e)
        {
            if (sender is not Popup srcElement)
                return;

            if (srcElement.PlacementTarget is not RadioButton radioButton)
                return;

            if (radioButton.DataContext is RouterInputModel routerInputModel)
            {
                // The combo shows the input's source before the popup takes the input (its context
                // is null since it closed), so showing it is not taken for a new choice.
                InputButtonPropertiesPopupSourceCombo.SelectedItem = routerInputModel.SourceItem;
                srcElement.DataContext = routerInputModel;
            }
        }

        /// <summary>
        /// Binds the output popup to the model of the list item it was opened on.
        /// </summary>
        private void OnOutputButtonPropertiesPopupOpened(object sender, EventArgs e)
        {
            if (sender is not Popup srcElement)
                return;

            if (srcElement.PlacementTarget is not ListViewItem listViewItem)
                return;

            if (listViewItem.DataContext is RouterOutputModel routerOutputModel)
                srcElement.DataContext = routerOutputModel;
        }

        /// <summary>
        /// Binds the preset popup to the model of the button it was opened on.
        /// </summary>
        private void OnPresetButtonPropertiesPopupOpened(object sender, EventArgs e)
        {
            if (sender is not Popup srcElement)
                return;

            if (srcElement.PlacementTarget is not Button button)
                return;

            if (button.DataContext is RouterPresetModel routerPresetModel)
                srcElement.DataContext = routerPresetModel;
        }

        /// <summary>
        /// Shared close handler. Clearing DataContext means each open starts unbound until its
        /// opened handler runs, which the source-combo handler relies on.
        /// </summary>
        private void OnPropertiesPopupClosed(object sender, EventArgs e)
        {
            if (sender is not Popup srcElement)
                return;

            if (srcElement.DataContext != null)
                srcElement.DataContext = null;
        }

        /// <summary>
        /// The new input's Index is one past the last item's Index, not the count. For example,
        /// indexes 0, 1, 3 give 4, and an empty list gives 0. The count is capped by the
        /// MaxNumRoutedOutputs setting.
        /// </summary>
        private void AddInputButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (_routerInputModels.Count >= Properties.Settings.Default.MaxNumRoutedOutputs)
            {
                // This shouldn't happen.
                return;
            }

            int val = _routerInputModels.Count;

            if (val == 0)
            {
                _routerInputModels.Add(new RouterInputModel(val));
            }
            else
            {
                var index = _routerInputModels[(val - 1)].Index;
                _routerInputModels.Add(new RouterInputModel(index + 1));
            }
        }

        private void RemoveInputButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (srcElement.DataContext is RouterInputModel routerInputModel)
                _routerInputModels.Remove(routerInputModel);

            // Marked handled so the click does not bubble to the enclosing elements.
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same next-index rule as inputs. The new output is subscribed to
        /// OnRoutingNameChanged here directly, since HandleRoutingNameChangedEvent is not run
        /// again.
        /// </summary>
        private void AddOutputButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (_routerOutputModels.Count >= Properties.Settings.Default.MaxNumRoutedOutputs)
            {
                // This shouldn't happen.
                return;
            }

            int val = _routerOutputModels.Count;

            var routerOutputModel = new RouterOutputModel((val == 0 ? val : _routerOutputModels[val - 1].Index + 1), "");
            routerOutputModel.OnRoutingNameChanged += OnRoutingNameChanged;

            _routerOutputModels.Add(routerOutputModel);
        }

        private void RemoveOutputButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (srcElement.DataContext is RouterOutputModel routerOutputModel)
            {
                // The output's routing is torn down before the model leaves the collection.
                routerOutputModel.DestroyRouting();
                _routerOutputModels.Remove(routerOutputModel);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Same next-index rule and cap as inputs, applied to presets.
        /// </summary>
        private void AddPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (_routerPresetModels.Count >= Properties.Settings.Default.MaxNumRoutedOutputs)
            {
                // This shouldn't happen.
                return;
            }

            int val = _routerPresetModels.Count;

            if (val == 0)
            {
                _routerPresetModels.Add(new RouterPresetModel(val));
            }
            else
            {
                var index = _routerPresetModels[(val - 1)].Index;
                _routerPresetModels.Add(new RouterPresetModel(index + 1));
            }
        }

        private void RemovePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (srcElement.DataContext is RouterPresetModel routerPresetModel)
                _routerPresetModels.Remove(routerPresetModel);

            e.Handled = true;
        }

        private void WindowTitlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title bar drag the window.
            DragMove();
        }

        private void WindowMinimize_Clicked(object sender, RoutedEventArgs e)
        {
            // Minimizes only from the normal state; a maximized window is left as it is.
            if (WindowState == WindowState.Normal)
                WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Closes the window, then releases the mutex only if this process owns it and closes its
        /// handle, so a later launch can start. Settings are saved last to the default file from
        /// the collections still in memory.
        /// </summary>
        private void WindowClose_Clicked(object sender, RoutedEventArgs e)
        {
            Close();

            if (_instanceMutex != null)
            {
                if (_mutexAcquired)
                {
                    _instanceMutex.ReleaseMutex();
                    _mutexAcquired = false;
                }

                _instanceMutex.Close();
                _instanceMutex = null;
            }


            SaveRouterSettings();
        }

        public void OnHelpClicked(object sender, RoutedEventArgs e)
        {
            HelpLauncher.LaunchNdiHelp("/NDIRouterLearnButton");
        }

        /// <summary>
        /// On Tab, the routing name is committed only when it is non-empty and unique among
        /// outputs; otherwise the box reverts to the model value. Focus is cleared either way.
        /// </summary>
        private void NDIRoutingNameEditModeKeyPress(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box)
                return;

            // Update every time the user types Enter or Tab.
            var bindingExpression = BindingOperations.GetBindingExpression(box, TextBox.TextProperty);

            if (bindingExpression == null)
                return;

            if (e.Key == Key.Tab)
            {
                var isValidInput = ValidateNDIRouterOutputNames(box);

                if (isValidInput && !String.IsNullOrEmpty(box.Text))
                {
                    bindingExpression.UpdateSource();
                }
                else
                {
                    bindingExpression.UpdateTarget();
                }

                Keyboard.ClearFocus();
            }
            else if (e.Key == Key.Enter)
            {
                // Update binding target, so user can see what was typed in case of invalid data.
                bindingExpression.UpdateTarget();
            }
        }

        /// <summary>
        /// On leaving the box, a valid non-empty name is committed and focus is cleared; otherwise
        /// the text reverts to the current routing name and focus stays.
        /// </summary>
        private void NDIRoutingNameEditModeLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box)
                return;

            var isValidInput = ValidateNDIRouterOutputNames(box);

            // Need to explicitly update the binding source when we are leaving the TextBox.
            var bindingExpression = BindingOperations.GetBindingExpression(box, TextBox.TextProperty);

            if (bindingExpression == null)
                return;

            if (isValidInput && !String.IsNullOrEmpty(box.Text))
            {
                bindingExpression.UpdateSource();
                Keyboard.ClearFocus();
            }
            else
            {
                bindingExpression.UpdateTarget();
            }
        }

        /// <summary>
        /// Opens the properties popup that matches the context menu's target. Only radio buttons in
        /// the "Inputs" group open the input popup. Output items toggle their popup, the same way a
        /// click does in edit mode.
        /// </summary>
        private void OnRouterItemEditMenuClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
                return;

            var ctxMenu = Utilities.GetVisualParent<ContextMenu>(menuItem);

            if (ctxMenu == null || ctxMenu.PlacementTarget == null)
                return;

            if (ctxMenu.PlacementTarget is RouterRadioButton routerRadioButton)
            {
                if (routerRadioButton.GroupName == "Inputs")
                {
                    InputButtonPropertiesPopup.PlacementTarget = routerRadioButton;
                    InputButtonPropertiesPopup.IsOpen = true;
                }
            }
            else if (ctxMenu.PlacementTarget is Button srcElement)
            {
                PresetButtonPropertiesPopup.PlacementTarget = srcElement;
                PresetButtonPropertiesPopup.IsOpen = true;
            }
            else if (ctxMenu.PlacementTarget is ListViewItem listViewItem)
            {
                OutputButtonPropertiesPopup.PlacementTarget = listViewItem;
                OutputButtonPropertiesPopup.IsOpen = !OutputButtonPropertiesPopup.IsOpen;
            }
        }

        private void OpenInStudioMonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button srcElement)
                return;

            if (srcElement.DataContext is not RouterOutputModel routerOutputModel)
                return;

            var routingName = routerOutputModel.RoutingName;

            if (String.IsNullOrEmpty(routingName))
                return;

            try
            {
                // Launches Studio Monitor with one quoted argument in the "MACHINE (Stream)" form
                // that ParseNDISourceName reads. For example, machine STUDIO and routing name "Out
                // 1" give "STUDIO (Out 1)". Launch failures are ignored.
                var info = new ProcessStartInfo
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = Utilities.STUDIO_MONITOR_PATH,
                    Arguments = $"\"{Utilities.FindMachineName()} ({routingName})\""
                };
                _ = Process.Start(info);
            }
            catch { };
        }

        /// <summary>
        /// Copy Style is disabled when the menu is on an output and more than one output is
        /// selected. Paste is enabled only while the clipboard holds the router style format.
        /// </summary>
        private void OnRouterContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu || contextMenu.PlacementTarget == null)
                return;

            bool isMultiOutputSelected = false;
            var listViewItem = contextMenu.PlacementTarget as ListViewItem;

            if (_routerOutputModels.Where(x => { return x != null && x.IsSelected; }).ToList().Count > 1 && listViewItem != null)
            {
                isMultiOutputSelected = true;
            }

            foreach (var obj in contextMenu.Items)
            {
                if (obj is not MenuItem menuItem)
                    continue;

                if (menuItem.Name.Equals("RouterButtonCopyStyleMenuItem"))
                {
                    menuItem.IsEnabled = !isMultiOutputSelected ? true : false;

                }

                else if (menuItem.Name.Equals("RouterButtonPasteMenuItem"))
                {
                    menuItem.IsEnabled = Clipboard.ContainsData(RouterDataOject.Name);
                }
            }
        }

        private void OnCopyCommandExecuted(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
                return;

            var contextMenu = Utilities.GetVisualParent<ContextMenu>(menuItem);

            if (contextMenu == null)
                return;

            var dataObject = GetDataObject(contextMenu);

            if (dataObject == null)
                return;

            if (!dataObject.GetDataPresent(RouterDataOject.Name))
                return;

            try
            {
                // With copy set to false, the data object is placed on the clipboard without a
                // persistent copy. Clipboard exceptions are ignored.
                Clipboard.Clear();
                Clipboard.SetDataObject(dataObject, false);
            }
            catch { }
        }

        /// <summary>
        /// Reads the JSON style from the clipboard back into a RouterBaseModel. When the menu is on
        /// an output and several outputs are selected, the style goes onto every selected output;
        /// otherwise it goes only onto the menu's own model.
        /// </summary>
        private void OnPasteCommandExecuted(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
                return;

            var contextMenu = Utilities.GetVisualParent<ContextMenu>(menuItem);

            if (contextMenu == null)
                return;

            if (contextMenu.DataContext is not RouterBaseModel routerBaseModel)
                return;

            if (!Clipboard.ContainsData(RouterDataOject.Name))
                return;

            var routerDataOject = new RouterDataOject { RouterStyleDataJsonString = Clipboard.GetData(RouterDataOject.Name) as string };
            if (routerDataOject == null)
                return;

            if (!String.IsNullOrEmpty(routerDataOject.RouterStyleDataJsonString))
            {
                var routerBaseModelCopied = JsonConvert.DeserializeObject<RouterBaseModel>(routerDataOject.RouterStyleDataJsonString);

                if (routerBaseModelCopied != null)
                {
                    var listViewItem = contextMenu.PlacementTarget as ListViewItem;
                    if (_routerOutputModels.Where(x => { return x != null && x.IsSelected; }).ToList().Count > 1 && listViewItem != null)
                    {
                        // Each item in the output collection is cast to RouterOutputModel as it is
                        // enumerated.
                        foreach (RouterOutputModel currRouterBaseModel in _routerOutputModels)
                        {
                            if (currRouterBaseModel.IsSelected)
                            {
                                CopyButtonStyle(currRouterBaseModel, routerBaseModelCopied);
                            }
                        }
                    }
                    else
                    {
                        CopyButtonStyle(routerBaseModel, routerBaseModelCopied);
                    }
                }
            }
        }

        private void OnHelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.LaunchNdiHelp("/NDIRouterLearnButton");
        }

        private void OnRouterListViewItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview event handled also marks the paired bubbling event, so a
            // right-click does not run the item's own button handling and the output selection
            // stays as it is.
            e.Handled = true;
        }

        /// <summary>
        /// Preselects the model's current text color when the swatch opens.
        /// </summary>
        private void OnTextColorPickerSwatchPopupOpened(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterBaseModel routerBaseModel)
                srcElement.ForceSelection(routerBaseModel.ForegroundColor);
        }

        /// <summary>
        /// Preselects the model's current background color when the swatch opens.
        /// </summary>
        private void OnBackgroundColorPickerSwatchPopupOpened(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterBaseModel routerBaseModel)
                srcElement.ForceSelection(routerBaseModel.BackgroundColor);
        }

        /// <summary>
        /// On hover, rebuilds the input's list of labels of the outputs that carry it. Inputs are
        /// matched by Index, not by reference, and outputs with no input are skipped.
        /// </summary>
        private void OnRouterRadioButtonMouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not RouterRadioButton srcElement)
                return;

            if (srcElement.DataContext is RouterInputModel routerInputModel)
            {
                // Clear the list before adding new connections.
                routerInputModel.DestinationLabels.Clear();

                foreach (RouterOutputModel currRouterOutputModel in _routerOutputModels)
                {
                    var routerOutputModel = currRouterOutputModel.RouterInputModel;

                    if (routerOutputModel == null)
                        continue;

                    if (routerOutputModel.Index == routerInputModel.Index)
                    {
                        routerInputModel.DestinationLabels.Add(currRouterOutputModel.Label);
                    }
                }
            }
        }

        /// <summary>
        /// The color-selected handlers write the picked color to the popup's model only when it has
        /// the expected type; all six follow this pattern.
        /// </summary>
        private void OnInputButtonTextColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterInputModel routerInputModel)
                routerInputModel.ForegroundColor = srcElement.ColorPicked;
        }

        private void OnInputButtonBackgroundColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterInputModel routerInputModel)
                routerInputModel.BackgroundColor = srcElement.ColorPicked;
        }

        /// <summary>
        /// Closing goes through IsOpen, so OnPropertiesPopupClosed still clears the popup's
        /// DataContext.
        /// </summary>
        private void InputButtonPropertiesPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            InputButtonPropertiesPopup.IsOpen = false;
        }

        private void OnOutputButtonTextColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterOutputModel routerOutputModel)
                routerOutputModel.ForegroundColor = srcElement.ColorPicked;
        }

        private void OnOutputButtonBackgroundColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterOutputModel routerOutputModel)
                routerOutputModel.BackgroundColor = srcElement.ColorPicked;
        }

        private void OutputButtonPropertiesPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            OutputButtonPropertiesPopup.IsOpen = false;
        }

        private void OnPresetButtonTextColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterPresetModel routerPresetModel)
                routerPresetModel.ForegroundColor = srcElement.ColorPicked;
        }

        private void OnPresetButtonBackgroundColorSelected(object sender, EventArgs e)
        {
            if (sender is not ColorPicker srcElement)
                return;

            if (srcElement.DataContext is RouterPresetModel routerPresetModel)
                routerPresetModel.BackgroundColor = srcElement.ColorPicked;
        }

        private void PresetButtonPropertiesPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            PresetButtonPropertiesPopup.IsOpen = false;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given property name, only when there are subscribers.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            // Check thether PropertyChanged has any subscribers.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        #endregion
    }
}
