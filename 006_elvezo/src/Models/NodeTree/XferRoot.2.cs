/*
 * Keeps the Xfers list in the node tree, newest first, and plays either side of a transfer. Add
 * turns a TagModel into an XferItem at the top, appends the tag to the XferStores option list and
 * trims the shown list. The items' play commands call PlayTargetFile or PlaySourceFile. Both stop
 * the player, select the sound, switch the main window to the audio metadata tab and fill the
 * details panel.
 */
using DynamicData;
using System;
using System.Collections.Generic;
using System.IO;
using ReactiveUI;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Models.Options;
using Avalonia.Controls;
using elvezo.ViewModels.Menus;
using elvezo.Model.Menu;
using System.Reactive.Linq;
using elvezo.ViewModels;
using DynamicData.Aggregation;
using elvezo.Services;
using System.Linq.Expressions;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;

namespace elvezo.Models.NodeTree
{
    public class XferRoot : ParentItemBase, IXferRootItem
    {
        public XferRoot()
        {
            Id = "IXferRootItem";
            Title = "IXferRootItem";

            OptionMenuItems = NodeTreeOptionMenuItemProvider.GetXfersOptionMenuItems();
            OptionMenuItems.Add(new BHMenuSeparator());
            OptionMenuItems.Add(new BHMenuItem()
            {
                Text = "Remove 'Xfers' Node",
                Command = ReactiveCommand.Create(() =>
                {
                   NodeTreeViewModel.Instance.HideNodeTreeItem("Xfers");
                })
            });
        }

        public List<BHMenuItemBase> OptionMenuItems { get; set; }


        /// <summary>
        /// A tag with an outputFilename gets its title from that name, a two-line tooltip of source
        /// and output path, and a visible play-target button. For example, an output of
        /// out/door.wav gives the title "door". Otherwise title and tooltip come from sFullPath,
        /// and the button is hidden.
        /// </summary>
        public void Add(TagModel tagItem)
        {
            bool isShowPlayTargetButton;

            if (tagItem.outputFilename != null)
            {
                isShowPlayTargetButton = true;

                Children.Insert(0, new XferItem()
                {
                    Title = Path.GetFileNameWithoutExtension(tagItem.outputFilename),
                    tagModel = tagItem,
                    ToolTip = tagItem.sFullPath + "\r\n" + tagItem.outputFilename,
                    ShowPlayTargetButton = isShowPlayTargetButton,
                    FontSize = FontSize
                });
            }
            else
            {
                isShowPlayTargetButton= false;

                Children.Insert(0, new XferItem()
                {
                    Title = Path.GetFileNameWithoutExtension(tagItem.sFullPath), 
                    tagModel = tagItem,
                    ToolTip = tagItem.sFullPath,
                    ShowPlayTargetButton = isShowPlayTargetButton,
                    FontSize = FontSize
                });
            }

            // The stored list is created on first use. Every added tag is appended, whatever the
            // display limit below.
            if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
            {
                elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
            }
            elvezoOptions.Instance.XferStoreOption.XferStores.Add(tagItem);

            int maxTags;
            if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers, out maxTags))
            {
                ResetMaxShownItems(maxTags);
            }
        }

        public void PlayTargetFile(XferItem xferItem)
        {
            // The selected row's folder and filename are redirected to the output file, so
            // dgdGlobalRowChanged receives the target rather than the source.
            SoundViewModel newSelectedSoundRow = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);
            newSelectedSoundRow.sFolder = Path.GetDirectoryName(xferItem.tagModel.outputFilename);
            newSelectedSoundRow.filename = Path.GetFileName(xferItem.tagModel.outputFilename);

            SoundPlayer.Instance.Stop();

            ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
            MainWindowViewModel.Instance.TabState = Model.Enum.TabStateEnum.AudioMetadata;
            MainWindowViewModel.Instance.dgdGlobalRowChanged(newSelectedSoundRow);

            // Sound is pointed at the output file only while FillDetailsPanel runs, so the panel
            // shows the target. Its folder and filename are then put back, leaving the item's
            // Sound describing the source for later calls.
            string oldSoundFolder = xferItem.Sound.folder;
            string oldSoundFilename = xferItem.Sound.filename;

            xferItem.Sound.folder = newSelectedSoundRow.sFolder;
            xferItem.Sound.filename = Path.GetFileName(xferItem.tagModel.outputFilename);

            ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);

            xferItem.Sound.folder = oldSoundFolder;
            xferItem.Sound.filename = oldSoundFilename;
        }

        public void PlaySourceFile(XferItem xferItem)
        {
            // Any failure during playback setup is traced and passed on to the caller.
            try
            {
                // Same sequence as PlayTargetFile, but the row and Sound keep pointing at the
                // source file.
                SoundViewModel newSelectedSoundRow = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);

                SoundPlayer.Instance.Stop();

                ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
                MainWindowViewModel.Instance.TabState = Model.Enum.TabStateEnum.AudioMetadata;
                MainWindowViewModel.Instance.dgdGlobalRowChanged(newSelectedSoundRow);

                ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("PlaySourceFile failed: " + ex);
                throw;
            }
        }

    }
}
