using System;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models.NodeTree;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        #region Templates

        /// <summary>
        /// Builds the template that gives ImportRoot nodes their own layout in the tree grid;
        /// DataType restricts it to ImportRoot items.
        /// </summary>
        private DataTemplate CreateImportRootTemplate()
        {
            // Content is given as a factory delegate, so BuildImportNodeHeader runs each time the
            // template builds a control rather than once.
            return new DataTemplate
            {
                DataType = typeof(ImportRoot),
                Content = (Func<IServiceProvider, object>)(_ => CellResult(_ => BuildImportNodeHeader()))
            };
        }

        #endregion

        #region Action

        #endregion

        #region Drop

        #endregion

        #region DnD


        #endregion

        #region ItemClick 
        
        #endregion
    }
}
