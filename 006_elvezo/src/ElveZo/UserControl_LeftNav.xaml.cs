/*
 * User control that keeps a folder path, date added, group and name in private fields, all taken
 * from the four-argument constructor.
 */
#region Using directives

using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

#endregion

namespace ElveZo {
	/// <summary>
	/// Interaction logic for TreeItemCheck.xaml
	/// </summary>
	public partial class TreeItemCheck : System.Windows.Controls.UserControl {
		public TreeItemCheck(string folderpath, string dateAdded, string group, string name) {
			this.InitializeComponent();
			_folderpath = folderpath;
			_name = name;
			_group = group;
			_dateAdded = dateAdded;
		}

		/// <summary>
		/// Runs only InitializeComponent, so all four fields keep their "" initializers.
		/// </summary>
		public TreeItemCheck()
        {
            this.InitializeComponent();
        }

		private void delete_Click(object sender, RoutedEventArgs e) {

			
		}

		private string _folderpath = "";
		private string _dateAdded = "";
		private string _group = "";
		private string _name = "";
	}
}
