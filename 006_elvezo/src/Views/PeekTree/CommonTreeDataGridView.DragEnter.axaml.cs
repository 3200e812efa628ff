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

   /// <summary>
   /// Drag-enter handler for one entry: clears every earlier marker, then lights at most one drop
   /// marker on the entry under the pointer, chosen by the payload kind and by which part of the
   /// entry (top border, bottom border or body) was entered.
   /// </summary>
   private void OnDragEnter(object sender, DragEventArgs e) {
      // Cleared before any check so a refused or unmatched drag never leaves an old marker
      // showing.
      PeekTreeViewModel.Instance.Collections.ClearGreenLines();

      // Drags without a bound entry, or started in the waveform view, are refused with no drop
      // effect.
      if (e.Source is not Control sourceControl || sourceControl.DataContext == null || MainWindowViewModel.Instance.IsDnDFromWaveform) {
         e.DragEffects = DragDropEffects.None;
         return;
      };

      // Dropped files can land only between files, never highlight a folder.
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

         // A text payload that cannot be read leaves the default drop effect and shows no marker.
         if (data == null) { return; }

         // The text prefix names the drag source; payloads matching no prefix show no marker.
         if (data.StartsWith("ResultsList---")) {
            if (sourceControl.DataContext is CollectionFolderItem cf01) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True - 01");
                  cf01.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (cf01.Owner.Children.IndexOf(cf01) == 0) {
                     Utils.DeepLogWrite($"CFile - BorderTop - True - 02");
                     cf01.IsVisibleTopBorder = true;
                  }
               } else {
                  // Entering the folder body rather than a border highlights the whole folder as
                  // the drop target.
                  cf01.IsVisibleMainBorder = true;
               }
            }

            if (sourceControl.DataContext is CollectionFileItem cfl01) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFile - BorderBottom - True - 03");
                  cfl01.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop" && cfl01.Owner.Children.IndexOf(cfl01) == 0) {
                  Utils.DeepLogWrite($"CFile - BorderTop - True - 04");
                  cfl01.IsVisibleTopBorder = true;
               }
            }
         } else if (data.StartsWith("CFolder-")) {
            if (sourceControl.DataContext is CollectionFolderItem cf06) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True - 05");
                  cf06.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (cf06.Owner.Children.IndexOf(cf06) == 0) {
                     Utils.DeepLogWrite($"CFolder - BorderTop - True - 06");
                     cf06.IsVisibleTopBorder = true;
                  }
               } else {
                  cf06.IsVisibleMainBorder = true;
               }
            }

            // A folder dragged over a file gets no line, so a folder can never be placed among
            // files.
            if (sourceControl.DataContext is CollectionFileItem cfl06) {
               cfl06.IsVisibleBottomBorder = false;
               cfl06.IsVisibleTopBorder = false;
            }
         } else if (data.StartsWith("CFile-")) {
            if (sourceControl.DataContext is CollectionFolderItem cf08) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFolder - BorderBottom - True -07");
                  cf08.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop") {
                  if (cf08.Owner.Children.IndexOf(cf08) == 0) {
                     Utils.DeepLogWrite($"CFolder - BorderTop - True - 08");
                     cf08.IsVisibleTopBorder = true;
                  }
               } else {
                  cf08.IsVisibleMainBorder = true;
               }
            }

            if (sourceControl.DataContext is CollectionFileItem cfl08) {
               if (sourceControl is Border bb && bb.Name == "borderBottom") {
                  Utils.DeepLogWrite($"CFile - BorderBottom - True - 09");
                  cfl08.IsVisibleBottomBorder = true;
               } else if (sourceControl is Border bt && bt.Name == "borderTop" && cfl08.Owner.Children.IndexOf(cfl08) == 0) {
                  Utils.DeepLogWrite($"CFile - BorderTop - True - 10");
                  cfl08.IsVisibleTopBorder = true;
               }
            }
         }
      }
   }
}
