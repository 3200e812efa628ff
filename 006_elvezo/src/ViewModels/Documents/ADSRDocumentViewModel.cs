/*
 * Defines a closable dock document with id and title ADSR, and a shared instance that is created
 * lazily.
 */
using Avalonia.Controls;
using elvezo.Services;
using elvezo.ViewModels.Tools;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Mvvm.Controls;

namespace elvezo.ViewModels.Documents
{
    public class ADSRDocumentViewModel : Document
    {
        private static ADSRDocumentViewModel _instance;
        public static ADSRDocumentViewModel Instance
        {
            // The shared object is built only on the first read, and later reads return it;
            // objects made directly with the public constructor are not stored here.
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
