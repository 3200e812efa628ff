/*
 * Groups three lists of SnapshotOption entries, one each for the main, right and left panels.
 */
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class FactoryOption
    {
        public List<SnapshotOption> MainPanel = new List<SnapshotOption>();
        public List<SnapshotOption> RightPanel = new List<SnapshotOption>();
        public List<SnapshotOption> LeftPanel = new List<SnapshotOption>();
    }
}
