/*
 * Builds the data template for ImportItem values, capturing the service provider so each built
 * control gets it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using Dock.Model;
using Dock.Model.Controls;
using System.Reactive.Linq;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
		private IDataTemplate CreateImportItemTemplate(IServiceProvider serviceProvider)
		{
			// Both lambda arguments are ignored, so every ImportItem gets the same control tree;
			// the cast throws if Build_57 returns a non-Control.
			return new FuncDataTemplate<ImportItem>((item, _) => (Control)XamlClosure_12.Build_57(serviceProvider));
		}
    }
}
