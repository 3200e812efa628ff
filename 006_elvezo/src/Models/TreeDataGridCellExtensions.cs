using System.Reflection;
using Avalonia.Controls.Primitives;

namespace elvezo.Models
{
    /// <summary>
    /// The tree nodes start renaming their own cell. TreeDataGrid 11.0.1 keeps
    /// TreeDataGridCell.BeginEdit protected; this calls it, as the F2 and double-tap gestures do.
    /// </summary>
    public static class TreeDataGridCellExtensions
    {
        private static readonly MethodInfo _BeginEdit =
            typeof(TreeDataGridCell).GetMethod("BeginEdit", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void BeginEdit(this TreeDataGridCell cell)
        {
            _BeginEdit.Invoke(cell, null);
        }
    }
}
