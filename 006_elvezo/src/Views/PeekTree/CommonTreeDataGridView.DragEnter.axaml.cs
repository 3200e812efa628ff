/*
 * When a drag enters a row of the collection tree grid, clears the existing indicators and then
 * turns on one border flag on the hovered file or folder item. The hovered control's DataContext
 * selects the item. The control's name, "borderBottom", "borderTop" or neither, selects which flag
 * is set. Dropped files are told apart from text payloads by data format, and text payloads by
 * their prefix: "ResultsList---", "CFolder-" or "CFile-". Drags flagged as coming from the
 * waveform are refused.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.PeekTree;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using System;
using System.Linq;
using CollectionFolderItem = elvezo.Models.NodeTree.CollectionFolderItem;
using CollectionFileItem = elvezo.Models.NodeTree.CollectionFileItem;

namespace elvezo.Views.PeekTree;

public partial class CommonTreeDataGridView : UserControl {

   private void OnDragEnter(object sender, DragEventArgs e) {
      // This runs before any check, so it also happens when the drag is refused just below.
      PeekTreeViewModel.Instance.Collections.ClearGreenLines();

      // A control with no DataContext has no item to mark. Setting DragEffects to None reports
      // that no drop is possible here.
      if (e.Source is not Control sourceControl || sourceControl.DataContext == null || MainWindowViewModel.Instance.IsDnDFromWaveform) {
         e.DragEffects = DragDropEffects.None;
         return;
      };

      // For files dragged in, only file items get a border. Hovering a folder item marks nothing
      // in this branch.
      if (e.Data.Contains(DataFormats.Files)) {
         if (sourceControl.DataContext is CollectionFileItem fp) {
            if (sourceControl is Border bb && bb.Name == "borderBottom") {
               Utils.DeepLogWrite($"CFile - BorderBottom - True");
               fp.IsVisibleBottomBorder = true;
            } else if (sourceControl is Border bt && bt.Name == "borderTop" && fp.Owner.Children.IndexOf(fp) == 0) {
               Utils.DeepLogWrite($"CFile - BorderTop - True");
               fp.IsVisibleTopBorder = true;
            }
         }
      } else if (e.Data.Contains(DataFormats.Text)) {
         string data = e.Data.GetText();

         // If GetText returns null, nothing is marked and DragEffects is left as it was.
         if (data == null) { return; }

         // For a results-list payload, a folder can show its bottom border, its top border (first
         // child only) or its main border. A file can show only its bottom or top border.
         if (data.StartsWith("ResultsList---")) {
            if (sourceControl.DataContext is CollectionFolderItem folderItem) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True - 01");
                  folderItem.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (folderItem.Owner.Children.IndexOf(folderItem) == 0) {
                     Utils.DeepLogWrite($"CFile - BorderTop - True - 02");
                     folderItem.IsVisibleTopBorder = true;
                  }
               } else {
                  // The hovered control is inside the folder row but is neither named border, so
                  // the whole folder is highlighted.
                  folderItem.IsVisibleMainBorder = true;
               }
            }

            if (sourceControl.DataContext is CollectionFileItem fileItem) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFile - BorderBottom - True - 03");
                  fileItem.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop" && fileItem.Owner.Children.IndexOf(fileItem) == 0) {
                  Utils.DeepLogWrite($"CFile - BorderTop - True - 04");
                  fileItem.IsVisibleTopBorder = true;
               }
            }
         } else if (data.StartsWith("CFolder-")) {
            if (sourceControl.DataContext is CollectionFolderItem folderItem) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True - 05");
                  folderItem.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (folderItem.Owner.Children.IndexOf(folderItem) == 0) {
                     Utils.DeepLogWrite($"CFolder - BorderTop - True - 06");
                     folderItem.IsVisibleTopBorder = true;
                  }
               } else {
                  folderItem.IsVisibleMainBorder = true;
               }
            }

            // Hovering a file item during a folder drag only switches its top and bottom borders
            // off. It never turns them on.
            if (sourceControl.DataContext is CollectionFileItem fileItem) {
               fileItem.IsVisibleBottomBorder = false;
               fileItem.IsVisibleTopBorder = false;
            }
         } else if (data.StartsWith("CFile-")) {
            if (sourceControl.DataContext is CollectionFolderItem folderItem) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True -07");
                  folderItem.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (folderItem.Owner.Children.IndexOf(folderItem) == 0) {
                     Utils.DeepLogWrite($"CFolder - BorderTop - True - 08");
                     folderItem.IsVisibleTopBorder = true;
                  }
               } else {
                  folderItem.IsVisibleMainBorder = true;
               }
            }

            if (sourceControl.DataContext is CollectionFileItem fileItem) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFile - BorderBottom - True - 09");
                  fileItem.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop" && fileItem.Owner.Children.IndexOf(fileItem) == 0) {
                  Utils.DeepLogWrite($"CFile - BorderTop - True - 10");
                  fileItem.IsVisibleTopBorder = true;
               }
            }
         }
      }
   }
}
