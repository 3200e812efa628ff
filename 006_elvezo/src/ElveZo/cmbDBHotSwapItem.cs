/*
 * A property bag holding a name, a path and a type string, with no behaviour of its own.
 */
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows;

namespace ElveZo
{
    public class cmbDBHotSwapItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string type { get; set; }
    }
}
