/*
 * Settings for the VST rack: item count, enabled flag, tail number, hidden plugins, and saved
 * editor window positions keyed by plugin path.
 */
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class VSTEditorWindowPos
    {
        /// <summary>
        /// The position entry is tied to a plugin only through this path string; X and Y are plain
        /// integers.
        /// </summary>
        public string VSTPath;
        public int X;
        public int Y;
    }

    public class ProcessOption
    {
        public int VSTItemCount = 8;
        public bool IsVSTRackEnabled;
        public int VSTTailNumber;
        public List<string> VSTHidden = new List<string>();
        public List<VSTEditorWindowPos> VSTEditorWindowPos = new List<VSTEditorWindowPos>();

        public void Init() { }
    }
}
