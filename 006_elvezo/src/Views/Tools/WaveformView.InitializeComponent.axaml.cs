/*
 * Builds the waveform view's whole visual tree in code, and takes apart the disposable parts of
 * that tree when disposed. InitializeComponent first adds resources and styles whose templates and
 * setters apply to elements by class. It then makes a root grid with a center waveform grid in
 * column 1 and drag bars in columns 0 and 2, and stacks markers, overlays, labels and button lists
 * inside the waveform grid. Nearly every element takes its size, margin, visibility or content
 * from a DataContext property, and pointer and key events reach DataContext commands through
 * behaviors that AddCommandTrigger attaches. Every named element is registered in one name scope,
 * which is attached to the control and completed at the end. Dispose gathers Waveform,
 * RectCloudProgress and the disposable leaves under the first Grid found below the control, and
 * disposes each one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using elvezo.WPFSoundVisualizationLib;
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FluentAvalonia.UI.Controls;
using Avalonia.Utilities;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Data.Core;
using elvezo.Model;
using Avalonia.VisualTree;
using elvezo.Model.Menu;
using Avalonia.Skia;
using SkiaSharp;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Xaml.Interactivity;
using Avalonia.Xaml.Interactions.Core;

namespace elvezo.Views.Tools
{
    public partial class WaveformView : UserControl
    {
        Size waveformSize;
        Size waveformCloudSize;
        Points points;

        public System.Action StartPlayTimer;
        public System.Action StopPlayTimer;
        private IList<Line> lineHideList = new List<Line>();

        public int pixelWidth = -1;

        // The named parts the other pieces of this view use, filled by InitializeComponent.
        private Grid grdWaveform;
        private Border btnDND;
        private Border btnDNDLeft;
        private Border btnDNDRight;
        private WaveformTimeline Waveform;
        private Rectangle RectCloudProgress;

        /// <summary>
        /// Disposes every disposable child, plus Waveform and RectCloudProgress. With disposing
        /// false nothing is released.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposing) return;
            List<IDisposable> dList = new List<IDisposable>();
            // Type patterns are false for null, so a field InitializeComponent has not yet set
            // adds nothing to the list.
            if (Waveform is IDisposable waveformDisposable)
                dList.Add(waveformDisposable);
            if (RectCloudProgress is IDisposable rectDisposable)
                dList.Add(rectDisposable);
            // Only the first Grid found below this control is walked. Panels are searched, not
            // disposed themselves; only their non-panel children are collected.
            foreach (var subItem in this.FindDescendantOfType<Grid>()?.Children ?? Enumerable.Empty<Control>())
            {
                if (subItem is Panel pnl)
                {
                    ProcessChild(pnl);
                    // Recurses so that disposables nested at any depth of panels are still
                    // reached.
                    void ProcessChild(Panel pnlProcess) //Also process child panel in case its complex
                    {
                        foreach (var subPanelItem in pnlProcess.Children)
                        {
                            if (subPanelItem is Panel subPanel)
                            {
                                ProcessChild(subPanel);
                            }
                            else if (subPanelItem is IDisposable d)
                            {
                                dList.Add(d);
                            }
                        }
                    }
                }
                else if (subItem is IDisposable d)
                {
                    dList.Add(d);
                }
            }

            // Failures are collected rather than thrown at once, so one failing Dispose does not
            // stop the rest from being disposed.
            IList<Exception> exceptions = new List<Exception>();
            foreach (var item in dList)
            {
                try
                {
                    item.Dispose();
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }
            // Rethrown together only after every item has had its Dispose attempt.
            if (exceptions.Any())
            {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Styles are added before the elements are built. The name scope is attached and completed
        /// only after every Register call, because a completed scope takes no more registrations.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            AddCommandTrigger(this, "PointerEntered", "pointerEnter");
            AddCommandTrigger(this, "KeyDown", "keyDown");

            Resources["LabelMarkerYellowFillBrush"] = CreateLabelMarkerYellowFillBrush();
            Resources["SolidLabelMarkerYellow"] = Color.FromUInt32(0xFFE6E6BA);

            // Styles
            Styles.Add(new Style(x => x.OfType<Border>().Class("drag"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x01FFFFFF)) }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("drag").Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x10FFFFFF)) }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("dragYellow"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF313740)),
                    new Setter(Layoutable.WidthProperty, new Binding("CenterDnDWidth")),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(Layoutable.MarginProperty, new Binding("CenterDnDMargin"))
                }
            });

            var dragYellowHoverBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative)
            };
            dragYellowHoverBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0x8F313740), 0));
            dragYellowHoverBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0x6F313740), 0.1));
            dragYellowHoverBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0x4F313740), 0.2));
            dragYellowHoverBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0x2F313740), 0.4));
            dragYellowHoverBrush.GradientStops.Add(new GradientStop(Color.FromUInt32(0x0F313740), 1));
            Styles.Add(new Style(x => x.OfType<Border>().Class("dragYellow").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, dragYellowHoverBrush),
                    new Setter(Layoutable.WidthProperty, new Binding("CenterDnDMaxWidth")),
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(Layoutable.MarginProperty, new Binding("CenterDnDMarginOver"))
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("playhead"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreatePlayheadTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("MarkerStart"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMarkerStartTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("MarkerEnd"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMarkerEndTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Label>().Class("MarkerTrigger"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMarkerTriggerTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Label>().Class("MarkerInYellow"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMarkerInYellowTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Label>().Class("MarkerOutYellow"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMarkerOutYellowTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("ChannelBtn"))
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateChannelButtonTemplate()) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("SaveBtn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xEEF7DA9B)),
                    new Setter(TemplatedControl.TemplateProperty, CreateSaveButtonTemplate())
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("SaveBtn").Class(":pointerover").Template().OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xDDF8DC69)) }
            });
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("EditBtn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemAccentColor")),
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(TemplatedControl.TemplateProperty, CreateEditButtonTemplate())
                }
            });
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("EditBtn").Class(":pointerover"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.5) }
            });

            // Root layout
            var rootGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            Content = rootGrid;

            grdWaveform = new Grid { Name = "grdWaveform", Focusable = false };
            nameScope.Register("grdWaveform", grdWaveform);
            grdWaveform.Classes.Add("removeDel");
            Grid.SetColumn(grdWaveform, 1);
            grdWaveform.Bind(StyledElement.DataContextProperty, new Binding());
            grdWaveform.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorQuarternaryBrush"));
            grdWaveform.Bind(InputElement.CursorProperty, new Binding("grdWaveformCursor") { Mode = BindingMode.TwoWay });
            grdWaveform.Bind(Visual.OpacityProperty, new Binding("grdWFOpacity"));
            grdWaveform.DataTemplates.Add(CreateSwitchMenuItemTemplate());
            grdWaveform.DataTemplates.Add(CreateMenuItemTemplate());
            grdWaveform.DataTemplates.Add(CreateMenuSeparatorTemplate());
            grdWaveform.DataTemplates.Add(CreateMenuSubItemTemplate());
            AddCommandTrigger(grdWaveform, "PointerPressed", "grdWaveform_MouseLeftButtonDown", grdWaveform);
            AddCommandTrigger(grdWaveform, "PointerReleased", "grdWaveform_MouseLeftButtonUp", grdWaveform);
            AddCommandTrigger(grdWaveform, "PointerMoved", "grdWaveform_MouseMove", grdWaveform);
            AddCommandTrigger(grdWaveform, "PointerWheelChanged", "grdWaveform_MouseWheelChanged");

            var contextFlyout = new FAMenuFlyout
            {
                Placement = PlacementMode.Right,
                ShowMode = FlyoutShowMode.Standard
            };
            contextFlyout.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding("DataContext.ContextMenu") { Source = grdWaveform });
            contextFlyout.Opened += GrdWaveform_MenuOpened;
            contextFlyout.Closed += GrdWaveform_MenuClosed;
            grdWaveform.ContextFlyout = contextFlyout;
            rootGrid.Children.Add(grdWaveform);

            var waveformtimeline = new WaveformTimeline { Name = "waveformtimeline", Margin = new Thickness(0) };
            Waveform = waveformtimeline;
            nameScope.Register("waveformtimeline", waveformtimeline);
            waveformtimeline.Bind(Layoutable.WidthProperty, ParentGridBinding("Bounds.Width"));
            waveformtimeline.Bind(Layoutable.HeightProperty, ParentGridBinding("Bounds.Height"));
            waveformtimeline.Bind(Visual.IsVisibleProperty, new Binding("IsWaveformVisible"));
            grdWaveform.Children.Add(waveformtimeline);

            var rectCloudProgress = new Rectangle
            {
                Name = "rectCloudProgress",
                Fill = new ImmutableSolidColorBrush(0xFF161D26),
                Margin = new Thickness(0, 20, 0, -1.001),
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            nameScope.Register("rectCloudProgress", rectCloudProgress);
            RectCloudProgress = rectCloudProgress;
            rectCloudProgress.Bind(Layoutable.WidthProperty, new Binding("RectCloudProgressWidth"));
            rectCloudProgress.Bind(Visual.IsVisibleProperty, new Binding("IsRectCloudProgressVisible"));
            grdWaveform.Children.Add(rectCloudProgress);

            // Playhead
            var playHeadBorder = new Border { BoxShadow = BoxShadows.Parse("1 1 0 0 #FF0A0D12") };
            var mrkPlayHead = new Button
            {
                Name = "mrkPlayHead",
                Content = "",
                Width = 1.534,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Focusable = false
            };
            mrkPlayHead.Classes.Add("playhead");
            nameScope.Register("mrkPlayHead", mrkPlayHead);
            mrkPlayHead.Bind(Layoutable.HeightProperty, ParentGridBinding("Bounds.Height"));
            mrkPlayHead.Bind(Layoutable.MarginProperty, new Binding("mrkPlayHeadMargin"));
            mrkPlayHead.Bind(TemplatedControl.BackgroundProperty, new Binding("PlayHeadColorBrush"));
            mrkPlayHead.Bind(Visual.IsVisibleProperty, new Binding("mrkPlayHeadVisible"));
            playHeadBorder.Child = mrkPlayHead;
            grdWaveform.Children.Add(playHeadBorder);

            // Start / end markers
            var mrkStart = new Button
            {
                Name = "mrkStart",
                Content = "",
                VerticalAlignment = VerticalAlignment.Top,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false,
                ZIndex = 10,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            nameScope.Register("mrkStart", mrkStart);
            mrkStart.Classes.Add("MarkerStart");
            mrkStart.Bind(Layoutable.MarginProperty, new Binding("mrkStartMargin"));
            mrkStart.Bind(Visual.IsVisibleProperty, new Binding("IsmrkStartVisible"));
            grdWaveform.Children.Add(mrkStart);

            var mrkEnd = new Button
            {
                Name = "mrkEnd",
                Content = "",
                ZIndex = 10,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Top,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false
            };
            nameScope.Register("mrkEnd", mrkEnd);
            mrkEnd.Classes.Add("MarkerEnd");
            mrkEnd.Bind(Layoutable.MarginProperty, new Binding("mrkEndMargin"));
            mrkEnd.Bind(Visual.IsVisibleProperty, new Binding("IsmrkEndVisible"));
            grdWaveform.Children.Add(mrkEnd);

            // Yellow in / out markers
            var mrkInYellow = new Label
            {
                Name = "mrkInYellow",
                Content = "",
                Width = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false,
                Foreground = new ImmutableSolidColorBrush(0xFFDBF1B1),
                ZIndex = 10,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            nameScope.Register("mrkInYellow", mrkInYellow);
            mrkInYellow.Classes.Add("MarkerInYellow");
            mrkInYellow.Bind(Layoutable.MarginProperty, new Binding("mrkInYellowMargin"));
            mrkInYellow.Bind(Visual.IsVisibleProperty, new Binding("mrkInYellowVisible"));
            AddCommandTrigger(mrkInYellow, "PointerPressed", "mrkInYellow_MouseLeftButtonDown", mrkInYellow);
            grdWaveform.Children.Add(mrkInYellow);

            var mrkOutYellow = new Label
            {
                Name = "mrkOutYellow",
                Content = "",
                Width = 17,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false,
                Foreground = new ImmutableSolidColorBrush(0xFFDBF1B1),
                ZIndex = 10,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            nameScope.Register("mrkOutYellow", mrkOutYellow);
            mrkOutYellow.Classes.Add("MarkerOutYellow");
            mrkOutYellow.Bind(Layoutable.MarginProperty, new Binding("mrkOutYellowMargin"));
            mrkOutYellow.Bind(Visual.IsVisibleProperty, new Binding("mrkOutYellowVisible"));
            AddCommandTrigger(mrkOutYellow, "PointerPressed", "mrkOutYellow_MouseLeftButtonDown", mrkOutYellow);
            grdWaveform.Children.Add(mrkOutYellow);

            // Trigger marker
            var mrkTrigger = new Label
            {
                Name = "mrkTrigger",
                Content = "",
                Width = 30,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Focusable = false
            };
            nameScope.Register("mrkTrigger", mrkTrigger);
            mrkTrigger.Classes.Add("MarkerTrigger");
            mrkTrigger.Bind(Layoutable.MarginProperty, new Binding("mrkTriggerMargin"));
            mrkTrigger.Bind(Visual.IsVisibleProperty, new Binding("mrkTriggerVisible"));
            ToolTip.SetTip(mrkTrigger, "Click to Drag Trigger Point");
            AddCommandTrigger(mrkTrigger, "PointerPressed", "mrkTrigger_MouseLeftButtonDown", mrkTrigger);
            AddCommandTrigger(mrkTrigger, "PointerReleased", "mrkTrigger_MouseLeftButtonUp", mrkTrigger);
            grdWaveform.Children.Add(mrkTrigger);

            // MIDI playhead
            var mrkMidiPlayhead = new Label
            {
                Name = "mrkMidiPlayhead",
                Content = "",
                Width = 3,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Focusable = false,
                Opacity = 0.7
            };
            nameScope.Register("mrkMidiPlayhead", mrkMidiPlayhead);
            mrkMidiPlayhead.Bind(Layoutable.HeightProperty, new Binding("mrkMidiPlayheadHeight"));
            mrkMidiPlayhead.Bind(Layoutable.MarginProperty, new Binding("mrkMidiPlayheadMargin"));
            mrkMidiPlayhead.Bind(Visual.IsVisibleProperty, new Binding("mrkMidiPlayheadVisible"));
            mrkMidiPlayhead.Bind(TemplatedControl.BackgroundProperty, new Binding("mrkMidiPlayheadColor"));
            ToolTip.SetTip(mrkMidiPlayhead, "MIDI Note Playhead (Active Notes)");
            grdWaveform.Children.Add(mrkMidiPlayhead);

            // Playback region markers
            var mrkIn = new Label
            {
                Name = "mrkIn",
                Width = 10.833,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false
            };
            nameScope.Register("mrkIn", mrkIn);
            mrkIn.Bind(Layoutable.MarginProperty, new Binding("mrkInMargin"));
            mrkIn.Bind(Visual.IsVisibleProperty, new Binding("mrkInVisible"));
            ToolTip.SetTip(mrkIn, "Click+Drag to move Playback Region (Alt+Click to Remove)");
            AddCommandTrigger(mrkIn, "PointerPressed", "mrkIn_MouseLeftButtonDown", mrkIn);
            grdWaveform.Children.Add(mrkIn);

            var mrkOut = new Label
            {
                Name = "mrkOut",
                Width = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                Focusable = false
            };
            nameScope.Register("mrkOut", mrkOut);
            mrkOut.Bind(Layoutable.MarginProperty, new Binding("mrkOutMargin"));
            mrkOut.Bind(Visual.IsVisibleProperty, new Binding("mrkOutVisible"));
            ToolTip.SetTip(mrkOut, "Click+Drag to move Playback Region (Alt+Click to Remove)");
            AddCommandTrigger(mrkOut, "PointerPressed", "mrkOut_MouseLeftButtonDown", mrkOut);
            grdWaveform.Children.Add(mrkOut);

            // Selection overlays
            var selectionCanvas = new Canvas { Background = null };

            var selectionHighlight = new Border
            {
                Name = "selectionHighlight",
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2)
            };
            nameScope.Register("selectionHighlight", selectionHighlight);
            selectionHighlight.Bind(Visual.IsVisibleProperty, new Binding("selectionHighlightVisible"));
            selectionHighlight.Bind(Canvas.LeftProperty, new Binding("SelectionHighlightLeft"));
            selectionHighlight.Bind(Canvas.TopProperty, new Binding("SelectionHighlightTop"));
            selectionHighlight.Bind(Layoutable.MarginProperty, new Binding("selectionHighlightMargin"));
            selectionHighlight.Bind(Visual.OpacityProperty, new Binding("selectionHighlightOpacity"));
            selectionHighlight.Bind(Border.BackgroundProperty, new Binding("selectionHighlightBackground"));
            selectionHighlight.Bind(Layoutable.WidthProperty, new Binding("selectionHighlightWidth"));
            selectionHighlight.Bind(Layoutable.HeightProperty, new Binding("selectionHighlightHeight"));
            selectionCanvas.Children.Add(selectionHighlight);

            var selectionBox = new Border
            {
                Name = "selectionBox",
                CornerRadius = new CornerRadius(8),
                BorderBrush = new ImmutableSolidColorBrush(0xFF948A98),
                BorderThickness = new Thickness(2)
            };
            nameScope.Register("selectionBox", selectionBox);
            selectionBox.Bind(Visual.IsVisibleProperty, new Binding("selectionBoxVisible"));
            selectionBox.Bind(Canvas.LeftProperty, new Binding("SelectionBoxLeft"));
            selectionBox.Bind(Canvas.TopProperty, new Binding("SelectionBoxTop"));
            selectionBox.Bind(Layoutable.MarginProperty, new Binding("selectionBoxMargin"));
            selectionBox.Bind(Layoutable.WidthProperty, new Binding("selectionBoxWidth"));
            selectionBox.Bind(Layoutable.HeightProperty, new Binding("selectionBoxHeight"));
            selectionCanvas.Children.Add(selectionBox);

            var selectionRange = new Border
            {
                Name = "selectionRange",
                CornerRadius = new CornerRadius(8),
                BorderBrush = new ImmutableSolidColorBrush(0xFFD4D5BD),
                BorderThickness = new Thickness(2)
            };
            nameScope.Register("selectionRange", selectionRange);
            selectionRange.Bind(Visual.IsVisibleProperty, new Binding("selectionRangeVisible"));
            selectionRange.Bind(Canvas.LeftProperty, new Binding("SelectionRangeLeft"));
            selectionRange.Bind(Canvas.TopProperty, new Binding("SelectionRangeTop"));
            selectionRange.Bind(Visual.OpacityProperty, new Binding("selectionRangeOpacity"));
            selectionRange.Bind(Layoutable.MarginProperty, new Binding("selectionRangeMargin"));
            selectionRange.Bind(Layoutable.WidthProperty, new Binding("selectionRangeWidth"));
            selectionRange.Bind(Layoutable.HeightProperty, new Binding("selectionRangeHeight"));
            selectionCanvas.Children.Add(selectionRange);
            grdWaveform.Children.Add(selectionCanvas);

            // Info labels
            var lblWaveForm = new Label
            {
                Name = "lblWaveForm",
                Foreground = new ImmutableSolidColorBrush(0xFFA9B490),
                FontSize = 16,
                Opacity = 0.8,
                FontFamily = new FontFamily("Verdana"),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            nameScope.Register("lblWaveForm", lblWaveForm);
            lblWaveForm.Bind(ContentControl.ContentProperty, new Binding("WaveformInfo"));
            lblWaveForm.Bind(Visual.IsVisibleProperty, new Binding("bShowWaveformInfo"));
            grdWaveform.Children.Add(lblWaveForm);

            var searchTimeLabel = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                FontSize = 11,
                Margin = new Thickness(0, 18, 8, 0)
            };
            searchTimeLabel.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            searchTimeLabel.Bind(ContentControl.ContentProperty, new Binding("SearchTimeInfo"));
            grdWaveform.Children.Add(searchTimeLabel);

            // Layered file icon
            var strataButton = new Button
            {
                Content = new Image
                {
                    Source = new SvgImage { Source = SvgSource.Load("avares://elvezo/Assets/CPM/BHStrata.svg", null) }
                },
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Cursor = new Cursor(StandardCursorType.Arrow),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                OpacityMask = new ImmutableSolidColorBrush(0xFFF90000),
                Margin = new Thickness(10),
                Width = 32,
                Height = 32,
                Opacity = 0.9,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            strataButton.Classes.Add("img");
            ToolTip.SetTip(strataButton, "STRATA File: Explode in REAPER Project");
            strataButton.Bind(Button.CommandProperty, new Binding("OpenReaperProjectCommand"));
            strataButton.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleStrataIcon"));
            grdWaveform.Children.Add(strataButton);

            // Center drag and drop bar
            var dragButtonGrid = new Grid();
            dragButtonGrid.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleDragButton"));
            btnDND = new Border
            {
                Name = "btnDND",
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderBrush = new ImmutableSolidColorBrush(0xFF454743),
                BorderThickness = new Thickness(0)
            };
            nameScope.Register("btnDND", btnDND);
            btnDND.Bind(Visual.IsVisibleProperty, DragDropButtonPlaceBinding("center"));
            btnDND.Classes.Add("dragYellow");
            btnDND.Bind(Layoutable.VerticalAlignmentProperty, new Binding("CenterDnDVerticalAlignment"));
            ToolTip.SetTip(btnDND, GetDragDropToolTip());
            btnDND.Bind(Border.CornerRadiusProperty, new Binding("CenterDnDCornerRadius"));
            dragButtonGrid.Children.Add(btnDND);
            grdWaveform.Children.Add(dragButtonGrid);

            // Extract channel buttons
            var extractChanBtnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                ZIndex = 15
            };
            extractChanBtnPanel.Bind(Layoutable.VerticalAlignmentProperty, new Binding("extractChanBtnPanelAlignment"));
            extractChanBtnPanel.Bind(Visual.IsVisibleProperty, new Binding("bShowExtractChanBtns") { Mode = BindingMode.TwoWay });
            var extractChanBtnItems = new ItemsControl { Height = 24 };
            extractChanBtnItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("extractChanBtns"));
            extractChanBtnItems.Bind(Layoutable.MarginProperty, new Binding("extractChanBtnPanelMargin"));
            extractChanBtnItems.ItemsPanel = CreateExtractChanBtnsPanel();
            extractChanBtnItems.ItemTemplate = CreateExtractChanBtnTemplate();
            extractChanBtnPanel.Children.Add(extractChanBtnItems);
            grdWaveform.Children.Add(extractChanBtnPanel);

            // Edit and save buttons
            var editSavePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                ZIndex = 15
            };
            editSavePanel.Bind(Layoutable.VerticalAlignmentProperty, new Binding("extractChanBtnPanelAlignment"));
            var editBtnItems = new ItemsControl();
            editBtnItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("editBtns"));
            editBtnItems.Bind(Layoutable.MarginProperty, new Binding("editBtnPanelMargin"));
            editBtnItems.Bind(Visual.IsVisibleProperty, new Binding("bShowEditBtns"));
            editBtnItems.ItemsPanel = CreateEditBtnsPanel();
            editBtnItems.ItemTemplate = CreateEditBtnTemplate();
            editSavePanel.Children.Add(editBtnItems);
            var saveBtnItems = new ItemsControl();
            saveBtnItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("saveBtns"));
            saveBtnItems.Bind(Layoutable.MarginProperty, new Binding("saveBtnPanelMargin"));
            saveBtnItems.Bind(Visual.IsVisibleProperty, new Binding("bShowSaveBtns"));
            saveBtnItems.ItemsPanel = CreateSaveBtnsPanel();
            saveBtnItems.ItemTemplate = CreateSaveBtnTemplate();
            editSavePanel.Children.Add(saveBtnItems);
            grdWaveform.Children.Add(editSavePanel);

            // Extracted channels
            var extractedChansPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            extractedChansPanel.Bind(Visual.IsVisibleProperty, new Binding("bShowExtractChans"));
            var extractedChanItems = new ItemsControl();
            extractedChanItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("extractedChans"));
            extractedChanItems.ItemsPanel = CreateExtractedChansPanel();
            extractedChanItems.ItemTemplate = CreateExtractedChanTemplate();
            extractedChansPanel.Children.Add(extractedChanItems);
            grdWaveform.Children.Add(extractedChansPanel);

            // Waveform and region length texts
            var waveformLabel = new TextBlock
            {
                FontSize = 16,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            waveformLabel.Bind(TextBlock.TextProperty, new Binding("WaveformLabel"));
            waveformLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
            grdWaveform.Children.Add(waveformLabel);

            var regionLengthLabel = new TextBlock
            {
                FontSize = 12,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            regionLengthLabel.Bind(TextBlock.TextProperty, new Binding("RegionLengthLabel"));
            regionLengthLabel.Bind(Layoutable.MarginProperty, new Binding("RegionLengthMargin"));
            regionLengthLabel.Bind(Visual.IsVisibleProperty, new Binding("RegionLengthLabelVisible"));
            grdWaveform.Children.Add(regionLengthLabel);

            // Side drag and drop bars
            btnDNDLeft = new Border
            {
                Name = "btnDNDLeft",
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Width = 30
            };
            nameScope.Register("btnDNDLeft", btnDNDLeft);
            Grid.SetColumn(btnDNDLeft, 0);
            btnDNDLeft.Bind(Visual.IsVisibleProperty, DragDropButtonPlaceBinding("left"));
            btnDNDLeft.Classes.Add("drag");
            btnDNDLeft.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ContentDialogBorderBrush"));
            ToolTip.SetTip(btnDNDLeft, GetDragDropToolTip());
            rootGrid.Children.Add(btnDNDLeft);

            btnDNDRight = new Border
            {
                Name = "btnDNDRight",
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Width = 30
            };
            nameScope.Register("btnDNDRight", btnDNDRight);
            Grid.SetColumn(btnDNDRight, 2);
            btnDNDRight.Bind(Visual.IsVisibleProperty, DragDropButtonPlaceBinding("right"));
            btnDNDRight.Classes.Add("drag");
            btnDNDRight.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ContentDialogBorderBrush"));
            ToolTip.SetTip(btnDNDRight, GetDragDropToolTip());
            rootGrid.Children.Add(btnDNDRight);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Hooks an event to a command named by a binding path, resolved against the control's
        /// DataContext. The handler receives the event args because PassEventArgsToCommand is set.
        /// With no sourceObject the trigger listens on the control it is attached to.
        /// </summary>
        private static void AddCommandTrigger(Control control, string eventName, string commandPath, object sourceObject = null)
        {
            var trigger = new EventTriggerBehavior { EventName = eventName };
            // When sourceObject is given, the trigger listens on that object rather than on the
            // control it is attached to; every named-element call here passes the control itself.
            if (sourceObject != null)
                trigger.SourceObject = sourceObject;
            var action = new InvokeCommandAction { PassEventArgsToCommand = true };
            // The command is looked up by path in the control's DataContext only when the binding
            // resolves. A path the DataContext lacks leaves the action without a command.
            action.Bind(InvokeCommandAction.CommandProperty, new Binding(commandPath));
            trigger.Actions.Add(action);
            Interaction.GetBehaviors(control).Add(trigger);
        }

        /// <summary>
        /// Binds to the nearest Grid ancestor, so the element's size follows the waveform grid it
        /// sits in.
        /// </summary>
        private static Binding ParentGridBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid) }
            };
        }

        private Binding DragDropButtonPlaceBinding(string place)
        {
            // The center, left and right drag bars each bind to the same DragDropButtonPlace value
            // and pass their own place as the converter parameter. This lets the converter decide
            // each bar's visibility separately from the one shared setting.
            return new Binding("DragDropButtonPlace")
            {
                Converter = FindDragDropButtonPlaceConverter(),
                ConverterParameter = place
            };
        }

        /// <summary>
        /// Looks in this control's resources first, then the application's. If neither has it, this
        /// returns null and the binding runs without a converter.
        /// </summary>
        private IValueConverter FindDragDropButtonPlaceConverter()
        {
            // The null-conditional call yields null when there is no current Application, and the
            // == true test turns that into false, so the method falls through to return null.
            if (this.TryFindResource("DragDropButtonPlaceConverter", out var converter)
                || Application.Current?.TryFindResource("DragDropButtonPlaceConverter", out converter) == true)
                return converter as IValueConverter;
            return null;
        }

        /// <summary>
        /// Only Windows and macOS get a tooltip; on any other OS this returns null and no tooltip
        /// is shown.
        /// </summary>
        private static string GetDragDropToolTip()
        {
            if (OperatingSystem.IsWindows())
                return "DnD Bar (Drags the selected Results List files. or hold CTRL and it will drag the files checked in the Taglist)";
            if (OperatingSystem.IsMacOS())
                return "DnD Bar: (Drags the selected Results List files or current selected region OR if you hold Option+DRAG it will drag the files currently checked in the Taglist.";
            return null;
        }
    }
}
