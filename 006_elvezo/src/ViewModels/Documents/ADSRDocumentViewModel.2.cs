/*
 * Defines a closable dock document with id and title "ADSR", reached through a lazily created
 * shared instance.
 */
using Dock.Model.Mvvm.Controls;


namespace elvezo.ViewModels.Documents
{
    /// <summary>
    /// ADSRView의 ViewModel
    /// </summary>
    public class ADSRDocumentViewModel : Document
    {
        // 싱글톤 인스턴스
        // Singleton instance.
        private static ADSRDocumentViewModel? _instance;
        public static ADSRDocumentViewModel? Instance
        {
            // Builds the instance on first read and reuses it afterwards. The constructor stays
            // public, so other code can still create separate instances, and this property never
            // returns those.
            get => _instance ?? (_instance = new ADSRDocumentViewModel());
        }

        public ADSRDocumentViewModel()
        {
            Id = "ADSR";
            Title = "ADSR";
            CanClose = true;
        }
    }
}
