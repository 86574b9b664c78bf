using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Application.NDI.VPN.UI
{
    /// <summary>
    /// A class to create support for attached property MyAttachedBehavior
    /// </summary>
    public static class MyAttachedBehavior
    {
        /// <summary>
        /// A dependency property as the attached property for determining whether dialog appears
        /// </summary>
        public static readonly DependencyProperty ConfirmationValueBindingProperty;
        /// <summary>
        /// The list of recently selected combobox items.
        /// </summary>
        static List<(ComboBox, int)> ListOfComboBoxSelectedIndex;
        /// <summary>
        /// A static constructor to initialize the dependency property and the selected index list
        /// </summary>
        static MyAttachedBehavior()
        {
            ConfirmationValueBindingProperty = DependencyProperty.RegisterAttached("ConfirmationValueBinding",
                typeof(bool), typeof(MyAttachedBehavior), new PropertyMetadata(false,
                new PropertyChangedCallback(OnConfirmationValueBindingChanged))); 
            ListOfComboBoxSelectedIndex = null;
            ListOfComboBoxSelectedIndex = new List<(ComboBox, int)>();  //Initialize the list, whether actually used or not
        }
        /// <summary>
        /// Returns the value of this instance of the dependency property
        /// </summary>
        /// <param name="depObj">The dependency object which holds the dependency property</param>
        /// <returns>Value of the attached dependency property</returns>
        public static bool GetConfirmationValueBinding(DependencyObject depObj)
        {
            return (bool)depObj.GetValue(ConfirmationValueBindingProperty);
        }
        /// <summary>
        /// Sets the value of this instance of the attached dependency property
        /// </summary>
        /// <param name="depObj">The dependency object which holds the dependency property</param>
        /// <param name="value">The value to set the dependency property</param>
        public static void SetConfirmationValueBinding(DependencyObject depObj, bool value)
        {
            depObj.SetValue(ConfirmationValueBindingProperty, value);
        }
        /// <summary>
        /// This method gets called when the value of an instance of the attached property, changes.
        /// </summary>
        /// <param name="depObj">The dependency object which hold the attached dependency property</param>
        /// <param name="e">Event argument that holds old and new values</param>
        private static void OnConfirmationValueBindingChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var cmb = depObj as ComboBox;
            // The index is remembered the first time the property changes on a combo box, so later
            // restores return to it. Entries are static and keep the combo box for the life of the
            // process.
            if (!ListOfComboBoxSelectedIndex.Any(lcb => lcb.Item1 == cmb))
            {
                ListOfComboBoxSelectedIndex.Add((cmb, cmb.SelectedIndex));
            }
            // Removing before adding keeps exactly one handler when the property is set to true
            // repeatedly. From here on Tag must hold a bool, because the handler casts it.
            if(cmb is ComboBox && (bool)e.NewValue)
            {
                cmb.Tag = false;
                cmb.SelectionChanged -= ComboBox_SelectionChanged;
                cmb.SelectionChanged += ComboBox_SelectionChanged;
            }
        }
        /// <summary>
        /// A handler for the <see cref="ComboBox"/> selection changed event
        /// </summary>
        /// <param name="sender">The object that invoked the event</param>
        /// <param name="e">Event argument that holds information about the event</param>
        private static void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var source = sender as ComboBox;
            if(source is ComboBox && (source.Items != null) && (e.AddedItems != null && e.AddedItems.Count > 0))
            {
                var addedItem = e.AddedItems[0] as ComboBoxItem;
                // Tag true means the change comes from this class itself, so it is ignored. That
                // stops the SelectedIndex writes below from re-entering. Only ComboBoxItem entries
                // are handled, not data-bound items.
                if (addedItem is ComboBoxItem && (bool)source.Tag == false)
                {
                    // Grab the instance of the main window class
                    var mainWin = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWin != null)
                    {
                        if(mainWin.IsInitializing)
                        {
                            // While the window initializes, selections set in code update the
                            // remembered index, so it follows the loaded setting rather than the
                            // control's first value.
                            if(ListOfComboBoxSelectedIndex.Any(lcb => lcb.Item1 == source && lcb.Item2 != source.SelectedIndex))
                            {
                                ModifyListOfComboBoxSelectedIndex(source);
                            }
                        }

                        // Each mode uses its own model and running flag. A VpnType matching none
                        // of the three is ignored.
                        if (mainWin.VpnType == MainWindow.VPNType.Aggregator)
                        {
                            if (mainWin.HostNdiVpnModel != null)
                            {
                                ShouldWeShowDialog(source, addedItem, mainWin, mainWin.HostNdiVpnModel, mainWin.HostNdiVpnModel.AggregatorRunning);
                            }
                        }
                        else
                        {
                            if(mainWin.VpnType == MainWindow.VPNType.Publisher)
                            {
                                if (mainWin.JoinNdiVpnModel != null)
                                {
                                    ShouldWeShowDialog(source, addedItem, mainWin, mainWin.JoinNdiVpnModel, mainWin.JoinNdiVpnModel.PublisherRunning);
                                }

                            }
                            else 
                            { 
                                if(mainWin.VpnType == MainWindow.VPNType.Local)
                                {
                                    if (mainWin.LocalNdiVpnModel != null)
                                    {
                                        ShouldWeShowDialog(source, addedItem, mainWin, mainWin.LocalNdiVpnModel, mainWin.LocalNdiVpnModel.ProxyHXRunning);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Determines whether a dialog pops up depending on state of certain flags.
        /// </summary>
        /// <param name="comboBox">The combobox that invoked the event</param>
        /// <param name="cbi">Added combobox item</param>
        /// <param name="mainWin">The main window instance</param>
        /// <param name="nvm">The NDIVPN model</param>
        /// <param name="Started">Whether the related process is running</param>
        private static void ShouldWeShowDialog(ComboBox comboBox, ComboBoxItem cbi, MainWindow mainWin, NDIVPNModel nvm, bool Started)
        {
            bool? yesORno = null;

            // The selection is committed only when the process is stopped. While it runs, the
            // combo box goes back to the remembered index.
            if (!Started)
            {
                yesORno = true;
            }
            else
            {
                yesORno = false;
            }

            if (yesORno != null)
            {
                PerformComboSelection(comboBox, cbi, mainWin, nvm, (bool)yesORno);
            }
        }

        /// <summary>
        /// Performs binding source update to selected item
        /// </summary>
        /// <param name="comboBox">The combobox that invoked the event</param>
        /// <param name="cbi">Added combobox item</param>
        /// <param name="mainWin">The main window instance</param>
        /// <param name="nvm">The NDIVPN model</param>
        /// <param name="yesORno">True to update conditioned upon dialog closing confirmation or true above</param>
        private static void PerformComboSelection(ComboBox comboBox, ComboBoxItem cbi, MainWindow mainWin, NDIVPNModel nvm, bool yesORno)
        {
            //Obtain the binding expression of the selected item of a combo box
            var binEx = comboBox.GetBindingExpression(Selector.SelectedValueProperty);
            //Check if the expression isn't null
            if (binEx != null)
            {
                // Reached only when SelectedValue is bound. Tag stays true while the source is
                // updated and the index is set, so the SelectionChanged raised by those writes is
                // skipped.
                if (yesORno)
                {
                    //set tag member of combobox
                    comboBox.Tag = true;
                    //update source using the binding expression
                    binEx.UpdateSource();
                    //obtain selection changed index from comboitems
                    var idx = comboBox.Items.IndexOf(cbi);
                    // Matched by control name, so renaming either combo box in XAML stops its
                    // setting from being applied. idx is -1 when cbi is not one of the items, and
                    // then nothing is set.
                    if (comboBox.Name == "EncoderOutputComboBox")
                    {
                        if (idx != -1)
                        {
                            comboBox.SelectedIndex = idx;
                            ModifyListOfComboBoxSelectedIndex(comboBox);
                            //update encoder output
                            mainWin.SetEncoderOutput(comboBox, cbi, nvm);
                        }
                    }
                    else
                    {
                        if (comboBox.Name == "HXEncodingTypeComboBox")
                        {
                            if (idx != -1)
                            {
                                comboBox.SelectedIndex = idx;
                                ModifyListOfComboBoxSelectedIndex(comboBox);
                                //update host encoder
                                mainWin.SetHostEncoder(nvm, cbi);
                            }
                        }
                    }
                    //reset tag member
                    comboBox.Tag = false;
                }
                else
                {
                    comboBox.Tag = true;
                    //reset back to original combobox selected index
                    var listcb = ListOfComboBoxSelectedIndex.FirstOrDefault(lcb => lcb.Item1 == comboBox);

                    // FirstOrDefault on the tuple list yields (null, 0) when the combo box was
                    // never recorded, so the type check comes before restoring.
                    if (listcb.Item1 is ComboBox)
                    {
                        comboBox.SelectedIndex = listcb.Item2;
                    }

                    comboBox.Tag = false;
                }
            }
        }
        /// <summary>
        /// A method to modify and reset the list 
        /// </summary>
        /// <param name="comboBox">A combobox from the list of comboboxes</param>
        private static void ModifyListOfComboBoxSelectedIndex(ComboBox comboBox)
        {
            // Keeps at most one entry per combo box: the old pair is removed and the current index
            // appended. Gives the same (null, 0) default when the box is absent.
            var listcb = ListOfComboBoxSelectedIndex.FirstOrDefault(lcb => lcb.Item1 == comboBox);

            if (listcb.Item1 is ComboBox)
            {
                //remove an item which was already in the list
                ListOfComboBoxSelectedIndex.Remove(listcb);
            }
            //then add refreshed value
            ListOfComboBoxSelectedIndex.Add((comboBox, comboBox.SelectedIndex));

        }

    }
}
