/*
 * Avalonia window that hands its own Close to the shared view-model singleton, so the view model
 * can close it. It turns the main window's overlay on while it is open and off once it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

using elvezo.ViewModels;

namespace elvezo.Views;

public partial class WindowCreatorFeature : Window
{
	public WindowCreatorFeature()
	{
		this.InitializeComponent();
		
		WindowCreatorFeatureViewModel.Instance.CloseAction = () => Close();
		this.Opened+= WindowCreatorFeature_Opened;
		this.Closed += WindowCreatorFeature_Closed;
	}
	
	private void WindowCreatorFeature_Closed(object sender, System.EventArgs e)
	{
			MainWindowViewModel.Instance.IsVisibleOverlay = false;
	}
	
	private void WindowCreatorFeature_Opened(object sender, System.EventArgs e)
	{
			MainWindowViewModel.Instance.IsVisibleOverlay = true;
	}
}
