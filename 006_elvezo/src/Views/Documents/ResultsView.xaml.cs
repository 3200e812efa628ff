/*
 * Builds the display and editing controls for five text fields of each result item: microphone,
 * bpm, mood, short_id and cue_number. Each static method takes the service provider that supplies
 * binding context, creates one new control and returns it as object, so each call gives its own
 * instance. TextBlock builders show a field; AutoCompleteBox builders edit the same field.
 * Microphone has only an editor here, while bpm, mood, short_id and cue_number each come as a
 * TextBlock/AutoCompleteBox pair. Every control reads its font size, and each TextBlock also reads
 * its line limit, from the sliders named FontSizeSlider and MaxLinesSlider, so those sliders must
 * be resolvable from wherever the controls are placed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Editor for the microphone field. Its layout matches every other AutoCompleteBox builder
        /// below, so a change to one editor's styling has to be copied to the other four to keep
        /// them aligned.
        /// </summary>
        public static object Build_60(IServiceProvider serviceProvider)
        {
            var autoCompleteBox = new AutoCompleteBox();
            // Binds by a property-name string that is resolved by reflection at run time, so a
            // misspelled path is not caught when the code is built.
            autoCompleteBox.Bind(AutoCompleteBox.TextProperty, new ReflectionBindingExtension("microphone").ProvideValue(serviceProvider));
            autoCompleteBox.Margin = new Thickness(10, 0, 0, 0);
            // The 10 left margin plus 2 left padding puts the text about 12 units in before any
            // inner template spacing, close to the 14 margin of the matching TextBlock, so display
            // and editor text roughly line up when swapped.
            autoCompleteBox.Padding = new Thickness(2, 0, 2, 0);
            autoCompleteBox.IsAutoComplete = true;
            autoCompleteBox.IsAutoSuggest = false;
            // The "#" path names an element rather than a data property. OneWay means moving the
            // slider resizes the text, and the box never writes a value back to the slider.
            autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            // Stretching on both axes lets the editor fill the space its parent gives it, where
            // the TextBlocks keep their default alignment.
            autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
            // Sets the attached value on the box itself, so only a ScrollViewer that reads it from
            // this box is affected.
            ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
            return autoCompleteBox;
        }

        /// <summary>
        /// Read-only view of bpm; the matching editor is built by Build_62.
        /// </summary>
        public static object Build_61(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("bpm").ProvideValue(serviceProvider));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            // The line limit comes from the MaxLinesSlider value through a one-way binding, so
            // moving that slider changes how many lines each display control may use.
            textBlock.Bind(TextBlock.MaxLinesProperty, new ReflectionBindingExtension("#MaxLinesSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            textBlock.Bind(TextBlock.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            return textBlock;
        }

        /// <summary>
        /// Editor for bpm, bound to the same path as Build_61 so both controls show one value.
        /// </summary>
        public static object Build_62(IServiceProvider serviceProvider)
        {
            var autoCompleteBox = new AutoCompleteBox();
            autoCompleteBox.Bind(AutoCompleteBox.TextProperty, new ReflectionBindingExtension("bpm").ProvideValue(serviceProvider));
            autoCompleteBox.Margin = new Thickness(10, 0, 0, 0);
            autoCompleteBox.Padding = new Thickness(2, 0, 2, 0);
            autoCompleteBox.IsAutoComplete = true;
            autoCompleteBox.IsAutoSuggest = false;
            autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
            return autoCompleteBox;
        }

        /// <summary>
        /// Read-only view of mood, paired with the editor from Build_64.
        /// </summary>
        public static object Build_63(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("mood").ProvideValue(serviceProvider));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            textBlock.Bind(TextBlock.MaxLinesProperty, new ReflectionBindingExtension("#MaxLinesSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            textBlock.Bind(TextBlock.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            return textBlock;
        }

        /// <summary>
        /// Editor for mood, built with the same settings as the other editors.
        /// </summary>
        public static object Build_64(IServiceProvider serviceProvider)
        {
            var autoCompleteBox = new AutoCompleteBox();
            autoCompleteBox.Bind(AutoCompleteBox.TextProperty, new ReflectionBindingExtension("mood").ProvideValue(serviceProvider));
            autoCompleteBox.Margin = new Thickness(10, 0, 0, 0);
            autoCompleteBox.Padding = new Thickness(2, 0, 2, 0);
            autoCompleteBox.IsAutoComplete = true;
            autoCompleteBox.IsAutoSuggest = false;
            autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
            return autoCompleteBox;
        }

        /// <summary>
        /// Read-only view of short_id, paired with the editor from Build_66.
        /// </summary>
        public static object Build_65(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("short_id").ProvideValue(serviceProvider));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            textBlock.Bind(TextBlock.MaxLinesProperty, new ReflectionBindingExtension("#MaxLinesSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            textBlock.Bind(TextBlock.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            return textBlock;
        }

        /// <summary>
        /// Editor for short_id. As for every editor, whether text typed here reaches the data
        /// depends on the default binding mode of the box's TextProperty, since no Mode is set on
        /// this binding.
        /// </summary>
        public static object Build_66(IServiceProvider serviceProvider)
        {
            var autoCompleteBox = new AutoCompleteBox();
            autoCompleteBox.Bind(AutoCompleteBox.TextProperty, new ReflectionBindingExtension("short_id").ProvideValue(serviceProvider));
            autoCompleteBox.Margin = new Thickness(10, 0, 0, 0);
            autoCompleteBox.Padding = new Thickness(2, 0, 2, 0);
            autoCompleteBox.IsAutoComplete = true;
            autoCompleteBox.IsAutoSuggest = false;
            autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
            return autoCompleteBox;
        }

        /// <summary>
        /// Read-only view of cue_number, paired with the editor from Build_68.
        /// </summary>
        public static object Build_67(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("cue_number").ProvideValue(serviceProvider));
            textBlock.Margin = new Thickness(14, 0, 0, 0);
            textBlock.Bind(TextBlock.MaxLinesProperty, new ReflectionBindingExtension("#MaxLinesSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            textBlock.Bind(TextBlock.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            return textBlock;
        }

        /// <summary>
        /// Editor for cue_number; like the other editors it binds Text by name and follows
        /// FontSizeSlider one way.
        /// </summary>
        public static object Build_68(IServiceProvider serviceProvider)
        {
            var autoCompleteBox = new AutoCompleteBox();
            autoCompleteBox.Bind(AutoCompleteBox.TextProperty, new ReflectionBindingExtension("cue_number").ProvideValue(serviceProvider));
            autoCompleteBox.Margin = new Thickness(10, 0, 0, 0);
            autoCompleteBox.Padding = new Thickness(2, 0, 2, 0);
            autoCompleteBox.IsAutoComplete = true;
            autoCompleteBox.IsAutoSuggest = false;
            autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, new ReflectionBindingExtension("#FontSizeSlider.Value") { Mode = BindingMode.OneWay }.ProvideValue(serviceProvider));
            autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
            ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
            return autoCompleteBox;
        }
    }
}
