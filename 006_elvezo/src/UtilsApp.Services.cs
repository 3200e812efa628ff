using System.Collections.Generic;
using elvezo.Helper;
using elvezo.Models;
using elvezo.ViewModels.Tools;

namespace elvezo
{
    /// <summary>
    /// The members of Utils that the services read from the app's options and its VST rack.
    /// </summary>
    public static class UtilsAppServices
    {
        extension(Utils)
        {
            /// <summary>
            /// Speaker names of a file's channels in the channel order chosen in the audio options
            /// (SMPTE, FILM, DTS: the layouts AudioOptionViewModel.SetChannelOrder routes).
            /// Free Routing has no fixed order: null.
            /// </summary>
            public static List<string> GetSpeakerOrder()
            {
                switch (elvezoOptions.Instance.AudioOption?.IdxChannelOrder ?? 0)
                {
                    case 0:
                        return new List<string> { "L", "R", "C", "LFE", "Ls", "Rs" };
                    case 1:
                        return new List<string> { "L", "C", "R", "Ls", "Rs", "LFE" };
                    case 2:
                        return new List<string> { "L", "R", "Ls", "Rs", "C", "LFE" };
                    default:
                        return null;
                }
            }

            /// <summary>
            /// True when no slot of the VST rack holds a loaded plug-in. isSkipBypassed: a
            /// bypassed plug-in counts as empty (it does not process the sound).
            /// </summary>
            public static bool IsVSTEmpty(bool isSkipBypassed)
            {
                var plugins = ProcessViewModel.Instance?.VSTPluginList;
                if (plugins == null)
                {
                    return true;
                }
                foreach (var plugin in plugins)
                {
                    if (plugin != null && plugin.Stream != 0 && !(isSkipBypassed && plugin.ByPass))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
