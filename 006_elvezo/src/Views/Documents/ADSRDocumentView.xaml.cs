/*
 * Supplies factory methods for the ADSR document view that build its value converters and
 * templates in code: a converter mapping true to 1 and false to 0.35, an enum-to-boolean
 * converter, a bordered control template for content controls, and a data template showing an
 * item's DisplayName. Each call returns a new instance, so callers share no state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using elvezo.Converters;
using elvezo.Database.Services;
using elvezo.Models.Documents;
using elvezo.Theme;

namespace elvezo.Views.Documents;

public partial class ADSRDocumentView : UserControl
{
    /// <summary>
    /// Reporting UserControl as the style key makes styles written for UserControl apply to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(UserControl);

    private static BoolToDoubleConverter CreateBoolToDoubleConverter() =>
        new BoolToDoubleConverter { TrueValue = 1d, FalseValue = 0.35 };

    private static EnumToBooleanConverter CreateEnumToBooleanConverter() =>
        new EnumToBooleanConverter();

    private static IControlTemplate CreateBorderTemplate() =>
        new FuncControlTemplate<ContentControl>((owner, scope) =>
        {
            var border = new Border
            {
                Name = "PART_Border",
                Background = new ImmutableSolidColorBrush(0xFF1A1A1A),
                BorderBrush = new ImmutableSolidColorBrush(0xFF333333),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 4, 6, 4),
                MinWidth = 36,
                MinHeight = 28,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Registering the border in the template's name scope lets lookups of PART_Border by
            // name find it.
            scope.Register("PART_Border", border);

            var presenter = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The template binding keeps the presenter's content in step with the templated
            // owner's Content.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            border.Child = presenter;

            return border;
        });

    private static IDataTemplate CreateDisplayNameTemplate() =>
        new FuncDataTemplate<object>((item, scope) =>
        {
            var textBlock = new TextBlock();
            // The path resolves against the text block's data context, which the template's host
            // sets, not against the item argument directly.
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return textBlock;
        });
}
