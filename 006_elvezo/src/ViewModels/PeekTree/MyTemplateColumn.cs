/*
 * A tree-grid column that chooses each cell's display and editing templates by the runtime type of
 * the row model, looks them up as resources by fixed keys and caches them by key. CreateCell
 * records the row model in a field and hands the new TemplateCell two delegates, GetCellTemplate
 * and GetCellEditingTemplate, which read that field when the cell asks for a template. While
 * choosing a display template, GetCellTemplate also stores the cell control on several model
 * types. When a group, import, collection or folder title matches a pending new name, it starts a
 * one-shot timer that later puts the cell into editing on the main thread.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using elvezo.Models.PeekTree;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Timers;
using CollectionRoot = elvezo.Models.NodeTree.CollectionRoot;
using CollectionFolderItem = elvezo.Models.NodeTree.CollectionFolderItem;
using FavoriteSearchItem = elvezo.Models.NodeTree.FavoriteSearchItem;

namespace elvezo.ViewModels.PeekTree
{
    public class MyTemplateColumn<TModel> : TemplateColumn<TModel>
    {
        // TreeDataGridCell.BeginEdit is not public: the cell is put into editing through its F2 gesture.
        private static void BeginCellEdit(TreeDataGridCell cell)
        {
            // The synthetic key event is raised directly on the cell, so it reaches the cell's own
            // F2 handling whichever control has keyboard focus.
            cell.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.F2 });
        }

        /// <summary>
        /// Built once in the constructor, so every cell this column creates shares the same
        /// delegate instance.
        /// </summary>
        private readonly Func<Control, IDataTemplate?> _getCellTemplate;
        /// <summary>
        /// Cache from resource key to template, including a null result when the key is not found,
        /// so each key is resolved through FindResource only once, from the first anchor that asks.
        /// </summary>
        private Dictionary<string, IDataTemplate?> _cellTemplates = new();

        /// <summary>
        /// Passed to a cell only when CreateCell decides the model is editable; otherwise the cell
        /// gets null.
        /// </summary>
        private readonly Func<Control, IDataTemplate?>? _getCellEditingTemplate;
        private Dictionary<string, IDataTemplate?> _cellEditingTemplates = new();

        /// <summary>
        /// Set by each CreateCell call and read by both template methods, so they act on the model
        /// of the row passed to the most recent CreateCell, not on an argument.
        /// </summary>
        private TModel _model;

        public MyTemplateColumn(
        object? header,
        IDataTemplate? cellTemplate,
        IDataTemplate? cellEditingTemplate = null,
        GridLength? width = null,
        TemplateColumnOptions<TModel>? options = null)
        : base(header, cellTemplate, cellEditingTemplate, width, options)
        {
            // Both constructors bind the same instance methods, so template selection does not
            // depend on the template or resource key passed to the base constructor.
            _getCellTemplate = GetCellTemplate;
            _getCellEditingTemplate = GetCellEditingTemplate;
        }

        public MyTemplateColumn(
        object? header,
        object? cellTemplateResourceKey,
        object? cellEditingTemplateResourceKey = null,
        GridLength? width = null,
        TemplateColumnOptions<TModel>? options = null)
        : base(header, cellTemplateResourceKey, cellEditingTemplateResourceKey, width, options)
        {
            _getCellTemplate = GetCellTemplate;
            _getCellEditingTemplate = GetCellEditingTemplate;
        }

        /// <summary>
        /// Returns an editing template only for ImportItem, GroupItem, CollectionRoot and
        /// CollectionFolderItem, and null for every other model type.
        /// </summary>
        public IDataTemplate? GetCellEditingTemplate(Control anchor)
        {
            string resId = "";

            if (_model is ImportItem)
            {
                resId = "ImportItemEditCell";
            }
            else if (_model is GroupItem)
            {
                resId = "GroupItemEditCell";
            }
            else if (_model is CollectionRoot)
            {
                resId = "CollectionRootEditCell";
            }
            else if (_model is CollectionFolderItem)
            {
                resId = "CollectionFolderEditCell";
            }
            else
            {
                return null;
            }

            // The first request for a key stores whatever FindResource returns, even null, so
            // later requests reuse it without searching the anchor's resources again.
            if (!_cellEditingTemplates.ContainsKey(resId))
            {
                _cellEditingTemplates.Add(resId, anchor.FindResource(resId) as IDataTemplate);
            }

            return _cellEditingTemplates[resId];
        }

        /// <summary>
        /// Picks the key by testing types in order and returns the first match. Roots and some
        /// items also store the anchor in their Cell property, so the model holds a reference to
        /// the control that displays it.
        /// </summary>
        public IDataTemplate? GetCellTemplate(Control anchor)
        {
            string resId = "";

            if (_model is GroupRoot gr1)
            {
                resId = "GroupRootCell";
                gr1.Cell = anchor;
            }
            else if (_model is GroupItem gi1)
            {
                resId = "GroupItemCell";
                // The pending name is cleared before the timer starts, so only the first cell
                // whose title matches it schedules an edit; later template requests for the same
                // item find the name already cleared.
                if(gi1.Title == PeekTreeViewModel.Instance.Groups.NewGroupName)
                {
                    if(anchor is TreeDataGridCell cell)
                    {
                        PeekTreeViewModel.Instance.Groups.NewGroupName = "";

                        // Editing starts 80 ms after the template request rather than inside it.
                        // AutoReset false makes the timer fire once.
                        Timer timer = new Timer
                        {
                            Interval = 80,
                            AutoReset = false
                        };

                        timer.Elapsed += (s, e) =>
                        {
                            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the
                            // edit is marshalled to the UI thread before it touches the cell.
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(cell);
                            });
                        };

                        timer.Start();
                    }
                }
                gi1.Cell = anchor;
            }
            else if (_model is ImportRoot ir1)
            {
                resId = "ImportRootCell";
                ir1.Cell = anchor;
            }
            else if (_model is ImportItem ii1)
            {
                // Unlike the other branches, this one sets Cell before choosing the key; the order
                // has no effect because neither step reads the other.
                ii1.Cell = anchor;
                resId = "ImportItemCell";

                if (ii1.Title == PeekTreeViewModel.Instance.Imports.NewImportName)
                {
                    if (anchor is TreeDataGridCell cell)
                    {
                        PeekTreeViewModel.Instance.Imports.NewImportName = "";

                        // Same pattern as the group branch, but with a 200 ms delay instead of 80
                        // ms.
                        Timer timer = new Timer
                        {
                            Interval = 200,
                            AutoReset = false
                        };

                        timer.Elapsed += (s, e) =>
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(cell);
                            });
                        };

                        timer.Start();
                    }
                }

            }
            else if(_model is ImportFolder if1)
            {
                resId = "ImportFolderCell";
                if1.Cell = anchor;
            }
            else if (_model is CloudPackRoot cpr1)
            {
                resId = "CloudPackRootCell";
                cpr1.Cell = anchor;
            }
            else if (_model is SoundQItem)
            {
                resId = "SoundQItemCell";
            }
            else if (_model is CloudPackItem)
            {
                resId = "CloudPackItemCell";
            }
            else if (_model is FavoriteSearchRoot fsr1)
            {
                resId = "FavoriteSearchRootCell";
                fsr1.Cell = anchor;
            }
            else if (_model is FavoriteSearchItem)
            {
                resId = "FavoriteSearchItemCell";
            }
            else if (_model is RecentSearchRoot rsr1)
            {
                resId = "RecentSearchRootCell";
                rsr1.Cell = anchor;
            }
            else if (_model is RecentSearchItem)
            {
                resId = "RecentSearchItemCell";
            }
            else if (_model is HistoryRoot hr1)
            {
                resId = "HistoryRootCell";
                hr1.Cell = anchor;
            }
            else if (_model is HistoryItem hi1)
            {
                resId = "HistoryItemCell";
            }
            else if (_model is PathRoot pr1)
            {
                resId = "PathRootCell";
                pr1.Cell = anchor;
            }
            else if (_model is PathItem pi1)
            {
                resId = "PathItemCell";
            }
            else if (_model is XferRoot xr1)
            {
                resId = "XferRootCell";
                xr1.Cell = anchor;
            }
            else if (_model is XferItem xi1)
            {
                resId = "XferItemCell";
            }
            else if (_model is WwiseRoot wr1)
            {
                resId = "WwiseRootCell";
                wr1.Cell = anchor;
            }
            else if (_model is WwiseItem wi1)
            {
                resId = "WwiseItemCell";
            }
            else if (_model is ModuleRoot mr1)
            {
                resId = "ModuleRootCell";
                mr1.Cell = anchor;
            }
            else if (_model is ModuleItem mi1)
            {
                resId = "ModuleItemCell";
            }
            else if (_model is CollectionModel cm1)
            {
                // When the model already reports itself expanded, Expand is called again each time
                // its cell template is requested.
                resId = "CollectionModelCell";
                cm1.Cell = anchor;
                if (cm1.IsExpanded)
                {
                    cm1.Expand();
                }
            }
            else if (_model is CollectionRoot cr1)
            {
                resId = "CollectionRootCell";
                cr1.Cell = anchor;
                // Same pending-name pattern as groups, using the collections' NewCollectionName.
                if (cr1.Title == PeekTreeViewModel.Instance.Collections.NewCollectionName)
                {
                    if (anchor is TreeDataGridCell cell)
                    {
                        PeekTreeViewModel.Instance.Collections.NewCollectionName = "";

                        Timer timer = new Timer
                        {
                            Interval = 80,
                            AutoReset = false
                        };

                        timer.Elapsed += (s, e) =>
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(cell);
                            });
                        };

                        timer.Start();
                    }
                }
            }
            else if (_model is CollectionFolderItem cfi1)
            {
                resId = "CollectionFolderItemCell";
                cfi1.Cell = anchor;
                // The pending folder name sits on the owner, either a CollectionRoot or a parent
                // CollectionFolderItem. It is read and then cleared whether or not this folder's
                // title matches. For example, if the owner holds "New Folder" and the first child
                // folder requested is titled "Docs", the name is consumed and no edit starts.
                var newFolderName = "";

                if (cfi1.Owner is CollectionRoot cr2)
                {
                    newFolderName = cr2.NewFolderName;
                    cr2.NewFolderName = "";
                }
                else if (cfi1.Owner is CollectionFolderItem cfi2)
                {
                    newFolderName = cfi2.NewFolderName;
                    cfi2.NewFolderName = "";
                }

                // If the owner is neither type, newFolderName keeps its initial value and is
                // compared with the title as it stands.
                if (cfi1.Title == newFolderName)
                {
                    if (anchor is TreeDataGridCell cell)
                    {
                        Timer timer = new Timer
                        {
                            Interval = 80,
                            AutoReset = false
                        };

                        timer.Elapsed += (s, e) =>
                        {
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                BeginCellEdit(cell);
                            });
                        };

                        timer.Start();
                    }
                }
            }
            else if (_model is CollectionFileItem cfi2)
            {
                resId = "CollectionFileItemCell";
            }
            else if (_model is UCSModel ucsm1)
            {
                resId = "UCSModelCell";
                ucsm1.Cell = anchor;
            }
            else if (_model is UCSRoot ucsr1)
            {
                resId = "UCSRootCell";
                ucsr1.Cell = anchor;
            }
            else if (_model is UCSItem ucsi1)
            {
                resId = "UCSItemCell";
            }

            // The key chosen above is resolved and cached in the same way as in
            // GetCellEditingTemplate, but in the separate display-template dictionary.
            if (!_cellTemplates.ContainsKey(resId))
            {
                _cellTemplates.Add(resId, anchor.FindResource(resId) as IDataTemplate);
            }

            return _cellTemplates[resId];
        }

        public override ICell CreateCell(IRow<TModel> row)
        {
            // This must happen before the canEdit test below, which checks the new model's type.
            _model = row.Model;

            // The cell receives the delegates rather than templates, so lookup happens when the
            // cell needs a template, not here.
            // A TemplateCell can be edited when it has an editing template, so only these four kinds
            // get one; they are the four that GetCellEditingTemplate resolves.
            bool canEdit = _model is ImportItem || _model is GroupItem || _model is CollectionRoot || _model is CollectionFolderItem;
            // The model, the shared delegates and the base column's Options are passed through.
            // Non-editable kinds get a null editing delegate, which matches GetCellEditingTemplate
            // returning null for them.
            var templateCell = new TemplateCell(row.Model!, _getCellTemplate, canEdit ? _getCellEditingTemplate : null, Options);

            return templateCell;
        }
    }
}
