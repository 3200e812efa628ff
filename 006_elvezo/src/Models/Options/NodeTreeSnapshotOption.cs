/*
 * Plain data holders: seven numbered snapshot lists plus a node tree list and the selected tree's
 * name, a UCS tree snapshot list, and an alert sound record. None of the lists is initialized, so
 * each stays null until assigned.
 */
using System.Collections.Generic;

namespace elvezo.Models.Options
{
    public class NodeTreeSnapshotOption
    {
        /// <summary>
        /// Fixed slots Snapshot0 to Snapshot6 rather than one list; readers must handle each being
        /// null.
        /// </summary>
        public List<SnapshotOption> Snapshot0;
        public List<SnapshotOption> Snapshot1;
        public List<SnapshotOption> Snapshot2;
        public List<SnapshotOption> Snapshot3;
        public List<SnapshotOption> Snapshot4;
        public List<SnapshotOption> Snapshot5;
        public List<SnapshotOption> Snapshot6;
        public List<SnapshotOption> NodeTrees;
        public string SelectedNodeTree = "";
    }

    public class UCSTreeSnapshotOption
    {
        public List<SnapshotOption> Snapshots;
    }

    public class AlertSound
    {
        public int Id;
        public string Name;
        public string Path;
    }
}
