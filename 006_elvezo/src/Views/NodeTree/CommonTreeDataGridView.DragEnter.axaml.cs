/*
 * Decides, while something is dragged over the node tree, which drop indicator to show on the item
 * under the pointer, and turns a storage item's URI into a path string. OnDragEnter first calls
 * ClearGreenLines, then refuses drags that have no Control source or come from the waveform, and
 * resolves the item through FindEffectiveDataContext. File drops and text drops take separate
 * branches, and text payloads are told apart by their prefixes "ResultsList---", "CFolder-" and
 * "CFile-". The Name of the Border that raised the event picks the bottom, top or main indicator
 * flag. GetStorageItemPath is static and does not depend on the drag state.
 */
#define ENABLE_LOGGING
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezo.Controls;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.NodeTree;
using elvezo.ViewModels;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using OpenFileDialog = Avalonia.Controls.OpenFileDialog;
using SaveFileDialog = Avalonia.Controls.SaveFileDialog;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
    private void OnDragEnter(
    object? sender,
    DragEventArgs e)
    {
        // This call comes before every early return, so it runs on each drag enter, including
        // drags that are then refused.
        NodeTreeViewModel.Instance.Collections.ClearGreenLines();
        // A source that is not a Control, or a drag flagged as coming from the waveform, gets
        // DragDropEffects.None and sets no indicator.
        if ((e.Source as Control) is not { } source || MainWindowViewModel.Instance.IsDnDFromWaveform)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // A null context is refused the same way as a missing source.
        object ctx = FindEffectiveDataContext(source);
        if (ctx == null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // If the data holds both files and text, only this file branch runs because the text check
        // sits in the else.
        if (e.Data.Contains(DataFormats.Files))
        {
            if (ctx is CollectionFileItem cfileItem)
            {
                // A source that is not a Border gives null here, so it matches neither edge name
                // and sets nothing.
                if ((source as Border)?.Name == "borderBottom")
                {
                    Utils.DeepLogWrite("CFile - BorderBottom - True");
                    cfileItem.IsVisibleBottomBorder = true;
                    return;
                }
                else if ((source as Border)?.Name == "borderTop")
                {
                    // The top edge is shown only for the first child. Any other index sets
                    // nothing, and so does -1 when the item is not among its owner's children.
                    int index = cfileItem.Owner.Children.IndexOf(cfileItem);
                    if (index == 0)
                    {
                        Utils.DeepLogWrite("CFile - BorderTop - True");
                        cfileItem.IsVisibleTopBorder = true;
                        return;
                    }
                }
            }
        }
        else
        if (e.Data.Contains(DataFormats.Text))
        {
            // When there is no text, the method returns without setting DragEffects and without
            // showing any indicator.
            string? draggedText = e.Data.GetText();
            if (draggedText == null)
            {
                return;
            }

            // The prefixes are tested in this order. Text with any other prefix falls through and
            // leaves every indicator cleared.
            if (draggedText.StartsWith("ResultsList---"))
            {
                if (ctx is CollectionFolderItem cfolderItem)
                {
                    if ((source as Border)?.Name == "borderBottom")
                    {
                        Utils.DeepLogWrite("CFolder - BorderBottom - True - 01");
                        cfolderItem.IsVisibleBottomBorder = true;
                    }
                    else if ((source as Border)?.Name == "borderTop")
                    {
                        int index = cfolderItem.Owner.Children.IndexOf(cfolderItem);
                        if (index == 0)
                        {
                            Utils.DeepLogWrite("CFile - BorderTop - True - 02");
                            cfolderItem.IsVisibleTopBorder = true;
                        }
                    }
                    else
                    {
                        // A Border that is neither edge, or a source that is not a Border at all,
                        // ends here and lights the folder's main border.
                        cfolderItem.IsVisibleMainBorder = true;
                    }
                }

                // A file item only gets edge indicators. A pointer over its body sets no flag.
                if (ctx is CollectionFileItem cfileItem)
                {
                    if ((source as Border)?.Name == "borderBottom")
                    {
                        Utils.DeepLogWrite("CFile - BorderBottom - True - 03");
                        cfileItem.IsVisibleBottomBorder = true;
                        return;
                    }
                    else if ((source as Border)?.Name == "borderTop")
                    {
                        int index = cfileItem.Owner.Children.IndexOf(cfileItem);
                        if (index == 0)
                        {
                            Utils.DeepLogWrite("CFile - BorderTop - True - 04");
                            cfileItem.IsVisibleTopBorder = true;
                            return;
                        }
                    }
                }
            }
            else
            if (draggedText.StartsWith("CFolder-"))
            {
                if (ctx is CollectionFolderItem cfolderItem)
                {
                    if ((source as Border)?.Name == "borderBottom")
                    {
                        Utils.DeepLogWrite("CFolder - BorderBottom - True - 05");
                        cfolderItem.IsVisibleBottomBorder = true;
                    }
                    else if ((source as Border)?.Name == "borderTop")
                    {
                        int index = cfolderItem.Owner.Children.IndexOf(cfolderItem);
                        if (index == 0)
                        {
                            Utils.DeepLogWrite("CFolder - BorderTop - True - 06");
                            cfolderItem.IsVisibleTopBorder = true;
                        }
                    }
                    else
                    {
                        cfolderItem.IsVisibleMainBorder = true;
                    }
                }

                // When a folder is dragged over a file item, both of the file's edge flags are
                // turned off rather than one being shown.
                if (ctx is CollectionFileItem cfileItem)
                {
                    cfileItem.IsVisibleBottomBorder = false;
                    cfileItem.IsVisibleTopBorder = false;
                    return;
                }
            }
            else
            if (draggedText.StartsWith("CFile-"))
            {
                if (ctx is CollectionFolderItem cfolderItem)
                {
                    if ((source as Border)?.Name == "borderBottom")
                    {
                        Utils.DeepLogWrite("CFolder - BorderBottom - True -07");
                        cfolderItem.IsVisibleBottomBorder = true;
                    }
                    else if ((source as Border)?.Name == "borderTop")
                    {
                        int index = cfolderItem.Owner.Children.IndexOf(cfolderItem);
                        if (index == 0)
                        {
                            Utils.DeepLogWrite("CFolder - BorderTop - True - 08");
                            cfolderItem.IsVisibleTopBorder = true;
                        }
                    }
                    else
                    {
                        cfolderItem.IsVisibleMainBorder = true;
                    }
                }

                if (ctx is CollectionFileItem cfileItem)
                {
                    if ((source as Border)?.Name == "borderBottom")
                    {
                        Utils.DeepLogWrite("CFile - BorderBottom - True - 09");
                        cfileItem.IsVisibleBottomBorder = true;
                        return;
                    }
                    else if ((source as Border)?.Name == "borderTop")
                    {
                        // This top-edge branch has no return, unlike the others, but nothing
                        // follows it, so the result is the same.
                        int index = cfileItem.Owner.Children.IndexOf(cfileItem);
                        if (index == 0)
                        {
                            Utils.DeepLogWrite("CFile - BorderTop - True - 10");
                            cfileItem.IsVisibleTopBorder = true;
                        }
                    }
                }
            }
        }

    }

    internal static string GetStorageItemPath(IStorageItem item)
    {
        string path = Utils.UnescapeDataString(item.Path.AbsolutePath);
        if (item.Path.HostNameType != UriHostNameType.Basic)
        {
            path = item.Path.LocalPath;
        }

        return path;
    }
}
