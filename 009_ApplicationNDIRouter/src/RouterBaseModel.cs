using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Application.NDI.Router
{
    /// <summary>
    /// What the input, output and preset buttons share: index, label, selection and style. The style flags that the
    /// properties popups bind drive FontWeight, FontStyle, FontSize and TextDecorationCollection, which the buttons bind.
    /// Weights, styles, decorations and colours are kept as the strings XAML converts ("Bold", "Italic", "Underline",
    /// "#AARRGGBB"), so the model holds no WPF type and round-trips through JSON as it is.
    /// </summary>
    public class RouterBaseModel : INotifyPropertyChanged
    {
        public const double SmallFontSize = 12, MediumFontSize = 14, LargeFontSize = 18;

        private int _index;
        private string _label;
        private bool _isSelected;
        private double _fontSize = MediumFontSize;
        private string _fontWeight = "Normal", _fontStyle = "Normal", _textDecorationCollection;
        private string _foregroundColor = "#FFFFFFFF", _backgroundColor = "#FF3F3F3F";
        private bool _isBoldChecked, _isFontLargeSizeChecked, _isFontMediumSizeChecked = true, _isFontSmallSizeChecked;
        private bool _isFontStyleItalic, _isTextDecorationUnderline;

        public RouterBaseModel()
        {
        }

        protected RouterBaseModel(int index, string label)
        {
            _index = index;
            _label = label;
        }

        public int Index { get => _index; set => Set(ref _index, value); }
        public string Label { get => _label; set => Set(ref _label, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

        public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public string FontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }
        public string FontStyle { get => _fontStyle; set => Set(ref _fontStyle, value); }
        public string TextDecorationCollection { get => _textDecorationCollection; set => Set(ref _textDecorationCollection, value); }
        public string ForegroundColor { get => _foregroundColor; set => Set(ref _foregroundColor, value); }
        public string BackgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, value); }

        public bool IsBoldChecked
        {
            get => _isBoldChecked;
            set { Set(ref _isBoldChecked, value); FontWeight = value ? "Bold" : "Normal"; }
        }

        public bool IsFontStyleItalic
        {
            get => _isFontStyleItalic;
            set { Set(ref _isFontStyleItalic, value); FontStyle = value ? "Italic" : "Normal"; }
        }

        public bool IsTextDecorationUnderline
        {
            get => _isTextDecorationUnderline;
            set { Set(ref _isTextDecorationUnderline, value); TextDecorationCollection = value ? "Underline" : null; }
        }

        // The three sizes are one radio group: the checked one sets the size.
        public bool IsFontSmallSizeChecked
        {
            get => _isFontSmallSizeChecked;
            set { Set(ref _isFontSmallSizeChecked, value); if (value) FontSize = SmallFontSize; }
        }

        public bool IsFontMediumSizeChecked
        {
            get => _isFontMediumSizeChecked;
            set { Set(ref _isFontMediumSizeChecked, value); if (value) FontSize = MediumFontSize; }
        }

        public bool IsFontLargeSizeChecked
        {
            get => _isFontLargeSizeChecked;
            set { Set(ref _isFontLargeSizeChecked, value); if (value) FontSize = LargeFontSize; }
        }

        /// <summary>
        /// Adds models until there are count, each with the index after the last one's (0 for the first), so a short saved
        /// layout that is filled up keeps its indexes unique.
        /// </summary>
        public static void FillUp<T>(IList<T> models, int count, Func<int, T> create) where T : RouterBaseModel
        {
            while (models.Count < count)
                models.Add(create(models.Count == 0 ? 0 : models[models.Count - 1].Index + 1));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
