/*
 * Hosts the main panel's document tabs: result lists, the tag list and the options page. The
 * constructor binds the menu's Results, Taglist and Options entries to CreateDocument with a key
 * string and Close to RemoveActivatedDocument, builds four snapshot header buttons when the
 * version number is above 1, and only then publishes itself through the static Instance.
 * CreateNewDocument numbers new result tabs and reuses an open tag list or options tab found by
 * title before adding the factory's shared one. RemoveActivatedDocument closes the active tab
 * unless it is the main results tab, then drops its saved panel entry.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using elvezo.Controls;
using Dock.Model.Mvvm.Controls;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using elvezo.Model;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.Tcp;
using elvezo.MenuBinding;
using Dock.Avalonia.Controls;
using elvezo.Helper;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm;
using ReactiveUI;
using ContextMenu = Avalonia.Controls.ContextMenu;
using MenuItem = Avalonia.Controls.MenuItem;

namespace elvezo.ViewModels.Docks
{
    public class ResultListDocumentDock : DocumentDock
    {
        /// <summary>
        /// Assigned as the constructor's last step, so it points at the most recently constructed
        /// dock.
        /// </summary>
        public static ResultListDocumentDock Instance;

        private IList<MenuItemModel> _documentsMenu;
        /// <summary>
        /// Items of the tab strip's documents menu button.
        /// </summary>
        public IList<MenuItemModel> DocumentsMenu
        {
            get => _documentsMenu;
            set => SetProperty(ref _documentsMenu, value);
        }

        private ObservableCollection<HeaderSnapshotViewModel> _snapshotItems;
        /// <summary>
        /// The four header snapshot buttons of the tab strip.
        /// </summary>
        public ObservableCollection<HeaderSnapshotViewModel> SnapshotItems
        {
            get => _snapshotItems;
            set => SetProperty(ref _snapshotItems, value);
        }

        public ResultListDocumentDock()
        {
            // The parameter is the menu key "result", "taglist" or "options" (none from the tab strip's "+", which adds a
            // results list). Any other string does nothing.
            CreateDocument = ReactiveCommand.Create<string>(CreateNewDocument);

            // Bind the document menu items to their commands.
            MainMenuService.Instance.Documents_Results.Command = CreateDocument;
            MainMenuService.Instance.Documents_Results.CommandParameter = "result";
            // The Ctrl_T gesture is attached to the results entry only.
            MainMenuService.Instance.Documents_Results.Gesture = KeyBindingService.Instance.Ctrl_T;

            MainMenuService.Instance.Documents_Taglist.Command = CreateDocument;
            MainMenuService.Instance.Documents_Taglist.CommandParameter = "taglist";
            MainMenuService.Instance.Documents_Options.Command = CreateDocument;
            MainMenuService.Instance.Documents_Options.CommandParameter = "options";
            MainMenuService.Instance.Documents_Close.Command = ReactiveCommand.Create(RemoveActivatedDocument);

            DocumentsMenu = MainMenuService.Instance.GetDocumentsMenu();

            // At version 1 or below the create button is hidden and SnapshotItems is never
            // assigned, so it stays null.
            if ((int)MainWindowViewModel.Instance.Version > 1)
            {
            //////////////////////////////////////////////////////////////////////////
            // Snapshot
                IsVisibleCreateButton = true;
                // Button n is visible only when SnapshotCount is at least n, e.g. a count of 2
                // shows Snapshot 1 and 2; visibility is read once here.
                SnapshotItems = new ObservableCollection<HeaderSnapshotViewModel>()
                {
                    new HeaderSnapshotViewModel()
                    {
                        Title = "Snapshot 1",
                        IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 0,
                        SnapshotCommand = ReactiveCommand.Create(OnSnapshot1)
                    },
                    new HeaderSnapshotViewModel()
                    {
                        Title = "Snapshot 2",
                        IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 1,
                        SnapshotCommand = ReactiveCommand.Create(OnSnapshot2)
                    },
                    new HeaderSnapshotViewModel()
                    {
                        Title = "Snapshot 3",
                        IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 2,
                        SnapshotCommand = ReactiveCommand.Create(OnSnapshot3)
                    },
                    new HeaderSnapshotViewModel()
                    {
                        Title = "Snapshot 4",
                        IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 3,
                        SnapshotCommand = ReactiveCommand.Create(OnSnapshot4)
                    }
                };

            }
            else
            {
                IsVisibleCreateButton = false;
            }
            Instance = this;
        }

        private void OnSnapshot1()
        {
            OnSnapshot(1);
        }
        private void OnSnapshot2()
        {
            OnSnapshot(2);
        }
        private void OnSnapshot3()
        {
            OnSnapshot(3);
        }
        private void OnSnapshot4()
        {
            OnSnapshot(4);
        }
        private void OnSnapshot(int arg)
        {
            // With Ctrl or Cmd held the headers are stored into slot arg (1 to 4); a plain click
            // restores them from it.
            if (!Utils.IsCtrlOrCMDKeyDown())
            {
                ResultsViewModel.Instance.RestoreSnapshotForHeaders(arg);
            }
            else
            {
                ResultsViewModel.Instance.StoreSnapshotForHeaders(arg);
            }
        }
        /// <summary>
        /// Finds an open tag list by a case-insensitive "taglist" title substring or adds the
        /// factory's one; with isActive false it does not take the active or focused slot. At
        /// version 1 or below nothing happens.
        /// </summary>
        public void CreateTaglist(bool isActive=false)
        {
            if ((int)MainWindowViewModel.Instance.Version > 1)
            {
                var dock = VisibleDockables?.Where(top => top.Title.ToLower().Contains("taglist")).FirstOrDefault();
                if (dock == null)
                {
                    dock = elvezoFactory.Instance.Taglist;
                    Factory?.AddDockable(this, dock);
                }
                if (isActive)
                {
                    Factory?.SetActiveDockable(dock);
                    Factory?.SetFocusedDockable(this, dock);
                }
            }
        }
        public void RemoveActivatedDocument()
        {
            // Get the active dockable
            var dock = this.ActiveDockable;

            // If the active dockable exists
            if (dock is not null)
            {
                // The main tab is a ResultsViewModel whose title has no space, e.g. "Results" as
                // opposed to "Results 2"; it is never closed, and the warning appears only while
                // bSearched is false.
                if (dock is ResultsViewModel results&&!results.Title.Contains(" "))
                {
                    // Don't close the main "Result" tab.
                    if(!MainWindowViewModel.Instance.bSearched)
                    {
                        Utils.ShowInfoMessage(LogEventType.Warn, "Close Results Tab:", "It’s not possible to close the main Results tab.");
                    }
                }
                else
                {
                    // Remove the current dockable.
                    Factory?.RemoveDockable(dock, false);

                    // Only the first saved MainPanel entry whose Name equals the closed dock's Id
                    // is removed; none found changes nothing.
                    var snapshot = elvezoOptions.Instance.FactoryOption.MainPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                    if(snapshot !=null)
                    {
                        elvezoOptions.Instance.FactoryOption.MainPanel.Remove(snapshot);
                    }
                }
            }
        }

        /// <summary>
        /// Skips the main-tab check and leaves MainPanel untouched.
        /// </summary>
        public void RemoveDocument(IDockable dockable)
        {
            Factory?.RemoveDockable(dockable, false);
        }

        public void CreateNewDocument(string val)
        {
            bool isV1 = (int)MainWindowViewModel.Instance.Version <= 1;

            // While CanCreateDocument is false every key, null included, is ignored.
            if (!CanCreateDocument)
            {
                return;
            }

            // The tab strip's "+" passes no key: it adds a results list.
            if (val == "result" || val == null)
            {
                // tabCount is one more than the open tabs titled with "Results" and also sets the
                // insert index; with "Results" and "Results 3" open it is 3, "Results 3" is taken,
                // so the new tab becomes "Results 4" at index 2.
                int? tabCount = VisibleDockables?.Where(x=> x.Title.Contains("Results")).Count() + 1;

                int tabNumber = tabCount ?? 1;
                while (VisibleDockables?.Any(x => x.Id == $"Results {tabNumber}" || x.Title == $"Results {tabNumber}") == true)
                {
                    tabNumber++;
                }

                var newItem = new ResultsViewModel { Id = $"Results {tabNumber}", Title = $"Results {tabNumber}",PrevTitle = $"Results {tabNumber}" };
                newItem.CanFloat = false;

                // Add the new dockable
                Factory?.InsertDockable(this, newItem, tabCount.Value-1);
          
                // Set it as the active dockable.
                Factory?.SetActiveDockable(newItem);
                Factory?.SetFocusedDockable(this, newItem);
            }
            else if (val == "taglist")
            {
                // Unlike options, which opens in every version, the tag list key does nothing in
                // version 1.
                if (isV1)
                {
                    return;
                }
                // Same lookup as CreateTaglist, but the tab is always made active and focused.
                var existDock = VisibleDockables?.Where(top => top.Title.ToLower().Contains("taglist")).FirstOrDefault();
                if (existDock == null)
                {
                    existDock = elvezoFactory.Instance.Taglist;
                    Factory?.AddDockable(this, existDock);
                }
                // Set it as the active dockable.
                Factory?.SetActiveDockable(existDock);
                Factory?.SetFocusedDockable(this, existDock);
            }
            else if (val == "options")
            {
                // An open tab is found by a case-insensitive "option" title substring; otherwise
                // the factory's shared Options document is made non-floating and added.
                var existDock = VisibleDockables?.Where(top => top.Title.ToLower().Contains("option")).FirstOrDefault();
                if (existDock == null)
                {
                    existDock = elvezoFactory.Instance.Options;
                    existDock.CanFloat = false;
                    Factory?.AddDockable(this, existDock);
                }
                // Set it as the active dockable.
                Factory?.SetActiveDockable(existDock);
                Factory?.SetFocusedDockable(this, existDock);
            }
        }
    }
}
