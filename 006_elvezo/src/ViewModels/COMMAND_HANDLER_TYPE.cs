using elvezo.Model.Enum;

namespace elvezo.ViewModels;

/// <summary>
/// Application codes handed to the permission library's IsProgramRunning/CheckAutomation; they
/// follow TargetAppType (REAPER 0, Nuendo 1, Cubase 2, Pro Tools 3, Logic 4, ...).
/// </summary>
public static class COMMAND_HANDLER_TYPE
{
    public const int HandleReaper = (int)TargetAppType.REAPER;
    public const int HandleNuendo = (int)TargetAppType.Nuendo;
    public const int HandleCubase = (int)TargetAppType.Cubase;
    public const int HandlePTools = (int)TargetAppType.ProTools;
    public const int HandleLogic = (int)TargetAppType.Logic;
    public const int HandlePremiere = (int)TargetAppType.PPro;
    public const int HandleMC = (int)TargetAppType.MediaComposer;
    public const int HandleResolve = (int)TargetAppType.Resolve;
}
