/*
 * Options view model whose constructor only stores itself in the static Instance field, replacing
 * any earlier instance.
 */
using ReactiveUI;
using elvezo.Models.PeekTree;
using elvezo.Model.Enum;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Options;

public class ServerOptionViewModel : ReactiveObject
{
    public static ServerOptionViewModel? Instance;








    public ServerOptionViewModel()
    {
        Instance = this;
    }
}
