/*
 * Hosts the main document area and creates its tabs: result lists, a tag list and an options page.
 * The constructor points main menu items at CreateNewDocument, keyed by a string, and at
 * RemoveActivatedDocument; above the Bronze version it also adds four snapshot header entries, and
 * last it publishes itself through the static Instance. CreateNewDocument numbers each new result
 * tab, while the tag list and options are single panels that are reused when already open, found
 * by title.
 */
using Avalonia.Input;
using elvezo.Database;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;

namespace elvezo.ViewModels.Docks
{
    public class ResultListDocumentDock : DocumentDock
    {
        public static ResultListDocumentDock Instance;

        public ResultListDocumentDock()
        {
            // One command serves three menu items; the CommandParameter string picks the branch in
            // CreateNewDocument.
            CreateDocument = ReactiveCommand.Create<string>(CreateNewDocument);

            MainMenuService.Instance.Documents_Results.Command = CreateDocument;
            MainMenuService.Instance.Documents_Results.CommandParameter = "result";
            MainMenuService.Instance.Documents_Results.Gesture = KeyBindingService.Instance.Ctrl_T;

            MainMenuService.Instance.Documents_Taglist.Command = CreateDocument;
            MainMenuService.Instance.Documents_Taglist.CommandParameter = "taglist";

            MainMenuService.Instance.Documents_Options.Command = CreateDocument;
            MainMenuService.Instance.Documents_Options.CommandParameter = "options";

            MainMenuService.Instance.Documents_Close.Command = ReactiveCommand.Create(RemoveActivatedDocument);

            DocumentsMenu = MainMenuService.Instance.GetDocumentsMenu();

            if (MainWindowViewModel.Instance.Version > VerType.VerBronze)
            {
                IsVisibleCreateButton = true;

                // All four entries are built, but only the first SnapshotCount are visible: a
                // count of 2 shows Snapshot 1 and Snapshot 2. Below that version SnapshotItems is
                // not assigned here.
                SnapshotItems =
                    new ObservableCollection<elvezo.Model.HeaderSnapshotViewModel>
                    {
                        new elvezo.Model.HeaderSnapshotViewModel()
                        {
                            Title = "Snapshot 1",
                            IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 0,
                            SnapshotCommand = ReactiveCommand.Create(OnSnapshot1)
                        },
                        new elvezo.Model.HeaderSnapshotViewModel()
                        {
                            Title = "Snapshot 2",
                            IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 1,
                            SnapshotCommand = ReactiveCommand.Create(OnSnapshot2)
                        },
                        new elvezo.Model.HeaderSnapshotViewModel()
                        {
                            Title = "Snapshot 3",
                            IsVisible = elvezoOptions.Instance.MainOption.SnapshotCount > 2,
                            SnapshotCommand = ReactiveCommand.Create(OnSnapshot3)
                        },
                        new elvezo.Model.HeaderSnapshotViewModel()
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

            // Assigned last, so Instance is set only once the constructor has finished wiring the
            // dock.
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

        /// <summary>
        /// A plain click restores header snapshot number arg; while Utils.IsCtrlOrCMDKeyDown
        /// reports the modifier held, the current headers are stored into that slot instead.
        /// </summary>
        private void OnSnapshot(int arg)
        {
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
        /// Does nothing below the licensed level. An open tab whose title contains "taglist" in any
        /// case is reused; otherwise the factory's Taglist is added. It is activated and focused
        /// only when isActive is true, unlike the menu path in CreateNewDocument, which always
        /// activates it.
        /// </summary>
        public void CreateTaglist(bool isActive = false)
        {
            bool bLicensed = MainWindowViewModel.Instance.Version > VerType.VerBronze;
            if (bLicensed)
            {
                var taglist = VisibleDockables?.Where(x => x.Title.ToLower().Contains("taglist")).FirstOrDefault();
                if (taglist == null)
                {
                    taglist = elvezoFactory.Instance.Taglist;
                    taglist.CanFloat = bLicensed;

                    Factory?.AddDockable(this, taglist);
                }

                if (isActive)
                {
                    Factory?.SetActiveDockable(taglist);
                    Factory?.SetFocusedDockable(this, taglist);
                }
            }
        }

        public void RemoveActivatedDocument()
        {
            var dock = this.ActiveDockable;
            if (dock != null)
            {
                // The main Results tab is recognized by a title with no space ("Results" as
                // opposed to "Results 2") and is never closed; the message appears only when
                // bSearched is false, otherwise the request is ignored silently.
                if (dock is ResultsViewModel result && !result.Title.Contains(" "))
                {
                    if (!MainWindowViewModel.Instance.bSearched)
                    {
                        Utils.ShowInfoMessage(LogEventType.Information, "Close Results Tab:", "It’s not possible to close the main Results tab.");
                    }
                    return;
                }

                Factory?.RemoveDockable(dock, false);

                // After the tab is removed, the MainPanel entry whose Name equals the tab's Id is
                // dropped too; a tab without such an entry changes nothing here.
                SnapshotOption? option = elvezoOptions.Instance.FactoryOption.MainPanel.Where(x => x.Name == dock.Id).FirstOrDefault();
                if (option != null)
                {
                    elvezoOptions.Instance.FactoryOption.MainPanel.Remove(option);
                }
            }
        }

        public void RemoveDocument(IDockable dockable)
        {
            Factory?.RemoveDockable(dockable, false);
        }

        public void CreateNewDocument(string val)
        {
            bool bLicensed = MainWindowViewModel.Instance.Version > VerType.VerBronze;
            // Every key is ignored while CanCreateDocument is false, and a key other than the
            // three below does nothing in any case.
            if (!CanCreateDocument)
            {
                return;
            }

            if (val == "result")
            {
                // Counts the visible tabs whose title contains "Results": with "Results" and
                // "Results 2" open, the new tab is "Results 3", inserted at index 2, directly
                // after the other result tabs when they lead the list.
                var nResultNumber = VisibleDockables?.Where(x => x.Title.Contains("Results")).Count() + 1;
                var newDocument = new ResultsViewModel()
                {
                    Id = $"Results {nResultNumber}",
                    Title = $"Results {nResultNumber}",
                    PrevTitle = $"Results {nResultNumber}",
                    CanFloat = bLicensed,
                };

                Factory?.InsertDockable(this, newDocument, nResultNumber.Value - 1);
                Factory?.SetActiveDockable(newDocument);
                Factory?.SetFocusedDockable(this, newDocument);
            }
            else if (val == "taglist")
            {
                if (bLicensed)
                {
                    var taglist = VisibleDockables?.Where(x => x.Title.ToLower().Contains("taglist")).FirstOrDefault();
                    if (taglist == null)
                    {
                        taglist = elvezoFactory.Instance.Taglist;
                        taglist.CanFloat = bLicensed;

                        Factory?.AddDockable(this, taglist);
                    }

                    Factory?.SetActiveDockable(taglist);
                    Factory?.SetFocusedDockable(this, taglist);
                }
            }
            else if (val == "options")
            {
                // Unlike the tag list, options open at every license level; only CanFloat follows
                // the license.
                var options = VisibleDockables?.Where(x => x.Title.ToLower().Contains("option")).FirstOrDefault();
                if (options == null)
                {
                    options = elvezoFactory.Instance.Options;
                    options.CanFloat = bLicensed;

                    Factory?.AddDockable(this, options);
                }

                Factory?.SetActiveDockable(options);
                Factory?.SetFocusedDockable(this, options);
            }
        }
    }
}
