/*
 * Empty document model with only a parameterless constructor and no state.
 */
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Services;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;

namespace elvezo.Models.Documents
{
    public class DemoDocument 
    {
        public DemoDocument() 
        {   

        }

    }
}
