using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using elvezo.Theme.UI.Controls;
using elvezo.ViewModels.Tools;
using System;
using System.Globalization;

namespace elvezo.Views.Tools
{
    public partial class PitchSliderView : GlobalUserControl
    {
        public static PitchSliderView Instance = null;

        public BHSlider SliderPitch = null;

        public PitchSliderView()
        {
            InitializeComponent();
            Initialized += OnInitialized;
            SizeChanged += (s, e) =>
            {
                if (e.WidthChanged)
                {
                    // Below 280 wide the panel hides whatever the mode. At 280 or more, visibility
                    // follows the sampler and trigger flags. Height-only changes never touch it.
                    if (e.NewSize.Width < 280)
                    {
                        PitchSliderViewModel.Instance.IsVisiblePanel = false;
                    }
                    else
                    {
                        // If the strip view model is missing, neither flag counts, so a wide panel
                        // is shown.
                        var stripVM = InfoStripViewModel.Instance;

                        // Si es algún tipo de Sampler O es Trigger, se oculta el deslizador.
                        bool shouldHide = stripVM?.IsSamplerMode == true || (stripVM?.IsTriggerMode ?? false);

                        PitchSliderViewModel.Instance.IsVisiblePanel = !shouldHide;
                    }
                }
            };

            // Must follow InitializeComponent, which fills the named slider field.
            SliderPitch = sliderPitch;

            // Each new view replaces the previous static instance.
            Instance = this;
        }

        public void CloseToolTip()
        {
            ToolTip.SetIsOpen(sliderPitch, false);
        }

        private void OnInitialized(object sender, EventArgs e)
        {
            PitchSliderViewModel vm = DataContext as PitchSliderViewModel;
            // DataContext must already be a PitchSliderViewModel when Initialized fires.
            vm.SelectAll += SelectAll_TimeDisplay;
        }

        public void SelectAll_TimeDisplay()
        {
            this.FindControl<TextBox>("txtTimeDisplay").SelectAll();
        }

        /// <summary>
        /// The mode menu's items: semitones, percent or sample rate, as the view model's mode (null, true, false).
        /// </summary>
        private void OnPitchModeClicked(object sender, RoutedEventArgs e)
        {
            PitchSliderViewModel.Instance.IsPitchSliderMode = ((sender as MenuItem)?.Tag as string) switch
            {
                "Semi" => null,
                "Pct" => true,
                _ => false
            };
        }

        private void OnRoundRobinClicked(object sender, RoutedEventArgs e)
        {
            // Llamamos a la función de ciclo
            InfoStripViewModel.Instance?.CycleRoundRobinMode();
        }
    }


    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a true bool, null included, gives transparent.
            if (value is bool isOverlap && isOverlap)
            {
                // This converter returns the theme brush as found; BoolToBackgroundConverter dims
                // it.
                if (Avalonia.Application.Current.Resources.TryGetResource("SubtleFillColorSecondaryBrush", null, out var color))
                {
                    return color;
                }
                return new SolidColorBrush(Color.Parse("#22808080"));
            }
            return new SolidColorBrush(Colors.Transparent);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Avalonia.AvaloniaProperty.UnsetValue;
    }

    public class BoolToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isOverlapped && isOverlapped)
            {
                object bgBrushResource;

                // 1. Intentamos obtener el recurso de la clave estándar de FluentAvalonia/Avalonia.Fluent
                // "SubtleFillColorSecondaryBrush" suele ser el color de fondo de los botones sutiles/de hover.
                if (Avalonia.Application.Current.Resources.TryGetResource("SubtleFillColorSecondaryBrush", null, out bgBrushResource))
                {
                    // Si el recurso es un SolidColorBrush, clonamos su color pero con Alpha 40
                    // para lograr un efecto tenue, adaptable al tema.
                    if (bgBrushResource is SolidColorBrush solidBg)
                    {
                        Color baseColor = solidBg.Color;

                        // Alpha 40 of 255 is about 16% opacity, keeping the theme's RGB.
                        return new SolidColorBrush(Color.FromArgb(40, baseColor.R, baseColor.G, baseColor.B));
                    }

                    // Non-solid brushes come back unchanged, at full strength.
                    return bgBrushResource;
                }

                // 2. Fallback (por si se usa un tema personalizado donde esta clave se llama distinto):
                // Negro casi transparente.
                return SolidColorBrush.Parse("#08000000");
            }

            // Estado normal: Transparente para que herede el fondo de la ventana.
            return Brushes.Transparent;
        }

        /// <summary>
        /// One-way only: a two-way binding that writes back throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
