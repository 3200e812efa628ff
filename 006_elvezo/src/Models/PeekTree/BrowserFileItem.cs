/*
 * Declares a browser file node that adds no members to ChildItemBase and only marks the type as
 * IBrowserFileItem.
 */
using System.Reactive.Linq;
using Avalonia.Styling;
using Avalonia.Threading;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels.Options;

namespace elvezo.Models.PeekTree;

public class BrowserFileItem : ChildItemBase, IBrowserFileItem
{
}
