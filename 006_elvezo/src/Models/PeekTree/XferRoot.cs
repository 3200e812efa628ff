/*
 * Keeps the list of transfers newest first. Add wraps a TagModel in an XferItem, records it in the
 * XferStores list of the options and trims the shown list. The two play methods point the results
 * view, grid and main window at the item's sound, using the output file for the target and the
 * original file for the source.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Model.Menu;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.PeekTree;
using elvezo.ViewModels.Tools;
using System.Collections.Generic;
using System.IO;

namespace elvezo.Models.PeekTree;

public class XferRoot : ParentItemBase, IXferRootItem
{
    //Menu Options
    public List<BHMenuItemBase> OptionMenuItems { get; set; }

    public XferRoot()
    {
        Id = "IXferRootItem";
        Title = "IXferRootItem";
        OptionMenuItems = NodeTreeOptionMenuItemProvider.GetXfersOptionMenuItems();
    }

    public void Add(TagModel tagItem)
    {
        // With an output file, the item is titled after it, its tooltip lists the original and
        // output paths on two lines, and the target play button is shown. Otherwise only the
        // original file is used and the button is hidden.
        if (tagItem.outputFilename != null)
        {
            Children.Insert(0, new XferItem
            {
                Title = Path.GetFileNameWithoutExtension(tagItem.outputFilename),
                tagModel = tagItem,
                ToolTip = tagItem.originalFile + "\r\n" + tagItem.outputFilename,
                ShowPlayTargetButton = true,
                FontSize = FontSize
            });
        }
        else
        {
            Children.Insert(0, new XferItem
            {
                Title = Path.GetFileNameWithoutExtension(tagItem.originalFile),
                tagModel = tagItem,
                ToolTip = tagItem.originalFile,
                ShowPlayTargetButton = false,
                FontSize = FontSize
            });
        }

        // XferStores grows by one entry per call and is not trimmed here; only the visible
        // children are limited by MaxShownXfers.
        if (elvezoOptions.Instance.XferStoreOption.XferStores == null)
            elvezoOptions.Instance.XferStoreOption.XferStores = new List<TagModel>();
        elvezoOptions.Instance.XferStoreOption.XferStores.Add(tagItem);

        // A MaxShownXfers value that does not parse as an integer leaves the list untrimmed.
        int number;
        if (int.TryParse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers, out number))
        {
            ResetMaxShownItems(number);
        }
    }

    public void PlayTargetFile(XferItem xferItem)
    {
        var selectedRow = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);
        // The row points at the output file: an output of out/a.wav gives folder out and name
        // a.wav.
        selectedRow.sFolder = Path.GetDirectoryName(xferItem.tagModel.outputFilename);
        selectedRow.sFilename = Path.GetFileName(xferItem.tagModel.outputFilename);

        SoundPlayer.Instance.Stop();
        ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
        MainWindowViewModel.Instance.TabState = TabStateEnum.Peek;
        MainWindowViewModel.Instance.dgdGlobalRowChanged(selectedRow);
        string folder = xferItem.Sound.folder;
        string filename = xferItem.Sound.filename;
        // Sound is switched to the output file only while FillDetailsPanel runs, then restored, so
        // the item keeps describing the source file afterwards.
        xferItem.Sound.folder = selectedRow.sFolder;
        xferItem.Sound.filename = Path.GetFileName(xferItem.tagModel.outputFilename);
        ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);
        xferItem.Sound.folder = folder;
        xferItem.Sound.filename = filename;
    }

    /// <summary>
    /// Any exception is logged and not rethrown, so a failure here leaves the selection changed but
    /// shows no message to the user.
    /// </summary>
    public void PlaySourceFile(XferItem xferItem)
    {
        try
        {
            var selectedRow = CommonTreeDataGridViewModel.Instance.ConvertSoundDataToSelectedRow(xferItem.Sound);

            SoundPlayer.Instance.Stop();
            ResultsViewModel.Instance.SelectedSound = xferItem.Sound;
            MainWindowViewModel.Instance.TabState = TabStateEnum.Peek;
            MainWindowViewModel.Instance.dgdGlobalRowChanged(selectedRow);
            ResultsViewModel.Instance.FillDetailsPanel(xferItem.Sound, true);
        }
        catch (System.Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Play Source File: " + ex.Message);
        }
    }
}
