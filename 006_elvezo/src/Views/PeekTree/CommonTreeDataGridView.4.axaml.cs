/*
 * Loads the control's markup in the constructor, and a static helper builds a data template for
 * ImportRoot items whose content is produced by a factory method rather than declared in markup.
 */
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Interactivity;
using System;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Templates;
using BH = elvezo;
using elvezo.Models.PeekTree;
using Avalonia.Rendering;
using System.Collections.Immutable;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.ComponentModel.Design.Serialization;

namespace elvezo.Views.PeekTree
{
    public partial class CommonTreeDataGridView : UserControl
    {
        public CommonTreeDataGridView()
        {
            // Loads the paired markup, so named child controls exist only after this call.
            InitializeComponent();

        }

        private static DataTemplate CreateImportRootTemplate()
        {
            var template = new DataTemplate();
            // Template lookup matches this template only against ImportRoot items.
            template.DataType = typeof(ImportRoot);
            // Content is typed as object, so the method group must be cast to a delegate type
            // before it can be assigned.
            template.Content = (Func<IServiceProvider, object>)BuildImportRootContent;
            return template;
        }
    }
}
