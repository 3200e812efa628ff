/*
 * Builds the visual tree for a spinner control template: a border holding a two-column grid, with
 * a stacked pair of repeat buttons on the left and a content presenter on the right. Build_56
 * takes the name scope from the service provider, creates each element, ties its look to the
 * templated parent through template bindings, and registers the named parts in that scope. The
 * border is returned as the template root.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;


namespace elvezo;

public partial class App : Application
{
	private partial class XamlClosure_1
	{
		public static object Build_56(IServiceProvider serviceProvider)
		{
			// The name scope may be absent; each Register call uses ?. so the tree still builds,
			// but the parts are then not registered by name.
			INameScope nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

			Border border = new Border();
			// Template bindings follow the templated parent's properties, so brush, border and
			// corner settings on the control show up on this border.
			border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
			border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
			border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
			border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
			border.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
			border.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
			border.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));

			Grid rootGrid = new Grid();
			border.Child = rootGrid;
			// Auto sizes the button column to the buttons' width; the star column gives the
			// content whatever width is left.
			rootGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");

			Grid buttonGrid = new Grid();
			rootGrid.Children.Add(buttonGrid);
			buttonGrid.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
			buttonGrid.RowDefinitions = new RowDefinitions("*,*");
			// When ShowButtonSpinner is false this grid is hidden, so the Auto column shrinks to
			// zero and the content gets the full width.
			buttonGrid.Bind(Visual.IsVisibleProperty, new TemplateBinding(ButtonSpinner.ShowButtonSpinnerProperty));

			RepeatButton increaseButton = new RepeatButton();
			buttonGrid.Children.Add(increaseButton);
			increaseButton.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
			// The PART_ names are registered in the name scope so the parts can be looked up by
			// name; renaming them breaks that lookup.
			increaseButton.Name = "PART_IncreaseButton";
			nameScope?.Register("PART_IncreaseButton", increaseButton);
			increaseButton.SetValue(Visual.OpacityProperty, 0.7, BindingPriority.Template);
			increaseButton.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0), BindingPriority.Template);
			// With Focusable false the button can't take keyboard focus.
			increaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);

			RepeatButton decreaseButton = new RepeatButton();
			buttonGrid.Children.Add(decreaseButton);
			// With rows "*,*" each button gets half the height, and row 1 puts this one under the
			// increase button.
			decreaseButton.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
			decreaseButton.Name = "PART_DecreaseButton";
			nameScope?.Register("PART_DecreaseButton", decreaseButton);
			decreaseButton.SetValue(Visual.OpacityProperty, 0.7, BindingPriority.Template);
			decreaseButton.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0), BindingPriority.Template);
			decreaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);

			ContentPresenter contentPresenter = new ContentPresenter();
			rootGrid.Children.Add(contentPresenter);
			contentPresenter.Name = "PART_ContentPresenter";
			nameScope?.Register("PART_ContentPresenter", contentPresenter);
			// Column 1 is the star column, right of the buttons.
			contentPresenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
			contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
			contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
			contentPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
			contentPresenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
			contentPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

			// Only the border is returned; the other elements are reached through its child tree.
			return border;
		}
	}
}
