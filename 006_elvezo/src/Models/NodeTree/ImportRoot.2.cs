/*
 * Import root node of the tree: its commands start folder imports and database imports, create
 * empty imports, show or hide every import, and open the metadata options tab. Most handlers first
 * call MainWindowViewModel.Instance.IsDBProcessing(true) and return early when it is true.
 * Creating an empty import is split across threads: the name is chosen and the row is inserted on
 * the task pool, then the node tree is updated back on the main thread. Show all and hide all set
 * each child's IsShowHide and persist isDimmed (0 shown, 1 hidden) through the database provider,
 * one child at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Avalonia;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Main;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using ReactiveUI;

namespace elvezo.Models.NodeTree
{
    public class ImportRoot : ParentItemBase, IImportRootItem
    {
        /// <summary>
        /// Title of the last empty import created by OnCreateEmptyImport, assigned on the main
        /// thread just before the node tree is asked to add that import.
        /// </summary>
        public string NewImportName = "";

        /// <summary>
        /// The value lives in the shared MainOption. RaiseAndSetIfChanged writes it there by ref,
        /// so this node raises the change notification while the options object keeps the state.
        /// </summary>
        public bool IsIncludeSubfolders
        {
            get => elvezoOptions.Instance.MainOption.IsIncludeSubfolders;
            set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.IsIncludeSubfolders, value);
        }

        public string OptionIcon => "/Assets/BHOptions.svg";

        public ICommand ShowAllCommand { get; }

        public ICommand HideAllCommand { get;  }

        public ICommand CreateEmptyImportCommand { get; }

        public ICommand CreateImportFromDBCommand { get;  }

        public ICommand SelectFolderToImportCommand { get;  }
        public ICommand GoToUCSChunkOptionsCommand { get;  }
        /// <summary>
        /// RemoveNodeCommand only hides the "Imports" node in the tree and leaves the imports
        /// themselves untouched.
        /// </summary>
        public ImportRoot() : base()
        {
            Id = "IImportRootItem";
            Title = "IImportRootItem";
            ShowAllCommand = ReactiveCommand.Create(OnShowAllImport);
            HideAllCommand = ReactiveCommand.Create(OnHideAllImport);
            CreateEmptyImportCommand = ReactiveCommand.Create(OnCreateEmptyImport);
            CreateImportFromDBCommand = ReactiveCommand.Create(OnCreateImportFromDB);
            SelectFolderToImportCommand = ReactiveCommand.Create(OnSelectFolderToImport);
            GoToUCSChunkOptionsCommand = ReactiveCommand.Create(OnGotoUCSChunkOptions);
            RemoveNodeCommand = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("Imports"));
        }

        /// <summary>
        /// The tab is recorded before the options page opens; navigation is skipped when no
        /// OptionsView instance exists yet.
        /// </summary>
        private void OnGotoUCSChunkOptions()
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = Options.OptionTabs.MetadataUCS;
            elvezoFactory.Instance.ShowOptionsPage();
            OptionsView.Instance?.OptionNavigate(typeof(MetadataOptionView));
        }

        /// <summary>
        /// The bare name is tried first, then numbered names starting at 02. Example: with "Import"
        /// taken, the next try is "Import 02", then "Import 03". With isAddDate each numbered try
        /// also gets the short date in parentheses. The first check looks at this node's Children
        /// and the loop checks NodeTreeViewModel.Instance.Imports.Children.
        /// </summary>
        public string GetUniqueName(string name, bool isAddDate = false)
        {
            var defaultName = name;
            var shortNow = DateTime.Now.ToShortDateString();
            var newIndex = 1;
            var hasSameTitle = Children
                                .Where(x => x.Title == defaultName)
                                .FirstOrDefault() == null ? false : true;
            while (hasSameTitle)
            {
                ++newIndex;
                defaultName = isAddDate ? $"{name} {newIndex:00} ({shortNow})" : $"{name} {newIndex:00}";
                hasSameTitle = NodeTreeViewModel.Instance.Imports.Children
                                                            .Where(x => x.Title == defaultName)
                                                            .FirstOrDefault() == null ? false : true;
            }
            return defaultName;
        }

        /// <summary>
        /// Nothing happens while the database is busy; otherwise the import is started with a null
        /// argument and false.
        /// </summary>
        void OnSelectFolderToImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            MainWindowViewModel.Instance.ImportFiles(null, false);
        }

        void OnCreateImportFromDB()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }
            MainWindowViewModel.Instance.OnCreateImportFromDB();
        }

        /// <summary>
        /// The sound player is paused before the busy check, so it stays paused even when the
        /// method returns early.
        /// </summary>
        void OnCreateEmptyImport()
        {
            MainWindowViewModel.Instance.soundPlayer.Pause();
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            // The node is expanded first so the import added later shows up under an open node.
            Expand();    // Expand Node
            RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();
                // Without a database provider no import is created and nothing is reported.
                if (dbProvider != null)
                {
                    var newTitle = GetUniqueName("Import");
                    // isDimmed 0 makes the new import start out visible.
                    var model = new Import { ImportName = newTitle, FolderPath = "", DateAdded = DateTime.Now.ToShortDateString(), isDimmed = 0 };
                    await dbProvider.AddImport(model);
                    // The tree change goes back to the main thread because the collections behind
                    // the UI are changed there. The id is read only after AddImport has been
                    // awaited.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        NewImportName = newTitle;
                        NodeTreeViewModel.Instance.AddImport(model.idImport.ToString());
                    });
                }
            });
        }
        /// <summary>
        /// Each child's Remove runs on the task pool, and null entries are skipped. The Children
        /// list is cleared and completeAction is invoked only afterwards, on the main thread, so
        /// the callback runs after every Remove call.
        /// </summary>
        public void RemoveAll(Action completeAction = null)
        {
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                foreach (ImportItem importItem in Children)
                {
                    if (importItem is not null)
                    {
                        importItem.Remove();
                    }
                }
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    Children.Clear();
                    completeAction?.Invoke();
                });
            });
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Each child is hidden in the UI and its
        /// isDimmed = 1 is written before moving to the next child. Without a provider only the UI
        /// flag changes.
        /// </summary>
        async void OnHideAllImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            var dbProvider = ((App)Application.Current).GetDBProvider();
            foreach (IChildItemBase item in Children)
            {
                item.IsShowHide = false;
                if (dbProvider != null)
                {
                    Import model = ((ImportItem)item).Model;
                    model.isDimmed = 1;
                    await dbProvider.OnUpdateImport(model);
                }
            }
        }
        /// <summary>
        /// Mirrors OnHideAllImport: each child is shown and isDimmed is set to 0, with the children
        /// written to the database in order.
        /// </summary>
        async void OnShowAllImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }
            var dbProvider = ((App)Application.Current).GetDBProvider();
            foreach (IChildItemBase item in Children)
            {
                item.IsShowHide = true;
                if (dbProvider != null)
                {
                    Import model = ((ImportItem)item).Model;
                    model.isDimmed = 0;
                    await dbProvider.OnUpdateImport(model);
                }
            }
        }

        /// <summary>
        /// Returns a new list of the children whose IsShowHide is false, so later changes to
        /// Children do not affect it.
        /// </summary>
        public List<IChildItemBase> GetDimmedItems()
        {
            return Children.Where(x => x.IsShowHide == false).ToList();
        }

        /// <summary>
        /// Returns a new list of the children whose IsHighlighted flag is true.
        /// </summary>
        public List<IChildItemBase> GetHighlightedItems()
        {
            return Children.Where(x => x.IsHighlighted == true).ToList();
        }
    }
}
