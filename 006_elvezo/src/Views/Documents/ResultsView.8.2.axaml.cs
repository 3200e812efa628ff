/*
 * Sets up the results view's highlight colors and builds its grid cells. When the view loads, one
 * highlight color is read from the save button's current border brush and the other is parsed from
 * a fixed hex value. The builder methods come in read/edit pairs per data path: a TextBlock for
 * display and an AutoCompleteBox for editing, both bound to the same row property. Both cell kinds
 * follow the FontSizeSlider value through one-way bindings, and text cells also follow
 * MaxLinesSlider, so moving a slider restyles every cell.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DynamicData;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using elvezo.Database.Model;
using elvezo.Database.QueryAST;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Theme.UI.Controls;
using MessageBox = FluentAvalonia.UI.Controls.MessageBox;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    private void ResultsView_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The color is read at load time so it reflects the brush the applied styles gave the
        // button; the cast throws if that brush is not a SolidColorBrush, and a null brush fails
        // on reading Color.
        unsavedChangesHighlightColor =
            ((SolidColorBrush)SaveButton.BorderBrush)
            .Color; //yellowLight
        savedHighlightColor = Color.Parse("#014934"); //greenDark
    }

    private partial class XamlClosure_4
    {
        public static object Build_62(IServiceProvider serviceProvider)
        {
            // Only the edit builder for "mood" appears in this group; its display counterpart is
            // not among these methods.
            return CreateEditCell("mood");
        }

        public static object Build_63(IServiceProvider serviceProvider)
        {
            return CreateTextCell("short_id");
        }

        public static object Build_64(IServiceProvider serviceProvider)
        {
            return CreateEditCell("short_id");
        }

        public static object Build_65(IServiceProvider serviceProvider)
        {
            return CreateTextCell("cue_number");
        }

        public static object Build_66(IServiceProvider serviceProvider)
        {
            return CreateEditCell("cue_number");
        }

        public static object Build_67(IServiceProvider serviceProvider)
        {
            return CreateTextCell("style");
        }

        public static object Build_68(IServiceProvider serviceProvider)
        {
            return CreateEditCell("style");
        }

        public static object Build_69(IServiceProvider serviceProvider)
        {
            return CreateTextCell("user1");
        }

        public static object Build_70(IServiceProvider serviceProvider)
        {
            return CreateEditCell("user1");
        }

        /// <summary>
        /// Builds a display-only cell for the given binding path, resolved against the row's data
        /// context.
        /// </summary>
        private static TextBlock CreateTextCell(string path)
        {
            var textBlock = new TextBlock
            {
                Margin = new Thickness(14, 0, 0, 0)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            // The "#" prefix resolves the named slider control, and OneWay keeps the cell from
            // writing back to the slider.
            textBlock.Bind(TextBlock.MaxLinesProperty,
                new Binding("#MaxLinesSlider.Value") { Mode = BindingMode.OneWay });
            textBlock.Bind(TextBlock.FontSizeProperty,
                new Binding("#FontSizeSlider.Value") { Mode = BindingMode.OneWay });
            return textBlock;
        }

        private static AutoCompleteBox CreateEditCell(string path)
        {
            var editor = new AutoCompleteBox
            {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                IsAutoComplete = true,
                IsAutoSuggest = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Binds to the same path as the matching text cell, so both cells show the same row
            // property.
            editor.Bind(AutoCompleteBox.TextProperty, new Binding(path));
            editor.Bind(TemplatedControl.FontSizeProperty,
                new Binding("#FontSizeSlider.Value") { Mode = BindingMode.OneWay });
            // Applied as a ScrollViewer attached property on the editor itself, so its vertical
            // scroll bar stays hidden.
            ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
            return editor;
        }
    }
}
