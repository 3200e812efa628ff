/*
 * Code-behind for a panel that lists metadata chunk text in a tree with one group per chunk ID. On
 * initialization it passes its own methods to the MetadataViewModel as delegates, so the view
 * model drives the tree. ResetTagsInTree hides and empties every group. AddTagsInTree appends one
 * row per tag to the group matching the chunk ID. ShowNoChunkFoundTip then sets the tip label from
 * whether any group became visible. Rows only accumulate until the next reset, and resizing
 * adjusts the widths of rows that already exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using System;
using elvezo.ViewModels.Tools;
using elvezo.Model;
using ReactiveUI;
using FluentAvalonia.UI.Media;

namespace elvezo.Views.Tools
{
    public partial class MetadataView : UserControl
    {
        /// <summary>
        /// Width at the last applied resize. Changes are measured against this value rather than
        /// the previous Bounds event, so small steps add up until together they pass 5 pixels.
        /// </summary>
        private double oldViewWidth;
        public MetadataView()
        {
            InitializeComponent();
            this.Initialized += OnInitialized;
            this.PropertyChanged += OnPropertyChanged;

            // Before layout Bounds is empty, so this starts at 0 and the first real layout counts
            // as a large change.
            oldViewWidth = this.Bounds.Width;
        }

        private void OnInitialized(object sender, EventArgs e)
        {
            // The null-forgiving cast relies on DataContext already being a MetadataViewModel when
            // Initialized fires; otherwise the assignment on the next line throws.
            var vm = (DataContext as MetadataViewModel)!;
            vm.AddTagsInTree = AddTagsInTree;
            vm.ResetTagsInTree = ResetTagsInTree;
            vm.GetView = GetView;
            vm.GetSelectedItemText = GetSelectedItemText;
            vm.ShowNoChunkFoundTip = ShowNoChunkFoundTip;
            vm.SetTipLabel = SetTipLabel;
            treeMetaData.PointerMoved += OnTreeMetaDataPointerMoved;
            treeMetaData.PointerExited += OnTreeMetaDataPointerExited;
        }

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            try
            {
                if (e.Property == Visual.BoundsProperty)
                {
                    double newViewWidth = this.Bounds.Width;
                    double changedValue = newViewWidth - oldViewWidth;
                    // Example: a width of 400 that moves to 403 is ignored, and a later move to
                    // 407 gives a change of 7, which is applied and becomes the new baseline.
                    if (Math.Abs(changedValue) > 5)
                    {
                        oldViewWidth = this.Bounds.Width;
                        // The tree keeps a 20 pixel margin inside the view.
                        treeMetaData.Width = this.Bounds.Width - 20;
                        // Each row's TextBlocks are shifted by the width change rather than
                        // recomputed, which keeps the per-indent reduction set in AddTagsInTree.
                        // Any exception in this walk ends the resize silently.
                        foreach (TreeViewItem itemMain in treeMetaData.Items)
                        {
                            foreach (TreeViewItem itemChunk in itemMain.Items)
                            {
                                if (itemChunk.Header is StackPanel pnl)
                                {
                                    foreach (TextBlock txt in pnl.Children)
                                        txt.Width += changedValue;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        public UserControl GetView()
        {
            return this;
        }

        /// <summary>
        /// Returns the first TextBlock's text of the selected row. If a group item is selected,
        /// whose header is not a StackPanel, it joins the first text of each of its rows, each
        /// followed by a newline. With no selection it returns an empty string.
        /// </summary>
        public string GetSelectedItemText()
        {
            string strText = "";
            if (treeMetaData.SelectedItem is TreeViewItem item)
            {
                if (item.Header is StackPanel pnl)
                {
                    if (pnl.Children != null)
                    {
                        if (pnl.Children[0] is TextBlock txt)
                            strText = txt.Text;
                    }
                }
                else
                {
                    foreach (TreeViewItem itemChunk in item.Items)
                    {
                        if (itemChunk.Header is StackPanel pnl1)
                        {
                            TextBlock txt = (TextBlock)pnl1.Children[0];
                            strText += txt.Text + "\n";
                        }
                    }
                }
            }
            return strText;
        }

        /// <summary>
        /// Always returns 0; the value carries no status.
        /// </summary>
        public int SetTipLabel(string text)
        {
            lblTip.Text = text;
            TextBlock.SetTextWrapping(lblTip, TextWrapping.Wrap);
            return 0;
        }

        /// <summary>
        /// Clears the tip as soon as any group is visible and shows "No Chunks Found" only when all
        /// are hidden. Visibility comes from AddTagsInTree, so the result reflects adds made before
        /// this call.
        /// </summary>
        public int ShowNoChunkFoundTip()
        {
            foreach (TreeViewItem item in treeMetaData.Items)
            {
                if (item.IsVisible)
                {
                    lblTip.Text = "";
                    return 0;
                }
            }
            lblTip.Text = "No Chunks Found";
            return 0;
        }

        /// <summary>
        /// strParams holds the chunk ID, a header label and the chunk text, in that order. Fewer
        /// than three elements throw inside the try, so the method returns 0 and adds nothing.
        /// </summary>
        public int AddTagsInTree(string[] strParams)
        {
            int functionReturnValue = 0;
            try
            {
                string strID = strParams[0];
                string strHeader = strParams[1];
                string strChunkText = strParams[2];

                strChunkText = strChunkText.Replace("; Text Encoding: ISO88591", "");
                // A tag whose header and text are both blank produces no row.
                if (strHeader.Trim().Equals("") && strChunkText.Trim().Equals(""))
                    return functionReturnValue;

                // ixml and axml text keeps its leading whitespace because it is measured below as
                // indentation.
                if (strID is not "ixml" and not "axml")
                    strChunkText = strChunkText.Replace("; Text Encoding: ISO88591", "").Trim();

                treeMetaData.Width = this.Bounds.Width - 20;

                // Text that is empty or exactly "0" is skipped. Untrimmed ixml or axml text with
                // surrounding spaces does not match here.
                if (strChunkText == "" || strChunkText == "0")
                    return functionReturnValue;

                TreeViewItem tvi = new TreeViewItem
                {
                    Padding = new Thickness(0),
                    MinHeight = 16,
                };
                StackPanel pnl = new StackPanel
                {
                    Background = Brushes.Transparent
                };
                TextBlock txt = new TextBlock
                {
                    Background = Brushes.Transparent
                };
                pnl.Children.Add(txt);

                int indents = 0;
                if (strID == "ixml" || strID == "axml")
                {
                    txt.Text = strChunkText;
                    // Example: eight leading spaces before "<" give 8 / 4 = 2 indents. Text with
                    // no "<" gives -1 / 4, which truncates to 0.
                    indents = txt.Text.IndexOf("<") / 4;
                    txt.Text = txt.Text.Trim();
                }
                else
                    txt.Text = strHeader + ": " + strChunkText;

                txt.Foreground = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MetadataDefaultColor));

                treeMetaData.HorizontalAlignment = HorizontalAlignment.Left;
                pnl.HorizontalAlignment = HorizontalAlignment.Left;
                // Example: with a Bounds width of 500 and 2 indents, the text width is 500 - 80 -
                // 40 = 380 and the left margin is 35; with no indent it is 420 wide with a margin
                // of -5.
                txt.Width = this.Bounds.Width - 80 - (indents * 20);
                txt.TextWrapping = TextWrapping.Wrap;
                ToolTip.SetTip(pnl, txt.Text);
                txt.Padding = new Thickness(0);
                txt.FontSize = 12;
                txt.Margin = new Thickness(((20 * indents) - 5), 0, 0, 0);
                tvi.Header = pnl;

                // IDs are compared case-sensitively. An ID that matches no branch still builds a
                // row, but the row is added to no group and is dropped.
                if (strID.Equals("bext"))
                {
                    treeBext.IsVisible = true;
                    treeBext.Items.Add(tvi);
                }
                else if (strID.Equals("nmix"))
                {
                    treeNmix.IsVisible = true;
                    treeNmix.Items.Add(tvi);
                }
                else if (strID.Equals("smed"))
                {
                    treeSMED.IsVisible = true;
                    // The chunk text is replaced by a fixed placeholder drawn in the special
                    // color. The tooltip is reset after the chain, so it shows the placeholder
                    // too.
                    txt.Text = "(Soundminer v4 Encrypted)";
                    txt.Foreground = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MetadataSpecialColor));
                    treeSMED.Items.Add(tvi);
                }
                else if (strID.Equals("sndm"))
                {
                    treeSNDM.IsVisible = true;
                    treeSNDM.Items.Add(tvi);
                }
                else if (strID.Equals("id32"))
                {
                    treeID3v2.IsVisible = true;
                    treeID3v2.Items.Add(tvi);
                }
                else if (strID.Equals("id3"))
                {
                    treeID3v1.IsVisible = true;
                    treeID3v1.Items.Add(tvi);
                }
                else if (strID.Equals("list"))
                {
                    treeLIST.IsVisible = true;
                    treeLIST.Items.Add(tvi);
                }
                else if (strID.Equals("ixml"))
                {
                    treeIXML.IsVisible = true;
                    treeIXML.Items.Add(tvi);
                }
                else if (strID.Equals("axml"))
                {
                    treeAXML.IsVisible = true;
                    treeAXML.Items.Add(tvi);
                }
                else if (strID.Equals("nmen"))
                {
                    treeNmen.IsVisible = true;
                    txt.Text = "(Netmix Encrypted)";
                    txt.Foreground = new SolidColorBrush(Color2.FromUInt(GeneralDataService.MetadataSpecialColor));
                    treeNmen.Items.Add(tvi);
                }
                else if (strID.Equals("cue"))
                {
                    treeCUE.IsVisible = true;
                    treeCUE.Items.Add(tvi);
                }
                else if (strID.Equals("acid"))
                {
                    treeACID.IsVisible = true;
                    treeACID.Items.Add(tvi);
                }

                // fmt matches none of the IDs in the chain above, so this separate check acts as
                // one more branch.
                if (strID.Equals("fmt"))
                {
                    treeFMT.IsVisible = true;
                    treeFMT.Items.Add(tvi);
                }

                // Setting the tooltip again here makes it match any placeholder text substituted
                // in the chain.
                ToolTip.SetTip(pnl, txt.Text);
                txt.Width = this.Bounds.Width - 80 - (indents * 20);
                txt.Padding = new Thickness(0, 0, 0, 0);
                txt.FontSize = 12;
                TextBlock.SetTextWrapping(txt, TextWrapping.Wrap);
                txt.Margin = new Thickness(((20 * indents) - 5), 0, 0, 0);

                tvi.Header = pnl;

                return functionReturnValue;
            }
            catch
            {
                return functionReturnValue;
            }
        }

        /// <summary>
        /// Each group is hidden and emptied. The tip label changes only for a multiple selection;
        /// otherwise it keeps its text until ShowNoChunkFoundTip or SetTipLabel runs. Always
        /// returns 0.
        /// </summary>
        public int ResetTagsInTree(bool isMultiSelected)
        {
            int functionReturnValue = 0;
            treeMetaData.Background = Brushes.Transparent;

            foreach (TreeViewItem item in treeMetaData.Items)
            {
                item.IsVisible = false;
                item.Items.Clear();
            }

            if (isMultiSelected)
                lblTip.Text = "Multiple Records Selected";

            return functionReturnValue;
        }

        private void OnTreeMetaDataPointerMoved(object sender, PointerEventArgs e)
        {

        }

        private void OnTreeMetaDataPointerExited(object sender, PointerEventArgs e)
        {

        }
    }
}
