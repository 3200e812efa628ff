/*
 * Shows a pitch slider tool and provides two converters that turn a bool into a background brush.
 * The constructor hooks up width-change handling that shows or hides the view model's panel, and
 * publishes the slider and the view through public fields. After initialization, the view model's
 * SelectAll event is routed to select the time display text. The converters give true a subtle
 * theme brush or a fallback color, and give everything else a transparent brush.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using elvezo.Extensions;
using elvezo.Theme.Dialogs;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Controls;
using elvezo.ViewModels.Pages;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;




namespace elvezo.Views.Tools;

public partial class PitchSliderView : GlobalUserControl
{
    /// <summary>
    /// Assigned at the end of each constructor run, so it holds the most recently constructed view.
    /// </summary>
    public static PitchSliderView Instance;
    public BHSlider SliderPitch;
    
    public PitchSliderView()
    {
        InitializeComponent();

        // 关键：在控件初始化完成后，再绑定 ViewModel 的 Action
        this.Initialized += OnInitialized;
        // Only width changes matter: a width under 280, or sampler or trigger mode, hides the
        // panel. For example, a width of 300 with neither mode active makes it visible.
        this.SizeChanged += (s, e) =>
        {
            if (e.WidthChanged)
            {
                var newSize = e.NewSize;
                if (newSize.Width < 280)
                {
                    PitchSliderViewModel.Instance.IsVisiblePanel = false;
                    return;
                }
                var infoStripViewModel = InfoStripViewModel.Instance;
                if (infoStripViewModel != null && (infoStripViewModel.IsSamplerMode ||
                                                   infoStripViewModel.IsTriggerMode))
                {
                    PitchSliderViewModel.Instance.IsVisiblePanel = false;
                    return;
                }
                PitchSliderViewModel.Instance.IsVisiblePanel =true;
                
                
            }
        };
        // Exposes the XAML-named slider through a public field.
        SliderPitch = sliderPitch;
        Instance = this;
        
    }
    /// <summary>
    /// Forces the slider's tooltip closed.
    /// </summary>
    public void CloseToolTip()
    {
        ToolTip.SetIsOpen(this.sliderPitch, false);
    }
    /// <summary>
    /// Expects DataContext to already be a PitchSliderViewModel when Initialized fires.
    /// </summary>
    private void OnInitialized(object sender, EventArgs e)
    {
        // 现在可以安全地绑定事件了
        // 注意：确保 DataContext 已经设置（通常在 XAML 中设置即可）
        var vm=DataContext as PitchSliderViewModel;
        vm.SelectAll += SelectAll_TimeDisplay;   
    }
    
    public void SelectAll_TimeDisplay()
    {
        // Looks the text box up by name on each call, not through a stored field.
        TextBox txtTimeDisplay  = this.FindControl<TextBox>("txtTimeDisplay");
        txtTimeDisplay.SelectAll();
    }
    
    
    
}
#region Converter
/// <summary>
/// True gets the theme resource brush or a fallback; false, null and non-bool values get a
/// transparent brush.
/// </summary>
public class BoolToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isActive && isActive)
        {
            // 尝试从应用程序资源中获取 WindowsFluentDesign 的 SubtleBrush
            // 如果没找到，使用一个默认的中性灰

            // 方案 A：尝试获取 Windows Fluent Design 的 Subtle 背景色
            // 这个资源通常来自于主题库 (WindowsFluentDesign)
            if (Application.Current.Resources.TryGetResource("SubtleFillColorSecondaryBrush", null, out object brush))
            {
                return brush;
            }

            // 方案 B：如果没有 Subtle 资源，退回到一个半透明的中性灰
            return new SolidColorBrush(Color.Parse("#22808080"), 1); // 中性灰 13% 不透明
        }

        return new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Returning UnsetValue leaves the source untouched, so binding back has no effect.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return AvaloniaProperty.UnsetValue;
    }
}

/// <summary>
/// A solid theme brush is rebuilt with alpha 40 of 255, keeping its RGB; a non-solid resource is
/// returned as is.
/// </summary>
public class BoolToBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isActive && isActive)
        {
            if (Application.Current.Resources.TryGetResource("SubtleFillColorSecondaryBrush", null, out var brush))
            {
                if (brush is SolidColorBrush solidBrush)
                {
                    // 可以安全地访问 Color 属性
                    Color baseColor = solidBrush.Color;
                    return new SolidColorBrush(Color.FromArgb(40, baseColor.R, baseColor.G, baseColor.B), 1);
                }
                return brush; // 如果不是 SolidColorBrush，直接返回原资源
            }

            // 退回方案
            return SolidColorBrush.Parse("#08000000");
        }

        return Brushes.Transparent;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Throws, so this converter suits only one-way bindings.
        throw new NotSupportedException();
    }
}


#endregion
