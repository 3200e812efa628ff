/*
 * Dock document view model holding one bindable address string, which starts at a fixed default
 * and raises change notification through SetProperty when replaced.
 */
using System.Reactive;
using Avalonia.Media;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;

namespace elvezo.ViewModels.Documents;

public class StoreViewModel: Document
{
    string _CurrentAddress = "https://www.shop.example/";
    public string CurrentAddress
    {
        get => _CurrentAddress;
        set => SetProperty(ref _CurrentAddress, value);
    }

}
