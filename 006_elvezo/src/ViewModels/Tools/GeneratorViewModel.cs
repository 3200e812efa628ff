using Dock.Model.Mvvm.Controls;
using elvezo.Models;
using elvezo.Models.Options;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// The sound/voice generator panel. Its settings live in the generator option and are saved
    /// when the view is left; generated files go to the taglist when AddToTaglist is on.
    /// </summary>
    public class GeneratorViewModel : Tool
    {
        public static GeneratorViewModel Instance;

        public GeneratorViewModel()
        {
            Instance = this;
        }

        private GeneratorOption Option
        {
            get
            {
                var options = elvezoOptions.Instance;
                if (options.GeneratorOption == null)
                    options.GeneratorOption = new GeneratorOption();
                return options.GeneratorOption;
            }
        }

        /// <summary>Generated files are added to the taglist (AutoImport of the option).</summary>
        public bool AddToTaglist
        {
            get => Option.AutoImport;
            set
            {
                if (Option.AutoImport == value) return;
                Option.AutoImport = value;
                OnPropertyChanged();
            }
        }

        public void SaveSettings()
        {
            elvezoOptions.Instance.SaveGeneratorOption();
        }
    }
}
