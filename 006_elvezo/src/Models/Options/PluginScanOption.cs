/*
 * Holds four VST-related string lists, each starting empty, and a Finalized flag that starts true.
 */
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class PluginScanOption
    {
        public bool Finalized = true;

        public List<string> VSTBlackList    = new List<string>();
        public List<string> VSTPlugins      = new List<string>();
        public List<string> VSTInstruments  = new List<string>();
        public List<string> InstrumentFlag  = new List<string>();
    }
}
