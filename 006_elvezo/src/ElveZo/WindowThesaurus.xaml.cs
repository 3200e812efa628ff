/*
 * Thesaurus window with two lists: internal words read from Thesaurus.xml, and user words read
 * from ThesaurusUser.xml in a per-user documents folder, which is created with an empty Collection
 * root if it is absent. ReadAndLoadXML rebuilds both grids and the cached tables used by the
 * search box, and add, remove and an empty search all reload through it. Internal groups are
 * turned off through a comma-terminated id list in WindowMain.settings.disabledIDs, which the row
 * checkboxes edit. Each user group is stored as a WL element carrying an id attribute, with one v
 * child per word.
 */
#region Using directives

using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.Xml;
using System.Windows.Markup;
using System.Xml.Linq;
using System.IO;
using System.Windows.Forms;
using System.Linq;

#endregion

namespace ElveZo {
	/// <summary>
	/// Interaction logic for WindowThesaurus.xaml
	/// </summary>

	public partial class WindowThesaurus : Window {
		/// <summary>
		/// Path of the user's documents folder plus "ElveZo 3.x", with a trailing backslash, filled
		/// in by the constructor.
		/// </summary>
		public string mydoc = "";
		/// <summary>
		/// Last internal and user tables built by ReadAndLoadXML. The search handler filters these
		/// instead of rereading the files.
		/// </summary>
		private DataTable dataThesaurus = new DataTable();
		private DataTable dataUser = new DataTable();

		public string fileName = "";
		public WindowThesaurus() {
			this.InitializeComponent();

			try {
                mydoc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!mydoc.EndsWith("\\")) {
                    mydoc += "\\";
                }
                mydoc += "ElveZo 3.x";
                if (!mydoc.EndsWith("\\")) {
                    mydoc += "\\";
                }

				// If the file is missing, a document holding only an XML declaration and an empty
				// Collection root is written. Any exception in this setup is swallowed so the
				// window still opens.
				fileName = mydoc + "\\ThesaurusUser.xml";
				if (!System.IO.File.Exists(fileName)) {
					// Create XML document
					XmlDocument doc = new XmlDocument();

					//Create XML declaration and append it to XML document
					XmlNode decNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
					doc.AppendChild(decNode);

					// Create root element (Collection)
					XmlNode element1 = doc.CreateElement("Collection");

					// Save Child Element into XMLDocument
					doc.AppendChild(element1);
					doc.Save(fileName);

				}
			} catch {}

			// The checkbox takes its state from the saved setting before the lists are loaded.
			chkDisableInternal.IsChecked = WindowMain.settings.isInternalDisabled;
			ReadAndLoadXML();
		}

		private void btnThesaurusClose_Click(object sender, RoutedEventArgs e) {
			this.Close();
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			base.OnMouseLeftButtonDown(e);
			this.DragMove();
		}

		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
			// Ctrl+W closes the window. Without Ctrl, Escape closes it. Control.ModifierKeys reads
			// the live modifier state, not the WPF event.
			if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control) {
				switch (e.Key) {
					case Key.W:
						this.Close();
						e.Handled = true;
						break;
				}
			} else {
				switch (e.Key) {
					case Key.Escape:
						this.Close();
						e.Handled = true;
						break;
				}
			}
		}

		private void MouseLeftButtonDown_tabUser(object sender, RoutedEventArgs e) {
			lblDescription.Content = "Use this page to Add/Remove groups of words in the User Thesaurus.";
		}

		private void MouseLeftButtonDown_tabInternal(object sender, RoutedEventArgs e) {
			lblDescription.Content = "To disable a group of words from the Internal Thesaurus, uncheck the box next to it.";
		}

		/// <summary>
		/// Turning this on disables the internal list and persists the flag in the shared settings.
		/// Turning it off reverses both.
		/// </summary>
		private void chkDisableInternal_Checked(object sender, RoutedEventArgs e) {
			bradavanThesaurusInternal.IsEnabled = false;
			WindowMain.settings.isInternalDisabled = true;
		}

		private void chkDisableInternal_Unchecked(object sender, RoutedEventArgs e) {
			bradavanThesaurusInternal.IsEnabled = true;
			WindowMain.settings.isInternalDisabled = false;
		}

		/// <summary>
		/// Both the root word and the similar words must be non-blank. After a successful write the
		/// inputs are cleared, the lists are reloaded and the add panel is hidden.
		/// </summary>
		private void btnThesaurusAdd(object sender, RoutedEventArgs e) {
			String root = txtBoxDriveMapFrom1.Text.Trim();
			String similarwords = txtSimilar.Text.Trim();
			if (similarwords != null && similarwords != "" && root != null && root != "") {
				// Root and similar words are joined with CRLF, so WriteUserXML sees them as one
				// word stream and the root becomes the first v of the group.
				WriteUserXML(root.Trim() + "\r\n" + similarwords.Trim());
				txtBoxDriveMapFrom1.Text = "";
				txtSimilar.Text = "";
				ReadAndLoadXML();
				grdAddToThesaurus.Visibility = Visibility.Hidden;
			} else {
				if (root == null || root == "") {
                    System.Windows.MessageBox.Show("Please enter Root element");
				} else if (similarwords == null || similarwords == "") {
                    System.Windows.MessageBox.Show("Please enter Similar words");
				} else {
                    System.Windows.MessageBox.Show("Nothing to Add!");
				}
			}
		}

		/// <summary>
		/// Appends one WL group to the user file, with its id one above the id of the last WL
		/// element present.
		/// </summary>
		private void WriteUserXML(String XML) {
			Char[] separator = new Char[] {
				'\r',
				'\n',
				' '
			};
			// Splitting on CR, LF and space with empty entries removed turns "big\r\nlarge  huge"
			// into ["big","large","huge"], so multi-word input becomes separate v elements.
			String[] parsedXML = XML.Split(separator, StringSplitOptions.RemoveEmptyEntries);
			XmlDocument UserXMLDoc = new XmlDocument();
			UserXMLDoc.XmlResolver = null;
			int WLcount = 0;
			UserXMLDoc.Load(fileName);

			// The file is loaded a second time as an XDocument only to read the last WL's id. The
			// XmlDocument loaded above is the one that is modified and saved.
			XDocument xmlDoc = XDocument.Load(fileName);
			XElement root = xmlDoc.Root;

			if (root.Elements("WL") != null) {
				try {
					// The last WL element is serialized and reparsed to read its id attribute. If
					// there is no WL or the id won't parse, the catch leaves WLcount at 0.
					String lastElement = Convert.ToString(root.Elements("WL").Last<XElement>());
					XmlDocument xmlDoc1 = new XmlDocument();
					xmlDoc1.LoadXml(lastElement);
					XmlNodeList deps = xmlDoc1.SelectNodes("/WL");
					foreach (XmlNode dep in deps) {
						WLcount = Convert.ToInt32(dep.Attributes["id"].Value);
					}
				} catch (Exception) {
				}
			}

			// With no prior group the new id is 1. If the last group has id 7, the new one gets 8.
			WLcount = WLcount + 1;

			XmlElement userlistXMLRoot = UserXMLDoc.DocumentElement;
			XmlElement userWordlistXML = UserXMLDoc.CreateElement("WL");
			XmlAttribute idUserWordlist = UserXMLDoc.CreateAttribute("id");
			idUserWordlist.Value = WLcount.ToString();
			userWordlistXML.Attributes.Append(idUserWordlist);
			foreach (String wordList in parsedXML) {
				XmlElement userValueXML = UserXMLDoc.CreateElement("v");
				userValueXML.InnerText = wordList.Trim();
				userWordlistXML.AppendChild(userValueXML);
			}
			userlistXMLRoot.AppendChild(userWordlistXML);
			UserXMLDoc.Save(fileName);
		}

		private void btnAddPanelClose_Click(object sender, RoutedEventArgs e) {
			grdAddToThesaurus.Visibility = Visibility.Hidden;
		}

		private void btnShowAddPanel_Click(object sender, RoutedEventArgs e) {
			grdAddToThesaurus.Visibility = Visibility.Visible;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			grdAddToThesaurus.Visibility = Visibility.Hidden;
			btnShowAddPanel.Visibility = Visibility.Hidden;
			btnRemove.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Rebuilds both grids from disk. Each grid's DataContext is cleared first, so a file that
		/// yields no usable tables leaves that grid empty instead of showing stale rows.
		/// </summary>
		public void ReadAndLoadXML() {
			bradavanThesaurusInternal.DataContext = null;
			bradavanThesaurusUser.DataContext = null;

			DataSet dataSETThesaurus = new DataSet();
			DataSet dataSETUser = new DataSet();

			bradavanThesaurusInternal.ItemContainerStyle = (Style)FindResource("ListViewItemStyle1");
			bradavanThesaurusUser.ItemContainerStyle = (Style)FindResource("ListViewItemStyle1");
			try {
                // The relative name resolves against the process's current directory, not the
                // documents folder. Any read failure for either file shows a single error message.
                dataSETThesaurus.ReadXml("Thesaurus.xml");
				dataSETUser.ReadXml(fileName);

                // DataSet inference on a Collection/WL/v file yields exactly two tables: WL, and v
                // linked by a WL_Id column. Any other shape is reported as missing data.
                if (dataSETThesaurus.Tables.Count == 2) {
					// Distinct WL_Id values from the v rows give one entry per word group that has
					// at least one word.
					var distinctWords = (from DataRow dRow in dataSETThesaurus.Tables["v"].Rows
										 select new { u = dRow["WL_Id"] }).Distinct();
					DataTable newTable = new DataTable();

					//Add Columns
					newTable.Columns.Add("idChk");
					newTable.Columns.Add("idRow");
					newTable.Columns.Add("root");
					String disabledIDs = WindowMain.settings.disabledIDs;
					// Adds val1 to val8, so each grid row holds a root plus up to eight similar
					// words.
					for (int i = 1; i < 9; i++) {
						newTable.Columns.Add("val" + i.ToString());
					}

					// Add rows by looping columns        
					foreach (var word in distinctWords) {
						// The group's id attribute is looked up from the WL row with the same
						// WL_Id and stored in idRow, which the checkboxes later read as column 1.
						String id = Convert.ToString(dataSETThesaurus.Tables["WL"].Select("WL_ID='" + word.u.ToString() + "'")[0]["id"]);
						bool valChk = true;
						// disabledIDs is a comma-terminated list; each id is matched whole
						// between commas.
						if (("," + disabledIDs).Contains("," + id + ",")) {
							valChk = false;
						}

						DataRow[] resultRow = dataSETThesaurus.Tables["v"].Select("WL_ID='" + word.u.ToString() + "'");
						DataRow newRow = newTable.NewRow();
						newRow["idChk"] = valChk;
						newRow["idRow"] = id;
						int k = 0;
						// Starting at column 2 ("root"), the group's first word becomes the root
						// and the next eight fill val1 to val8. Words past the ninth are dropped,
						// and filling stops at the first empty word.
						for (int j = 2; j < newTable.Columns.Count; j++) {
							if (j == 2) {
								k = 0;
							} //Base Change1: To make datasets work
							if (k >= resultRow.Length || string.IsNullOrEmpty(Convert.ToString(resultRow[k][0]))) { // Base Change1: To make datasets work - added NullorEmpty code
								break;
							}
							newRow[j] = Convert.ToString(resultRow[k][0]);
							k++;
						}

						newTable.Rows.Add(newRow);
					}

					if (newTable.Rows.Count > 0) {
						dataThesaurus = newTable;
						bradavanThesaurusInternal.DataContext = newTable;
						bradavanThesaurusInternal.UnselectAll();
					} else {
                        System.Windows.MessageBox.Show("Thesaurus data not found.");
					}
				} else {
                    System.Windows.MessageBox.Show("Thesaurus data not found.");
				}

				// New Dataset for User Data
				if (dataSETUser.Tables.Count == 2) {
					// Same build for the user file, but without the checkbox column. A freshly
					// created empty file infers no tables, so it skips this block silently.
					var distinctWords = (from DataRow dRow in dataSETUser.Tables["v"].Rows
										 select new { u = dRow["WL_Id"] }).Distinct();

					DataTable newTable = new DataTable();

					//Add Columns					
					newTable.Columns.Add("idRow");
					newTable.Columns.Add("root");

					for (int i = 1; i < 9; i++) {
						newTable.Columns.Add("val" + i.ToString());
					}

					foreach (var word in distinctWords) {
						String id = word.u.ToString();
						DataRow[] resultRow = dataSETUser.Tables["v"].Select("WL_ID='" + id + "'");

						DataRow newRow = newTable.NewRow();
						// Column 0 (idRow) gets the WL id attribute, which btnRemove uses to find
						// the element to delete.
						newRow["idRow"] = dataSETUser.Tables["WL"].Select("WL_ID='" + id + "'")[0]["id"];
						int k = 0;
						// Column 1 is "root" here, so the first word again becomes the root,
						// followed by up to eight values.
						for (int j = 1; j < newTable.Columns.Count; j++) {
							if (j == 1) {
								k = 0;
							} //Base Change1: To make datasets work
							if (k >= resultRow.Length || string.IsNullOrEmpty(Convert.ToString(resultRow[k][0]))) { // Base Change1: To make datasets work - added NullorEmpty code
								break;
							}
							newRow[j] = Convert.ToString(resultRow[k][0]);
							k++;
						}
						newTable.Rows.Add(newRow);
					}

					if (newTable.Rows.Count > 0) {
						dataUser = newTable;
						bradavanThesaurusUser.DataContext = newTable;
						bradavanThesaurusUser.UnselectAll();
					} else {
                        System.Windows.MessageBox.Show("User Thesaurus data not found.");
					}
				}
			} catch {
                System.Windows.MessageBox.Show("Error in reading user Thesaurus data.");
			}
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e) {
			String x = "";
			bool isUpdated = false;

			XmlDocument loadXml = new XmlDocument();
			loadXml.XmlResolver = null;
			loadXml.Load(fileName);
			XmlElement elmRoot = loadXml.DocumentElement;
            // Each selected user row's idRow is matched against WL/@id under Collection. Rows
            // whose element is already gone are skipped, but still mark the file for saving.
            foreach (DataRowView drv in bradavanThesaurusUser.SelectedItems) {
                String abc = "/Collection/WL[@id='" + Convert.ToString(drv[0]) + "']";
				XmlNode elmDest = elmRoot.SelectSingleNode(abc);
				if (elmDest != null) {
					elmRoot.RemoveChild(elmDest);
				}
				isUpdated = true;
			}
			WindowMain.settings.disabledUserIDs = x.Trim();
			if (isUpdated) {
				loadXml.Save(fileName);
			}

			// Reloading afterwards drops the removed groups from the grid and from the cached user
			// table.
			ReadAndLoadXML();
		}

		/// <summary>
		/// Tab 0 filters the internal table and tab 1 filters the user table. A blank search
		/// reloads from disk instead of filtering.
		/// </summary>
		private void txtBoxSearchThesaurus_TextChanged(object sender, TextChangedEventArgs e) {
			int x = 0;
			x = Convert.ToInt32(tabControlThesaurus.SelectedIndex.ToString());

			if (x == 0) {
				if (txtBoxSearchThesaurus.Text.Trim() != null && txtBoxSearchThesaurus.Text.Trim() != "") {
					DataView dv = dataThesaurus.DefaultView;
					// The filter matches the text anywhere in root or val1 to val8. For "hot" it
					// reads "root like '%hot%' OR val1 like '%hot%' ..." through val8.
					String filter = "root like '%" + EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim()) + "%'";
					for (int i = 1; i < 9; i++) {
						filter = filter + " OR val" + i.ToString() + " like '%" + EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim()) + "%'";
					}
					dv.RowFilter = filter;
					// The filtered rows are copied to a new table for display, so dataThesaurus
					// and dataUser keep the full data for the next search.
					DataTable dtemployee = dv.ToTable();
					bradavanThesaurusInternal.DataContext = dtemployee;
					bradavanThesaurusInternal.UnselectAll();
				} else {
					ReadAndLoadXML();
				}
			} else if (x == 1) {
				if (txtBoxSearchThesaurus.Text.Trim() != null && txtBoxSearchThesaurus.Text.Trim() != "") {
					DataView dv = dataUser.DefaultView;
					String filter = "root like '%" + EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim()) + "%'";
					for (int i = 1; i < 9; i++) {
						filter = filter + " OR val" + i.ToString() + " like '%" + EscapeLikeValue(txtBoxSearchThesaurus.Text.Trim()) + "%'";
					}
					dv.RowFilter = filter;
					DataTable dtemployee = dv.ToTable();
					bradavanThesaurusUser.DataContext = dtemployee;
					bradavanThesaurusUser.UnselectAll();
				} else {
					ReadAndLoadXML();
				}
			}
		}

		/// <summary>
		/// Makes user text literal inside a DataView LIKE pattern. Wildcard and bracket characters
		/// are wrapped in brackets and quotes are doubled, so "50%" becomes "50[%]" and "o'k"
		/// becomes "o''k".
		/// </summary>
		private static string EscapeLikeValue(string value) {
			StringBuilder sb = new StringBuilder();
			foreach (char c in value) {
				if (c == '*' || c == '%' || c == '[' || c == ']') {
					sb.Append('[').Append(c).Append(']');
				} else if (c == '\'') {
					sb.Append("''");
				} else {
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Keeps disabledIDs in sync with one internal-row checkbox, using drv[1], the group id.
		/// The handler reads OriginalSource, so events from non-checkbox sources leave the list
		/// unchanged.
		/// </summary>
		private void CheckBox_Checked(object sender, RoutedEventArgs e) {
			String x = WindowMain.settings.disabledIDs;
			System.Windows.Controls.CheckBox sourceCheckBox = e.OriginalSource as System.Windows.Controls.CheckBox;
            if (sourceCheckBox != null) {
                DataRowView drv = (DataRowView)sourceCheckBox.DataContext;
                if (sourceCheckBox.IsChecked == true) {
                    // Checking removes the id. With "3,7," and id 7, ",3,7," becomes ",3," and
                    // then "3,", so only a whole id between commas is removed.
                    x = ("," + x).Replace("," + Convert.ToString(drv[1]) + ",", ",").Substring(1);
                } else {
                    // Unchecking appends the id with a trailing comma, keeping the list
                    // comma-terminated for the match in ReadAndLoadXML.
                    x = x + Convert.ToString(drv[1]) + ",";
                }
            }

		    WindowMain.settings.disabledIDs = x.Trim();
		}

		/// <summary>
		/// Add and remove buttons are shown only when the user tab is selected. Window_Loaded hides
		/// them at start.
		/// </summary>
		private void tabControlThesaurus_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (tabInternal.IsSelected) {
				btnShowAddPanel.Visibility = Visibility.Hidden;
				btnRemove.Visibility = Visibility.Hidden;
			} else {
				btnShowAddPanel.Visibility = Visibility.Visible;
				btnRemove.Visibility = Visibility.Visible;
			}
		}
	}
}
