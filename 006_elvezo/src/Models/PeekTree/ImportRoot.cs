/*
 * Backs the Imports root node of the tree with commands that show or hide every import, create an
 * empty import, start folder or database imports, and open the UCS metadata options. An empty
 * import gets a free name on the UI thread, which is reserved in _pendingNames. Its row is then
 * inserted on the task pool, and control returns to the main thread to add the node through
 * PeekTreeViewModel. Show and hide change each child's IsShowHide and write the matching isDimmed
 * flag through the database provider, one item at a time.
 */
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    public class ImportRoot : ParentItemBase, IImportRootItem
    {
        /// <summary>
        /// The value lives in the shared main options and is passed by ref, so the change
        /// notification is raised on this node while every reader of those options sees the same
        /// flag.
        /// </summary>
        public bool IsIncludeSubfolders { get => elvezoOptions.Instance.MainOption.IsIncludeSubfolders; set => this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.MainOption.IsIncludeSubfolders, value); }
        public string OptionIcon => "/Assets/BHOptions.svg";
        public ICommand ShowAllCommand { get; }
        public ICommand HideAllCommand { get; }
        public ICommand CreateEmptyImportCommand { get; }
        public ICommand CreateImportFromDBCommand { get; }
        public ICommand SelectFolderToImportCommand { get; }
        public ICommand GoToUCSChunkOptionsCommand { get; }
        public string NewImportName = "";
        // Names given to empty imports whose node is not in Children yet, so a second quick
        // creation picks another name.
        private readonly List<string> _pendingNames = new List<string>();

        public ImportRoot()
        {
            Id = "IImportRootItem";
            Title = "IImportRootItem";
            ShowAllCommand = ReactiveCommand.Create(OnShowAllImport);
            HideAllCommand = ReactiveCommand.Create(OnHideAllImport);
            CreateEmptyImportCommand = ReactiveCommand.Create(OnCreateEmptyImport);
            CreateImportFromDBCommand = ReactiveCommand.Create(OnCreateImportFromDB);
            SelectFolderToImportCommand = ReactiveCommand.Create(OnSelectFolderToImport);
            GoToUCSChunkOptionsCommand = ReactiveCommand.Create(OnGotoUCSChunkOptions);
        }

        /// <summary>
        /// The last opened tab is set before the options page is shown, and navigation to the
        /// metadata view runs only if an options view instance exists.
        /// </summary>
        private void OnGotoUCSChunkOptions()
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = Models.Options.OptionTabs.MetadataUCS;
            elvezoFactory.Instance.ShowOptionsPage();
            Views.Documents.OptionsView.Instance?.OptionNavigate(typeof(Views.Options.MetadataOptionView));
        }

        /// <summary>
        /// Returns name when no child title and no pending name equals it; otherwise it tries
        /// two-digit suffixes from 02 upward. With "Import" and "Import 02" taken, the loop ends at
        /// "Import 03". With isAddDate, each candidate also carries today's short date in brackets.
        /// </summary>
        public string GetUniqueName(string name, bool isAddDate = false)
        {
            string defaultName = name;
            string now = DateTime.Now.ToShortDateString();
            int index = 1;
            // Names whose node has since appeared in Children are dropped, so _pendingNames holds
            // only names still waiting for their insert to finish.
            _pendingNames.RemoveAll(x => Children.Any(c => c.Title == x));
            bool isExists = Children.Where(x => x.Title == defaultName).FirstOrDefault() != null || _pendingNames.Contains(defaultName);
            while (isExists)
            {
                index++;
                if (isAddDate) defaultName = $"{name} {index:00} ({now})";
                else defaultName = $"{name} {index:00}";
                isExists = PeekTreeViewModel.Instance.Imports.Children.Where(x => x.Title == defaultName).FirstOrDefault() != null || _pendingNames.Contains(defaultName);
            }
            return defaultName;
        }

        private void OnSelectFolderToImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing()) return;
            MainWindowViewModel.Instance.ImportFilesCommand.Execute(null);
        }

        private void OnCreateImportFromDB()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing()) return;
            MainWindowViewModel.Instance.OnCreateImportFromDB();
        }

        private void OnCreateEmptyImport()
        {
            // The sound player is paused before the busy check, so it is paused even when no
            // import is created.
            MainWindowViewModel.Instance.soundPlayer.Pause();
            if (MainWindowViewModel.Instance.IsDBProcessing()) return;
            Expand();
            // The name is computed on the UI thread, before the database insert starts.
            string newTitle = GetUniqueName("Import");
            // Reserving the name now keeps a second click, made before this insert completes, from
            // getting the same title.
            _pendingNames.Add(newTitle);
            // The scheduled action is async, so the insert is awaited before control moves back to
            // the main thread; when no provider is returned, nothing is inserted.
            System.Reactive.Concurrency.Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();
                if (dbProvider != null)
                {
                    var model = new Database.Domain.Entities.Import()
                    {
                        ImportName = newTitle,
                        FolderPath = "",
                        DateAdded = DateTime.Now.ToShortDateString(),
                        isDimmed = 0
                    };
                    await dbProvider.AddImport(model);

                    System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        // Both steps change tree state and so run on the main thread; the new
                        // import is identified by the id read from the model after the insert.
                        NewImportName = newTitle;
                        PeekTreeViewModel.Instance.AddImport(model.idImport.ToString());
                    });
                }
            });
        }

        /// <summary>
        /// Snapshots Children on the calling thread and calls Remove on each child on the task
        /// pool. It then clears Children and runs completeAction on the main thread, so the
        /// callback sees an empty root. The loop casts every child to ImportItem.
        /// </summary>
        public void RemoveAll(Action completeAction = null)
        {
            // 비동기 처리...
            var items = Children.ToList();
            System.Reactive.Concurrency.Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                foreach (ImportItem item in items)
                {
                    if (item == null) continue;
                    item?.Remove();
                }

                System.Reactive.Concurrency.Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Children.Clear();
                    completeAction?.Invoke();
                });
            });
        }

        /// <summary>
        /// Each child is hidden in the tree first, then marked with isDimmed 1 and saved; each
        /// update is awaited before the next, and without a provider only the tree state changes.
        /// </summary>
        private async void OnHideAllImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing()) return;
            var dbProvider = ((App)Application.Current).GetDBProvider();
            // The loop walks a copy of Children, since an await inside it would let
            // another change happen and break the enumeration.
            foreach (var item in Children.ToList())
            {
                item.IsShowHide = false;
                if (dbProvider != null)
                {
                    var model = ((ImportItem)item).Model;
                    model.isDimmed = 1;
                    await dbProvider.OnUpdateImport(model);
                }
            }
        }

        /// <summary>
        /// Mirrors hiding: sets IsShowHide and writes isDimmed 0 for every child in order.
        /// </summary>
        private async void OnShowAllImport()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing()) return;
            var dbProvider = ((App)Application.Current).GetDBProvider();
            foreach (var item in Children.ToList())
            {
                item.IsShowHide = true;
                if (dbProvider != null)
                {
                    var model = ((ImportItem)item).Model;
                    model.isDimmed = 0;
                    await dbProvider.OnUpdateImport(model);
                }
            }
        }

        /// <summary>
        /// Dimmed here means IsShowHide is false; both methods return new lists, so changing them
        /// leaves Children as it is.
        /// </summary>
        public List<IChildItemBase> GetDimmedItems() => Children.Where(x => !x.IsShowHide).ToList();
        public List<IChildItemBase> GetHighlightedItems() => Children.Where(x => x.IsHighlighted).ToList();
    }
}
