/*
 * Builds the controls for one folder row in a tree: a folder icon button, a trimmed title and a
 * remove button, all bound to properties of the row's data context. Build_59 returns a new
 * three-column Grid. It resolves the BooleanToOpacity converter once through the given service
 * provider and uses it for two opacity bindings. SVG icons are loaded on each build, with relative
 * asset paths resolved against AssetBaseUri. Build_60 wraps Build_61 in a data template for
 * GroupItem.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using elvezo.Views.Helper;
using elvezo.Models.Helper;
using elvezo.Models.PeekTree;
using elvezo.Loader.PeekTree;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Fonts;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Svg.Skia;

namespace elvezo.Views.PeekTree
{
	public partial class CommonTreeDataGridView : UserControl
	{
		private Dictionary<string, Avalonia.Media.Imaging.Bitmap> folderIcons = new();

		public CommonTreeDataGridView()
		{
			// Loads this control's XAML markup, so the named parts and resources exist only after
			// this call.
			AvaloniaXamlLoader.Load(this);
		}

		private partial class XamlClosure_18
		{
			/// <summary>
			/// Base URI that makes the relative "/Assets/..." paths in LoadSvg resolve inside the
			/// elvezo assembly's resources.
			/// </summary>
			private static readonly Uri AssetBaseUri = new("avares://elvezo/Views/PeekTree/CommonTreeDataGridView.axaml");

			/// <summary>
			/// Creates a new SvgImage for each call, so every built row gets its own image
			/// instances.
			/// </summary>
			private static SvgImage LoadSvg(string path) => new SvgImage { Source = SvgSource.Load(path, AssetBaseUri) };

			public static object Build_59(IServiceProvider serviceProvider)
			{
				// Looked up once per Build_59 call and shared by the folder-icon opacity binding
				// and the title opacity binding.
				var booleanToOpacity = (IValueConverter)new StaticResourceExtension("BooleanToOpacity").ProvideValue(serviceProvider);
				return new global::Avalonia.Controls.Grid
				{
					ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions
					{
						// Auto, star, auto: the icon and remove button keep their natural width,
						// and the title takes what is left.
						new global::Avalonia.Controls.ColumnDefinition{Width=new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)},
						new global::Avalonia.Controls.ColumnDefinition{Width=new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)},
						new global::Avalonia.Controls.ColumnDefinition{Width=new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)}
					},
					Margin = new global::Avalonia.Thickness(0d, 0d, 16d, 0d),
					Children =
					{
						new global::Avalonia.Controls.Grid
						{
							// This Grid sets no Grid.Column, so it sits in column 0.
							[!global::Avalonia.Visual.OpacityProperty] = new Binding("HasSubFolders"){ConverterParameter = "0.75",Converter = booleanToOpacity},
							Children =
							{
								new global::Avalonia.Controls.Button
								{
									// Opacity compounds down the tree. The icon images at 0.6
									// inside this button at 0.75 render at about 0.45, further
									// scaled by the parent grid's converted opacity.
									Width=22d,Height=22d,BorderBrush=new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215),Padding=new global::Avalonia.Thickness(0d, 0d, 2d, 0d),
									Classes = { "img" },
									Opacity = 0.75d,
									[!global::Avalonia.Controls.Button.CommandProperty] = new Binding("FirstCommand"),
									Focusable = false,
									Background=new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215),
									[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("IsShowHide"),
									Content = new global::Avalonia.Controls.Grid
									{
										Children =
										{
											new global::Avalonia.Controls.Grid
											{
												// The leading "!" negates the bound boolean. Exactly
												// one icon shows at a time: when expanded, only the
												// open-folder image; when collapsed, HasSubFolders
												// picks BHFolder (true) or BHFolderEmpty (false).
												[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("!IsExpanded"),
												Children =
												{
													new global::Avalonia.Controls.Image
													{
														Width=22d,Height=22d,Opacity = 0.6d,
														[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("HasSubFolders"),
														Source = LoadSvg("/Assets/BHFolder.svg"),
													},
													new global::Avalonia.Controls.Image
													{
														Width=22d,Height=22d,Opacity = 0.6d,
														[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("!HasSubFolders"),
														Source = LoadSvg("/Assets/BHFolderEmpty.svg"),
													}
												}
											},
											new global::Avalonia.Controls.Image
											{
												Width=22d,Height=22d,Opacity = 0.6d,
												[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("IsExpanded"),
												Source = LoadSvg("/Assets/BHFolderOpen.svg"),
											}
										}
									}
								}
							}
						},
						new global::Avalonia.Controls.TextBlock
						{
							// The star column and the CharacterEllipsis trimming keep a long title
							// from pushing the remove button off the row. The tooltip shows the
							// item's Id rather than its title.
							[!global::Avalonia.Controls.TextBlock.TextProperty] = new Binding("Title"),
							[global::Avalonia.Controls.Grid.ColumnProperty] = 1,
							[!global::Avalonia.Controls.TextBlock.FontSizeProperty] = new Binding("FontSize"),
							[!global::Avalonia.Controls.ToolTip.TipProperty] = new Binding("Id"),
							[!global::Avalonia.Visual.OpacityProperty] = new Binding("IsEnabledText"){Converter = booleanToOpacity},
							Margin = new global::Avalonia.Thickness(4d, 0d, 4d, 0d),
							TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
							VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
						},
						new global::Avalonia.Controls.Grid
						{
							// The remove button needs both conditions: this grid shows only when
							// IsRootFolder is true, and the button inside shows only when
							// IsMouseOver is true.
							[global::Avalonia.Controls.Grid.ColumnProperty] = 2,
							Margin = new global::Avalonia.Thickness(0d, 0d, 2d, 0d),
							[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("IsRootFolder"),
							Children =
							{
								new global::Avalonia.Controls.Button
								{
									// Focusable is false, so clicking this button does not take
									// keyboard focus.
									Width=18d,Height=18d,
									Classes = { "img" },
									Focusable = false,
									Opacity = 0.6d,
									[!global::Avalonia.Visual.IsVisibleProperty] = new Binding("IsMouseOver"),
									VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
									HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
									BorderBrush=new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215),Padding=new global::Avalonia.Thickness(0d, 0d, 0d, 0d),
									Content = new global::Avalonia.Controls.Image { Source = LoadSvg("/Assets/BHDeleteXBlue.svg") },
									[!global::Avalonia.Controls.Button.CommandProperty] = new Binding("RemoveCommand"),
									[global::Avalonia.Controls.ToolTip.TipProperty] = "Remove 'Root Folder' from Import",
									Background=new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215)
								}
							}
						}
					}
				};
			}

			public static object Build_60(IServiceProvider serviceProvider)
			{
				// Both template arguments are ignored. Each control is built by Build_61 with the
				// service provider captured here, not the one active when the template is applied.
				return new FuncDataTemplate<global::elvezo.Models.PeekTree.GroupItem>((_, _) => (Control)Build_61(serviceProvider));
			}
		}
	}
}
