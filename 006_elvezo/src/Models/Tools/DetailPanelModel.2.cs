/*
 * Reactive detail row with a field name, an object value, an editable flag and a font size, where
 * each setter notifies only when the value really changes. The default constructor reads the font
 * size from the global details-panel options.
 */
using ReactiveUI;

namespace elvezo.Models.Tools
{
    public class DetailPanelModel : ReactiveObject
    {
        private string _field = "";
        private object _value;
        private bool _isEditable = true;
        private int _FontSize;

        public DetailPanelModel()
        {
            FontSize = elvezoOptions.Instance.DetailsPanelOption.FontSize;
        }

        /// <summary>
        /// Copies the values as they are: a reference-type value is shared with the source row, and
        /// the font size comes from the source rather than from the options.
        /// </summary>
        public DetailPanelModel(DetailPanelModel model)
        {
            this.field = model.field;
            this.value = model.value;
            this.isEditable = model.isEditable;
            this.FontSize = model.FontSize;
        }

        public string field
        {
            get => _field;
            set => this.RaiseAndSetIfChanged(ref _field, value);
        }

        public object value
        {
            get => _value;
            set => this.RaiseAndSetIfChanged(ref _value, value);
        }

        public bool isEditable
        {
            get => _isEditable;
            set => this.RaiseAndSetIfChanged(ref _isEditable, value);
        }

        public int FontSize
        {
            get => _FontSize;
            set => this.RaiseAndSetIfChanged(ref _FontSize, value);
        }
    }
}
