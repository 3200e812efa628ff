/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ElveZo
{
	/// <summary>
	/// Folder1Control.xaml の相互作用ロジック
	/// </summary>
	public partial class Folder1Control : UserControl
	{
		public Folder1Control()
		{
			this.InitializeComponent();
		}
	}
}
