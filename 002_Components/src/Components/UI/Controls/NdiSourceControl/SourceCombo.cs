using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Components.UI.Controls.NdiSourceControl
{
    /// <summary>
    /// A drop-down list of the NDI sources on the network, after a "None" entry and the program's own local items.
    /// The list is refreshed each time it opens.
    /// </summary>
    public class SourceCombo : ComboBox
    {
        private readonly SourceItem _none = new SourceItem();
        private List<object> _localItems = new List<object>();

        public SourceCombo()
        {
            Items.Add(_none);
        }

        /// <summary>
        /// Raised with the newly selected item (a <see cref="SourceItem"/> or a local item), whether the user or the
        /// code selected it.
        /// </summary>
        public event EventHandler<object> SelectedItemChangedEvent;

        /// <summary>
        /// Raised before the list is refreshed, so that the owner can set its local items anew.
        /// </summary>
        public event EventHandler PreviewRefresh;

        /// <summary>
        /// The selected item. An item that is not listed yet is added to the list.
        /// </summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value != null && !Items.Contains(value))
                    Items.Add(value);
                base.SelectedItem = value;
            }
        }

        /// <summary>
        /// Sets the local items listed next to the NDI sources.
        /// </summary>
        public void SetLocalItems(IEnumerable<object> items)
        {
            _localItems = items?.ToList() ?? new List<object>();
            UpdateItems();
        }

        protected override void OnDropDownOpened(EventArgs e)
        {
            PreviewRefresh?.Invoke(this, EventArgs.Empty);
            NdiSourceController.RefreshSourceList();
            UpdateItems();
            base.OnDropDownOpened(e);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectedItemChangedEvent?.Invoke(this, base.SelectedItem);
        }

        // Lists "None", the local items and the sources; the selected item stays listed so the selection is kept.
        private void UpdateItems()
        {
            var wanted = new List<object> { _none };
            wanted.AddRange(_localItems);
            wanted.AddRange(NdiSourceController.GetCurrentSources.SelectMany(pair => pair.Value));
            if (base.SelectedItem != null && !wanted.Contains(base.SelectedItem))
                wanted.Add(base.SelectedItem);
            foreach (var item in Items.Cast<object>().Except(wanted).ToList())
                Items.Remove(item);
            foreach (var item in wanted.Except(Items.Cast<object>()).ToList())
                Items.Add(item);
        }
    }
}
