using Dock.Model.Mvvm.Controls;

namespace elvezo.ViewModels.Tools
{
    /// <summary>The upload panel (dock tool "Upload").</summary>
    public class UploadViewModel : Tool
    {
        public static UploadViewModel Instance;

        public UploadViewModel()
        {
            Instance = this;
        }
    }
}
