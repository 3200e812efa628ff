/*
 * Builds the application's menu trees out of MenuItemModel objects. The constructor creates the
 * reusable leaf items once and stores them in public fields. The Get methods then arrange those
 * same instances into lists for the main menu bar, the documents menu and the left and right tool
 * menus. Which entries appear is decided each time a list is built, by comparing
 * MainWindowViewModel.Instance.Version with VersionControl values, and some groups also depend on
 * Utils.IsMacOS(). The snapshot and font-size radio lists are built on first request and then
 * cached, and their commands write to elvezoOptions and to the result-list view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using ReactiveUI;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.Docks;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;

namespace elvezo.MenuBinding
{
    /// <summary>
    /// Holds every menu item as a public field so other code can reach a specific entry, for
    /// example to attach a Command or change IsEnabled. The Get methods put those same field
    /// instances into their lists, so a change made through a field appears in every menu that
    /// contains that item. An item that is in both the right-side tools menu and the View menu is
    /// one object shown twice, not two copies.
    /// </summary>
    public class MainMenuService
    {
        /// <summary>
        /// Backing store for the lazily created shared instance. It stays null until Instance is
        /// first read. The constructor is public, so code that calls new MainMenuService() directly
        /// gets a separate object with its own item instances, and those items are not the ones
        /// reached through Instance.
        /// </summary>
        static MainMenuService _Inst;

        /// <summary>
        /// Returns the shared service and creates it on first access. Because creating it runs
        /// every Create method, the first read of Instance also reads KeyBindingService.Instance,
        /// elvezoOptions.Instance and Utils.IsMacOS(). Those must be usable at that moment.
        /// </summary>
        public static MainMenuService Instance
        {
            get
            {
                // Null check for lazy creation. There is no locking here, so the single-instance
                // guarantee depends on Instance being first read from one thread at a time.
                if (_Inst == null)
                {
                    _Inst = new MainMenuService();
                }

                return _Inst;
            }
        }

        /// <summary>
        /// Fills every item field before any Get method can use it. The Get methods add these
        /// fields to lists without checking for null, so the Create calls must stay in the
        /// constructor and must finish before any menu is built. Otherwise the lists would hold
        /// null entries.
        /// </summary>
        public MainMenuService()
        {
            // The Actions, Options and Database items do not depend on one another, so the order
            // of these calls among themselves does not matter. What matters is that all of them
            // run before the Get methods do.
            CreateActionsMenu();
            CreateOptionsMenu();
            CreateDatabaseMenu();
            // Besides the View items, CreateViewPanelMenu also creates the HelpPanel_* items, so
            // GetHelpPanelChildrenMenu depends on this call as well.
            CreateViewPanelMenu();
            CreateSearchMoreOptionMenu();
            CreateDocumentsMenu();
        }

        #region CREATING DOCUMENTS MENU

        /// <summary>
        /// Creates the four items for the documents menu, which GetDocumentsMenu adds in a fixed
        /// order. Documents_Results and Documents_Taglist are only added when the version is above
        /// WorkGroupBasic, while Options and Close are added for every version.
        /// </summary>
        private void CreateDocumentsMenu()
        {
            Documents_Results = new MenuItemModel()
            {
                Icon = "/Assets/Documents/BHTabResults.svg",
                Label = "Add Results Tab",
            };

            Documents_Taglist = new MenuItemModel()
            {
                Icon = "/Assets/Documents/BHTabTaglist.svg",
                Label = "Show Taglist Tab",
            };

            Documents_Options = new MenuItemModel()
            {
                Icon = "/Assets/Documents/BHTabOptions.svg",
                Label = "Show Options Tab",
            };

            // The gesture value comes from KeyBindingService.Instance rather than a literal
            // string. The displayed shortcut therefore follows whatever that service holds when
            // this item is created, and it is not re-read later.
            Documents_Close = new MenuItemModel()
            {
                Icon = "/Assets/BHDeleteX.svg",
                Label = "Close Selected Tab",
                Gesture = KeyBindingService.Instance.Ctrl_W,
            };
        }
        #endregion

        #region CREATING SNAPSHOTS MENU

        /// <summary>
        /// Returns the cached snapshot-count radio list and builds it on the first call. Later
        /// calls return the same collection instance, so every menu that includes it shares the
        /// checked state. The count is read from elvezoOptions only at build time.
        /// </summary>
        public ObservableCollection<MenuItemModel> GetSnapshotItems(Action<int> action = null)
        {
            // The list is built only once per service instance. Later changes to SnapshotCount
            // made elsewhere are not reflected in IsChecked unless the user clicks an item here or
            // other code updates the items.
            if (_SnapShotMenuItems == null)
            {
                // Five radio items labelled 0 to 4. They share the Group "Snapshot", so they form
                // one exclusive choice. Item N sits at index N, and the check at the end of this
                // block relies on that ordering to pick the current count.
                _SnapShotMenuItems = new ObservableCollection<MenuItemModel>(new RadioMenuItemModel[]
                {
                    new RadioMenuItemModel
                    {
                        // Each item's command writes its number into MainOption.SnapshotCount. It
                        // then makes SnapshotItems[i] visible exactly when i is less than that
                        // number. All four visibility flags are written every time, so a smaller
                        // count hides panes that a larger count had shown.
                        Label = "0",
                        IsChecked = false,
                        Icon = "/Assets/BHSnapshot.svg",
                        Group = "Snapshot",
                        Command = ReactiveCommand.Create(() =>
                        {
                            // A count of 0 hides all four snapshot panes. Every command indexes
                            // SnapshotItems[0] to [3], so
                            // ResultListDocumentDock.Instance.SnapshotItems must hold at least
                            // four entries by the time any snapshot item is clicked.
                            elvezoOptions.Instance.MainOption.SnapshotCount = 0;
                            ResultListDocumentDock.Instance.SnapshotItems[0].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[1].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[2].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[3].IsVisible = false;
                        })
                    },
                    new RadioMenuItemModel
                    {
                        Label = "1",
                        IsChecked = false,
                        Icon = "/Assets/BHSnapshot.svg",
                        Group = "Snapshot",
                        Command = ReactiveCommand.Create(() =>
                        {
                            elvezoOptions.Instance.MainOption.SnapshotCount = 1;
                            ResultListDocumentDock.Instance.SnapshotItems[0].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[1].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[2].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[3].IsVisible = false;
                        })
                    },
                    new RadioMenuItemModel
                    {
                        Label = "2",
                        IsChecked = true,
                        Icon = "/Assets/BHSnapshot.svg",
                        Group = "Snapshot",
                        Command = ReactiveCommand.Create(() =>
                        {
                            // Worked case for a count of 2: indexes 0 and 1 are set visible and 2
                            // and 3 hidden, so exactly two snapshot panes remain. The option value
                            // and the pane visibility are written together so that they agree.
                            elvezoOptions.Instance.MainOption.SnapshotCount = 2;
                            ResultListDocumentDock.Instance.SnapshotItems[0].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[1].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[2].IsVisible = false;
                            ResultListDocumentDock.Instance.SnapshotItems[3].IsVisible = false;
                        })
                    },
                    new RadioMenuItemModel
                    {
                        Label = "3",
                        IsChecked = false,
                        Icon = "/Assets/BHSnapshot.svg",
                        Group = "Snapshot",
                        Command = ReactiveCommand.Create(() =>
                        {
                            // A count of 3 shows panes 0 to 2 and hides pane 3, following the same
                            // i < count rule as the other items.
                            elvezoOptions.Instance.MainOption.SnapshotCount = 3;
                            ResultListDocumentDock.Instance.SnapshotItems[0].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[1].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[2].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[3].IsVisible = false;
                        })
                    },
                    new RadioMenuItemModel
                    {
                        Label = "4",
                        IsChecked = false,
                        Icon = "/Assets/BHSnapshot.svg",
                        Group = "Snapshot",
                        Command = ReactiveCommand.Create(() =>
                        {
                            // A count of 4 is the largest choice, and every snapshot pane is
                            // shown.
                            elvezoOptions.Instance.MainOption.SnapshotCount = 4;
                            ResultListDocumentDock.Instance.SnapshotItems[0].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[1].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[2].IsVisible = true;
                            ResultListDocumentDock.Instance.SnapshotItems[3].IsVisible = true;
                        })
                    },
                });

                // Checks the item whose index equals the saved SnapshotCount, for example index 3
                // when the count is 3. Using the count as an index means it must lie between 0 and
                // 4. Item "2" is also created with IsChecked true, so the initial flags depend on
                // this line when the saved count differs.
                _SnapShotMenuItems[elvezoOptions.Instance.MainOption.SnapshotCount].IsChecked = true;
            }

            return _SnapShotMenuItems;
        }

        /// <summary>
        /// Cache for GetSnapshotItems. It stays null until the first call and is never reset in
        /// this class.
        /// </summary>
        private ObservableCollection<MenuItemModel> _SnapShotMenuItems;

        #endregion

        #region FONT SIZE MENU (Mirror of SnapshotItems pattern)

        /// <summary>
        /// Cache for GetFontSizeItems. Like the snapshot cache, it is filled on the first call and
        /// then reused.
        /// </summary>
        private ObservableCollection<MenuItemModel> _FontSizeMenuItems;

        /// <summary>
        /// Returns the cached list of font-size radio items and builds it on the first call. Each
        /// item carries one point size. Selecting it pushes that size to every ResultsViewModel in
        /// Inst_List through ChangeFontCommand. The saved size is only used to choose the initially
        /// checked item.
        /// </summary>
        public ObservableCollection<MenuItemModel> GetFontSizeItems()
        {
            if (_FontSizeMenuItems == null)
            {
                // The fixed list of sizes shown to the user, from smallest to largest. Each entry
                // becomes one item in this same order.
                double[] sizes = { 10, 11, 12, 14, 16, 18, 20, 22, 24 };
                // Read once, when the list is first built. If the saved size is not in the list
                // above, for example 13 or 15, no item starts checked.
                double currentSize = elvezoOptions.Instance.MainOption.ResultsListFontSize;

                _FontSizeMenuItems = new ObservableCollection<MenuItemModel>();
                foreach (double size in sizes)
                {
                    // Copies the loop value into a local that the command lambda captures. Each
                    // item's command then applies its own size.
                    double fontSize = size;
                    // IsChecked uses a tolerance of 0.1 instead of exact equality, so a saved 14.0
                    // or 14.05 checks "14 pt" while 14.2 checks nothing. The label is built by
                    // interpolating the double, so 10 becomes "10 pt".
                    _FontSizeMenuItems.Add(new RadioMenuItemModel
                    {
                        Label = $"{fontSize} pt",
                        IsChecked = Math.Abs(currentSize - fontSize) < 0.1,
                        Group = "FontSize",
                        Command = ReactiveCommand.Create(() =>
                        {
                            // Applies the size to every result-list view model that exists when
                            // the item is clicked. Views created afterwards do not receive it from
                            // this command. An empty Inst_List makes the click do nothing here.
                            foreach (var vm in ResultsViewModel.Inst_List)
                            {
                                // The size is passed to ChangeFontCommand as the command
                                // parameter. Whatever is done with the value, such as saving
                                // ResultsListFontSize, happens inside that command and not here.
                                vm.ChangeFontCommand.Execute(fontSize);
                            }
                        })
                    });
                }
            }
            // Returns the same collection instance on every call, so the Documents menu and any
            // other caller share the checked state.
            return _FontSizeMenuItems;
        }
        #endregion

        #region RIGHT SIDE TOOLS MENU

        /// <summary>
        /// Builds a new list on each call, containing the right-sidebar panel items allowed for the
        /// current version, in display order. The entries are the shared ViewPanel_* fields, the
        /// same objects that GetViewPanelChildrenMenu places in the View menu.
        /// </summary>
        public IList<MenuItemModel> GetRightSideToolsMenu()
        {
            // A fresh list is made on each call, so changing this list does not affect earlier
            // results. The items inside it are still shared.
            var right = new List<MenuItemModel>();

            // The Metadata Viewer is included only when the version is exactly Animation, and not
            // for any other value, whatever its order.
            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
                right.Add(ViewPanel_Metadata_Viewer_Panel);

            // The Generator panel is added for every version.
            right.Add(ViewPanel_Generator_Panel);

            // Uses >= SoundFX, so this relies on VersionControl's numeric order. SoundFX itself
            // and every value declared above it get the BurnIn panel.
            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
                right.Add(ViewPanel_BurnIn_Metadata_Panel);

            // A strict comparison: WorkGroupBasic itself is excluded and only versions above it
            // get the Import/Export item.
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
                right.Add(ViewPanel_Import_Export_Text_File);

            // The Details and Rename panels are added for every version.
            right.Add(ViewPanel_Details_Panel);

            right.Add(ViewPanel_Rename_Panel);

            // The same strict rule as for Import/Export, so the Process panel requires a version
            // above WorkGroupBasic.
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
                right.Add(ViewPanel_Process_Panel);

            // The Marker panel uses the same >= SoundFX rule as the BurnIn panel, so those two
            // items always appear or disappear together.
            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
                right.Add(ViewPanel_Marker_Panel);

            // The order of the Add calls above is the display order. Inserting a new panel means
            // putting its Add call at the place where it should appear.
            return right;
        }
        #endregion

        #region LEFT SIDE TOOLS MENU

        /// <summary>
        /// Builds a new list on each call, with one item per left-sidebar panel type allowed for
        /// the current version. Unlike the other menus, these items are created fresh here instead
        /// of being stored in fields. Every item runs the same
        /// NodeTreeViewModel.Instance.NewPanelCommand, and only its CommandParameter string tells
        /// the command which panel to add.
        /// </summary>
        public IList<MenuItemModel> GetLeftSideToolsMenu()
        {
            var left = new List<MenuItemModel>();

            // Imports
            {
                // NewPanelCommand is read when the item is created. If NodeTreeViewModel.Instance
                // replaces that command later, lists built earlier still hold the old one until
                // this method is called again.
                var item = new MenuItemModel()
                {
                    Label = "Add 'Imports'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Imports",
                };

                left.Add(item);
            }

            // Groups
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                // Groups, UCS, Favorites and Stores all use a strict > WorkGroupBasic check, so
                // WorkGroupBasic and lower versions only see the panel types that are not gated.
                var item = new MenuItemModel()
                {
                    Label = "Add 'Groups'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Groups",
                };

                left.Add(item);
            }

            // CloudPacks
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'CloudPacks'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "CloudPacks",
                };

                left.Add(item);
            }

            // UCS
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'UCS'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "UCS",
                };

                left.Add(item);
            }

            // Collections
            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
            {
                // Collections is the only left-panel type limited to the exact Animation value.
                var item = new MenuItemModel()
                {
                    Label = "Add 'Collections'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Collections",
                };

                left.Add(item);
            }

            // Favorites
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                // The parameter is "FavoriteSearches" even though the label says Favorites. The
                // command receives the parameter and not the label, so the label can be renamed
                // freely but the parameter string must keep matching what NewPanelCommand expects.
                var item = new MenuItemModel()
                {
                    Label = "Add 'Favorites'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "FavoriteSearches",
                };

                left.Add(item);
            }

            // Recents
            {
                // As with Favorites, the parameter "RecentSearches" differs from the label.
                // Imports, CloudPacks, Recents, History, Paths and Xfers have no version check and
                // appear for every version.
                var item = new MenuItemModel()
                {
                    Label = "Add 'Recents'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "RecentSearches",
                };

                left.Add(item);
            }

            // History
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'History'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "History",
                };

                left.Add(item);
            }

            // Paths
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'Paths'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Paths",
                };

                left.Add(item);
            }

            // Xfers
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'Xfers'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Xfers",
                };

                left.Add(item);
            }

            // Stores
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                var item = new MenuItemModel()
                {
                    Label = "Add 'Stores'",
                    Command = NodeTreeViewModel.Instance.NewPanelCommand,
                    CommandParameter = "Stores",
                };

                left.Add(item);
            }

            // The returned order follows the order of the blocks above. Items skipped by their
            // version check leave no gap or separator behind.
            return left;
        }
        #endregion

        #region DOCUMENTS MENU

        /// <summary>
        /// Builds a new documents-menu list on each call: three option submenus, a separator, the
        /// tab items, another separator, and Close. The Snapshots and Font Size submenus reuse the
        /// cached radio collections, so their state carries over between calls. The Results List
        /// Options submenu gets a new collection that holds the shared check items.
        /// </summary>
        public IList<MenuItemModel> GetDocumentsMenu()
        {
            var doc = new List<MenuItemModel>();

            // Results List Options
            doc.Add(new MenuSubItemModel()
            {
                Label = "Results List Options",
                Children = GetResultListOptionSubMenus(),
            });

            // Snapshots
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                // Snapshots are only offered above WorkGroupBasic. The null argument means no
                // callback is supplied to GetSnapshotItems.
                doc.Add(new MenuSubItemModel()
                {
                    Label = "Snapshots",
                    Children = GetSnapshotItems(null),
                });
            }

            // Font Size
            doc.Add(new MenuSubItemModel()
            {
                Label = "Font Size",
                Children = GetFontSizeItems(),
            });

            // This separator is added even when the version check removes the Results and Taglist
            // tabs. In that case only Documents_Options sits between the two separators.
            doc.Add(new MenuItemSeparatorModel());

            // Add Results Tab
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                // Results and Taglist share one version check, so they are always shown or hidden
                // together.
                doc.Add(Documents_Results);
                doc.Add(Documents_Taglist);
            }

            doc.Add(Documents_Options);

            doc.Add(new MenuItemSeparatorModel());

            // Close is last and is present for every version.
            doc.Add(Documents_Close);

            return doc;
        }
        #endregion

        #region ACTIONS MENU

        /// <summary>
        /// Builds a new Actions menu collection on each call from the shared Action_* fields, gated
        /// by version. It ends with a nested Waveform submenu built in this method and, except on
        /// macOS, with Hide and Quit. Separators are added unconditionally, so for low versions
        /// some groups are shorter but the separators between them stay.
        /// </summary>
        ObservableCollection<MenuItemModel> GetActionsChildrenMenu()
        {
            var list = new ObservableCollection<MenuItemModel>();

            // Add to Taglist requires a version above WorkGroupBasic. The second wave-editor item
            // below uses >=, so WorkGroupBasic itself gets Open in Wave Editor2 but not Add to
            // Taglist.
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
                list.Add(Action_Add_To_Taglist);

            list.Add(Action_Open_In_Wave_Editor);

            // Because this check is >= WorkGroupBasic, lower versions only see the first
            // wave-editor entry.
            if (MainWindowViewModel.Instance.Version >= VersionControl.WorkGroupBasic)
                list.Add(Action_Open_In_Wave_Editor2);

            list.Add(Action_OpenContainer_Folder);

            list.Add(Action_Copy_To_Transfer_Path);

            list.Add(Action_Spot_To_Track_In_Target_App);

            list.Add(Action_Xfer_To_Pool_Bin_In_Target_App);

            // The first separator divides the single-record actions from the taglist actions.
            list.Add(new MenuItemSeparatorModel());

            // Copy Taglist is available from WorkGroupBasic up, while Spot and X-fer for the
            // taglist below need a strictly higher version. At exactly WorkGroupBasic the taglist
            // group therefore holds only the copy item.
            if (MainWindowViewModel.Instance.Version >= VersionControl.WorkGroupBasic)
                list.Add(Action_Copy_Taglist_To_Transfer_Path);

            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                list.Add(Action_Spot_Taglist);

                list.Add(Action_Xfer_Taglist_To_Pool_Bin);
            }

            list.Add(new MenuItemSeparatorModel());

            list.Add(Action_Show_Folder_Contents);

            list.Add(Action_Force_Show_All_Records);

            list.Add(new MenuItemSeparatorModel());

            // Both clear-search items share one >= WorkGroupBasic check. Bookmark needs >=
            // SoundFX, which is a separate comparison.
            if (MainWindowViewModel.Instance.Version >= VersionControl.WorkGroupBasic)
            {
                list.Add(Action_Clear_Search_Value_And_Keep_Blocks);

                list.Add(Action_Clear_All_Search_Blocks);
            }

            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
            {
                list.Add(Action_Bookmark_Search_With_Blocks);
            }

            list.Add(new MenuItemSeparatorModel());

            // The two delete items have no version check.
            list.Add(Action_Delete_Record);

            list.Add(Action_Delete_File);

            list.Add(new MenuItemSeparatorModel());

            list.Add(Action_Play_Random_Sound);

            // The Waveform submenu gets its own collection. It is attached as the Children of a
            // plain MenuItemModel below, not through MenuSubItemModel.
            var waveformGroup = new ObservableCollection<MenuItemModel>();

            waveformGroup.Add(Action_Waveform_Rebuild_Waveform);
            waveformGroup.Add(Action_Waveform_Build_All_Waveforms);
            waveformGroup.Add(new MenuItemSeparatorModel());

            // The marker item and the separator after it are added together. This prevents two
            // separators in a row when the version is not above WorkGroupBasic.
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                waveformGroup.Add(Action_Waveform_Add_Marker_Region);
                waveformGroup.Add(new MenuItemSeparatorModel());
            }
            // Sum to Mono is added for every version. The editing items that follow are limited to
            // the exact Animation value.
            waveformGroup.Add(Action_Waveform_Sum_To_Mono);

            // The destructive edit items appear only for Animation. Delete Selected Region and
            // Trim are created with IsEnabled false, so they start disabled until other code
            // enables them.
            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
            {
                waveformGroup.Add(Action_Waveform_Reverse_File);
                waveformGroup.Add(Action_Waveform_Delete_Selected_Region);
                waveformGroup.Add(Action_Waveform_Trim_File_Destructively);
                waveformGroup.Add(Action_Waveform_Overwrite_Edited_File);
                waveformGroup.Add(Action_Waveform_Save_File_As);
            }

            // The leading underscore in the label marks the access key in Avalonia menu headers,
            // following the same pattern as the other underscore labels in this file.
            list.Add(new MenuItemModel
            {
                Label = "_Waveform   >>",
                Gesture = null,
                Icon = null,
                Children = waveformGroup
            });

            // Hide and Quit, together with their separator, are only added when Utils.IsMacOS()
            // returns false.
            if (!Utils.IsMacOS())
            {
                list.Add(new MenuItemSeparatorModel());

                list.Add(Action_Hide);
                list.Add(Action_Quit);
            }

            // A new collection is returned each time, but the items in it are the shared field
            // instances.
            return list;
        }
        #endregion

        #region RESULT LIST OPTION SUBMENUS

        /// <summary>
        /// Returns a new collection with the seven result-list check items in a fixed order. There
        /// is no version gating. The items are the shared CheckMenuItemModel fields, so their
        /// checked state is shared wherever this list is used.
        /// </summary>
        public ObservableCollection<MenuItemModel> GetResultListOptionSubMenus()
        {
            var list = new ObservableCollection<MenuItemModel>();

            list.Add(Options_ResultList_Dim_Played_Records);
            // Retain Dimmed Records is placed right after Dim Played Records because its IsEnabled
            // was set from the dim option when it was created.
            list.Add(Options_ResultList_Retain_Dimmed_Records);
            list.Add(Options_ResultList_Expand_Rows_Dynamically);
            list.Add(Options_ResultsList_Disable_Split_File_Matching);
            list.Add(Options_ResultsList_Is_AutoComplete);
            list.Add(Options_ResultsList_Show_Album_Art);
            list.Add(Options_ResultsList_Show_Mini_Waveforms);

            // Each call returns a new collection, so GetDocumentsMenu receives a different list
            // object each time it runs.
            return list;
        }
        #endregion

        #region DATABASE MENU

        /// <summary>
        /// Builds a new Database menu collection on each call: file and database commands,
        /// maintenance commands, an optional Create Import item, and finally an Indexing submenu.
        /// Only the Create Import item and its separator are gated by version.
        /// </summary>
        ObservableCollection<MenuItemModel> GetDatabaseChildrenMenu()
        {
            var list = new ObservableCollection<MenuItemModel>();

            // These three items carry platform-dependent gestures that were chosen once, when
            // CreateDatabaseMenu ran.
            list.Add(Database_Import_Files);
            list.Add(Database_Open_Database);
            list.Add(Database_Create_New_Database);

            list.Add(new MenuItemSeparatorModel());

            list.Add(Database_Manage_Database);
            list.Add(Database_Rename_Current_Database);
            list.Add(Database_Delete_Current_Database);
            list.Add(Database_Clear_All_Records_In_Current_Database);
            list.Add(Database_Upload_Database_To_Server);

            list.Add(new MenuItemSeparatorModel());

            list.Add(Database_Show_Offline_Media);
            list.Add(Database_Remove_Offline_Media);
            list.Add(Database_Remove_Duplicate_Records);
            list.Add(Database_Show_Unburnt_Records);

            // The separator and Create Import are added together, so lower versions do not get an
            // extra separator.
            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                list.Add(new MenuItemSeparatorModel());
                list.Add(Database_Create_Import_From_Database);
            }

            // Indexing entries are collected in a List first and then copied into an
            // ObservableCollection for the submenu. Changing this local list after that copy would
            // not change the submenu.
            var indexing = new List<MenuItemModel>();
            indexing.Add(Database_Indexing_Rebuild_Indexes);
            indexing.Add(Database_Indexing_Reset_To_Defaults);
            indexing.Add(new MenuItemSeparatorModel());
            indexing.Add(Database_Indexing_FTS_Virtual_Table);
            indexing.Add(Database_Indexing_Desc_Filename);
            indexing.Add(Database_Indexing_Desc_Fname_Folder);
            indexing.Add(Database_Indexing_Desc_Fname_Category);
            indexing.Add(Database_Indexing_Desc_Fname_Dir);
            indexing.Add(Database_Indexing_Filename_Folder);
            indexing.Add(Database_Indexing_Desc_Keywords);
            indexing.Add(Database_Indexing_Fname_Desc_Kwrds);
            indexing.Add(Database_Indexing_Fname_Desk_Cat_Kwrds);
            // Always precedes the Indexing submenu, whatever the version.
            list.Add(new MenuItemSeparatorModel());
            // The Indexing parent is created fresh on each call and has no icon or gesture. Its
            // children are the shared Database_Indexing_* fields.
            list.Add(new MenuItemModel { Label = "Indexing", Children = new ObservableCollection<MenuItemModel>(indexing) });

            return list;
        }
        #endregion

        #region HELP MENU

        /// <summary>
        /// Builds a new Help menu collection on each call from the HelpPanel_* fields, which
        /// CreateViewPanelMenu creates. Only one item is gated by version, and the last group
        /// depends on the platform.
        /// </summary>
        ObservableCollection<MenuItemModel> GetHelpPanelChildrenMenu()
        {
            var list = new ObservableCollection<MenuItemModel>();

            list.Add(HelpPanel_Licenses);
            list.Add(HelpPanel_Activation_Panel);

            list.Add(new MenuItemSeparatorModel());

            list.Add(HelpPanel_View_Online_Manual);

            list.Add(HelpPanel_GetSupport);

            {
                // This check uses !=, so every version except Lite gets the workspace item,
                // whatever its position in VersionControl's order.
                if (MainWindowViewModel.Instance.Version != VersionControl.Lite)
                {
                    list.Add(HelpPanel_Slack_Workspace);
                }

                // Create Log sits inside the same braces as the workspace check but is outside the
                // if, so it is added for every version.
                list.Add(HelpPanel_CreateLog_Panel);
            }

            // About and Check for Updates, with their separator, are left out when Utils.IsMacOS()
            // returns true.
            if (!Utils.IsMacOS())
            {
                list.Add(new MenuItemSeparatorModel());

                list.Add(HelpPanel_About_Screen);
                list.Add(HelpPanel_Check_For_Update);
            }

            return list;
        }
        #endregion

        #region VIEW PANEL MENU

        /// <summary>
        /// Builds a new View menu collection on each call. It holds Options Page, the sidebar
        /// toggles, the panel toggles gated by version, a Window Layouts submenu and the
        /// floating-window and layout-editing items. The panel section repeats the gating used by
        /// GetRightSideToolsMenu and adds the Upload and Meter panels. A change to those version
        /// rules has to be made in both methods for the two menus to stay in step.
        /// </summary>
        ObservableCollection<MenuItemModel> GetViewPanelChildrenMenu()
        {
            var list = new ObservableCollection<MenuItemModel>();

            list.Add(ViewPanel_Show_Options_Page);

            list.Add(new MenuItemSeparatorModel());

            // The Mixer item is limited to the exact Animation value.
            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
            {
                list.Add(ViewPanel_Quick_Access_Panel);
            }

            list.Add(ViewPanel_Hide_Show_Left_Sidebar);
            list.Add(ViewPanel_Hide_Show_Right_Sidebar);

            list.Add(new MenuItemSeparatorModel());

            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
            {
                list.Add(ViewPanel_Metadata_Viewer_Panel);
            }

            list.Add(ViewPanel_Generator_Panel);
            // Upload Panel appears here for every version but is not part of
            // GetRightSideToolsMenu.
            list.Add(ViewPanel_Upload_Panel);

            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
            {
                list.Add(ViewPanel_BurnIn_Metadata_Panel);
            }

            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                list.Add(ViewPanel_Import_Export_Text_File);
            }

            list.Add(ViewPanel_Details_Panel);

            list.Add(ViewPanel_Rename_Panel);

            if (MainWindowViewModel.Instance.Version > VersionControl.WorkGroupBasic)
            {
                list.Add(ViewPanel_Process_Panel);
            }

            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
            {
                list.Add(ViewPanel_Marker_Panel);
            }

            // Meter Panel is added for every version and, like Upload, appears only in this menu.
            list.Add(ViewPanel_Meter_Panel);

            list.Add(new MenuItemSeparatorModel());

            // ** Menu
            {
                // The Window Layouts parent is created fresh on each call. Its four children are
                // the shared layout fields, listed in the order Layout 1 to Layout 4.
                var winLayouts = new MenuItemModel()
                {
                    Label = "Window Layouts",
                    Icon = "/Assets/BHLayout0.svg",
                    Gesture = null,
                    Children = new ObservableCollection<MenuItemModel>()
                    {
                        ViewPanel_ResetLayout_Layout1,
                        ViewPanel_ResetLayout_Layout2,
                        ViewPanel_ResetLayout_Layout3,
                        ViewPanel_ResetLayout_Layout4,
                    }
                };
                list.Add(winLayouts);
            }

            // Both floating-window items share one >= SoundFX check.
            if (MainWindowViewModel.Instance.Version >= VersionControl.SoundFX)
            {
                list.Add(ViewPanel_Hide_Floating_Windows);
                list.Add(ViewPanel_Show_Floating_Windows);
            }

            if (MainWindowViewModel.Instance.Version == VersionControl.Animation)
            {
                // Layout editing is limited to the exact Animation value and is the last item when
                // present.
                list.Add(ViewPanel_Edit_Panle_Layout);
            }

            return list;
        }
        #endregion

        #region GET MAIN MENU

        /// <summary>
        /// Builds the main menu bar: four top-level entries, Actions, Database, View and Help, each
        /// with children from the matching builder method. The version and platform checks inside
        /// those builders are evaluated at this call. A menu built before a version change keeps
        /// the old structure until GetMainMenu is called again.
        /// </summary>
        public MenuViewModel GetMainMenu()
        {
            // The builder gathers the top-level items, and ToImmutable then hands MenuViewModel a
            // fixed top-level list. The child collections inside each item stay observable and can
            // still change.
            var topLevelMenuItemsBuilder = ImmutableList.CreateBuilder<MenuItemModel>();

            // The Actions entry sets Command and Icon to null explicitly. The other three entries
            // leave those properties at whatever MenuItemModel uses by default.
            topLevelMenuItemsBuilder.Add(new MenuItemModel
            {
                Label = "_Actions",
                Gesture = null,
                ToolTip = null,
                Command = null,
                Icon = null,
                Children = GetActionsChildrenMenu(),
            }
            );

            topLevelMenuItemsBuilder.Add(new MenuItemModel
            {
                Label = "_Database",
                Gesture = null,
                ToolTip = null,
                Children = GetDatabaseChildrenMenu(),
            }
            );

            topLevelMenuItemsBuilder.Add(new MenuItemModel
            {
                Label = "_View",
                Gesture = null,
                ToolTip = null,
                Children = GetViewPanelChildrenMenu(),
            }
            );

            topLevelMenuItemsBuilder.Add(new MenuItemModel
            {
                Label = "_Help",
                Gesture = null,
                ToolTip = null,
                Children = GetHelpPanelChildrenMenu(),
            }
            );

            // ToImmutable copies the builder's contents into a new ImmutableList, so adding to the
            // builder afterwards would not change this menu.
            return new MenuViewModel(topLevelMenuItemsBuilder.ToImmutable());
        }

        #endregion

        /// <summary>
        /// Creates the five items for the search "more options" menu. None of them has a Command
        /// here. Two carry literal gesture strings, which are the same on every platform because
        /// there is no IsMacOS check.
        /// </summary>
        public void CreateSearchMoreOptionMenu()
        {
            SearchMoreOption_Create_Search_Block = new MenuItemModel()
            {
                Label = "Create Search Block",
                Gesture = "Ctrl+Shift+F",
            };

            SearchMoreOption_Create_Lock_Block = new MenuItemModel()
            {
                Label = "Add Lock Block",
                Gesture = "Ctrl+Shift+L",
            };

            SearchMoreOption_Remove_All_Blocks = new MenuItemModel()
            {
                Label = "Remove All Blocks",
            };

            SearchMoreOption_Disable_All_Blocks = new MenuItemModel()
            {
                Label = "Disable All Blocks",
            };

            SearchMoreOption_Enable_All_Blocks = new MenuItemModel()
            {
                Label = "Enable All Blocks",
            };
        }

        /// <summary>
        /// Creates every Action_* item. The single-key shortcuts come from
        /// KeyBindingService.Instance, while the platform-specific ones are literal strings chosen
        /// with Utils.IsMacOS(), using a "CMD+" prefix on macOS and "Ctrl+" elsewhere. Gestures are
        /// chosen once per service instance. None of these items gets a Command here, so clicking
        /// them only has an effect if other code attaches one through the fields.
        /// </summary>
        public void CreateActionsMenu()
        {
            // Command and Children are set to null explicitly, which marks this as a leaf entry
            // with no action attached yet.
            Action_Add_To_Taglist = new MenuItemModel()
            {
                Label = "_Add to Taglist",
                Gesture = KeyBindingService.Instance.T,
                Command = null,
                Icon = "/Assets/CommandBar/BHAddtoTaglist.svg",
                Children = null,
            };

            Action_Open_In_Wave_Editor = new MenuItemModel()
            {
                Label = "_Open in Wave Editor",
                Gesture = KeyBindingService.Instance.W,
                Icon = "/Assets/CommandBar/BHOpenInWaveEditor.svg",
                Children = null,
            };

            Action_Open_In_Wave_Editor2 = new MenuItemModel()
            {
                Label = "Open in Wave Editor2",
                Gesture = KeyBindingService.Instance.Alt_W,
                Icon = "/Assets/CommandBar/BHOpenInWaveEditor.svg",
                Children = null,
            };

            Action_OpenContainer_Folder = new MenuItemModel()
            {
                Label = "Open Containing _Folder",
                Gesture = KeyBindingService.Instance.O,
                Icon = "/Assets/CommandBar/BHOpenFolder.svg",
                Children = null,
            };

            Action_Copy_To_Transfer_Path = new MenuItemModel()
            {
                Label = "_Copy to Transfer Path",
                Gesture = KeyBindingService.Instance.C,
                Icon = "/Assets/CommandBar/BHXfer.svg",
                Children = null,
            };

            Action_Spot_To_Track_In_Target_App = new MenuItemModel()
            {
                Label = "_Spot to Track in Target App",
                Gesture = KeyBindingService.Instance.S,
                Icon = "/Assets/CommandBar/BHSpotToTrack_Brighter.svg",
                Children = null,
            };

            Action_Xfer_To_Pool_Bin_In_Target_App = new MenuItemModel()
            {
                Label = "_X-fer to Pool/Bin in Target App",
                Gesture = KeyBindingService.Instance.X,
                Icon = "/Assets/CommandBar/BHXfer.svg",
                Children = null,
            };

            Action_Copy_Taglist_To_Transfer_Path = new MenuItemModel()
            {
                Label = "Copy 'Taglist' to Transfer Path",
                Gesture = KeyBindingService.Instance.Shift_C,
                Icon = "/Assets/CommandBar/BHXfer.svg",
                Children = null,
            };

            Action_Spot_Taglist = new MenuItemModel()
            {
                Label = "Spot 'Taglist'",
                Gesture = KeyBindingService.Instance.Shift_S,
                Icon = "/Assets/CommandBar/BHSpotToTrack_Brighter.svg",
                Children = null,
            };

            Action_Xfer_Taglist_To_Pool_Bin = new MenuItemModel()
            {
                Label = "X-fer 'Taglist' to Pool/Bin",
                Gesture = KeyBindingService.Instance.Shift_X,
                Icon = "/Assets/CommandBar/BHXfer.svg",
                Children = null,
            };

            Action_Show_Folder_Contents = new MenuItemModel()
            {
                Label = "Show Folder Contents",
                Gesture = KeyBindingService.Instance.Alt_F,
                Icon = null,
                Children = null,
            };

            Action_Force_Show_All_Records = new MenuItemModel()
            {
                Label = $"Force Show All Records",
                Gesture = null,
                Icon = null,
                Children = null,
            };

            Action_Clear_Search_Value_And_Keep_Blocks = new MenuItemModel()
            {
                Label = $"Clear Search Values",
                Gesture = KeyBindingService.Instance.Ctrl_Shift_C,
                Icon = null,
                Children = null,
            };

            Action_Clear_All_Search_Blocks = new MenuItemModel()
            {
                Label = $"Clear Search Values and Blocks",
                Gesture = KeyBindingService.Instance.Ctrl_Shift_Alt_C,
                Icon = null,
                Children = null,
            };

            // One of the platform-switched gestures: "CMD+B" on macOS and "Ctrl+B" elsewhere. The
            // displayed text follows the platform, while the actual key handling is outside this
            // class.
            Action_Bookmark_Search_With_Blocks = new MenuItemModel()
            {
                Label = $"Bookmark Search with Blocks",
                Gesture = (Utils.IsMacOS()) ? "CMD+B" : "Ctrl+B",
                Icon = "/Assets/NodeTree/BHFavorites.svg",
                Children = null,
            };

            // The ternary is split over lines but works like the other platform switches, giving
            // "CMD+Delete" or "Ctrl+Delete".
            Action_Delete_Record = new MenuItemModel()
            {
                Label = "Delete Record",
                Gesture = (Utils.IsMacOS())
                    ? "CMD+Delete"
                    : "Ctrl+Delete",
                Children = null,
                Icon = "/Assets/BHDeleteXThin.svg",
            };

            // The literal "Ctrl+Shift+Delete" has no macOS variant, so the same text is shown on
            // every platform.
            Action_Delete_File = new MenuItemModel()
            {
                Label = "Delete File",
                Gesture = "Ctrl+Shift+Delete",
                Icon = "/Assets/BHTrashCan.svg",
                Children = null,
            };

            // The gesture text "Shift+OemQuestion" uses the name of the question-mark key, which
            // matches the "(?)" in the label.
            Action_Play_Random_Sound = new MenuItemModel()
            {
                Label = $"Play Random Sound (?)",
                Gesture = $"Shift+OemQuestion",
                Icon = "/Assets/CommandBar/BHRandom.svg",
                Children = null,
            };

            Action_Waveform_Rebuild_Waveform = new MenuItemModel()
            {
                Label = $"Rebuild Waveform",
                Gesture = "F5",
                Icon = null,
                Children = null,
            };

            Action_Waveform_Build_All_Waveforms = new MenuItemModel()
            {
                Label = $"Build All Waveforms",
                Gesture = null,
                Icon = null,
                Children = null,
            };

            Action_Waveform_Add_Marker_Region = new MenuItemModel()
            {
                Label = $"Add Marker/Region",
                Gesture = "M",
                Icon = null,
                Children = null,
            };

            Action_Waveform_Sum_To_Mono = new MenuItemModel()
            {
                Label = $"Sum to Mono",
                Gesture = "Shift+M",
                Icon = null,
                Children = null,
            };

            Action_Waveform_Reverse_File = new MenuItemModel()
            {
                Label = $"Reverse File",
                Gesture = (Utils.IsMacOS()) ? "CMD+R" : "Ctrl+R",
                Icon = null,
                Children = null,
            };

            // Created disabled. The plain "Delete" gesture text is shown even while the item
            // cannot be used.
            Action_Waveform_Delete_Selected_Region = new MenuItemModel()
            {
                Label = $"Delete Selected Region",
                Gesture = $"Delete",
                Icon = null,
                Children = null,
                IsEnabled = false,
            };

            // Also created disabled. Overwrite and Save As, created below, start enabled, so only
            // these two editing items need to be enabled by other code.
            Action_Waveform_Trim_File_Destructively = new MenuItemModel()
            {
                Label = $"Trim to Selection",
                Gesture = (Utils.IsMacOS()) ? "CMD+Shift+T" : "Ctrl+Shift+T",
                Icon = null,
                Children = null,
                IsEnabled = false,
            };

            Action_Waveform_Overwrite_Edited_File = new MenuItemModel()
            {
                Label = $"Overwrite Edited File",
                Gesture = (Utils.IsMacOS()) ? "CMD+S" : "Ctrl+S",
                Icon = null,
                Children = null,
            };

            Action_Waveform_Save_File_As = new MenuItemModel()
            {
                Label = $"Save File As...",
                Gesture =  (Utils.IsMacOS()) ? "CMD+Shift+S" : "Ctrl+Shift+S",
                Icon = null,
                Children = null,
            };

            // Hide and Quit use KeyBindingService gestures. GetActionsChildrenMenu adds them only
            // when the platform is not macOS, but they are still created on every platform.
            Action_Hide = new MenuItemModel()
            {
                Label = "Hide elvezo",
                Gesture = KeyBindingService.Instance.Alt_H,
                Icon = null,
                Children = null,
            };

            Action_Quit = new MenuItemModel()
            {
                Label = "Quit elvezo",
                Gesture = KeyBindingService.Instance.Ctrl_Q,
                Icon = "/Assets/BHDeleteXCircle.svg",
                Children = null,
            };
        }

        /// <summary>
        /// Creates the option toggles. Items made as CheckMenuItemModel, the result-list ones, read
        /// their initial IsChecked from elvezoOptions.Instance.GeneralOption. The waveform items
        /// are plain MenuItemModel but also read IsChecked from WaveformOption. The search-bar and
        /// details-panel items are selectable but get no initial checked value here. All values are
        /// read once, when the item is created.
        /// </summary>
        public void CreateOptionsMenu()
        {
            // IsSelectable is set but IsChecked is not, so this item's initial checked state is
            // the MenuItemModel default.
            Options_Searchbar_Auto_Complete = new MenuItemModel()
            {
                Label = "Auto-Complete",
                Gesture = null,
                IsSelectable = true,
            };

            Options_Searchbar_Spell_Check_Searches = new MenuItemModel()
            {
                Label = "Spell Check",
                Gesture = null,
                IsSelectable = true,
            };

            Options_Searchbar_Thesaurus_Search = new MenuItemModel()
            {
                Label = "Thesaurus",
                Gesture = null,
                IsSelectable = true,
            };

            Options_Searchbar_Deep_Character_Search = new MenuItemModel()
            {
                Label = "Deep Character Search",
                Gesture = null,
                IsSelectable = true,
            };

            Options_Searchbar_Disable_CPM_Search = new MenuItemModel()
            {
                Label = "Disable CPM Search",
                Gesture = null,
                IsSelectable = true,
            };

            // IsChecked is copied from the option when the item is created. The copy is not bound,
            // so the option and the item only stay in agreement if the code that handles the
            // toggle updates both.
            Options_ResultList_Dim_Played_Records = new CheckMenuItemModel()
            {
                Label = "Dim Played Records",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsDimPlayedRecords,
            };

            // IsEnabled is taken from IsDimPlayedRecords. Retaining dimmed records can only be
            // toggled while dimming is on, for example disabled at startup when dimming is off.
            // Code that toggles Dim Played Records must also update this item's IsEnabled to keep
            // that rule.
            Options_ResultList_Retain_Dimmed_Records = new CheckMenuItemModel()
            {
                Label = "Retain Dimmed Records",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsRetainDimmedRecords,
                IsEnabled = elvezoOptions.Instance.GeneralOption.IsDimPlayedRecords,
            };

            Options_ResultList_Expand_Rows_Dynamically = new CheckMenuItemModel()
            {
                Label = "Expand Rows Dynamically",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsExpandRowsDynamically,
            };

            // The label says split file matching, but the checked value comes from
            // IsDisableSplitPlayback. That option property is what this item reflects.
            Options_ResultsList_Disable_Split_File_Matching = new CheckMenuItemModel()
            {
                Label = "Disable Split File Matching",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback,
            };

            Options_ResultsList_Is_AutoComplete = new CheckMenuItemModel()
            {
                Label = "Auto-Complete Editing",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsAutoCompleteEditing,
            };

            Options_ResultsList_Show_Album_Art = new CheckMenuItemModel()
            {
                Label = "Show Album Art",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsShowAlbumArt,
            };

            Options_ResultsList_Show_Mini_Waveforms = new CheckMenuItemModel()
            {
                Label = "Show Mini Waveforms",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.GeneralOption.IsShowMiniWaveforms,
            };

            // Disable Waveform Zoom is the only waveform item that gets no initial IsChecked from
            // WaveformOption.
            Options_Waveform_Disable_Waveform_Zoom = new MenuItemModel()
            {
                Label = "Disable Waveform Zoom",
                Gesture = null,
                IsSelectable = true,
            };

            // A plain MenuItemModel that still takes IsChecked from the option. This shows the
            // base type supports a checked state, even though these items were not made as
            // CheckMenuItemModel.
            Options_Waveform_Use_Waveform_Caching = new MenuItemModel()
            {
                Label = "Use Waveform Caching",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.WaveformOption.IsUseWaveformCaching,
                
            };

            Options_Waveform_Cache_Locally = new MenuItemModel()
            {
                Label = "Cache Locally",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.WaveformOption.CacheLocally,

            };

            Options_Waveform_Hide_Markers = new MenuItemModel()
            {
                Label = "Hide Markers",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.WaveformOption.IsHideMarkers,

            };

            Options_Waveform_Auto_Gain_Waveform = new MenuItemModel()
            {
                Label = "Auto Gain Waveform",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.WaveformOption.IsAutoGainWavefrom,

            };

            Options_Waveform_Skip_Silence = new MenuItemModel()
            {
                Label = "Skip Silence",
                Gesture = null,
                IsSelectable = true,
                IsChecked = elvezoOptions.Instance.WaveformOption.IsSkipSilenceEnabled
            };

            Options_DetailsPanel_Dynamic_Display = new MenuItemModel()
            {
                Label = "Dynamic Display",
                Gesture = null,
                IsSelectable = true,
            };

            Options_DetailsPanel_User_Definable_Display = new MenuItemModel()
            {
                Label = "User Definable Display",
                Gesture = null,
                IsSelectable = true,
            };

            Options_DetailsPanel_Auto_Completed_Editing = new MenuItemModel()
            {
                Label = "Auto-Complete Editing",
                Gesture = null,
                IsSelectable = true,
            };

            Options_DetailsPanel_Hide_spectrum_Meters = new MenuItemModel()
            {
                Label = "Hide Spectrum Meters",
                Gesture = null,
                IsSelectable = true,
            };
        }

        /// <summary>
        /// Creates every Database_* item. Command items have IsSelectable false and no icon. The
        /// indexing scheme items near the end have IsSelectable true. Gestures for the first four
        /// items switch between "CMD+" and "Ctrl+" using Utils.IsMacOS().
        /// </summary>
        public void CreateDatabaseMenu()
        {
            // Sets IsSelectable false explicitly so the item behaves as a plain command rather
            // than a toggle.
            Database_Import_Files = new MenuItemModel()
            {
                Label = "Import to Database",
                Gesture = (Utils.IsMacOS())
                    ? "CMD+I" : "Ctrl+I",
                IsSelectable = false,
                Icon = null,
            };

            Database_Open_Database = new MenuItemModel()
            {
                Label = "Open Database",
                Gesture = (Utils.IsMacOS())
                    ? "CMD+O" : "Ctrl+O",
                IsSelectable = false,
                Icon = null,
            };

            Database_Create_New_Database = new MenuItemModel()
            {
                Label = "Create New Database",
                Gesture = (Utils.IsMacOS())
                    ? "CMD+N" : "Ctrl+N",
                IsSelectable = false,
                Icon = null,
            };

            Database_Manage_Database = new MenuItemModel()
            {
                Label = "Manage Databases",
                IsSelectable = false,
                Icon = null,
                Gesture = (Utils.IsMacOS())
                    ? "CMD+D" : "Ctrl+D",
            };

            Database_Rename_Current_Database = new MenuItemModel()
            {
                Label = "Rename Current Database",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Delete_Current_Database = new MenuItemModel()
            {
                Label = "Delete Current Database",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Clear_All_Records_In_Current_Database = new MenuItemModel()
            {
                Label = "Clear All Records in Database",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Upload_Database_To_Server = new MenuItemModel()
            {
                Label = "Share Database with Team",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Refresh_UCS_Template_Metadata = new MenuItemModel()
            {
                Label = "Refresh UCS Template Metadata",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Remove_Duplicate_Records = new MenuItemModel()
            {
                Label = "Remove 'Duplicate Records'",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Cleanup_Missing_Database = new MenuItemModel()
            {
                Label = "Cleanup Missing Databases",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Create_Import_From_Database = new MenuItemModel()
            {
                Label = "Create 'Import' from Database",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Remove_Offline_Media = new MenuItemModel()
            {
                Label = "Remove 'Offline Media'",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Show_Offline_Media = new MenuItemModel()
            {
                Label = "Show 'Offline Media'",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Show_Unburnt_Records = new MenuItemModel()
            {
                Label = "Show 'Unburnt Records'",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            // Rebuild Indexes and Reset to Defaults are commands like the items above, while the
            // entries that follow are selectable index schemes.
            Database_Indexing_Rebuild_Indexes = new MenuItemModel()
            {
                Label = "Rebuild Indexes",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            Database_Indexing_Reset_To_Defaults = new MenuItemModel()
            {
                Label = "Reset to Defaults",
                Gesture = null,
                IsSelectable = false,
                Icon = null,
            };

            // From here on, each indexing item is selectable and names a combination of fields in
            // its label. GetDatabaseChildrenMenu places them after a separator in the Indexing
            // submenu, in the same order as here.
            Database_Indexing_FTS_Virtual_Table = new MenuItemModel()
            {
                Label = "FTS Virtual Table",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Desc_Filename = new MenuItemModel()
            {
                Label = "Description+Filename",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Desc_Fname_Folder = new MenuItemModel()
            {
                Label = "Desc+FName+Folder",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Desc_Fname_Category = new MenuItemModel()
            {
                Label = "Desc+FName+Category",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Desc_Fname_Dir = new MenuItemModel()
            {
                Label = "Desc+FName+Directory",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Filename_Folder = new MenuItemModel()
            {
                Label = "Filename+Folder",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Desc_Keywords = new MenuItemModel()
            {
                Label = "Description+Keywords",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Fname_Desc_Kwrds = new MenuItemModel()
            {
                Label = "FName+Desc+Kwrds",
                Gesture = null,
                IsSelectable = true,
            };

            Database_Indexing_Fname_Desk_Cat_Kwrds = new MenuItemModel()
            {
                Label = "FName+Desc+Cat+Kwrds",
                Gesture = null,
                IsSelectable = true,
            };
        }

        /// <summary>
        /// Creates the View items and also the Help items: Licenses, Activation, Knowledge Base,
        /// Get Support, Create Log, the workspace item, About and Check for Updates. The View and
        /// Help builders both depend on this method having run. The F-key gestures F1 to F12 are
        /// given out across these items as literal strings.
        /// </summary>
        public void CreateViewPanelMenu()
        {
            ViewPanel_Show_Options_Page = new MenuItemModel()
            {
                Label = "Options Page",
                Gesture = "Ctrl+,",
                Icon = "/Assets/BHOptions.svg",
            };

            // A Help item created inside the View setup method. GetHelpPanelChildrenMenu adds it
            // to the Help menu, not the View menu.
            HelpPanel_Activation_Panel = new MenuItemModel()
            {
                Label = "Activation",
                Gesture = null,
                Icon = "/Assets/BHActivate.svg",
            };

            HelpPanel_Licenses = new MenuItemModel()
            {
                Label = "Licenses",
                Gesture = null,
                Icon = "/Assets/StartScreen/BHLicense.svg",
            };

            ViewPanel_ResetLayout_Layout1 = new MenuItemModel()
            {
                Label = "Layout 1",
                Gesture = null,
                Icon = "/Assets/BHLayout1.svg",
            };

            ViewPanel_ResetLayout_Layout2 = new MenuItemModel()
            {
                Label = "Layout 2",
                Gesture = null,
                Icon = "/Assets/BHLayout2.svg",
            };

            ViewPanel_ResetLayout_Layout3 = new MenuItemModel()
            {
                Label = "Layout 3",
                Gesture = null,
                Icon = "/Assets/BHLayout3.svg",
            };

            ViewPanel_ResetLayout_Layout4 = new MenuItemModel()
            {
                Label = "Layout 4",
                Gesture = null,
                Icon = "/Assets/BHLayout4.svg",
            };

            ViewPanel_Hide_Floating_Windows = new MenuItemModel()
            {
                Label = "Hide Floating Windows",
                Gesture = null,
            };

            ViewPanel_Show_Floating_Windows = new MenuItemModel()
            {
                Label = "Show Floating Windows",
                Gesture = null,
            };

            ViewPanel_Edit_Panle_Layout = new MenuItemModel()
            {
                Label = "Enable Layout Editing",
                Gesture = null,
            };

            // F1 is used for the Knowledge Base, while F2 to F12 are assigned to the panel items
            // further down.
            HelpPanel_View_Online_Manual = new MenuItemModel()
            {
                Label = "Knowledge Base",
                Gesture = "F1",
                Icon = "/Assets/BHKnowledgeBase.svg",
            };

            HelpPanel_GetSupport = new MenuItemModel()
            {
                Label = "Get Support",
                Icon = "/Assets/BHGetSupport.svg",
            };

            ViewPanel_Quick_Access_Panel = new MenuItemModel()
            {
                Label = "Mixer",
                Gesture = "F2",
                Icon = "/Assets/BHQAP.svg",
            };

            ViewPanel_Metadata_Viewer_Panel = new MenuItemModel()
            {
                Label = "Metadata Viewer Panel",
                Gesture = "F3",
                Icon = "/Assets/BHEyeSimple.svg",
            };

            ViewPanel_BurnIn_Metadata_Panel = new MenuItemModel()
            {
                Label = "BurnIn Metadata Panel",
                Gesture = "F6",
                Icon = "/Assets/BHBurnIn.svg",
            };

            ViewPanel_Import_Export_Text_File = new MenuItemModel()
            {
                Label = "Import/Export Text File",
                Gesture = "F7",
                Icon = "/Assets/BHTextFile.svg",
            };

            ViewPanel_Details_Panel = new MenuItemModel()
            {
                Label = "Details Panel",
                Gesture = "F8",
                Icon = "/Assets/BHDetailsPanel.svg",
            };

            ViewPanel_Rename_Panel = new MenuItemModel()
            {
                Label = "Rename Panel",
                Gesture = "F9",
                Icon = "/Assets/BHRename.svg",
            };

            ViewPanel_Process_Panel = new MenuItemModel()
            {
                Label = "Process Panel",
                Gesture = "F10",
                Icon = "/Assets/BHPlugin.svg",
            };

            ViewPanel_Marker_Panel = new MenuItemModel()
            {
                Label = "Marker Panel",
                Gesture = "F11",
                Icon = "/Assets/Markers/BHMarkerMenuItem.svg",
            };

            ViewPanel_Meter_Panel = new MenuItemModel()
            {
                Label = "Meter Panel",
                Gesture = null,
                Icon = null,
            };

            ViewPanel_Generator_Panel = new MenuItemModel()
            {
                Label = "AI Generator",
                Gesture = "F4",
                Icon = "/Assets/BHGenerator.svg",
            };

            ViewPanel_Upload_Panel = new MenuItemModel()
            {
                Label = "Upload Panel",
                Gesture = null,
                Icon = null,
            };

            // Uses "CMD+Shift+F11" on macOS and "Ctrl+Shift+F11" elsewhere. This is different from
            // the plain "F11" given to the Marker panel.
            HelpPanel_CreateLog_Panel = new MenuItemModel()
            {
                Label = "Create Log For Support",
                Gesture = (Utils.IsMacOS())
                    ? "CMD+Shift+F11"
                    : "Ctrl+Shift+F11",
                Icon = "/Assets/BHLogFile.svg",
            };

            ViewPanel_Taglist_Panel = new MenuItemModel()
            {
                Label = "Taglist Page",
                Icon = "/Assets/CommandBar/BHAddtoTaglist.svg",
            };

            ViewPanel_CloudPacks_MarketPlace = new MenuItemModel()
            {
                Label = "//-- CloudPacks MarketPlace",
                Gesture = "F12",
                Icon = "/Assets/BHCloudPacksMenuItem.svg",
            };

            // The sidebar toggles use the single-key gesture texts "E" and "P", with no modifier.
            ViewPanel_Hide_Show_Left_Sidebar = new MenuItemModel()
            {
                Label = "Hide/Show Left Sidebar",
                Gesture = "E",
                Icon = "/Assets/BHSiderbarLeft.svg",
            };

            ViewPanel_Hide_Show_Right_Sidebar = new MenuItemModel()
            {
                Label = "Hide/Show Right Sidebar",
                Gesture = "P",
                Icon = "/Assets/BHSiderbarRight.svg",
            };

            HelpPanel_Slack_Workspace = new MenuItemModel()
            {
                Label = "SLACK Workspace",
                Icon = "/Assets/BHSlackWorkspace.svg",
            };

            HelpPanel_About_Screen = new MenuItemModel()
            {
                Label = "About elvezo",
                Icon = "/Assets/BHInfo.svg",
            };

            HelpPanel_Check_For_Update = new MenuItemModel()
            {
                Label = "Check for Updates...",
                Gesture = null,
                Icon = "/Assets/BHRefreshMenuItem.svg",
            };
        }

        #region Menu Items

        // ** SEARCH MORE OPTIONS

        public MenuItemModel SearchMoreOption_Create_Search_Block;

        /// <summary>
        /// Search-block menu items, assigned in CreateSearchMoreOptionMenu. These and the fields
        /// below are public and writable, and each Create method replaces them. Lists built before
        /// a replacement keep the previous instances.
        /// </summary>
        public MenuItemModel SearchMoreOption_Create_Lock_Block;

        public MenuItemModel SearchMoreOption_Remove_All_Blocks;

        public MenuItemModel SearchMoreOption_Disable_All_Blocks;

        public MenuItemModel SearchMoreOption_Enable_All_Blocks;

        // ** DOCUMENTS
        public MenuItemModel Documents_Results;
        /// <summary>
        /// Documents menu items, assigned in CreateDocumentsMenu and added by GetDocumentsMenu.
        /// </summary>
        public MenuItemModel Documents_Taglist;
        public MenuItemModel Documents_Options;
        public MenuItemModel Documents_Close;

        // ** ACTIONS
        public MenuItemModel Action_Add_To_Taglist;
        /// <summary>
        /// Actions menu items, assigned in CreateActionsMenu. Action_Rename_Description is declared
        /// here but CreateActionsMenu does not assign it, so it stays null.
        /// </summary>
        public MenuItemModel Action_Open_In_Wave_Editor;
        public MenuItemModel Action_Open_In_Wave_Editor2;
        public MenuItemModel Action_OpenContainer_Folder;
        public MenuItemModel Action_Copy_To_Transfer_Path;
        public MenuItemModel Action_Copy_Taglist_To_Transfer_Path;
        public MenuItemModel Action_Spot_To_Track_In_Target_App;
        public MenuItemModel Action_Xfer_To_Pool_Bin_In_Target_App;
        public MenuItemModel Action_Spot_Taglist;
        public MenuItemModel Action_Xfer_Taglist_To_Pool_Bin;
        public MenuItemModel Action_Show_Folder_Contents;
        public MenuItemModel Action_Force_Show_All_Records;
        public MenuItemModel Action_Clear_All_Search_Blocks;
        public MenuItemModel Action_Clear_Search_Value_And_Keep_Blocks;
        public MenuItemModel Action_Bookmark_Search_With_Blocks;
        public MenuItemModel Action_Rename_Description;
        public MenuItemModel Action_Delete_Record;
        public MenuItemModel Action_Delete_File;
        public MenuItemModel Action_Play_Random_Sound;
        public MenuItemModel Action_Waveform_Rebuild_Waveform;
        public MenuItemModel Action_Waveform_Build_All_Waveforms;
        public MenuItemModel Action_Waveform_Add_Marker_Region;
        public MenuItemModel Action_Waveform_Sum_To_Mono;
        public MenuItemModel Action_Waveform_Reverse_File;
        public MenuItemModel Action_Waveform_Delete_Selected_Region;
        public MenuItemModel Action_Waveform_Trim_File_Destructively;
        public MenuItemModel Action_Waveform_Overwrite_Edited_File;
        public MenuItemModel Action_Waveform_Save_File_As;
        public MenuItemModel Action_Hide;
        public MenuItemModel Action_Quit;

        // ** OPTIONS
        #region Searchbar-Options
        public MenuItemModel Options_Searchbar_Auto_Complete;
        /// <summary>
        /// Search-bar option toggles, assigned in CreateOptionsMenu with no initial checked value.
        /// </summary>
        public MenuItemModel Options_Searchbar_Spell_Check_Searches;
        public MenuItemModel Options_Searchbar_Thesaurus_Search;
        public MenuItemModel Options_Searchbar_Deep_Character_Search;
        public MenuItemModel Options_Searchbar_Disable_CPM_Search;
        #endregion

        #region Results-List-Options
        /// <summary>
        /// Declared as CheckMenuItemModel, which matches the type CreateOptionsMenu creates for
        /// them. GetResultListOptionSubMenus adds them to a collection of MenuItemModel.
        /// </summary>
        public CheckMenuItemModel Options_ResultList_Dim_Played_Records;
        public CheckMenuItemModel Options_ResultList_Retain_Dimmed_Records;
        public CheckMenuItemModel Options_ResultList_Expand_Rows_Dynamically;

        public CheckMenuItemModel Options_ResultsList_Disable_Split_File_Matching;
        public CheckMenuItemModel Options_ResultsList_Is_AutoComplete;
        public CheckMenuItemModel Options_ResultsList_Show_Album_Art;
        public CheckMenuItemModel Options_ResultsList_Show_Mini_Waveforms;
        /// <summary>
        /// Waveform option toggles typed as plain MenuItemModel, in the same region as the
        /// result-list options. Their initial checked values come from WaveformOption.
        /// </summary>
        public MenuItemModel Options_Waveform_Use_Waveform_Caching;
        public MenuItemModel Options_Waveform_Cache_Locally;
        public MenuItemModel Options_Waveform_Disable_Waveform_Zoom;
        public MenuItemModel Options_Waveform_Hide_Markers;
        public MenuItemModel Options_Waveform_Auto_Gain_Waveform;
        public MenuItemModel Options_Waveform_Skip_Silence;
        #endregion

        #region Details-Panel-Options
        /// <summary>
        /// Details-panel option toggles, created selectable with no initial checked value.
        /// </summary>
        public MenuItemModel Options_DetailsPanel_Dynamic_Display;
        public MenuItemModel Options_DetailsPanel_User_Definable_Display;
        public MenuItemModel Options_DetailsPanel_Auto_Completed_Editing;
        public MenuItemModel Options_DetailsPanel_Hide_spectrum_Meters;
        #endregion

        // ** DATABASE
        public MenuItemModel Database_Manage_Database;
        /// <summary>
        /// Database command items, assigned in CreateDatabaseMenu. GetDatabaseChildrenMenu places
        /// them in its own order, which differs from the order of these declarations.
        /// </summary>
        public MenuItemModel Database_Import_Files;
        public MenuItemModel Database_Open_Database;
        public MenuItemModel Database_Create_New_Database;
        public MenuItemModel Database_Rename_Current_Database;
        public MenuItemModel Database_Delete_Current_Database;
        public MenuItemModel Database_Clear_All_Records_In_Current_Database;
        public MenuItemModel Database_Upload_Database_To_Server;
        public MenuItemModel Database_Refresh_UCS_Template_Metadata;
        public MenuItemModel Database_Remove_Duplicate_Records;
        public MenuItemModel Database_Cleanup_Missing_Database;
        public MenuItemModel Database_Create_Import_From_Database;
        public MenuItemModel Database_Remove_Offline_Media;
        public MenuItemModel Database_Show_Offline_Media;
        public MenuItemModel Database_Show_Unburnt_Records;
        // ** Indexing
        public MenuItemModel Database_Indexing_Rebuild_Indexes;
        /// <summary>
        /// Indexing submenu items. Rebuild and Reset are commands, and the rest are selectable
        /// scheme choices.
        /// </summary>
        public MenuItemModel Database_Indexing_Reset_To_Defaults;
        public MenuItemModel Database_Indexing_FTS_Virtual_Table;
        public MenuItemModel Database_Indexing_Desc_Filename;
        public MenuItemModel Database_Indexing_Desc_Fname_Folder;
        public MenuItemModel Database_Indexing_Desc_Fname_Category;
        public MenuItemModel Database_Indexing_Desc_Fname_Dir;
        public MenuItemModel Database_Indexing_Filename_Folder;
        public MenuItemModel Database_Indexing_Desc_Keywords;
        public MenuItemModel Database_Indexing_Fname_Desc_Kwrds;
        public MenuItemModel Database_Indexing_Fname_Desk_Cat_Kwrds;

        // ** VIEW PANEL
        public MenuItemModel ViewPanel_Show_Options_Page;
        /// <summary>
        /// View menu items, assigned in CreateViewPanelMenu. Several of them are also returned by
        /// GetRightSideToolsMenu, so the same instance appears in both menus.
        /// </summary>
        public MenuItemModel ViewPanel_ResetLayout_Layout1;
        public MenuItemModel ViewPanel_ResetLayout_Layout2;
        public MenuItemModel ViewPanel_ResetLayout_Layout3;
        public MenuItemModel ViewPanel_ResetLayout_Layout4;
        public MenuItemModel ViewPanel_Hide_Floating_Windows;
        public MenuItemModel ViewPanel_Show_Floating_Windows;
        public MenuItemModel ViewPanel_Edit_Panle_Layout;
        public MenuItemModel ViewPanel_Quick_Access_Panel;
        public MenuItemModel ViewPanel_Metadata_Viewer_Panel;
        public MenuItemModel ViewPanel_Generator_Panel;
        public MenuItemModel ViewPanel_Upload_Panel;

        public MenuItemModel ViewPanel_BurnIn_Metadata_Panel;
        public MenuItemModel ViewPanel_Import_Export_Text_File;
        public MenuItemModel ViewPanel_Details_Panel;
        public MenuItemModel ViewPanel_Rename_Panel;
        public MenuItemModel ViewPanel_Process_Panel;
        public MenuItemModel ViewPanel_Marker_Panel;
        public MenuItemModel ViewPanel_Meter_Panel;
        public MenuItemModel ViewPanel_CloudPacks_MarketPlace;
        public MenuItemModel ViewPanel_Taglist_Panel;
        public MenuItemModel ViewPanel_Hide_Show_Left_Sidebar;
        public MenuItemModel ViewPanel_Hide_Show_Right_Sidebar;

        // ** HELP PANEL
        public MenuItemModel HelpPanel_Licenses;
        /// <summary>
        /// Help menu items. They are assigned in CreateViewPanelMenu, not in a separate Help
        /// creation method.
        /// </summary>
        public MenuItemModel HelpPanel_Activation_Panel;
        public MenuItemModel HelpPanel_View_Online_Manual;
        public MenuItemModel HelpPanel_About_Screen;
        public MenuItemModel HelpPanel_GetSupport;
        public MenuItemModel HelpPanel_CreateLog_Panel;
        public MenuItemModel HelpPanel_Check_For_Update;
        public MenuItemModel HelpPanel_Slack_Workspace;

        #endregion
    }
}
