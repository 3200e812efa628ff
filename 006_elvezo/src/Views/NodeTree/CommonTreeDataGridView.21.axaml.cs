using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using elvezo.Models;
using elvezo.Models.NodeTree;
using FluentAvalonia.UI.Controls;
using Icon = elvezo.Models.Icon;
using MenuFlyout = Avalonia.Controls.Menu;

namespace elvezo.Views.NodeTree;

    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    [SuppressMessage("ReSharper", "AsyncVoidMethod")]
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        
        public Node CurrentDraggedNode { get; set; }

        private int _treeIndex;
        public int TreeIndex
        {
            get => _treeIndex;
            set
            {
                if (_treeIndex == value) return;
                _treeIndex = value;
                // Runs only when the index actually changes, so assigning the current value again
                // never queues a layout save.
                SaveLayout.Post();
            }
        }

        private int _maxColumns;
        public int MaxColumns
        {
            get => _maxColumns;
            // SetField is the shared setter; unlike TreeIndex, a change here does not trigger a
            // layout save.
            set => SetField(ref _maxColumns, value);
        }

        /// <summary>
        /// The template is keyed on WwiseRoot, so it applies only to items of that exact data type.
        /// </summary>
        private static DataTemplate CreateWwiseRootTemplate(IServiceProvider services)
        {
            var template = new DataTemplate
            {
                DataType = typeof(WwiseRoot),
                Content = (Func<IServiceProvider, object>)BuildWwiseRootTemplateContent
            };
            return template;
        }
    }
