/*
 * Holds one row of a details panel: a field label, an untyped value, an editable flag and a font
 * size, each raising ReactiveUI change notifications so that bound views refresh. New rows take
 * their font size from the global options, while copies take every member from the source row and
 * never read options.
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

        public string field
        {
            get { return _field; }
            set { this.RaiseAndSetIfChanged(ref _field, value); }
        }
        public object value
        {
            get { return _value; }
            set { this.RaiseAndSetIfChanged(ref _value, value); }
        }
        public bool isEditable
        {
            get { return _isEditable; }
            set { this.RaiseAndSetIfChanged(ref _isEditable, value); }
        }
        public int FontSize
        {
            get { return _FontSize; }
            set { this.RaiseAndSetIfChanged(ref _FontSize, value); }
        }

        /// <summary>
        /// Requires elvezoOptions.Instance to be initialized before any row is created.
        /// </summary>
        public DetailPanelModel()
        {
            FontSize = elvezoOptions.Instance.DetailsPanelOption.FontSize;
        }

        public DetailPanelModel(DetailPanelModel model)
        {
            this.field = model.field;
            // For a reference-type value the copy shares the same object with the source row, so
            // changing that object shows in both rows.
            this.value = model.value;
            this.isEditable = model.isEditable;
            this.FontSize = model.FontSize;
        }


    }
}
