namespace ElveZo {
    
    
    /// <summary>
    /// WindowMain
    /// </summary>
    public partial class WindowMain : System.Windows.Window, System.Windows.Forms.IWin32Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.ElveZo = ((ElveZo.WindowMain)(target));
            this.ElveZo.Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
            this.ElveZo.KeyUp += new System.Windows.Input.KeyEventHandler(this.Window_KeyUp);
            this.ElveZo.KeyDown += new System.Windows.Input.KeyEventHandler(this.Window_KeyDown);
            this.ElveZo.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
            this.ElveZo.SourceInitialized += new System.EventHandler(this.ElveZo_SourceInitialized);
            this.ElveZo.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.Window_MouseWheel);
            this.ElveZo.SizeChanged += new System.Windows.SizeChangedEventHandler(this.WindowMain_SizeChanged);
            this.ElveZo.Deactivated += new System.EventHandler(this.Window_Deactivated);
            this.ElveZo.Activated += new System.EventHandler(this.ElveZo_Activated);
            this.ElveZo.Initialized += new System.EventHandler(this.ElveZo_Initialized);
            return;
            case 5:
            this.HideRightPanel_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 6:
            this.ShowRightPanel_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 7:
            this.ShowResults_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 8:
            this.TargetAppDisabled_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 9:
            this.TargetAppEnabled_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 10:
            this.HideBrowserMenuRight_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 11:
            this.HidePeekTreeSettings_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 12:
            this.ShowBrowserMenuLeft_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 13:
            this.HideMenuTaglist_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 14:
            this.ShowTaglistInfo_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 15:
            this.PrePostDisable_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 16:
            this.ChangeFontVerdana_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 17:
            this.HideMessageBox_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 18:
            this.HideMenuTaglist_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 19:
            this.ShowMainMenu_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 20:
            this.ShowAboutScreen_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 21:
            this.RandomMouseEnter_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 22:
            this.RandomMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 23:
            this.OpenInWaveFormEditorMouseEnter_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 24:
            this.OpenInWaveFormEditorMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 25:
            this.CopytoTempDirMouseEnter_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 26:
            this.CopytoTempDirMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 27:
            this.SpotToTrackMouseOver_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 28:
            this.OpenContainingFolderMouseEnter_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 29:
            this.OpenContainingFolderMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 30:
            this.AddToTaglistMouseEnter_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 31:
            this.AddToTaglistMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 32:
            this.SpotToTrackMouseLeave_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 33:
            this.Show_Options_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 34:
            this.Hide_Options_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 35:
            this.Show_Taglist_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 36:
            this.Hide_Taglist_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 37:
            this.ShowBrowser_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 38:
            this.HideBrowser_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 39:
            this.ShowResults_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 40:
            this.Hide_Results_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 41:
            this.ShowAboutScreen_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 42:
            this.Hide_About_Screen_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 43:
            this.HideMainMenu_BeginStoryboard2 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 44:
            this.ShowGaps_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 45:
            this.HideGaps_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 46:
            this.ShowGapLength_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 47:
            this.HideGapLength_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 48:
            this.ShowHeadTail_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 49:
            this.HideHeadTail_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 50:
            this.ShowOutputPath_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 51:
            this.HideOutputPath_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 52:
            this.TargetAppDisabled_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 53:
            this.TargetAppEnabled_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 54:
            this.ShowProcess_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 55:
            this.ShowDetails_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 56:
            this.ShowRename_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 57:
            this.HideDriveMapping_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 58:
            this.ShowBrowserMenuRight_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 59:
            this.InfoAnimation_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 60:
            this.Command_Bar_Grow_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 61:
            this.Command_Bar_Shrink_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 62:
            this.HideMainMenu_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 63:
            this.GrowResultsGridLeft_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 64:
            this.ShowLeftTree_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 65:
            this.HideLeftTree_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 66:
            this.ShrinkResultsGridLeft_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 67:
            this.ShowMinto_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 68:
            this.HideMinto_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 69:
            this.Show_Taglist_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 70:
            this.HideBrowserMenuRight_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 71:
            this.CoverArtShrink_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 72:
            this.CoverArtGrow_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 73:
            this.ShowDetails_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 74:
            this.ShowLeftTree_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 75:
            this.HideLeftTree_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 76:
            this.GrowResultsGridLeft_BeginStoryboard2 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 77:
            this.ShowPeekTreeSettings_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 78:
            this.HidePeekTreeSettings_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 79:
            this.HideBrowserMenuLeft_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 80:
            this.ShowBrowserMenuLeft_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 81:
            this.ShowTaglistInfo_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 82:
            this.HideTaglistInfo_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 83:
            this.PrePostEnable_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 84:
            this.PrePostDisable_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 85:
            this.ShowDriveMapping_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 86:
            this.ShowMenuTaglist_BeginStoryboard1 = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 87:
            this.VolumeFaderGrow_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 88:
            this.VolumeFaderShrink_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 89:
            this.grdLayoutRoot = ((System.Windows.Controls.Grid)(target));
            return;
            case 90:
            this.___No_Name_ = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 91:
            this.rowWaveform = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 92:
            this.expLeft = ((System.Windows.Controls.Expander)(target));
            this.expLeft.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.expLeft.Collapsed += new System.Windows.RoutedEventHandler(this.expLeft_Collapsed);
            this.expLeft.Expanded += new System.Windows.RoutedEventHandler(this.expLeft_Expanded);
            return;
            case 93:
            this.grdResults = ((System.Windows.Controls.Grid)(target));
            return;
            case 94:
            this.grdStart = ((System.Windows.Controls.Grid)(target));
            return;
            case 95:
            this.rtnStart = ((System.Windows.Shapes.Rectangle)(target));
            this.rtnStart.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.rtnStart_MouseLeftButtonDown);
            return;
            case 96:
            this.path = ((System.Windows.Shapes.Path)(target));
            return;
            case 97:
            this.mnuStart = ((System.Windows.Controls.Menu)(target));
            return;
            case 98:
            this.mnuHideStartScreen = ((System.Windows.Controls.MenuItem)(target));
            this.mnuHideStartScreen.Click += new System.Windows.RoutedEventHandler(this.mnuHideStartScreen_Clk);
            return;
            case 99:
            this.mnuStartNewDatabase = ((System.Windows.Controls.MenuItem)(target));
            this.mnuStartNewDatabase.Click += new System.Windows.RoutedEventHandler(this.mnuStartNewDatabase_Clk);
            return;
            case 100:
            this.mnuStartOpenDB = ((System.Windows.Controls.MenuItem)(target));
            this.mnuStartOpenDB.Click += new System.Windows.RoutedEventHandler(this.mnuStartOpenDB_Click);
            return;
            case 101:
            this.mnuRecentSearches = ((System.Windows.Controls.Menu)(target));
            return;
            case 102:
            this.imgTip = ((System.Windows.Controls.Image)(target));
            return;
            case 103:
            this.imgRSS = ((System.Windows.Controls.Image)(target));
            return;
            case 104:
            this.imgBinoculars = ((System.Windows.Controls.Image)(target));
            return;
            case 105:
            this.lstboxTipofTheDay = ((System.Windows.Controls.ListBox)(target));
            return;
            case 106:
            this.imgDatabase = ((System.Windows.Controls.Image)(target));
            return;
            case 107:
            this.lblVideoLink = ((System.Windows.Controls.Label)(target));
            this.lblVideoLink.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.lblVideoLink_MouseDown);
            return;
            case 108:
            this.lstboxLatestNews = ((System.Windows.Controls.ListBox)(target));
            return;
            case 109:
            this.Space = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 110:
            this.TipTiltle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 111:
            this.TipBody1 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 112:
            this.TipBody2 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 113:
            this.dataGridResults = ((Microsoft.Windows.Controls.DataGrid)(target));
            this.dataGridResults.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.dgdGlobal_MouseLeftButtonUp);
            this.dataGridResults.KeyUp += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyUp);
            this.dataGridResults.Drop += new System.Windows.DragEventHandler(this.dataGridResults_Drop);
            this.dataGridResults.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.dataGridResults_MouseDoubleClick);
            this.dataGridResults.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.dataGridResults_PreviewMouseLeftButtonDown);
            this.dataGridResults.MouseMove += new System.Windows.Input.MouseEventHandler(this.dataGridResults_MouseMove);
            this.dataGridResults.MouseRightButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.dataGridResults_MouseRightButtonUp);
            this.dataGridResults.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.dgdGlobal_SelectionChanged);
            this.dataGridResults.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.dataGridResults_MouseWheel);
            this.dataGridResults.AutoGeneratedColumns += new System.EventHandler(this.dataGridResults_AutoGeneratedColumns);
            this.dataGridResults.ColumnReordered += new System.EventHandler<Microsoft.Windows.Controls.DataGridColumnEventArgs>(this.dataGridResults_ColumnReordered);
            this.dataGridResults.MouseEnter += new System.Windows.Input.MouseEventHandler(this.dataGridResults_MouseOver);
            this.dataGridResults.Sorting += new Microsoft.Windows.Controls.DataGridSortingEventHandler(this.dataGridResults_Sorting);
            this.dataGridResults.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.dataGridResults.KeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.dataGridResults.LoadingRow += new System.EventHandler<Microsoft.Windows.Controls.DataGridRowEventArgs>(this.dataGridResults_LoadingRow);
            return;
            case 114:
            this.grdWaveform = ((System.Windows.Controls.Grid)(target));
            this.grdWaveform.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.grdWaveform_MouseLeftButtonUp);
            this.grdWaveform.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.grdWaveform_MouseWheel);
            this.grdWaveform.MouseMove += new System.Windows.Input.MouseEventHandler(this.grdWaveform_MouseMove);
            this.grdWaveform.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.grdWaveform_PreviewMouseLeftButtonDown);
            this.grdWaveform.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.grdWaveform_PreviewMouseRightButtonDown);
            this.grdWaveform.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.grdWaveform_MouseLeftButtonDown);
            return;
            case 115:
            this.rowDefTables = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 116:
            this.imgWaveform = ((System.Windows.Controls.Image)(target));
            return;
            case 117:
            this.mrkStart = ((System.Windows.Controls.Button)(target));
            return;
            case 118:
            this.mrkEnd = ((System.Windows.Controls.Button)(target));
            return;
            case 119:
            this.mrkSync = ((System.Windows.Controls.Button)(target));
            return;
            case 120:
            this.selectionZoom = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 121:
            this.selectionBox = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 122:
            this.selectionRange = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 123:
            this.lblWaveForm = ((System.Windows.Controls.Label)(target));
            return;
            case 124:
            this.mrkIn = ((System.Windows.Controls.Button)(target));
            return;
            case 125:
            this.mrkOut = ((System.Windows.Controls.Button)(target));
            return;
            case 126:
            this.grdMediaEdited = ((System.Windows.Controls.Grid)(target));
            return;
            case 127:
            this.lblMediaEdited = ((System.Windows.Controls.Label)(target));
            return;
            case 128:
            this.mrkInYellow = ((System.Windows.Controls.Button)(target));
            return;
            case 129:
            this.mrkOutYellow = ((System.Windows.Controls.Button)(target));
            return;
            case 130:
            this.mrkPlayHead = ((System.Windows.Controls.Button)(target));
            return;
            case 131:
            this.cmbDBHotSwap = ((System.Windows.Controls.ComboBox)(target));
            this.cmbDBHotSwap.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.cmbDBHotSwap_ContextMenuOpening);
            this.cmbDBHotSwap.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbDBHotSwap_SelectionChanged);
            return;
            case 132:
            this.lblTransferPath = ((System.Windows.Controls.Label)(target));
            this.lblTransferPath.Drop += new System.Windows.DragEventHandler(this.lblTransferPath_Drop);
            this.lblTransferPath.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.btnTransferPath_Click);
            return;
            case 133:
            this.grdPeekTree = ((System.Windows.Controls.Grid)(target));
            this.grdPeekTree.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.grdPeekTree_MouseDown);
            return;
            case 134:
            this.rctPeekTree = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 135:
            this.treePeekTree = ((System.Windows.Controls.TreeView)(target));
            this.treePeekTree.KeyDown += new System.Windows.Input.KeyEventHandler(this.treePeektree_KeyDown);
            this.treePeekTree.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePeektree_KeyUp);
            this.treePeekTree.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.treePeektree_MouseDown);
            this.treePeekTree.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektree_MouseUp);
            this.treePeekTree.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.treePeektree_SelectedItemChanged);
            this.treePeekTree.LostFocus += new System.Windows.RoutedEventHandler(this.treePeekTree_LostFocus);
            this.treePeekTree.GotFocus += new System.Windows.RoutedEventHandler(this.treePeekTree_GotFocus);
            this.treePeekTree.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.treePeekTree_PreviewMouseLeftButtonDown);
            this.treePeekTree.MouseMove += new System.Windows.Input.MouseEventHandler(this.treePeekTree_MouseMove);
            return;
            case 136:
            this.treeLibrary = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeLibrary.Drop += new System.Windows.DragEventHandler(this.treeLibrary_Drop);
            return;
            case 137:
            this.Junk_Colapsed = ((System.Windows.Controls.TreeViewItem)(target));
            return;
            case 138:
            this.treeGroup = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeGroup.Collapsed += new System.Windows.RoutedEventHandler(this.treeGroup_Expanded);
            this.treeGroup.Expanded += new System.Windows.RoutedEventHandler(this.treeGroup_Expanded);
            this.treeGroup.Drop += new System.Windows.DragEventHandler(this.treeGroup_Drop);
            return;
            case 139:
            this.treeImports = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeImports.Collapsed += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            this.treeImports.Expanded += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            this.treeImports.Drop += new System.Windows.DragEventHandler(this.treeImports_Drop);
            return;
            case 140:
            this.treeFavoriteSearches = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeFavoriteSearches.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePeektreeItem_KeyUp);
            this.treeFavoriteSearches.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektreeItem_MouseUp);
            this.treeFavoriteSearches.Collapsed += new System.Windows.RoutedEventHandler(this.treeFavoriteSearches_Expanded);
            this.treeFavoriteSearches.Expanded += new System.Windows.RoutedEventHandler(this.treeFavoriteSearches_Expanded);
            return;
            case 141:
            this.treeRecentSearches = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeRecentSearches.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektreeItem_MouseUp);
            this.treeRecentSearches.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePeektreeItem_KeyUp);
            this.treeRecentSearches.Collapsed += new System.Windows.RoutedEventHandler(this.treeRecentSearches_Expanded);
            this.treeRecentSearches.Expanded += new System.Windows.RoutedEventHandler(this.treeRecentSearches_Expanded);
            return;
            case 142:
            this.treePlaylist = ((System.Windows.Controls.TreeViewItem)(target));
            this.treePlaylist.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePlaylist_KeyUp);
            this.treePlaylist.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektreeItem_MouseUp);
            this.treePlaylist.Collapsed += new System.Windows.RoutedEventHandler(this.treePlaylist_Expanded);
            this.treePlaylist.Expanded += new System.Windows.RoutedEventHandler(this.treePlaylist_Expanded);
            return;
            case 143:
            this.treePaths = ((System.Windows.Controls.TreeViewItem)(target));
            this.treePaths.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektreeItem_MouseUp);
            this.treePaths.Collapsed += new System.Windows.RoutedEventHandler(this.treePaths_Expanded);
            this.treePaths.Expanded += new System.Windows.RoutedEventHandler(this.treePaths_Expanded);
            return;
            case 144:
            this.treeXfers = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeXfers.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektreeItem_MouseUp);
            this.treeXfers.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePlaylist_KeyUp);
            this.treeXfers.Collapsed += new System.Windows.RoutedEventHandler(this.treeXfers_Expanded);
            this.treeXfers.Expanded += new System.Windows.RoutedEventHandler(this.treeXfers_Expanded);
            return;
            case 145:
            this.chkPeekTree = ((System.Windows.Controls.CheckBox)(target));
            this.chkPeekTree.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.chkPeekTree.Checked += new System.Windows.RoutedEventHandler(this.chkPeekTree_Checked);
            this.chkPeekTree.Unchecked += new System.Windows.RoutedEventHandler(this.chkPeekTree_UnChecked);
            return;
            case 146:
            this.grdPeeKTreeSettings = ((System.Windows.Controls.Grid)(target));
            return;
            case 147:
            this.lblSPeekSettings = ((System.Windows.Controls.Label)(target));
            return;
            case 148:
            this.cmbPeekRecent = ((System.Windows.Controls.ComboBox)(target));
            this.cmbPeekRecent.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbPeekRecent_SelectionChanged);
            return;
            case 149:
            this.btnPeekTreeGroupsDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreeGroupsDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreeGroupsDelete_Click);
            return;
            case 150:
            this.btnPeekTreeImportsDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreeImportsDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreeImportsDelete_Click);
            return;
            case 151:
            this.btnPeekTreeFavoritesDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreeFavoritesDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreeFavoritesDelete_Click);
            return;
            case 152:
            this.btnPeekTreeRecentDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreeRecentDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreeRecentDelete_Click);
            return;
            case 153:
            this.btnPeekTreePathsDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreePathsDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreePathsDelete_Click);
            return;
            case 154:
            this.btnPeekTreePlaylistDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreePlaylistDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreePlaylistDelete_Click);
            return;
            case 155:
            this.btnPeekTreeXfersDelete = ((System.Windows.Controls.Button)(target));
            this.btnPeekTreeXfersDelete.Click += new System.Windows.RoutedEventHandler(this.btnPeekTreeXfersDelete_Click);
            return;
            case 156:
            this.lblClear = ((System.Windows.Controls.Label)(target));
            return;
            case 157:
            this.lblMax = ((System.Windows.Controls.Label)(target));
            return;
            case 158:
            this.cmbPeekPaths = ((System.Windows.Controls.ComboBox)(target));
            this.cmbPeekPaths.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbPeekPaths_SelectionChanged);
            return;
            case 159:
            this.cmbPeekPlaylist = ((System.Windows.Controls.ComboBox)(target));
            this.cmbPeekPlaylist.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbPeekPlaylist_SelectionChanged);
            return;
            case 160:
            this.cmbPeekXfers = ((System.Windows.Controls.ComboBox)(target));
            this.cmbPeekXfers.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbPeekXfers_SelectionChanged);
            return;
            case 161:
            this.mnuPeekSettings = ((System.Windows.Controls.Menu)(target));
            return;
            case 162:
            this.mnuPeekFavorites = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekFavorites.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekFavorites_Checked);
            this.mnuPeekFavorites.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekFavorites_UnChecked);
            return;
            case 163:
            this.mnuPeekRecent = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekRecent.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekRecent_UnChecked);
            this.mnuPeekRecent.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekRecent_Checked);
            return;
            case 164:
            this.mnuPeekPaths = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekPaths.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekPaths_Checked);
            this.mnuPeekPaths.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekPaths_UnChecked);
            return;
            case 165:
            this.mnuPeekPlaylist = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekPlaylist.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekPlaylist_UnChecked);
            this.mnuPeekPlaylist.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekPlaylist_Checked);
            return;
            case 166:
            this.mnuPeekXfers = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekXfers.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekXfers_Checked);
            this.mnuPeekXfers.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekXfers_UnChecked);
            return;
            case 167:
            this.mnuPeekLibrary = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekLibrary.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekLibrary_Checked);
            this.mnuPeekLibrary.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekLibrary_UnChecked);
            return;
            case 168:
            this.mnuPeekGroup = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekGroup.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekGroup_Checked);
            this.mnuPeekGroup.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekGroup_UnChecked);
            return;
            case 169:
            this.mnuPeekImports = ((System.Windows.Controls.MenuItem)(target));
            this.mnuPeekImports.Unchecked += new System.Windows.RoutedEventHandler(this.mnuPeekImports_UnChecked);
            this.mnuPeekImports.Checked += new System.Windows.RoutedEventHandler(this.mnuPeekImports_Checked);
            return;
            case 170:
            this.lblHideShow = ((System.Windows.Controls.Label)(target));
            return;
            case 171:
            this.btnPeekTreeFavoritesDelete_Copy = ((System.Windows.Controls.Button)(target));
            return;
            case 172:
            this.btnPeekTreeFavoritesDelete_Copy1 = ((System.Windows.Controls.Button)(target));
            return;
            case 173:
            this.btnPeekTreeFavoritesDelete_Copy2 = ((System.Windows.Controls.Button)(target));
            return;
            case 174:
            this.label_Copy2 = ((System.Windows.Controls.Label)(target));
            return;
            case 175:
            this.btnSettings = ((System.Windows.Controls.Button)(target));
            return;
            case 176:
            this.grdSearch = ((System.Windows.Controls.Grid)(target));
            return;
            case 177:
            this.lblVersion = ((System.Windows.Controls.Label)(target));
            return;
            case 178:
            this.lblLogo = ((System.Windows.Controls.Label)(target));
            return;
            case 179:
            this.txtBoxSearch1 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxSearch1.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxSearch1_KeyUp);
            this.txtBoxSearch1.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtBoxSearch1.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxSearch1.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.txtBoxSearch1_DoubleClick);
            return;
            case 180:
            this.txtBoxSearch2 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxSearch2.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxSearch2_KeyUp);
            this.txtBoxSearch2.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtBoxSearch2.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxSearch2.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.txtBoxSearch2_DoubleClick);
            return;
            case 181:
            this.txtBoxSearch3 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxSearch3.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxSearch3_KeyUp);
            this.txtBoxSearch3.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxSearch3.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtBoxSearch3.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.txtBoxSearch3_DoubleClick);
            return;
            case 182:
            this.txtBoxSearch4 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxSearch4.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxSearch4_KeyUp);
            this.txtBoxSearch4.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtBoxSearch4.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxSearch4.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.txtBoxSearch4_DoubleClick);
            return;
            case 183:
            this.btnArrow3 = ((System.Windows.Controls.Button)(target));
            this.btnArrow3.GotFocus += new System.Windows.RoutedEventHandler(this.btnArrow3_GotFocus);
            this.btnArrow3.LostFocus += new System.Windows.RoutedEventHandler(this.btnArrow3_LostFocus);
            this.btnArrow3.Click += new System.Windows.RoutedEventHandler(this.btnArrow3_Click);
            return;
            case 184:
            this.cboSearch1 = ((System.Windows.Controls.ComboBox)(target));
            this.cboSearch1.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cboSearch1_SelectionChanged);
            return;
            case 185:
            this.cboSearch2 = ((System.Windows.Controls.ComboBox)(target));
            this.cboSearch2.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cboSearch2_SelectionChanged);
            return;
            case 186:
            this.cboSearch3 = ((System.Windows.Controls.ComboBox)(target));
            this.cboSearch3.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cboSearch3_SelectionChanged);
            return;
            case 187:
            this.cboSearch4 = ((System.Windows.Controls.ComboBox)(target));
            this.cboSearch4.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cboSearch4_SelectionChanged);
            return;
            case 188:
            this.btnArrow4 = ((System.Windows.Controls.Button)(target));
            this.btnArrow4.GotFocus += new System.Windows.RoutedEventHandler(this.btnArrow4_GotFocus);
            this.btnArrow4.LostFocus += new System.Windows.RoutedEventHandler(this.btnArrow4_LostFocus);
            this.btnArrow4.Click += new System.Windows.RoutedEventHandler(this.btnArrow4_Click);
            return;
            case 189:
            this.btnSearchGlass = ((System.Windows.Controls.Button)(target));
            this.btnSearchGlass.Click += new System.Windows.RoutedEventHandler(this.btnSearchGlass_Click);
            return;
            case 190:
            this.cmbLabels = ((System.Windows.Controls.ComboBox)(target));
            this.cmbLabels.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SnapFocus);
            return;
            case 191:
            this.lbSuggestion = ((System.Windows.Controls.ListBox)(target));
            this.lbSuggestion.KeyUp += new System.Windows.Input.KeyEventHandler(this.lbSuggestion_KeyUp);
            this.lbSuggestion.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.lbSuggestion_MouseLeftButtonUp);
            return;
            case 192:
            this.btnBack = ((System.Windows.Controls.Button)(target));
            this.btnBack.Click += new System.Windows.RoutedEventHandler(this.btnBack_Click);
            return;
            case 193:
            this.chkThesaurus = ((System.Windows.Controls.CheckBox)(target));
            this.chkThesaurus.Checked += new System.Windows.RoutedEventHandler(this.chkThesaurus_Checked);
            this.chkThesaurus.Unchecked += new System.Windows.RoutedEventHandler(this.chkThesaurus_Unchecked);
            this.chkThesaurus.Click += new System.Windows.RoutedEventHandler(this.chkThesaurus_Click);
            return;
            case 194:
            this.BH_AutoPlay8 = ((System.Windows.Controls.Image)(target));
            return;
            case 195:
            this.lbThesaurus = ((System.Windows.Controls.Label)(target));
            return;
            case 196:
            this.btnReWire = ((System.Windows.Controls.Button)(target));
            this.btnReWire.Click += new System.Windows.RoutedEventHandler(this.btnReWire_Click);
            return;
            case 197:
            this.grdBrowser = ((System.Windows.Controls.Grid)(target));
            return;
            case 198:
            this.btnBrowserBrowse = ((System.Windows.Controls.Button)(target));
            this.btnBrowserBrowse.Click += new System.Windows.RoutedEventHandler(this.btnBrowserBrowse_Click);
            return;
            case 199:
            this.cmbBrowser = ((System.Windows.Controls.ComboBox)(target));
            this.cmbBrowser.DropDownClosed += new System.EventHandler(this.cmbBrowser_DropDownClosed);
            return;
            case 200:
            this.bradavanViewBrowserRightPanel = ((System.Windows.Controls.ListView)(target));
            return;
            case 201:
            this.grdExplorer = ((System.Windows.Controls.Grid)(target));
            return;
            case 202:
            this.treeBrowser = ((System.Windows.Controls.TreeView)(target));
            this.treeBrowser.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.dgdBrowser_RightButtonDown);
            this.treeBrowser.Drop += new System.Windows.DragEventHandler(this.dgdBrowser_Drop);
            this.treeBrowser.KeyUp += new System.Windows.Input.KeyEventHandler(this.treeBrowser_KeyUp);
            return;
            case 203:
            this.splitter = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 204:
            this.dgdBrowser = ((Microsoft.Windows.Controls.DataGrid)(target));
            this.dgdBrowser.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.dgdGlobal_MouseLeftButtonUp);
            this.dgdBrowser.KeyUp += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyUp);
            this.dgdBrowser.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.dgdGlobal_SelectionChanged);
            this.dgdBrowser.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.dgdBrowser.KeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.dgdBrowser.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.dgdBrowser_RightButtonDown);
            this.dgdBrowser.Drop += new System.Windows.DragEventHandler(this.dgdBrowser_Drop);
            this.dgdBrowser.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.dgdBrowser_PreviewMouseLeftButtonDown);
            this.dgdBrowser.MouseMove += new System.Windows.Input.MouseEventHandler(this.dgdBrowser_MouseMove);
            return;
            case 205:
            this.labelDatabaseLocation_Copy1 = ((System.Windows.Controls.Label)(target));
            return;
            case 206:
            this.grdBrowserMenuRight = ((System.Windows.Controls.Grid)(target));
            return;
            case 207:
            this.rtnBackgroundGradientMainMenu1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 208:
            this.mnuActions1 = ((System.Windows.Controls.Menu)(target));
            return;
            case 209:
            this.menuItem2 = ((System.Windows.Controls.MenuItem)(target));
            this.menuItem2.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserOpenInWaveEditor_Click);
            return;
            case 210:
            this.menuItem3 = ((System.Windows.Controls.MenuItem)(target));
            this.menuItem3.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserSpotToTrack_Click);
            return;
            case 211:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mnuBrowserOpenContainingFolder);
            return;
            case 212:
            this.mnuBrowserCopyFile = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBrowserCopyFile.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserCopyFIle_Click);
            return;
            case 213:
            this.mnuXferToPool_Copy = ((System.Windows.Controls.MenuItem)(target));
            this.mnuXferToPool_Copy.Click += new System.Windows.RoutedEventHandler(this.mnuXferToPool_Click);
            return;
            case 214:
            this.mnuAddToDB = ((System.Windows.Controls.MenuItem)(target));
            this.mnuAddToDB.Click += new System.Windows.RoutedEventHandler(this.mnuAddToDB_Click);
            return;
            case 215:
            this.mnuBrowserDeleteFiles = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBrowserDeleteFiles.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserDeleteFiles_Click);
            return;
            case 216:
            this.chkIgnoreKeyCommands = ((System.Windows.Controls.CheckBox)(target));
            this.chkIgnoreKeyCommands.Checked += new System.Windows.RoutedEventHandler(this.chkIgnoreKeycommands_Checked);
            return;
            case 217:
            this.chkBrowserShowAll = ((System.Windows.Controls.CheckBox)(target));
            this.chkBrowserShowAll.Checked += new System.Windows.RoutedEventHandler(this.chkBrowserShowAll_Checked);
            return;
            case 218:
            this.grdBrowserMenuLeft = ((System.Windows.Controls.Grid)(target));
            return;
            case 219:
            this.rtnBackgroundGradientMainMenu2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 220:
            this.mnuActions2 = ((System.Windows.Controls.Menu)(target));
            return;
            case 221:
            this.mnuBrowserOpenFolder = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBrowserOpenFolder.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserOpenFolder_Click);
            return;
            case 222:
            this.mnuBrowserAddFolderToDB = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBrowserAddFolderToDB.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserAddFolderToDB_Click);
            return;
            case 223:
            this.mnuBrowserDeleteFolder = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBrowserDeleteFolder.Click += new System.Windows.RoutedEventHandler(this.mnuBrowserDeleteFolder_Click);
            return;
            case 224:
            this.cmbBrowserFavs = ((System.Windows.Controls.ComboBox)(target));
            this.cmbBrowserFavs.DropDownClosed += new System.EventHandler(this.cmbBrowserFavs_DropDownClosed);
            return;
            case 225:
            this.btnBrowserAddFav = ((System.Windows.Controls.Button)(target));
            this.btnBrowserAddFav.Click += new System.Windows.RoutedEventHandler(this.btnBrowserAddFav_Click);
            return;
            case 226:
            this.labelDatabaseLocation_Copy = ((System.Windows.Controls.Label)(target));
            return;
            case 227:
            this.chkBrowserStore = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 228:
            this.grdMessageBox = ((System.Windows.Controls.Grid)(target));
            return;
            case 229:
            this.btnMessageBox_OK = ((System.Windows.Controls.Button)(target));
            this.btnMessageBox_OK.Click += new System.Windows.RoutedEventHandler(this.btnMessageBox_OKClick);
            return;
            case 230:
            this.btnMessageBox_Cancel = ((System.Windows.Controls.Button)(target));
            this.btnMessageBox_Cancel.Click += new System.Windows.RoutedEventHandler(this.btnMessageBox_CancelClick);
            return;
            case 231:
            this.tbMessageBox = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 232:
            this.grdOptions = ((System.Windows.Controls.Grid)(target));
            return;
            case 233:
            this.gridFake = ((System.Windows.Controls.Grid)(target));
            return;
            case 234:
            this.grdOptionsSub = ((System.Windows.Controls.Grid)(target));
            return;
            case 235:
            this.rectTargetApplication = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 236:
            this.grdTargetApp = ((System.Windows.Controls.Grid)(target));
            return;
            case 237:
            this.lblActiveTitle = ((System.Windows.Controls.Label)(target));
            return;
            case 238:
            this.lblActiveProject = ((System.Windows.Controls.Label)(target));
            return;
            case 239:
            this.chkBringToForeground = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 240:
            this.chkSpotWithHandles = ((System.Windows.Controls.CheckBox)(target));
            this.chkSpotWithHandles.Checked += new System.Windows.RoutedEventHandler(this.chkSpotWithHandles_Checked);
            return;
            case 241:
            this.chkAutoSwitchingPaths = ((System.Windows.Controls.CheckBox)(target));
            this.chkAutoSwitchingPaths.Checked += new System.Windows.RoutedEventHandler(this.chkAutoSwitchingPaths_Checked);
            this.chkAutoSwitchingPaths.Unchecked += new System.Windows.RoutedEventHandler(this.chkAutoSwitchingPaths_UnChecked);
            return;
            case 242:
            this.chkFollowSessionFolder = ((System.Windows.Controls.CheckBox)(target));
            this.chkFollowSessionFolder.Checked += new System.Windows.RoutedEventHandler(this.chkFollowSessionFolder_Checked);
            this.chkFollowSessionFolder.Unchecked += new System.Windows.RoutedEventHandler(this.chkFollowSessionFolder_Unchecked);
            return;
            case 243:
            this.lblTargetDAW = ((System.Windows.Controls.Label)(target));
            return;
            case 244:
            this.cmbLanguage = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 245:
            this.sliderDelay = ((System.Windows.Controls.Slider)(target));
            this.sliderDelay.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderDelay_ValueChanged);
            this.sliderDelay.LostFocus += new System.Windows.RoutedEventHandler(this.sliderDelay_LostFocus);
            return;
            case 246:
            this.lblDelay = ((System.Windows.Controls.Label)(target));
            return;
            case 247:
            this.radioSonarProducer = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 248:
            this.radioSonarEssential = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 249:
            this.lblSKI = ((System.Windows.Controls.Label)(target));
            this.lblSKI.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.lblSKI_MouseDown);
            return;
            case 250:
            this.lblOverride = ((System.Windows.Controls.Label)(target));
            return;
            case 251:
            this.chkSpotInLine = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 252:
            this.lblWaveEditor = ((System.Windows.Controls.Label)(target));
            this.lblWaveEditor.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.btnSetWaveEditor_Click);
            return;
            case 253:
            this.grdMisc = ((System.Windows.Controls.Grid)(target));
            return;
            case 254:
            this.rectMiscMenu = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 255:
            this.mnuTargetFile = ((System.Windows.Controls.Menu)(target));
            return;
            case 256:
            this.mnuDoubleClickToOpen = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 257:
            this.mnuSelectTextOnFocus = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 258:
            this.mnuDropShadows = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDropShadows.Checked += new System.Windows.RoutedEventHandler(this.mnuDropShadows_Checked);
            this.mnuDropShadows.Unchecked += new System.Windows.RoutedEventHandler(this.mnuDropShadows_UnChecked);
            return;
            case 259:
            this.mnuSkipSilence = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSkipSilence.Unchecked += new System.Windows.RoutedEventHandler(this.mnuSkipSilence_Unchecked);
            this.mnuSkipSilence.Checked += new System.Windows.RoutedEventHandler(this.mnuSkipSilence_Checked);
            return;
            case 260:
            this.mnuDisablePlaybackMarkers = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 261:
            this.mnuWaveformCaching = ((System.Windows.Controls.MenuItem)(target));
            this.mnuWaveformCaching.Checked += new System.Windows.RoutedEventHandler(this.mnuWaveformCaching_Checked);
            this.mnuWaveformCaching.Unchecked += new System.Windows.RoutedEventHandler(this.mnuWaveformCaching_UnChecked);
            return;
            case 262:
            this.mnuLocalCache = ((System.Windows.Controls.MenuItem)(target));
            this.mnuLocalCache.Checked += new System.Windows.RoutedEventHandler(this.mnuLocalCache_Checked);
            this.mnuLocalCache.Unchecked += new System.Windows.RoutedEventHandler(this.mnuLocalCache_Unchecked);
            return;
            case 263:
            this.mnuDriveReMapping = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDriveReMapping.Checked += new System.Windows.RoutedEventHandler(this.mnuDriveReMapping_Checked);
            this.mnuDriveReMapping.Unchecked += new System.Windows.RoutedEventHandler(this.mnuDriveReMapping_UnChecked);
            return;
            case 264:
            this.mnuAutoComplete = ((System.Windows.Controls.MenuItem)(target));
            this.mnuAutoComplete.Checked += new System.Windows.RoutedEventHandler(this.mnuAutoComplete_Checked);
            this.mnuAutoComplete.Unchecked += new System.Windows.RoutedEventHandler(this.mnuAutoComplete_Unchecked);
            return;
            case 265:
            this.mnuOptionsThesaurus = ((System.Windows.Controls.MenuItem)(target));
            this.mnuOptionsThesaurus.Checked += new System.Windows.RoutedEventHandler(this.mnuOptionsThesaurus_Checked);
            this.mnuOptionsThesaurus.Unchecked += new System.Windows.RoutedEventHandler(this.mnuOptionsThesaurus_UnChecked);
            return;
            case 266:
            this.cmbLocalCache = ((System.Windows.Controls.ComboBox)(target));
            this.cmbLocalCache.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbLocalCache_SelectionChanged);
            return;
            case 267:
            this.btnSettingsDriveMap = ((System.Windows.Controls.Button)(target));
            this.btnSettingsDriveMap.Click += new System.Windows.RoutedEventHandler(this.btnSettingsDriveMap_Click);
            return;
            case 268:
            this.cmbFontFamily = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 269:
            this.cboItemFontArial = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 270:
            this.cboItemFontCenturyGothic = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 271:
            this.cboItemFontConsolas = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 272:
            this.cboItemFontComicSans = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 273:
            this.cboItemFontLucidiaSans = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 274:
            this.cboItemFontSegoeUI = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 275:
            this.cboItemFontVerdana = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 276:
            this.cmbMaxRecords = ((System.Windows.Controls.ComboBox)(target));
            this.cmbMaxRecords.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbMaxRecords_SelectionChanged);
            return;
            case 277:
            this.cmbMax500 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 278:
            this.cmbMax1000 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 279:
            this.cmbMax1500 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 280:
            this.cmbMax2000 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 281:
            this.cmbMax4000 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 282:
            this.cmbMaxAll = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 283:
            this.grdAudio = ((System.Windows.Controls.Grid)(target));
            return;
            case 284:
            this.rectAudioMenu = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 285:
            this.cmbAudio1 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbAudio1.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbAudio1_SelectionChanged);
            return;
            case 286:
            this.mnuAudio = ((System.Windows.Controls.Menu)(target));
            return;
            case 287:
            this.mnuReleaseDriver = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 288:
            this.mnuWasapiExclusiveMode = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 289:
            this.cmbAudio2 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbAudio2.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbAudio2_SelectionChanged);
            return;
            case 290:
            this.cmbAudio3 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbAudio3.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbAudio3_SelectionChanged);
            return;
            case 291:
            this.cmbSampleRate = ((System.Windows.Controls.ComboBox)(target));
            this.cmbSampleRate.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbMaxRecords_SelectionChanged);
            return;
            case 292:
            this.cmbSR_Off = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 293:
            this.cmbSR_44 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 294:
            this.cmbSR_48 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 295:
            this.cmbSR_88 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 296:
            this.cmbSR_96 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 297:
            this.cmbSR_176 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 298:
            this.cmbSR_192 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 299:
            this.lblForceSampleRate = ((System.Windows.Controls.Label)(target));
            this.lblForceSampleRate.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.cmbSampleRate_MouseDown);
            return;
            case 300:
            this.sliderBuffer = ((System.Windows.Controls.Slider)(target));
            this.sliderBuffer.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderBuffer_ValueChanged);
            this.sliderBuffer.LostFocus += new System.Windows.RoutedEventHandler(this.sliderBuffer_LostFocus);
            return;
            case 301:
            this.lblBuffer = ((System.Windows.Controls.Label)(target));
            return;
            case 302:
            this.grdTargetFile = ((System.Windows.Controls.Grid)(target));
            return;
            case 303:
            this.rectTargetFile = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 304:
            this.cmbSampleRate1 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 305:
            this.cmbBitrate = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 306:
            this.lblSampleRate = ((System.Windows.Controls.Label)(target));
            return;
            case 307:
            this.cmbTargetChannels = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 308:
            this.lblBitrate = ((System.Windows.Controls.Label)(target));
            return;
            case 309:
            this.cmbTargetQuality = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 310:
            this.chkForeground_Copy = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 311:
            this.cmbFileType = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 312:
            this.cmbFontSize = ((System.Windows.Controls.ComboBox)(target));
            this.cmbFontSize.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cboFontSize_SelectionChanged);
            return;
            case 313:
            this.comboBoxItem3 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 314:
            this.comboBoxItem1 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 315:
            this.cmbTargetApp = ((System.Windows.Controls.ComboBox)(target));
            this.cmbTargetApp.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbTargetApp_SelectionChanged);
            return;
            case 316:
            this.cmbItemNoTargetApp = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemNoTargetApp.Selected += new System.Windows.RoutedEventHandler(this.cmbItemNoTargetApp_Selected);
            return;
            case 317:
            this.cmbItemAudition = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemAudition.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 318:
            this.cmbItemPremiere = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemPremiere.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 319:
            this.cmbItemCubase5 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemCubase5.Selected += new System.Windows.RoutedEventHandler(this.cmbNuendoCubase_Selected);
            return;
            case 320:
            this.cmbItemCubase6 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemCubase6.Selected += new System.Windows.RoutedEventHandler(this.cmbNuendoCubase_Selected);
            return;
            case 321:
            this.cmbItemCubase7 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemCubase7.Selected += new System.Windows.RoutedEventHandler(this.cmbNuendoCubase_Selected);
            return;
            case 322:
            this.cmbItemNuendo4 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemNuendo4.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 323:
            this.cmbItemNuendo5 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemNuendo5.Selected += new System.Windows.RoutedEventHandler(this.cmbNuendoCubase_Selected);
            return;
            case 324:
            this.cmbItemNuendo6 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemNuendo6.Selected += new System.Windows.RoutedEventHandler(this.cmbNuendoCubase_Selected);
            return;
            case 325:
            this.cmbItemProTools = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemProTools.Selected += new System.Windows.RoutedEventHandler(this.cmbProTools_Selected);
            this.cmbItemProTools.Unselected += new System.Windows.RoutedEventHandler(this.cmbProTools_UnSelected);
            return;
            case 326:
            this.cmbItemProTools10 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemProTools10.Selected += new System.Windows.RoutedEventHandler(this.cmbProTools_Selected);
            this.cmbItemProTools10.Unselected += new System.Windows.RoutedEventHandler(this.cmbProTools_UnSelected);
            return;
            case 327:
            this.cmbItemPyramix = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemPyramix.Selected += new System.Windows.RoutedEventHandler(this.cmbPyramix_IsSelected);
            return;
            case 328:
            this.cmbItemReaper = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemReaper.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 329:
            this.cmbItemSamplitude = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemSamplitude.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 330:
            this.cmbItemSequoia = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemSequoia.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 331:
            this.cmbItemSonar = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemSonar.Selected += new System.Windows.RoutedEventHandler(this.cmbSonar_Selected);
            return;
            case 332:
            this.cmbItemSonarX1 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemSonarX1.Selected += new System.Windows.RoutedEventHandler(this.cmbSonar_Selected);
            return;
            case 333:
            this.cmbItemVegas9 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemVegas9.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 334:
            this.cmbItemVegas10 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemVegas10.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 335:
            this.cmbItemSoundForge9 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemSoundForge9.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 336:
            this.cmbItemStudioOne = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemStudioOne.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 337:
            this.cmbItemWaveLab6 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemWaveLab6.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 338:
            this.cmbItemWaveLab7 = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemWaveLab7.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 339:
            this.cmbItemFairlight = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemFairlight.Selected += new System.Windows.RoutedEventHandler(this.cmbGenericvDAW_Selected);
            return;
            case 340:
            this.rctServer = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 341:
            this.lblServer = ((System.Windows.Controls.Label)(target));
            return;
            case 342:
            this.chkServerEnable = ((System.Windows.Controls.CheckBox)(target));
            this.chkServerEnable.Checked += new System.Windows.RoutedEventHandler(this.chkServerEnable_Click);
            this.chkServerEnable.Unchecked += new System.Windows.RoutedEventHandler(this.chkServerEnable_Unchecked);
            return;
            case 343:
            this.btnSettingsAutoComplete = ((System.Windows.Controls.Button)(target));
            this.btnSettingsAutoComplete.Click += new System.Windows.RoutedEventHandler(this.btnSettingsAutoComplete_Click);
            return;
            case 344:
            this.btnSettingsThesaurus = ((System.Windows.Controls.Button)(target));
            this.btnSettingsThesaurus.Click += new System.Windows.RoutedEventHandler(this.btnSettingThesaurus_Click);
            return;
            case 345:
            this.lblDBLocation = ((System.Windows.Controls.Label)(target));
            this.lblDBLocation.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.btnDatabaseLocation_Click);
            return;
            case 346:
            this.btnDatabaseLocation = ((System.Windows.Controls.Button)(target));
            this.btnDatabaseLocation.Click += new System.Windows.RoutedEventHandler(this.btnDatabaseLocation_Click);
            return;
            case 347:
            this.btnWaveEditor = ((System.Windows.Controls.Button)(target));
            this.btnWaveEditor.Click += new System.Windows.RoutedEventHandler(this.btnSetWaveEditor_Click);
            return;
            case 348:
            this.grdServer = ((System.Windows.Controls.Grid)(target));
            return;
            case 349:
            this.btnServerConnect = ((System.Windows.Controls.Button)(target));
            this.btnServerConnect.Click += new System.Windows.RoutedEventHandler(this.btnConnect_Click);
            return;
            case 350:
            this.txtServerIP = ((System.Windows.Controls.TextBox)(target));
            this.txtServerIP.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtServerIP.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtServerIP.GotFocus += new System.Windows.RoutedEventHandler(this.txtServerIP_GotFocus);
            return;
            case 351:
            this.txtServerUser = ((System.Windows.Controls.TextBox)(target));
            this.txtServerUser.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtServerUser.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtServerUser.GotFocus += new System.Windows.RoutedEventHandler(this.txtServerUser_GotFocus);
            return;
            case 352:
            this.cmbServer = ((System.Windows.Controls.ComboBox)(target));
            this.cmbServer.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbServer_SelectionChanged);
            return;
            case 353:
            this.txtServerPassword = ((System.Windows.Controls.PasswordBox)(target));
            this.txtServerPassword.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtServerPassword.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            this.txtServerPassword.GotFocus += new System.Windows.RoutedEventHandler(this.txtServerPassword_GotFocus);
            return;
            case 354:
            this.grdDriveMapping = ((System.Windows.Controls.Grid)(target));
            return;
            case 355:
            this.rectDriveReMap = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 356:
            this.txtBoxDriveMapFrom1 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapFrom1.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapFrom1.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapFrom1.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 357:
            this.txtBoxDriveMapTo1 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapTo1.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapTo1.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapTo1.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 358:
            this.txtBoxDriveMapFrom2 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapFrom2.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapFrom2.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapFrom2.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 359:
            this.txtBoxDriveMapTo2 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapTo2.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapTo2.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapTo2.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 360:
            this.txtBoxDriveMapFrom3 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapFrom3.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapFrom3.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapFrom3.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 361:
            this.txtBoxDriveMapTo3 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapTo3.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapTo3.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapTo3.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 362:
            this.txtBoxDriveMapFrom4 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapFrom4.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapFrom4.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapFrom4.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 363:
            this.txtBoxDriveMapTo4 = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxDriveMapTo4.KeyUp += new System.Windows.Input.KeyEventHandler(this.txtBoxDriveMap_KeyUp);
            this.txtBoxDriveMapTo4.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxDriveMapTo4.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 364:
            this.label_Copy4 = ((System.Windows.Controls.Label)(target));
            return;
            case 365:
            this.cmbReMapingIDFrom = ((System.Windows.Controls.ComboBox)(target));
            this.cmbReMapingIDFrom.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbName_SelectionChanged);
            return;
            case 366:
            this.Combo_Disabled1 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 367:
            this.cmbReMapingIDTo = ((System.Windows.Controls.ComboBox)(target));
            this.cmbReMapingIDTo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbName_SelectionChanged);
            return;
            case 368:
            this.Combo_Disabled2 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 369:
            this.btnReMappingSelect = ((System.Windows.Controls.Button)(target));
            this.btnReMappingSelect.Click += new System.Windows.RoutedEventHandler(this.btnReMappingSelect_Click);
            return;
            case 370:
            this.grdTaglist = ((System.Windows.Controls.Grid)(target));
            return;
            case 371:
            this.lblPrePostWarning_Copy = ((System.Windows.Controls.Label)(target));
            return;
            case 372:
            this.bradavanTaglist = ((System.Windows.Controls.ListView)(target));
            this.bradavanTaglist.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(this.tagListGridViewColumnHeaderClickedHandler));
            this.bradavanTaglist.KeyUp += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyUp);
            this.bradavanTaglist.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.dgdGlobal_MouseLeftButtonUp);
            this.bradavanTaglist.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.dgdGlobal_SelectionChanged);
            this.bradavanTaglist.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.bradavanTaglist_PreviewMouseLeftButtonDown);
            this.bradavanTaglist.MouseMove += new System.Windows.Input.MouseEventHandler(this.bradavanTaglist_MouseMove);
            this.bradavanTaglist.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.bradavanTaglist.KeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.bradavanTaglist.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.bradavanTaglist_ContextMenuOpening);
            return;
            case 373:
            this.grdMenuTaglist = ((System.Windows.Controls.Grid)(target));
            return;
            case 374:
            this.Backround_Grad = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 375:
            this.menuTaglistActions = ((System.Windows.Controls.Menu)(target));
            return;
            case 376:
            this.mnuTaglistOpenInWaveformEditor = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistOpenInWaveformEditor.Click += new System.Windows.RoutedEventHandler(this.mnuOpenInWaveEditor_Click);
            return;
            case 377:
            this.mnuTaglistOpenContainingFolder = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistOpenContainingFolder.Click += new System.Windows.RoutedEventHandler(this.mnuOpenContainingFolder_Click);
            return;
            case 378:
            this.mnuTaglistCopyFile = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistCopyFile.Click += new System.Windows.RoutedEventHandler(this.mnuCopyFile_Click);
            return;
            case 379:
            this.mnuTaglistSpotToTrack = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistSpotToTrack.Click += new System.Windows.RoutedEventHandler(this.mnuSpotToTrack_Click);
            return;
            case 380:
            this.mnuTaglistXferToPool = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistXferToPool.Click += new System.Windows.RoutedEventHandler(this.mnuXferToPool_Click);
            return;
            case 381:
            this.mnuTaglistDeleteFileFromList = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistDeleteFileFromList.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistDeleteFileFromList_Click);
            return;
            case 382:
            this.mnuTaglistDeleleteFileFromDiskSilent = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistDeleleteFileFromDiskSilent.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistDeleleteFileFromDiskSilent_Click);
            return;
            case 383:
            this.mnuTaglistRemoveCheckedFilesFromList = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistRemoveCheckedFilesFromList.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistRemoveCheckedFilesFromList_Click);
            return;
            case 384:
            this.mnuTaglsitDeleteCheckedFilesFromDisk = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglsitDeleteCheckedFilesFromDisk.Click += new System.Windows.RoutedEventHandler(this.mnuTaglsitDeleteCheckedFilesFromDisk_Click);
            return;
            case 385:
            this.mnuTaglistCheckFiles = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistCheckFiles.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistCheckFiles_Click);
            return;
            case 386:
            this.mnuTaglistUncheckCheckedFiles = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistUncheckCheckedFiles.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistUncheckCheckedFiles_Click);
            return;
            case 387:
            this.mnuTaglistSave = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistSave.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistSave_Click);
            return;
            case 388:
            this.mnuTaglisitLoad = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglisitLoad.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistLoad_Click);
            return;
            case 389:
            this.mnuTaglistClearList = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTaglistClearList.Click += new System.Windows.RoutedEventHandler(this.mnuTaglistClearList_Click);
            return;
            case 390:
            this.imgInfoTaglist = ((System.Windows.Controls.Image)(target));
            return;
            case 391:
            this.grdTaglistInfo = ((System.Windows.Controls.Grid)(target));
            return;
            case 392:
            this.Backround_Grad_Copy = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 393:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.mnuTaglistSave_Click);
            return;
            case 394:
            this.lblVersion_Copy = ((System.Windows.Controls.Label)(target));
            return;
            case 395:
            this.lblVersion_Copy1 = ((System.Windows.Controls.Label)(target));
            return;
            case 396:
            this.lblVersion_Copy2 = ((System.Windows.Controls.Label)(target));
            return;
            case 397:
            this.lblVersion_Copy3 = ((System.Windows.Controls.Label)(target));
            return;
            case 398:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.mnuTaglistLoad_Click);
            return;
            case 399:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.mnuTaglistClearList_Click);
            return;
            case 400:
            this.button1 = ((System.Windows.Controls.Button)(target));
            return;
            case 401:
            this.grdTransport = ((System.Windows.Controls.Grid)(target));
            return;
            case 402:
            this.lblTimeDisplay = ((System.Windows.Controls.Label)(target));
            return;
            case 403:
            this.sliderVolume = ((System.Windows.Controls.Slider)(target));
            this.sliderVolume.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderVolume_ValueChanged);
            this.sliderVolume.GotMouseCapture += new System.Windows.Input.MouseEventHandler(this.sliderVolume_GotMouseCapture);
            this.sliderVolume.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.SnapFocus);
            return;
            case 404:
            this.sliderPan = ((System.Windows.Controls.Slider)(target));
            this.sliderPan.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderPan_ValueChanged);
            this.sliderPan.GotMouseCapture += new System.Windows.Input.MouseEventHandler(this.sliderPan_GotMouseCapture);
            this.sliderPan.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.SnapFocus);
            return;
            case 405:
            this.chkAutoPlay = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 406:
            this.BH_AutoPlay = ((System.Windows.Controls.Image)(target));
            return;
            case 407:
            this.chkLoopPlayback = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 408:
            this.chkContinue = ((System.Windows.Controls.CheckBox)(target));
            this.chkContinue.Unchecked += new System.Windows.RoutedEventHandler(this.chkContinue_Unchecked);
            return;
            case 409:
            this.BH_AutoPlay1 = ((System.Windows.Controls.Image)(target));
            return;
            case 410:
            this.meterRight = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 411:
            this.meterLeft = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 412:
            this.lblTime = ((System.Windows.Controls.Label)(target));
            return;
            case 413:
            this.sliderPitch = ((System.Windows.Controls.Slider)(target));
            this.sliderPitch.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sliderPitch_ValueChanged);
            this.sliderPitch.GotMouseCapture += new System.Windows.Input.MouseEventHandler(this.sliderPitch_GotMouseCapture);
            this.sliderPitch.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.SnapFocus);
            return;
            case 414:
            this.chkDirection = ((System.Windows.Controls.CheckBox)(target));
            this.chkDirection.Checked += new System.Windows.RoutedEventHandler(this.chkDirection_Checked);
            this.chkDirection.Unchecked += new System.Windows.RoutedEventHandler(this.chkDirection_UnChecked);
            return;
            case 415:
            this.BH_AutoPlay2 = ((System.Windows.Controls.Image)(target));
            return;
            case 416:
            this.chkShuffle = ((System.Windows.Controls.CheckBox)(target));
            this.chkShuffle.Checked += new System.Windows.RoutedEventHandler(this.chkShuffle_Checked);
            this.chkShuffle.Unchecked += new System.Windows.RoutedEventHandler(this.chkShuffle_UnChecked);
            return;
            case 417:
            this.BH_AutoPlay7 = ((System.Windows.Controls.Image)(target));
            return;
            case 418:
            this.grdTABS = ((System.Windows.Controls.Grid)(target));
            return;
            case 419:
            this.HighLightRehab = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 420:
            this.HighLightResults = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 421:
            this.HighLightBrowser = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 422:
            this.HighLightOptions = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 423:
            this.HighLightTaglist = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 424:
            this.tabBGbar = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 425:
            this.rectangleResults = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 426:
            this.rectangleRehab = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 427:
            this.rectangleBrowser = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 428:
            this.rectangleOptions = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 429:
            this.rectangleTablist = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 430:
            this.tabOptions = ((System.Windows.Controls.RadioButton)(target));
            this.tabOptions.Checked += new System.Windows.RoutedEventHandler(this.tabOptions_Checked);
            this.tabOptions.Unchecked += new System.Windows.RoutedEventHandler(this.tabOptions_Unchecked);
            return;
            case 431:
            this.tabTaglist = ((System.Windows.Controls.RadioButton)(target));
            this.tabTaglist.Checked += new System.Windows.RoutedEventHandler(this.tabTaglist_Checked);
            return;
            case 432:
            this.tabResults = ((System.Windows.Controls.RadioButton)(target));
            this.tabResults.Checked += new System.Windows.RoutedEventHandler(this.tabResults_Checked);
            this.tabResults.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 433:
            this.tabBrowser = ((System.Windows.Controls.RadioButton)(target));
            this.tabBrowser.Checked += new System.Windows.RoutedEventHandler(this.tabBrowser_Checked);
            return;
            case 434:
            this.grdCommandBar = ((System.Windows.Controls.Grid)(target));
            this.grdCommandBar.MouseEnter += new System.Windows.Input.MouseEventHandler(this.grdCommandBar_MouseEnter);
            this.grdCommandBar.MouseLeave += new System.Windows.Input.MouseEventHandler(this.grdCommandBar_MouseLeave);
            return;
            case 435:
            this.rctCommandBar = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 436:
            this.BHCopytoTempDir = ((System.Windows.Controls.Canvas)(target));
            return;
            case 437:
            this.Path = ((System.Windows.Shapes.Path)(target));
            return;
            case 438:
            this.Line = ((System.Windows.Shapes.Path)(target));
            return;
            case 439:
            this.Path_0 = ((System.Windows.Shapes.Path)(target));
            return;
            case 440:
            this.Line_1 = ((System.Windows.Shapes.Path)(target));
            return;
            case 441:
            this.Path_2 = ((System.Windows.Shapes.Path)(target));
            return;
            case 442:
            this.btnCopyToTranferPath = ((System.Windows.Controls.Button)(target));
            this.btnCopyToTranferPath.Click += new System.Windows.RoutedEventHandler(this.btnCopyToTransferPath_Clk);
            this.btnCopyToTranferPath.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 443:
            this.BHSpotToTrack = ((System.Windows.Controls.Canvas)(target));
            return;
            case 444:
            this.Path1 = ((System.Windows.Shapes.Path)(target));
            return;
            case 445:
            this.Path_1 = ((System.Windows.Shapes.Path)(target));
            return;
            case 446:
            this.btnSpotToTrack = ((System.Windows.Controls.Button)(target));
            this.btnSpotToTrack.Click += new System.Windows.RoutedEventHandler(this.btnSpotToTrack_Clk);
            this.btnSpotToTrack.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 447:
            this.BHOpenInWaveFormEditor = ((System.Windows.Controls.Canvas)(target));
            return;
            case 448:
            this.Path3 = ((System.Windows.Shapes.Path)(target));
            return;
            case 449:
            this.Path_7 = ((System.Windows.Shapes.Path)(target));
            return;
            case 450:
            this.btnOpenInWaveEditor = ((System.Windows.Controls.Button)(target));
            this.btnOpenInWaveEditor.Click += new System.Windows.RoutedEventHandler(this.btnOpenInWaveEditor_Clk);
            this.btnOpenInWaveEditor.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 451:
            this.BHOpenContainingFolder = ((System.Windows.Controls.Canvas)(target));
            return;
            case 452:
            this.Path4 = ((System.Windows.Shapes.Path)(target));
            return;
            case 453:
            this.Path_8 = ((System.Windows.Shapes.Path)(target));
            return;
            case 454:
            this.Path_9 = ((System.Windows.Shapes.Path)(target));
            return;
            case 455:
            this.Path_10 = ((System.Windows.Shapes.Path)(target));
            return;
            case 456:
            this.btnOpenContainingFolder = ((System.Windows.Controls.Button)(target));
            this.btnOpenContainingFolder.Click += new System.Windows.RoutedEventHandler(this.btnOpenContainingFolder_Clk);
            this.btnOpenContainingFolder.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 457:
            this.BHRandom = ((System.Windows.Controls.Canvas)(target));
            return;
            case 458:
            this.Path5 = ((System.Windows.Shapes.Path)(target));
            return;
            case 459:
            this.Rectangle1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 460:
            this.Path_11 = ((System.Windows.Shapes.Path)(target));
            return;
            case 461:
            this.Path_12 = ((System.Windows.Shapes.Path)(target));
            return;
            case 462:
            this.Rectangle_1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 463:
            this.Rectangle_2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 464:
            this.Path_13 = ((System.Windows.Shapes.Path)(target));
            return;
            case 465:
            this.Path_14 = ((System.Windows.Shapes.Path)(target));
            return;
            case 466:
            this.Path_15 = ((System.Windows.Shapes.Path)(target));
            return;
            case 467:
            this.Rectangle_8 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 468:
            this.btnPlayRandom = ((System.Windows.Controls.Button)(target));
            this.btnPlayRandom.Click += new System.Windows.RoutedEventHandler(this.btnPlayRandom_Clk);
            this.btnPlayRandom.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 469:
            this.BHAddToTaglist = ((System.Windows.Controls.Grid)(target));
            return;
            case 470:
            this.canvas = ((System.Windows.Controls.Canvas)(target));
            return;
            case 471:
            this.Path2 = ((System.Windows.Shapes.Path)(target));
            return;
            case 472:
            this.Path_3 = ((System.Windows.Shapes.Path)(target));
            return;
            case 473:
            this.Path_4 = ((System.Windows.Shapes.Path)(target));
            return;
            case 474:
            this.Rectangle = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 475:
            this.Path_5 = ((System.Windows.Shapes.Path)(target));
            return;
            case 476:
            this.Rectangle_3 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 477:
            this.Rectangle_4 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 478:
            this.Rectangle_5 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 479:
            this.Path_6 = ((System.Windows.Shapes.Path)(target));
            return;
            case 480:
            this.btnAddToTaglist = ((System.Windows.Controls.Button)(target));
            this.btnAddToTaglist.Click += new System.Windows.RoutedEventHandler(this.btnAddToTaglist_Clk);
            this.btnAddToTaglist.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.btnAddToTaglist.Drop += new System.Windows.DragEventHandler(this.btnAddToTaglist_Drop);
            this.btnAddToTaglist.DragLeave += new System.Windows.DragEventHandler(this.btnAddToTaglist_DragEnter);
            return;
            case 481:
            this.grdMainMenu = ((System.Windows.Controls.Grid)(target));
            this.grdMainMenu.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.grdMainMenu_MouseUp);
            return;
            case 482:
            this.rtnBackgroundGradientMainMenu = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 483:
            this.mnuView = ((System.Windows.Controls.Menu)(target));
            return;
            case 484:
            this.mnuRebuildWaveform = ((System.Windows.Controls.MenuItem)(target));
            this.mnuRebuildWaveform.Click += new System.Windows.RoutedEventHandler(this.mnuRebuildWaveform_Click);
            return;
            case 485:
            this.mnuBuildAllWaveforms = ((System.Windows.Controls.MenuItem)(target));
            this.mnuBuildAllWaveforms.Click += new System.Windows.RoutedEventHandler(this.mnuBuildAllWaveforms_Click);
            return;
            case 486:
            this.menuItemResults = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemResults.Click += new System.Windows.RoutedEventHandler(this.menuResultsPage);
            return;
            case 487:
            this.menuItemTaglist = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemTaglist.Click += new System.Windows.RoutedEventHandler(this.menuTaglistPage);
            return;
            case 488:
            this.menuItemOptions = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemOptions.Click += new System.Windows.RoutedEventHandler(this.menuOptionsPage);
            return;
            case 489:
            this.menuItemBrowser = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemBrowser.Click += new System.Windows.RoutedEventHandler(this.menuBrowserPage);
            return;
            case 490:
            this.menuItemViewer = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemViewer.Click += new System.Windows.RoutedEventHandler(this.menuViewerPage);
            return;
            case 491:
            this.menuItemViewerClose = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemViewerClose.Click += new System.Windows.RoutedEventHandler(this.menuViewerClose);
            return;
            case 492:
            this.menuItemAboutScreen = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemAboutScreen.Click += new System.Windows.RoutedEventHandler(this.menuAboutScreenShow);
            return;
            case 493:
            this.mnuDatabase = ((System.Windows.Controls.Menu)(target));
            return;
            case 494:
            this.mnuImportFiles = ((System.Windows.Controls.MenuItem)(target));
            this.mnuImportFiles.Click += new System.Windows.RoutedEventHandler(this.mnuImportFiles_Click);
            return;
            case 495:
            this.mnuOpenDatabase = ((System.Windows.Controls.MenuItem)(target));
            this.mnuOpenDatabase.Click += new System.Windows.RoutedEventHandler(this.btnDatabaseLocation_Click);
            return;
            case 496:
            this.mnuCreateNewDatabase = ((System.Windows.Controls.MenuItem)(target));
            this.mnuCreateNewDatabase.Click += new System.Windows.RoutedEventHandler(this.mnuCreateNewDatabase_Click);
            return;
            case 497:
            this.mnuRenameCurrentDatabase = ((System.Windows.Controls.MenuItem)(target));
            this.mnuRenameCurrentDatabase.Click += new System.Windows.RoutedEventHandler(this.mnuRenameCurrentDatabase_Click);
            return;
            case 498:
            this.mnuSaveCurrentDatabaseAs = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSaveCurrentDatabaseAs.Click += new System.Windows.RoutedEventHandler(this.mnuSaveCurrentDatabaseAs_Click);
            return;
            case 499:
            this.mnuDeleteCurrentDatabase = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDeleteCurrentDatabase.Click += new System.Windows.RoutedEventHandler(this.mnuDeleteCurrentDatabase_Click);
            return;
            case 500:
            this.mnuClearDatabaseRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuClearDatabaseRecords.Click += new System.Windows.RoutedEventHandler(this.mnuClearDatabaseRecords_Click);
            return;
            case 501:
            this.mnuDisplayAllRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDisplayAllRecords.Checked += new System.Windows.RoutedEventHandler(this.mnuDisplayAllRecords_Checked);
            this.mnuDisplayAllRecords.Unchecked += new System.Windows.RoutedEventHandler(this.mnuDisplayAllRecords_Unchecked);
            return;
            case 502:
            this.mnuDisplayVisibleRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDisplayVisibleRecords.Checked += new System.Windows.RoutedEventHandler(this.mnuDisplayVisibleRecords_Checked);
            this.mnuDisplayVisibleRecords.Unchecked += new System.Windows.RoutedEventHandler(this.mnuDisplayVisibleRecords_Unchecked);
            return;
            case 503:
            this.mnuDisplayHiddenRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDisplayHiddenRecords.Checked += new System.Windows.RoutedEventHandler(this.mnuDisplayHiddenRecords_Checked);
            this.mnuDisplayHiddenRecords.Unchecked += new System.Windows.RoutedEventHandler(this.mnuDisplayHiddenRecords_Unchecked);
            return;
            case 504:
            this.menuItemRemoveDuplicates = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemRemoveDuplicates.Click += new System.Windows.RoutedEventHandler(this.menuItemRemoveDuplicates_Click);
            return;
            case 505:
            this.mnuCleanupBrokenDBLinks = ((System.Windows.Controls.MenuItem)(target));
            this.mnuCleanupBrokenDBLinks.Click += new System.Windows.RoutedEventHandler(this.mnuCleanupBrokenDBLinks_Click);
            return;
            case 506:
            this.mnuShowAllHiddenRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuShowAllHiddenRecords.Click += new System.Windows.RoutedEventHandler(this.mnuShowAllHiddenRecords_Click);
            return;
            case 507:
            this.mnu_DeleteRecord = ((System.Windows.Controls.MenuItem)(target));
            this.mnu_DeleteRecord.Click += new System.Windows.RoutedEventHandler(this.mnu_DeleteRecord_Click);
            return;
            case 508:
            this.mnu_DeleteFile = ((System.Windows.Controls.MenuItem)(target));
            this.mnu_DeleteFile.Click += new System.Windows.RoutedEventHandler(this.mnu_DeleteFile_Click);
            return;
            case 509:
            this.mnuActions = ((System.Windows.Controls.Menu)(target));
            return;
            case 510:
            this.mnuAddToTaglist = ((System.Windows.Controls.MenuItem)(target));
            this.mnuAddToTaglist.Click += new System.Windows.RoutedEventHandler(this.mnuAddToTaglist_Click);
            return;
            case 511:
            this.mnuOpenInWaveformEditor = ((System.Windows.Controls.MenuItem)(target));
            this.mnuOpenInWaveformEditor.Click += new System.Windows.RoutedEventHandler(this.mnuOpenInWaveEditor_Click);
            return;
            case 512:
            this.mnuOpenContainingFolder = ((System.Windows.Controls.MenuItem)(target));
            this.mnuOpenContainingFolder.Click += new System.Windows.RoutedEventHandler(this.mnuOpenContainingFolder_Click);
            return;
            case 513:
            this.mnuCopyFile = ((System.Windows.Controls.MenuItem)(target));
            this.mnuCopyFile.Click += new System.Windows.RoutedEventHandler(this.mnuCopyFile_Click);
            return;
            case 514:
            this.mnuSpotToTrack = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSpotToTrack.Click += new System.Windows.RoutedEventHandler(this.mnuSpotToTrack_Click);
            return;
            case 515:
            this.mnuXferToPool = ((System.Windows.Controls.MenuItem)(target));
            this.mnuXferToPool.Click += new System.Windows.RoutedEventHandler(this.mnuXferToPool_Click);
            return;
            case 516:
            this.mnuShowFolderContents = ((System.Windows.Controls.MenuItem)(target));
            this.mnuShowFolderContents.Click += new System.Windows.RoutedEventHandler(this.mnuShowFolderContents_Clk);
            return;
            case 517:
            this.mnuSetTransferPath = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSetTransferPath.Click += new System.Windows.RoutedEventHandler(this.mnuSetTransferPath_Click);
            return;
            case 518:
            this.mnuSetWaveEditor = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSetWaveEditor.Click += new System.Windows.RoutedEventHandler(this.mnuSetWaveEditor_Click);
            return;
            case 519:
            this.mnuRename = ((System.Windows.Controls.MenuItem)(target));
            this.mnuRename.Click += new System.Windows.RoutedEventHandler(this.mnuEditDescription_Clk);
            return;
            case 520:
            this.mnuMarkPlaybackRegion = ((System.Windows.Controls.MenuItem)(target));
            this.mnuMarkPlaybackRegion.Click += new System.Windows.RoutedEventHandler(this.mnuMarkPlaybackRegion_Clk);
            return;
            case 521:
            this.mnuRemovePlaybackRegion = ((System.Windows.Controls.MenuItem)(target));
            this.mnuRemovePlaybackRegion.Click += new System.Windows.RoutedEventHandler(this.mnuRemovePlaybackRegion_Clk);
            return;
            case 522:
            this.mnuDeleteSelectedRegion = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 523:
            this.mnuTrimFileDestructively = ((System.Windows.Controls.MenuItem)(target));
            this.mnuTrimFileDestructively.Click += new System.Windows.RoutedEventHandler(this.mnuTrimFileDestructively_Click);
            return;
            case 524:
            this.mnuSaveEditedFile = ((System.Windows.Controls.MenuItem)(target));
            this.mnuSaveEditedFile.Click += new System.Windows.RoutedEventHandler(this.mnuSaveEditedFile_Clk);
            return;
            case 525:
            this.mnuQuit = ((System.Windows.Controls.MenuItem)(target));
            this.mnuQuit.Click += new System.Windows.RoutedEventHandler(this.quit);
            return;
            case 526:
            this.mnuActDeact = ((System.Windows.Controls.MenuItem)(target));
            this.mnuActDeact.Click += new System.Windows.RoutedEventHandler(this.mnuActDeact_Click);
            return;
            case 527:
            this.mnuOptions = ((System.Windows.Controls.Menu)(target));
            return;
            case 528:
            this.menuItemViewer1 = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemViewer1.Click += new System.Windows.RoutedEventHandler(this.menuViewerPage);
            return;
            case 529:
            this.menuItemViewerClose1 = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemViewerClose1.Click += new System.Windows.RoutedEventHandler(this.menuViewerClose);
            return;
            case 530:
            this.mnuDimPlayedRecords = ((System.Windows.Controls.MenuItem)(target));
            this.mnuDimPlayedRecords.Checked += new System.Windows.RoutedEventHandler(this.mnuHideIndexes_Checked);
            this.mnuDimPlayedRecords.Unchecked += new System.Windows.RoutedEventHandler(this.mnuHideIndexes_Unchecked);
            return;
            case 531:
            this.mnuHideIndexes = ((System.Windows.Controls.MenuItem)(target));
            this.mnuHideIndexes.Checked += new System.Windows.RoutedEventHandler(this.mnuHideIndexes_Checked);
            this.mnuHideIndexes.Unchecked += new System.Windows.RoutedEventHandler(this.mnuHideIndexes_Unchecked);
            return;
            case 532:
            this.mnuFixedRowHeights = ((System.Windows.Controls.MenuItem)(target));
            this.mnuFixedRowHeights.Unchecked += new System.Windows.RoutedEventHandler(this.mnuFixedRowHeights_UnChecked);
            this.mnuFixedRowHeights.Checked += new System.Windows.RoutedEventHandler(this.mnuFixedRowHeights_Checked);
            return;
            case 533:
            this.mnuMainSkipSilence = ((System.Windows.Controls.MenuItem)(target));
            this.mnuMainSkipSilence.Checked += new System.Windows.RoutedEventHandler(this.mnuMainSkipSilence_Checked);
            this.mnuMainSkipSilence.Unchecked += new System.Windows.RoutedEventHandler(this.mnuMainSkipSilence_UnChecked);
            return;
            case 534:
            this.gridSplitterWaveform = ((System.Windows.Controls.GridSplitter)(target));
            this.gridSplitterWaveform.DragStarted += new System.Windows.Controls.Primitives.DragStartedEventHandler(this.gridSplitter_DragStarted);
            this.gridSplitterWaveform.DragCompleted += new System.Windows.Controls.Primitives.DragCompletedEventHandler(this.gridSplitter_DragCompleted);
            return;
            case 535:
            this.grdBottomMessageBox = ((System.Windows.Controls.Grid)(target));
            return;
            case 536:
            this.rtnMEssageBox = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 537:
            this.btnTransferPath = ((System.Windows.Controls.Button)(target));
            this.btnTransferPath.Click += new System.Windows.RoutedEventHandler(this.btnTransferPath_Click);
            this.btnTransferPath.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.btnTransferPath.Drop += new System.Windows.DragEventHandler(this.btnTransferPath_Drop);
            return;
            case 538:
            this.lblDBHotSwap = ((System.Windows.Controls.Label)(target));
            this.lblDBHotSwap.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.btnDatabaseLocation_Click);
            return;
            case 539:
            this.btnDatabaseLocationResultsPage = ((System.Windows.Controls.Button)(target));
            this.btnDatabaseLocationResultsPage.Click += new System.Windows.RoutedEventHandler(this.btnDatabaseLocation_Click);
            this.btnDatabaseLocationResultsPage.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            return;
            case 540:
            this.automaticUpdater = ((wyDay.Controls.AutomaticUpdater)(target));
            this.automaticUpdater.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.SnapFocus);
            return;
            case 541:
            this.grdSideBar = ((System.Windows.Controls.Grid)(target));
            return;
            case 542:
            this.rtnDetailBackground = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 543:
            this.grdRename = ((System.Windows.Controls.Grid)(target));
            return;
            case 544:
            this.lblPrePostWarning = ((System.Windows.Controls.Label)(target));
            return;
            case 545:
            this.rtnGradientRename = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 546:
            this.gridNaming = ((System.Windows.Controls.Grid)(target));
            return;
            case 547:
            this.rectTargetNaming = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 548:
            this.cmbFileNaming = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 549:
            this.cmbMaxFileLength = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 550:
            this.chkPrePost = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 551:
            this.mnuTargetNaming = ((System.Windows.Controls.Menu)(target));
            return;
            case 552:
            this.mnuUseSE = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 553:
            this.mnuReferenceFile = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 554:
            this.mnuRegionName = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 555:
            this.grdPrePost = ((System.Windows.Controls.Grid)(target));
            return;
            case 556:
            this.txtBoxPre = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxPre.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxPre.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 557:
            this.txtBoxPost = ((System.Windows.Controls.TextBox)(target));
            this.txtBoxPost.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.txtBoxPost.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 558:
            this.lblPost = ((System.Windows.Controls.Label)(target));
            return;
            case 559:
            this.lblPre = ((System.Windows.Controls.Label)(target));
            return;
            case 560:
            this.grdRehabNamingOptions = ((System.Windows.Controls.Grid)(target));
            return;
            case 561:
            this.cmbRemove = ((System.Windows.Controls.ComboBox)(target));
            this.cmbRemove.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbRemove_SelectionChanged);
            return;
            case 562:
            this.edtReplace = ((System.Windows.Controls.RichTextBox)(target));
            this.edtReplace.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.edtReplace.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 563:
            this.edtWith = ((System.Windows.Controls.RichTextBox)(target));
            this.edtWith.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_GotKeyboardFocus);
            this.edtWith.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.anyControl_LostKeyboardFocus);
            return;
            case 564:
            this.edtAddDescription = ((System.Windows.Controls.RichTextBox)(target));
            return;
            case 565:
            this.cmbSwap = ((System.Windows.Controls.ComboBox)(target));
            this.cmbSwap.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbSwap_SelectionChanged);
            return;
            case 566:
            this.swapBlank = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 567:
            this.comboBoxItem2 = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 568:
            this.comboBoxItem = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 569:
            this.AddDescription = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 570:
            this.swapClear = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 571:
            this.cmbName = ((System.Windows.Controls.ComboBox)(target));
            this.cmbName.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbName_SelectionChanged);
            return;
            case 572:
            this.Combo_Disabled = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 573:
            this.Combo_Enabled = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 574:
            this.Combo_Description = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 575:
            this.Combo_Both = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 576:
            this.chkOverWriteFiles = ((System.Windows.Controls.CheckBox)(target));
            this.chkOverWriteFiles.Click += new System.Windows.RoutedEventHandler(this.chkOverWriteFiles_Click);
            return;
            case 577:
            this.chkUseSourceFolder = ((System.Windows.Controls.CheckBox)(target));
            this.chkUseSourceFolder.Click += new System.Windows.RoutedEventHandler(this.chkUseSourceFolder_Click);
            return;
            case 578:
            this.btnReset = ((System.Windows.Controls.Button)(target));
            this.btnReset.Click += new System.Windows.RoutedEventHandler(this.btnReset_Click);
            return;
            case 579:
            this.btnRename = ((System.Windows.Controls.Button)(target));
            this.btnRename.Click += new System.Windows.RoutedEventHandler(this.btnEnterRehab_Click);
            return;
            case 580:
            this.dgdDetails = ((Microsoft.Windows.Controls.DataGrid)(target));
            this.dgdDetails.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.dgdDetails_ContextMenuOpening);
            return;
            case 581:
            this.grdTabsRight = ((System.Windows.Controls.Grid)(target));
            return;
            case 582:
            this.HighLightDetails = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 583:
            this.HighLightProcess = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 584:
            this.HighLightRename = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 585:
            this.rctRightTabs = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 586:
            this.rectangleDetails = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 587:
            this.rectangleProcess = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 588:
            this.rectangleRename = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 589:
            this.tabProcess = ((System.Windows.Controls.RadioButton)(target));
            this.tabProcess.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.tabProcess.Checked += new System.Windows.RoutedEventHandler(this.tabProcess_IsChecked);
            this.tabProcess.Unchecked += new System.Windows.RoutedEventHandler(this.tabProcess_UnChecked);
            this.tabProcess.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SnapFocus);
            return;
            case 590:
            this.tabRename = ((System.Windows.Controls.RadioButton)(target));
            this.tabRename.GotFocus += new System.Windows.RoutedEventHandler(this.SnapFocus);
            this.tabRename.Checked += new System.Windows.RoutedEventHandler(this.tabRename_IsChecked);
            return;
            case 591:
            this.tabDetails = ((System.Windows.Controls.RadioButton)(target));
            this.tabDetails.Checked += new System.Windows.RoutedEventHandler(this.tabDetails_IsChecked);
            this.tabDetails.GotFocus += new System.Windows.RoutedEventHandler(this.tabDetails__GotFocus);
            return;
            case 592:
            this.grdProcess = ((System.Windows.Controls.Grid)(target));
            return;
            case 593:
            this.chkVSTEnable = ((System.Windows.Controls.CheckBox)(target));
            this.chkVSTEnable.Checked += new System.Windows.RoutedEventHandler(this.chkVstEnable_Checked);
            this.chkVSTEnable.Unchecked += new System.Windows.RoutedEventHandler(this.chkVSTEnable_UnChecked);
            return;
            case 594:
            this.label = ((System.Windows.Controls.Label)(target));
            return;
            case 595:
            this.grdReHabCleanUp = ((System.Windows.Controls.Grid)(target));
            return;
            case 596:
            this.chkHeadTail = ((System.Windows.Controls.CheckBox)(target));
            this.chkHeadTail.Click += new System.Windows.RoutedEventHandler(this.chkHeadTail_Click);
            return;
            case 597:
            this.sldHeadTail = ((System.Windows.Controls.Slider)(target));
            this.sldHeadTail.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sldHeadTail_ValueChanged);
            return;
            case 598:
            this.lblHeadTail = ((System.Windows.Controls.Label)(target));
            return;
            case 599:
            this.chkGaps = ((System.Windows.Controls.CheckBox)(target));
            this.chkGaps.Click += new System.Windows.RoutedEventHandler(this.chkGaps_Click);
            return;
            case 600:
            this.chkTossToMono = ((System.Windows.Controls.CheckBox)(target));
            this.chkTossToMono.Click += new System.Windows.RoutedEventHandler(this.chkTossToMono_Click);
            return;
            case 601:
            this.chkStripMetaData = ((System.Windows.Controls.CheckBox)(target));
            this.chkStripMetaData.Click += new System.Windows.RoutedEventHandler(this.chkStripMetaData_Click);
            return;
            case 602:
            this.chkCrashToMono = ((System.Windows.Controls.CheckBox)(target));
            this.chkCrashToMono.Click += new System.Windows.RoutedEventHandler(this.chkCrashToMono_Click);
            return;
            case 603:
            this.btnResetProcess = ((System.Windows.Controls.Button)(target));
            this.btnResetProcess.Click += new System.Windows.RoutedEventHandler(this.btnReset_Click);
            return;
            case 604:
            this.chkNormalizeVolume = ((System.Windows.Controls.CheckBox)(target));
            this.chkNormalizeVolume.Click += new System.Windows.RoutedEventHandler(this.chkNormalizeVolume_Click);
            return;
            case 605:
            this.grdGaps = ((System.Windows.Controls.Grid)(target));
            return;
            case 606:
            this.sldGapLength = ((System.Windows.Controls.Slider)(target));
            this.sldGapLength.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sldGapLength_ValueChanged);
            return;
            case 607:
            this.sldGaps = ((System.Windows.Controls.Slider)(target));
            this.sldGaps.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.sldGaps_ValueChanged);
            return;
            case 608:
            this.lblGapLength = ((System.Windows.Controls.Label)(target));
            return;
            case 609:
            this.lblGaps = ((System.Windows.Controls.Label)(target));
            return;
            case 610:
            this.checkBoxShowGaps = ((System.Windows.Controls.CheckBox)(target));
            this.checkBoxShowGaps.Click += new System.Windows.RoutedEventHandler(this.checkBoxShowGaps_Click);
            return;
            case 611:
            this.lblFutureAddOn = ((System.Windows.Controls.Label)(target));
            return;
            case 612:
            this.grdVSTRack = ((System.Windows.Controls.Grid)(target));
            return;
            case 613:
            this.lblVSTPresets = ((System.Windows.Controls.Label)(target));
            return;
            case 614:
            this.chkBypassVST1 = ((System.Windows.Controls.CheckBox)(target));
            this.chkBypassVST1.Checked += new System.Windows.RoutedEventHandler(this.chkBypassVST1_Checked);
            this.chkBypassVST1.Unchecked += new System.Windows.RoutedEventHandler(this.chkBypassVST1_UnChecked);
            return;
            case 615:
            this.chkBypassVST2 = ((System.Windows.Controls.CheckBox)(target));
            this.chkBypassVST2.Checked += new System.Windows.RoutedEventHandler(this.chkBypassVST2_Checked);
            this.chkBypassVST2.Unchecked += new System.Windows.RoutedEventHandler(this.chkBypassVST2_UnChecked);
            return;
            case 616:
            this.BH_AutoPlay4 = ((System.Windows.Controls.Image)(target));
            return;
            case 617:
            this.chkBypassVST3 = ((System.Windows.Controls.CheckBox)(target));
            this.chkBypassVST3.Checked += new System.Windows.RoutedEventHandler(this.chkBypassVST3_Checked);
            this.chkBypassVST3.Unchecked += new System.Windows.RoutedEventHandler(this.chkBypassVST3_UnChecked);
            return;
            case 618:
            this.BH_AutoPlay5 = ((System.Windows.Controls.Image)(target));
            return;
            case 619:
            this.chkBypassVST4 = ((System.Windows.Controls.CheckBox)(target));
            this.chkBypassVST4.Unchecked += new System.Windows.RoutedEventHandler(this.chkBypassVST4_UnChecked);
            this.chkBypassVST4.Checked += new System.Windows.RoutedEventHandler(this.chkBypassVST4_Checked);
            return;
            case 620:
            this.BH_AutoPlay6 = ((System.Windows.Controls.Image)(target));
            return;
            case 621:
            this.cboSoundOutput1 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 622:
            this.label1 = ((System.Windows.Controls.Label)(target));
            return;
            case 623:
            this.btnShowVST2 = ((System.Windows.Controls.Button)(target));
            this.btnShowVST2.Click += new System.Windows.RoutedEventHandler(this.btnShowVST2_Click);
            return;
            case 624:
            this.btnShowVST1 = ((System.Windows.Controls.Button)(target));
            this.btnShowVST1.Click += new System.Windows.RoutedEventHandler(this.btnShowVST1_Click);
            return;
            case 625:
            this.cmbVST1 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbVST1.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbVST1_SelectionChanged);
            return;
            case 626:
            this.cmbVST2 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbVST2.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbVST2_SelectionChanged);
            return;
            case 627:
            this.cmbVST3 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbVST3.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbVST3_SelectionChanged);
            return;
            case 628:
            this.cmbVST4 = ((System.Windows.Controls.ComboBox)(target));
            this.cmbVST4.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbVST4_SelectionChanged);
            return;
            case 629:
            this.lblPluginWarning = ((System.Windows.Controls.Label)(target));
            return;
            case 630:
            this.btnShowVST4 = ((System.Windows.Controls.Button)(target));
            this.btnShowVST4.Click += new System.Windows.RoutedEventHandler(this.btnShowVST4_Click);
            return;
            case 631:
            this.btnShowVST3 = ((System.Windows.Controls.Button)(target));
            this.btnShowVST3.Click += new System.Windows.RoutedEventHandler(this.btnShowVST3_Click);
            return;
            case 632:
            this.cmbVSTPresets = ((System.Windows.Controls.ComboBox)(target));
            this.cmbVSTPresets.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbVSTPresets_SelectionChanged);
            return;
            case 633:
            this.cmbItemStoreVSTPreset = ((System.Windows.Controls.ComboBoxItem)(target));
            this.cmbItemStoreVSTPreset.Loaded += new System.Windows.RoutedEventHandler(this.cmbItemStoreVSTPreset_Loaded);
            return;
            case 634:
            this.separator = ((System.Windows.Controls.ComboBoxItem)(target));
            return;
            case 635:
            this.btnVSTLocation = ((System.Windows.Controls.Button)(target));
            this.btnVSTLocation.Click += new System.Windows.RoutedEventHandler(this.btnVSTPaths_Click);
            return;
            case 636:
            this.grdSpectrum = ((System.Windows.Controls.Canvas)(target));
            return;
            case 637:
            this.spectrumAnalyzer = ((ElveZo.SpectrumAnalyzer)(target));
            return;
            case 638:
            this.grdSocial = ((System.Windows.Controls.Grid)(target));
            return;
            case 639:
            this.bradavanSocialFeed = ((System.Windows.Controls.ListView)(target));
            this.bradavanSocialFeed.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(this.tagListGridViewColumnHeaderClickedHandler));
            this.bradavanSocialFeed.KeyUp += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyUp);
            this.bradavanSocialFeed.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.dgdGlobal_MouseLeftButtonUp);
            this.bradavanSocialFeed.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.bradavanTaglist_PreviewMouseLeftButtonDown);
            this.bradavanSocialFeed.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            this.bradavanSocialFeed.KeyDown += new System.Windows.Input.KeyEventHandler(this.dgdGlobal_KeyDown);
            return;
            case 640:
            this.imgRSS_Copy = ((System.Windows.Controls.Image)(target));
            return;
            case 641:
            this.btnDropbox = ((System.Windows.Controls.Image)(target));
            return;
            case 642:
            this.treeSocialUsers = ((System.Windows.Controls.TreeView)(target));
            this.treeSocialUsers.KeyDown += new System.Windows.Input.KeyEventHandler(this.treePeektree_KeyDown);
            this.treeSocialUsers.KeyUp += new System.Windows.Input.KeyEventHandler(this.treePeektree_KeyUp);
            this.treeSocialUsers.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.treePeektree_MouseDown);
            this.treeSocialUsers.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.treePeektree_MouseUp);
            this.treeSocialUsers.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.treePeektree_SelectedItemChanged);
            this.treeSocialUsers.LostFocus += new System.Windows.RoutedEventHandler(this.treePeekTree_LostFocus);
            this.treeSocialUsers.GotFocus += new System.Windows.RoutedEventHandler(this.treePeekTree_GotFocus);
            this.treeSocialUsers.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.treePeekTree_PreviewMouseLeftButtonDown);
            this.treeSocialUsers.MouseMove += new System.Windows.Input.MouseEventHandler(this.treePeekTree_MouseMove);
            return;
            case 643:
            this.treeUsers = ((System.Windows.Controls.TreeViewItem)(target));
            return;
            case 644:
            this.treeFriends = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeFriends.Collapsed += new System.Windows.RoutedEventHandler(this.treeGroup_Expanded);
            this.treeFriends.Expanded += new System.Windows.RoutedEventHandler(this.treeGroup_Expanded);
            return;
            case 645:
            this.treeTeam = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeTeam.Collapsed += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            this.treeTeam.Expanded += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            return;
            case 646:
            this.treeTeam_Copy = ((System.Windows.Controls.TreeViewItem)(target));
            this.treeTeam_Copy.Collapsed += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            this.treeTeam_Copy.Expanded += new System.Windows.RoutedEventHandler(this.treeImports_Expanded);
            return;
            case 647:
            this.btnCreateTeam = ((System.Windows.Controls.Button)(target));
            return;
            case 648:
            this.chkSocial = ((System.Windows.Controls.CheckBox)(target));
            this.chkSocial.Checked += new System.Windows.RoutedEventHandler(this.chkSocial_Checked);
            this.chkSocial.Unchecked += new System.Windows.RoutedEventHandler(this.chkSocial_UnChecked);
            return;
            case 649:
            this.gridSplitterSideBar = ((System.Windows.Controls.GridSplitter)(target));
            return;
            case 650:
            this.expRight = ((System.Windows.Controls.Expander)(target));
            this.expRight.Collapsed += new System.Windows.RoutedEventHandler(this.expRight_Collapsed);
            this.expRight.Expanded += new System.Windows.RoutedEventHandler(this.expRight_Expanded);
            return;
            case 651:
            this.imgBenMinto_jpg = ((System.Windows.Controls.Image)(target));
            return;
            case 652:
            this.btnDoNotDelete = ((System.Windows.Controls.Button)(target));
            return;
            case 653:
            this.lblInfo = ((System.Windows.Controls.Label)(target));
            return;
            case 654:
            this.grdAbout = ((System.Windows.Controls.Grid)(target));
            return;
            case 655:
            this.rectangle2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 656:
            this.textBlock1 = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 657:
            this.textBlock = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 658:
            this.grdBlur = ((System.Windows.Controls.Grid)(target));
            return;
            case 659:
            this.lblWebsite = ((System.Windows.Controls.Label)(target));
            this.lblWebsite.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.lblWebsite_MouseDown);
            return;
            case 660:
            this.lblOnlineManual = ((System.Windows.Controls.Label)(target));
            this.lblOnlineManual.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.lblOnlineManual_MouseDown);
            return;
            case 661:
            this.lblKeyCommands = ((System.Windows.Controls.Label)(target));
            this.lblKeyCommands.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.lblKeyCommands_MouseDown);
            return;
            case 662:
            this.lblBuildNumber = ((System.Windows.Controls.Label)(target));
            return;
            case 663:
            this.mnuCheckForUpdates = ((System.Windows.Controls.MenuItem)(target));
            this.mnuCheckForUpdates.Click += new System.Windows.RoutedEventHandler(this.mnuCheckForUpdates_Click);
            return;
            case 664:
            this.imgID3 = ((System.Windows.Controls.Image)(target));
            this.imgID3.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.imgID3_MouseLeftButtonDown);
            return;
            case 665:
            this.grdTest = ((System.Windows.Controls.Grid)(target));
            return;
            case 666:
            this.lblStart = ((System.Windows.Controls.Label)(target));
            return;
            case 667:
            this.lblEnd = ((System.Windows.Controls.Label)(target));
            return;
            case 668:
            this.lblStartBytes = ((System.Windows.Controls.Label)(target));
            return;
            case 669:
            this.lblEndBytes = ((System.Windows.Controls.Label)(target));
            return;
            case 670:
            this.lblStartRange = ((System.Windows.Controls.Label)(target));
            return;
            case 671:
            this.lblEndRange = ((System.Windows.Controls.Label)(target));
            return;
            case 672:
            this.lblLogo_Copy = ((System.Windows.Controls.Label)(target));
            return;
            case 673:
            this.lblMarker = ((System.Windows.Controls.Label)(target));
            return;
            case 674:
            this.grdImport = ((System.Windows.Controls.Grid)(target));
            return;
            case 675:
            this.btnImportCancel = ((System.Windows.Controls.Button)(target));
            this.btnImportCancel.Click += new System.Windows.RoutedEventHandler(this.btnImportCancel_Click);
            return;
            case 676:
            this.progressBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 677:
            this.lblImport = ((System.Windows.Controls.Label)(target));
            return;
            case 678:
            this.doNot_Delete = ((System.Windows.Controls.ListView)(target));
            return;
            case 679:
            this.cmbOutputPath = ((System.Windows.Controls.ComboBox)(target));
            this.cmbOutputPath.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.cmbOutputPath_SelectionChanged);
            return;
            case 680:
            this.btnBrowseOutputPath = ((System.Windows.Controls.Button)(target));
            this.btnBrowseOutputPath.Click += new System.Windows.RoutedEventHandler(this.btnBrowseOutputPath_Click);
            return;
            case 681:
            this.bradavanSearch3 = ((System.Windows.Controls.ListBox)(target));
            this.bradavanSearch3.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.bradavanSearch3_MouseUp);
            return;
            case 682:
            this.bradavanSearch4 = ((System.Windows.Controls.ListBox)(target));
            this.bradavanSearch4.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.bradavanSearch4_MouseUp);
            return;
            case 683:
            this.grdDnDBar = ((System.Windows.Controls.Grid)(target));
            this.grdDnDBar.MouseEnter += new System.Windows.Input.MouseEventHandler(this.grdDnDBar_MouseEnter);
            this.grdDnDBar.MouseLeave += new System.Windows.Input.MouseEventHandler(this.grdDnDBar_MouseLeave);
            return;
            case 684:
            this.btnDnD = ((System.Windows.Controls.Button)(target));
            this.btnDnD.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.btnDnD_PreviewMouseLeftButtonDown);
            return;
            case 685:
            this.grdWelcome = ((System.Windows.Controls.Grid)(target));
            return;
            case 686:
            this.chkWelcome = ((System.Windows.Controls.CheckBox)(target));
            this.chkWelcome.Checked += new System.Windows.RoutedEventHandler(this.chkWelcome_Checked);
            return;
            case 687:
            this.btnWelcome = ((System.Windows.Controls.Button)(target));
            this.btnWelcome.Click += new System.Windows.RoutedEventHandler(this.btnWelcome_Clk);
            return;
            }
            this._contentLoaded = true;
        }
    }
}
