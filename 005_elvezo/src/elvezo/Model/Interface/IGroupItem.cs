/*
 * Group node that adds commands for changing its colour and removing it.
 */
using System.Windows.Input;

namespace elvezo.Model.Interface
{
    public interface IGroupItem : IChildItemBase
    {
        ICommand ChangeColorCommand { get; set; }

        ICommand RemoveCommand { get; set; }
    }
}
