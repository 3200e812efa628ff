/*
 * Tree child for one stored folder path; its remove command takes it out of the Paths root and
 * refreshes the transfer path menu.
 */
using System.Windows.Input;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

public class PathItem : ChildItemBase
{
    private string _Path = "";

    public string Path
    {
        get { return _Path; }
        set { this.RaiseAndSetIfChanged(ref _Path, value); }
    }
    
    public ICommand RemoveCommand { get; }
    
    public PathItem()
    {
        RemoveCommand = ReactiveCommand.Create(OnRemove);
    }

    private void OnRemove()
    {
        NodeTreeViewModel.Instance.Paths.Remove(this);
        InfoStripViewModel.Instance.UpdateTransferPathMenu();
    }
}
