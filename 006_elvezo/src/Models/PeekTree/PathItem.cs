/*
 * A leaf holding one folder path whose Path raises change notification; its remove command takes
 * it out of the tree's Paths node and then refreshes the transfer path menu.
 */
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using Avalonia;
using ReactiveUI;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    public class PathItem : ChildItemBase, IChildItemBase
    {
        private string _Path = "";
        public string Path { get => _Path; set => this.RaiseAndSetIfChanged(ref _Path, value); }
        public ICommand RemoveCommand { get; }
        public PathItem()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
        }

        private void OnRemove()
        {
            PeekTreeViewModel.Instance.Paths.Remove(this);
            InfoStripViewModel.Instance.UpdateTransferPathMenu();
        }
    }
}
