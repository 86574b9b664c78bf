using System;
using System.Windows.Controls;

namespace Application.NDI.Router
{
    /// <summary>
    /// A drop-down of colour swatches ("#AARRGGBB", the form the models keep). DropDownOpened tells that the swatch popup
    /// opened; ColorSelected that the user picked ColorPicked (not raised by ForceSelection).
    /// </summary>
    public class ColorPicker : ComboBox
    {
        private static readonly string[] Swatches =
        {
            "#FFFFFFFF", "#FFC0C0C0", "#FF3F3F3F", "#FF000000", "#FFE81123", "#FFFF8C00",
            "#FFFFF100", "#FF16C60C", "#FF00B7C3", "#FF0078D7", "#FF886CE4", "#FFE3008C",
        };

        private bool _forcing;

        public ColorPicker()
        {
            ItemsSource = Swatches;
        }

        public event EventHandler ColorSelected;

        public string ColorPicked => SelectedItem as string;

        /// <summary>Shows the colour as the selected swatch.</summary>
        public void ForceSelection(string color)
        {
            _forcing = true;
            SelectedItem = color;
            _forcing = false;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (!_forcing && ColorPicked != null)
                ColorSelected?.Invoke(this, EventArgs.Empty);
        }
    }
}
