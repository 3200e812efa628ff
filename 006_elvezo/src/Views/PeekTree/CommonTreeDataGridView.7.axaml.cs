/*
 * Loads the control's XAML markup on construction and supplies a data template for ImportItem
 * values, whose controls come from BuildImportItemContent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.AppData;
using elvezo.Common.Extensions;
using elvezo.Common.Log;
using elvezo.Constants;
using elvezo.Controller;
using elvezo.Helper;
using elvezo.Helper.Image;
using elvezo.Helper.Language;
using elvezo.Models.PeekTree;
using elvezo.Resources.Icons;
using elvezo.Services.Image;
using elvezo.Services.Language;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive.Linq;

namespace elvezo.Views.PeekTree
{
    public partial class CommonTreeDataGridView : UserControl
    {
        public CommonTreeDataGridView()
        {
            // Builds the controls declared in the paired XAML file for this instance; they exist
            // only after this call returns.
            AvaloniaXamlLoader.Load(this);
        }

        private IDataTemplate CreateImportItemTemplate()
        {
            // The lambda uses neither the item nor the name scope, so every ImportItem gets
            // whatever BuildImportItemContent returns, called each time Avalonia applies the
            // template.
            return new FuncDataTemplate<ImportItem>((item, nameScope) => BuildImportItemContent());
        }
    }
}
