/*
 * The Xfers node of the navigation tree. Add puts each transfer at the top of the list and also
 * appends it to the persisted XferStores option. PlayTargetFile and PlaySourceFile load an item's
 * output file or source file into the details view, the waveform and the player.
 */
using System;
using System.Collections.Generic;
using IO = System.IO;
using System.IO;
using System.Reactive;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.NodeTree.XferTree;
using elvezo.ViewModels.Tools;
using ReactiveUI;


namespace elvezo.Models.NodeTree;

#nullable enable
public class XferRoot : ParentItemBase, IXferRootItem
{
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public XferRoot() : base()
    {
        
        this.Id = "IXferRootItem";
        this.Title = "IXferRootItem";
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetXfersOptionMenuItems();
        OptionMenuItems.Add(new BHMenuSeparator());
        OptionMenuItems.Add(new BHMenuItem(){Text = "Remove 'Xfers' Node", Command = ReactiveCommand.Create(() =>
        {
            NodeTreeViewModel.Instance.HideNodeTreeItem("Xfers");
        })});
    }

    /// <summary>
    /// With an output file, the item is titled after that file and can play the target. Without
    /// one, it is titled after the source and the target button is hidden. For example, source
    /// "C:\in\rain.wav" with output "C:\out\rain_out.wav" gives the title "rain_out".
    /// </summary>
    public void Add(TagModel tagItem)
    {
        if (tagItem.outputFilename != null)
        {   
            Children.Insert(0, new XferItem() { Title = IO.Path.GetFileNameWithoutExtension(tagItem.outputFilename), tagModel = tagItem,
            ToolTip = $"{tagItem.sFullPath}\r\n{tagItem.outputFilename}", ShowPlayTargetButton = true, FontSize = FontSize });
        }
        else // nothing done
        {
            Children.Insert(0, new XferItem() { Title = IO.Path.GetFileNameWithoutExtension(tagItem.sFullPath), tagModel = tagItem, 
                ToolTip = tagItem.sFullPath, ShowPlayTargetButton = false, FontSize = FontSize});
        }

        // The store list is created on first use. It grows oldest first while the tree shows
        // newest first, and it is only appended to here.
        if(elvezoOptions.Instance.XferStoreOption.XferStores == null)
        {
            elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
        }
        elvezoOptions.Instance.XferStoreOption.XferStores.Add(tagItem);

        if(int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers, out var max))
        {
            ResetMaxShownItems(max);
        }
    }

    public void PlayTargetFile(XferItem xferItem)
    {
        var targetFile = xferItem.tagModel.outputFilename;
        // The target is played only if the output file exists on disk.
        if (string.IsNullOrEmpty(targetFile) == false && File.Exists(targetFile))
        {
            // The row built from the source sound is repointed at the target file and marked
            // unsplit with no split sounds, so the grid and player treat the target as a single
            // plain file.
            var curr = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);
            curr.sFolder = Path.GetDirectoryName(targetFile);
            curr.filename = Path.GetFileName(targetFile);
            curr.is_split = -1;
            curr.SplitSounds.Clear();
            SoundPlayer.Instance.Stop();
            ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
            MainWindowViewModel.Instance.TabState = Model.Enum.TabStateEnum.DETAILS;
            MainWindowViewModel.Instance.dgdGlobalRowChanged(curr);
            // Sound.folder and filename are switched to the target only while the details panel is
            // filled, then restored, so Sound keeps describing the source for later source
            // playback.
            var tmpFolder = xferItem.Sound.folder;
            var tmpFilename = xferItem.Sound.filename;
            xferItem.Sound.folder = curr.sFolder;
            xferItem.Sound.filename = Path.GetFileName(targetFile);
            ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);
            xferItem.Sound.folder = tmpFolder;
            xferItem.Sound.filename = tmpFilename;
        }
        else
        {
            // When the target is missing, playback stops and the waveform shows a message instead.
            SoundPlayer.Instance.Stop();
            Utils.ClearWaveform();            
            Utils.SetWaveformLabel("Xfer Target File Missing");
        }
    }

    public void PlaySourceFile(XferItem xferItem)
    {
        // The same steps as target playback, without repointing. Any exception is swallowed, so a
        // failure ends the sequence silently.
        try
        {
            var curr = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);
            SoundPlayer.Instance.Stop();
            ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
            MainWindowViewModel.Instance.TabState = Model.Enum.TabStateEnum.DETAILS;
            MainWindowViewModel.Instance.dgdGlobalRowChanged(curr);
            ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);
        }
        catch 
        {
        }
    }
}
