/*
 * Supplies a TreeDataGrid template column whose cells choose their display and rename templates
 * from the run-time type of each row's model, not from one fixed template. CreateCell records the
 * row model and gives each TemplateCell two getter delegates. When the grid realizes a cell, it
 * calls these getters with the cell control. They map the model type to a resource key, look the
 * template up in the control's resources once, and cache it per key. The display getter also
 * stores the cell control on root and many item models, and raises F2 on the cell after a short
 * delay when a newly created group, import, collection or folder is first shown, so renaming
 * starts at once.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using elvezo.Models.NodeTree;
using elvezo.ViewModels.Tools;
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Timers;
using ReactiveUI;

namespace elvezo.ViewModels.NodeTree
{
    /// <summary>
    /// One instance serves every cell of its column, so the template caches and _model are shared
    /// by all rows.
    /// </summary>
    public class MyTemplateColumn<TModel> : TemplateColumn<TModel>
    {
        // TreeDataGridCell.BeginEdit is not public: the cell is put into editing through its F2 gesture.
        private static void BeginCellEdit(TreeDataGridCell cell)
        {
            cell.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.F2 });
        }

        /// <summary>
        /// This constructor takes template objects; the base keeps them, but the cells made in
        /// CreateCell use the type-based getters below instead.
        /// </summary>
        public MyTemplateColumn(
            object? header,
            IDataTemplate? cellTemplate, 
            IDataTemplate? cellEditingTemplate = null, 
            GridLength? width = null, 
            TemplateColumnOptions<TModel>? options = null)
            : base(header, cellTemplate, cellEditingTemplate, width, options)
        {
            // The getters are bound once here, so every cell CreateCell makes shares one delegate
            // instance per getter.
            _getCellTemplate = GetCellTemplate;
            _cellTemplates = new Dictionary<string, IDataTemplate>();
            _getCellEditingTemplate = GetCellEditingTemplate;
            _cellEditingTemplates = new Dictionary<string, IDataTemplate>();
        }
        
        /// <summary>
        /// Same setup as the other constructor, but the base gets resource keys; both dictionaries
        /// start empty and fill lazily on the first use of each key.
        /// </summary>
        public MyTemplateColumn(
            object? header,
            object? cellTemplateResourceKey,
            object? cellEditingTemplateResourceKey = null, 
            GridLength? width = null, 
            TemplateColumnOptions<TModel>? options = null)
            : base(header, cellTemplateResourceKey, cellEditingTemplateResourceKey, width, options)
        {
            _getCellTemplate = GetCellTemplate;
            _cellTemplates = new Dictionary<string, IDataTemplate>();
            _getCellEditingTemplate = GetCellEditingTemplate;
            _cellEditingTemplates = new Dictionary<string, IDataTemplate>();
        }
        
        /// <summary>
        /// The model of the row the cell shows: a template cell holds it as its content once it is
        /// realized; until then the last created row's model stands in.
        /// </summary>
        private object RowModel(Control anchor) =>
            anchor is TreeDataGridTemplateCell { Content: { } content } ? content : _model;

        /// <summary>
        /// Picks the rename template for the edited row's model. Only imports, groups, collection
        /// roots and collection folders have one.
        /// </summary>
        public IDataTemplate GetCellEditingTemplate(Control anchor)
        {
            string key = "";
            object model = RowModel(anchor);
            // The type tests run in order, and the first match picks the key.
            if (model is ImportItem)
            {
                key = "ImportItemEditCell";
            }
            else if (model is GroupItem)
            {
                key = "GroupItemEditCell";
            }
            else if (model is CollectionRoot)
            {
                key = "CollectionRootEditCell";
            }
            else if (model is CollectionFolderItem)
            {
                key = "CollectionFolderEditCell";
            }
            else
            {
                // Any other model has no rename template; CreateCell never hands such cells this
                // getter in the first place.
                return null;
            }

            // FindResource runs only once per key for this column; later cells edited for the same
            // kind get the cached template.
            if (!_cellEditingTemplates.ContainsKey(key))
            {
                _cellEditingTemplates.Add(key, anchor.FindResource(key) as IDataTemplate);
            }

            return _cellEditingTemplates[key];
        }
        
        /// <summary>
        /// Picks the display template for the realized row's model and stores the anchor control on many
        /// node kinds. For new groups, imports, collections and folders, it also schedules the cell
        /// to start editing.
        /// </summary>
        public IDataTemplate GetCellTemplate(Control anchor)
        {
            string key = "";
            // Branches are tested top to bottom and the first matching type wins, so a model that
            // matches several of these types takes the earliest branch.
            object model = RowModel(anchor);
            if (model is GroupRoot gr)
            {
                key = "GroupRootCell";
                // Storing the realized cell on the model lets model-side code reach the control
                // that shows it; the value is overwritten each time the row is realized again.
                gr.Cell = anchor;
            }
            else if (model is GroupItem gi)
            {
                key = "GroupItemCell";
                // A new group is recognised by a title equal to the pending name held on the
                // Groups view model. For example, with pending name "Group 3", only the first
                // realized group cell titled "Group 3" starts editing, because the name is cleared
                // straight away.
                if (gi.Title == NodeTreeViewModel.Instance.Groups.NewGroupName)
                {
                    // Only a TreeDataGridCell can be sent F2; the pending name is cleared inside
                    // this test, so it stays pending when the anchor is some other control.
                    if (anchor is TreeDataGridCell newCell)
                    {
                        NodeTreeViewModel.Instance.Groups.NewGroupName = "";
                        // A one-shot timer (AutoReset false) delays the F2 by 80 ms, until after
                        // this template call has returned. System.Timers.Timer raises Elapsed on a
                        // thread-pool thread, hence the hop to the UI thread through
                        // RxApp.MainThreadScheduler.
                        Timer newTimer = new Timer();
                        newTimer.Interval = 80;
                        newTimer.AutoReset = false;
                        newTimer.Elapsed += delegate(object s, ElapsedEventArgs e)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(newCell);
                            });
                        };
                        newTimer.Start();
                    }
                }
                gi.Cell = anchor;
            }
            else if (model is ImportRoot ir)
            {
                key = "ImportRootCell";
                ir.Cell = anchor;
            }
            else if (model is ImportItem ii)
            {
                ii.Cell = anchor;
                key = "ImportItemCell";

                // The same pending-name handshake as for groups, using Imports.NewImportName and a
                // 200 ms delay instead of 80 ms.
                if (ii.Title == NodeTreeViewModel.Instance.Imports.NewImportName)
                {
                    if (anchor is TreeDataGridCell newCell)
                    {
                        NodeTreeViewModel.Instance.Imports.NewImportName = "";
                        Timer newTimer = new Timer();
                        newTimer.Interval = 200;
                        newTimer.AutoReset = false;
                        newTimer.Elapsed += delegate(object s, ElapsedEventArgs e)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(newCell);
                            });
                        };
                        newTimer.Start();
                    }
                }
            }
            else if (model is ImportFolder imf)
            {
                key = "ImportFolderCell";
                imf.Cell = anchor;
            }
            else if (model is CloudPackRoot cpr)
            {
                key = "CloudPackRootCell";
                cpr.Cell = anchor;
            }
            else if (model is CloudPackItem cpi)
            {
                // Item kinds like this one only get a key; their cell is not stored on the model.
                key = "CloudPackItemCell";
            }
            else if (model is StoreRoot sr)
            {
                key = "StoreRootCell";
                sr.Cell = anchor;
            }else if (model is PSEChildItem pci)
            {
                key = "PSEChildItemCell";
            }else if (model is PSEItem pe)
            {
                key = "PSEItemCell";
            }else if (model is SESChildItem sci)
            {
                key = "SESChildItemCell";
            }else if (model is SESItem se)
            {
                key = "SESItemCell";
            }
            else if (model is StoreItem si)
            {
                key = "StoreItemCell";
            }
            else if (model is FavoriteSearchRoot fsf)
            {
                key = "FavoriteSearchRootCell";
                fsf.Cell = anchor;
            }
            else if (model is FavoriteSearchItem fsi)
            {
                key = "FavoriteSearchItemCell";
            }
            else if (model is RecentSearchRoot rsf)
            {
                key = "RecentSearchRootCell";
                rsf.Cell = anchor;
            }
            else if (model is RecentSearchItem rsi)
            {
                key = "RecentSearchItemCell";
            }
            else if (model is HistoryRoot hf)
            {
                key = "HistoryRootCell";
                hf.Cell = anchor;
            }
            else if (model is HistoryItem him)
            {
                key = "HistoryItemCell";
            }
            else if (model is PathRoot rf)
            {
                key = "PathRootCell";
                rf.Cell = anchor;
            }
            else if (model is PathItem pim)
            {
                key = "PathItemCell";
            }
            else if (model is XferRoot xrf)
            {
                key = "XferRootCell";
                xrf.Cell = anchor;
            }
            else if (model is XferItem xim)
            {
                key = "XferItemCell";
            }
            else if (model is WwiseRoot wrf)
            {
                key = "WwiseRootCell";
                wrf.Cell = anchor;
            }
            else if (model is WwiseItem wim)
            {
                key = "WwiseItemCell";
            }
            else if (model is ModuleRoot wmr)
            {
                key = "ModuleRootCell";
                wmr.Cell = anchor;
            }
            else if (model is ModuleItem wrti)
            {
                key = "ModuleItemCell";
            }
            else if (model is TweakerRoot twr)
            {
                key = "TweakerRootCell";
                twr.Cell = anchor;
            }
            else if (model is TweakerSlotItem twi)
            {
                key = "TweakerSlotItemCell";
            }
            else if (model is CollectionModel cm)
            {
                key = "CollectionModelCell";
                cm.Cell = anchor;
                // An expanded collection calls Expand again each time its cell is realized.
                if (cm.IsExpanded) cm.Expand();
            }
            else if (model is CollectionRoot cr)
            {
                key = "CollectionRootCell";
                cr.Cell = anchor;
                // The same pending-name handshake, using Collections.NewCollectionName and an 80
                // ms delay.
                if (cr.Title == NodeTreeViewModel.Instance.Collections.NewCollectionName)
                {
                    if (anchor is TreeDataGridCell newCell)
                    {
                        NodeTreeViewModel.Instance.Collections.NewCollectionName = "";
                        Timer newTimer = new Timer();
                        newTimer.Interval = 80;
                        newTimer.AutoReset = false;
                        newTimer.Elapsed += delegate(object s, ElapsedEventArgs e)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(newCell);
                            });
                        };
                        newTimer.Start();
                    }
                }
            }
            else if (model is CollectionFolderItem cfi)
            {
                key = "CollectionFolderItemCell";
                cfi.Cell = anchor;
                
                // A new folder's pending name lives on its owner, which is either a CollectionRoot
                // or a parent CollectionFolderItem; for any other owner the comparison uses the
                // initial value.
                string newFolderName = "";
                if (cfi.Owner is CollectionRoot cor)
                {
                    newFolderName = cor.NewFolderName;
                    // Reading the pending name clears it on the owner, so it is compared once
                    // only: against whichever folder under that owner is realized first after it
                    // was set, whether the titles match or not.
                    cor.NewFolderName = "";
                }
                else if (cfi.Owner is CollectionFolderItem cfir)
                {
                    newFolderName = cfir.NewFolderName;
                    cfir.NewFolderName = "";
                }
                
                if (cfi.Title == newFolderName)
                {
                    if (anchor is TreeDataGridCell newCell)
                    {
                        // Same one-shot 80 ms delay and UI-thread hop as for groups.
                        Timer newTimer = new Timer();
                        newTimer.Interval = 80;
                        newTimer.AutoReset = false;
                        newTimer.Elapsed += delegate(object s, ElapsedEventArgs e)
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(newCell);
                            });
                        };
                        newTimer.Start();
                    }
                }
            }
            else if (model is CollectionFileItem cfii)
            {
                key = "CollectionFileItemCell";
            }
            else if (model is UCSModel ucsm)
            {
                key = "UCSModelCell";
                ucsm.Cell = anchor;
            }else if (model is UCSRoot ucsr)
            {
                key = "UCSRootCell";
                ucsr.Cell = anchor;
            }else if (model is UCSItem ucsi)
            {
                key = "UCSItemCell";
            }

            // The same lazy per-key cache as for the editing templates, kept in a separate
            // dictionary.
            if (!_cellTemplates.ContainsKey(key))
            {
                _cellTemplates.Add(key, anchor.FindResource(key) as IDataTemplate);
            }

            return _cellTemplates[key];
        }

        public override ICell CreateCell(IRow<TModel> row)
        {
            // The template getters take the model from the realized cell (its content); _model
            // stands in only for a cell not yet realized.
            _model = row.Model;
            // A TemplateCell can be edited when it has an editing template, so only these four kinds
            // get one; they are the four that GetCellEditingTemplate resolves.
            bool canEdit = _model is ImportItem || _model is GroupItem || _model is CollectionRoot || _model is CollectionFolderItem;
            // Each cell gets the shared getter delegates rather than a template, so the choice is
            // put off until the grid realizes the cell with a control.
            TemplateCell cell = new TemplateCell(row.Model!, _getCellTemplate, canEdit ? _getCellEditingTemplate : null, Options);

            return cell;
        }

        private readonly Func<Control, IDataTemplate> _getCellTemplate;
        /// <summary>
        /// Keyed by resource key; entries are added on first use and never removed.
        /// </summary>
        private Dictionary<string, IDataTemplate> _cellTemplates;
        
        private readonly Func<Control, IDataTemplate> _getCellEditingTemplate;
        /// <summary>
        /// Holds rename templates only, keyed the same way and filled the same way as
        /// _cellTemplates.
        /// </summary>
        private Dictionary<string, IDataTemplate> _cellEditingTemplates;

        /// <summary>
        /// Every CreateCell call overwrites this, so it holds the model of the most recently
        /// created row, which need not be the row whose cell is being templated.
        /// </summary>
        private TModel _model;
    }
}
