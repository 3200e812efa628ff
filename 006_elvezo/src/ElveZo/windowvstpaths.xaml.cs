/*
 * Runs a window that edits two lists and scans for VST plugins with them: one list holds folders
 * or files to search, the other holds blacklisted name fragments to skip. On load, both lists are
 * filled from WindowMain.settings. WriteVSTPaths and WriteVSTBlackList write them back; each
 * clears its settings list, refills it from the list box and saves. A scan collects .dll and .vst
 * files from every path, skips blacklisted ones, and loads each through BassVst, first as a single
 * plugin and then as a shell holding sub-plugins. Accepted plugins go into VSTList, which
 * WritePlugins copies into the settings; pluginScan holds the path being probed, so a failure
 * leaves it to be blacklisted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;



namespace ElveZo
{
	public partial class WindowVSTPaths : Window, System.Windows.Forms.IWin32Window
	{
		private SoundPlayer soundPlayer;

		DirectoryInfo dir = new DirectoryInfo(@"C:\");
		/// <summary>
		/// Tab-separated name, uid and path records built during a scan; WritePlugins moves them
		/// into the settings and then empties this list.
		/// </summary>
		List<string> VSTList= new List<string>();
		/// <summary>
		/// Keyed by plugin name, so a name already accepted from a single plugin or a shell entry
		/// is not recorded twice.
		/// </summary>
		Dictionary<string,VSTPlugin> VSTPlugins=new Dictionary<string,VSTPlugin>();
		/// <summary>
		/// Mirror of the paths read from settings on load, used only there to drop duplicates;
		/// paths added later go straight into the list box.
		/// </summary>
		Dictionary <string,string> VSTPaths= new Dictionary<string,string>();
		/// <summary>
		/// Same duplicate check for blacklist entries; AddPluginToBlacklist also uses it during a
		/// scan so one path is not added to the settings twice.
		/// </summary>
		Dictionary <string,string> VSTBlackList= new Dictionary<string,string>();
		BackgroundWorker _backgroundWorker= new BackgroundWorker();
		/// <summary>
		/// Path of the plugin currently being probed, or empty when none. It stays set when a probe
		/// throws, so the finally block of ScanVSTPlugins blacklists it.
		/// </summary>
		String pluginScan="";
		private delegate void UpdatePluginLabelDelegate(string content);
		/// <summary>
		/// BassVst handle for the plugin being probed; zero means the load failed or nothing is
		/// attached.
		/// </summary>
		private int StreamVST;

		public WindowVSTPaths(SoundPlayer _soundplayer)
		{

			this.InitializeComponent();
			this.soundPlayer=_soundplayer;
		}
		#region Events
		/// <summary>
		/// Gives WinForms callers such as ShowError this window's native handle. It is read on the
		/// main window's dispatcher because the window belongs to the UI thread, and it stays zero
		/// if no handle exists yet.
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				IntPtr ptr=System.IntPtr.Zero;
				WindowMain.self.Dispatcher.Invoke((Action)(() =>   
				{
					var helper = new System.Windows.Interop.WindowInteropHelper(this);
					ptr=helper.Handle;
				}));
				return ptr;;
			}

		}

		/// <summary>
		/// Fills both list boxes from settings, dropping duplicates, and disables Scan when
		/// WindowMain.self.bScanned shows a scan has already run.
		/// </summary>
		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			lblMarker.Visibility=Visibility.Hidden;
			grdBlacklist.Visibility=Visibility.Hidden;
			if (WindowMain.settings.VSTPaths.Count>0)
			{
				foreach(string  path in WindowMain.settings.VSTPaths.Distinct())
				{
					if (!VSTPaths.ContainsKey(path)){
						bradavanBoxVSTPaths.Items.Add(path);
						VSTPaths.Add(path,path);
					}
				}
			}
			if (WindowMain.settings.VSTBlackList.Count>0)
			{
				foreach(string  path in WindowMain.settings.VSTBlackList)
				{
					if (!VSTBlackList.ContainsKey(path)){
						bradavanBoxVSTBlackList.Items.Add(path);
						VSTBlackList.Add(path,path);
					}
				}
			}
			int index=bradavanBoxVSTPaths.SelectedItems.Count;
			if (WindowMain.self.bScanned)
			{
				lblPlugin.Content="Restart ElveZo before Scaninng Plugins again!!";
				btnScan.IsEnabled=false;
				btnScan.Opacity=0.4;
			}

		}
		/// <summary>
		/// Reads VSTPluginsPath under HKLM Software\VST; if the read throws or leaves o null, the
		/// result is an empty string, which btnDefault_Click treats as not found.
		/// </summary>
		string GetVSTPluginPath()
		{

			object o=null;
			String path="";
			try
			{
				Win32Registry.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,@"Software\VST\","VSTPluginsPath",ref o);
			}

			catch (Exception)
			{

				o=null;
			}
			if (o!=null)
			{
				path=o.ToString();
			}
			return path;
		}
		/// <summary>
		/// Adds the registry default path unless it is empty or already listed; the new entry is
		/// only saved later by WriteVSTPaths.
		/// </summary>
		void btnDefault_Click(object sender, RoutedEventArgs e)
		{
			lblMarker.Visibility=Visibility.Hidden;
			String vstPath=GetVSTPluginPath();
			if (vstPath=="")
			{
				lblMarker.Visibility=Visibility.Visible;
				lblMarker.Content="No Default VST Path Found!!";
				return;
			}
			if (bradavanBoxVSTPaths.Items.Contains(vstPath))
			{
				lblMarker.Visibility=Visibility.Visible;
				lblMarker.Content="Selected Path  is already in the List!!";
				return;

			}
			bradavanBoxVSTPaths.Items.Add(vstPath);


		}

		#endregion
		#region button clicks
		void btnPathsAdd_Click(object sender, RoutedEventArgs e)
		{
			// On the Paths tab this picks a folder with a WinForms dialog; on the Blacklist tab it
			// opens the inline entry grid instead, whose Add button does the insert.
			if (tabPaths.IsSelected){

				lblMarker.Visibility=Visibility.Hidden;

				System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

				dlg.Description="Choose a VST Plugin Path";
				dlg.ShowNewFolderButton=true;

				System.Windows.Forms.DialogResult result = dlg.ShowDialog();
				this.Focus();
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					// Duplicates are found by exact string match, so a path that differs only in
					// case or in a trailing backslash is still accepted.
					if (bradavanBoxVSTPaths.Items.Contains(dlg.SelectedPath))
					{
						lblMarker.Content="Selected Path  is already in the List!!";
						lblMarker.Visibility=Visibility.Visible;
						return;
					}
					bradavanBoxVSTPaths.Items.Add(dlg.SelectedPath);
				}

			}
			else
			{
				grdBlacklist.Visibility=Visibility.Visible;
				txtCreateBlackList.Clear();
				txtCreateBlackList.Focus();

			}


		}
		void bthPathsRemove_Click(object sender, RoutedEventArgs e)
		{
			// Removes the selected item from both lists whatever tab is shown; only the blacklist
			// is saved here, the path list is written later by WriteVSTPaths.
			lblMarker.Visibility=Visibility.Hidden;
			bradavanBoxVSTPaths.Items.Remove(bradavanBoxVSTPaths.SelectedItem);
			bradavanBoxVSTBlackList.Items.Remove(bradavanBoxVSTBlackList.SelectedItem);

			WriteVSTBlackList();
		}
		void btnClear_Click(object sender, RoutedEventArgs e)
		{
			// Clears the list of the visible tab: the path list without asking, the blacklist only
			// after a Yes. Either one is saved at once.
			lblMarker.Visibility=Visibility.Hidden;
			if (tabPaths.IsSelected)
			{
				bradavanBoxVSTPaths.Items.Clear();
				WriteVSTPaths();

			}
			else
			{
				if (MessageBox.Show("Clear Blacklist Completely??", "Question",
					MessageBoxButton.YesNo, MessageBoxImage.Exclamation)==MessageBoxResult.Yes)
				{
					bradavanBoxVSTBlackList.Items.Clear();
					WriteVSTBlackList();
				}

			}

		}
		#endregion
		//-----------------------------

		#region scan VST plugins
		private void SetPluginLabel(string content)
		{

			lblPlugin.Content=content;
		}

		public void SearchDirHandler(ref string sCurrentFolder, ref bool bCancel)
		{
			// Progress callback from FindFiles. It shows the folder being searched, passed through
			// Utils.TruncatePath with 80, and posts with BeginInvoke so the search does not wait
			// for the label. bCancel is never set here, so the search is not stopped.
			UpdatePluginLabelDelegate temp= new UpdatePluginLabelDelegate(SetPluginLabel);
			lblPlugin.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,temp, Utils.TruncatePath(sCurrentFolder, 80));
		}
		void WriteVSTPaths()
		{
			// Replaces the saved path list with the list box contents in list order, so an empty
			// list box clears the setting.
			WindowMain.settings.VSTPaths.Clear();
			foreach(string path in bradavanBoxVSTPaths.Items)
			{
				WindowMain.settings.VSTPaths.Add(path);
			}
			WindowMain.self.SaveSettings();
		}
		void  AddPluginToBlacklist(string pluginName)
		{
			// Blacklists the path in pluginScan: it goes into settings and the dictionary at once,
			// and into the list box through BeginInvoke. An empty or already blacklisted path is
			// ignored, and nothing is saved here.
			if (pluginScan!="" && !VSTBlackList.ContainsKey(pluginScan)){
				WindowMain.settings.VSTBlackList.Add(pluginScan);
				VSTBlackList.Add(pluginScan,pluginScan);

				// A local copy is taken so the queued action adds this path even if pluginScan has
				// changed by the time it runs.
				string plugin=pluginScan;
				this.Dispatcher.BeginInvoke((Action)(() =>   
				{
					bradavanBoxVSTBlackList.Items.Add(plugin);
				}), null);
			}
		}
		void AddPluginToWhitelist(string pluginName, string path, int uid)
		{
			// Records each name once, e.g. name Foo, uid 0, path C:\VST\Foo.dll gives
			// "Foo\t0\tC:\VST\Foo.dll"; a later plugin with the same name is dropped even if its
			// path differs.
			if (!VSTPlugins.ContainsKey(pluginName)){

				string info=pluginName+"\t"+uid.ToString()+"\t"+path;


				VSTPlugin vp= new VSTPlugin();
				vp.ConnectionString=info;
				VSTPlugins.Add(pluginName,vp);
				VSTList.Add(info);
			}
		}
		public static void DoEvents()
		{

			// Runs an empty action synchronously at Background priority, so queued higher-priority
			// work such as label updates and rendering is processed first. This keeps the window
			// responsive while the scan runs on the UI thread.
			System.Windows.Application.Current.Dispatcher.Invoke(
				System.Windows.Threading.DispatcherPriority.Background,
				(Action)delegate { });
		}
		/// <summary>
		/// Searches the listed folders for VST plugins and stores the usable ones in the settings
		/// </summary>
		private bool ScanVSTPlugins()
		{
			string[] pluginExtensions = {".dll", ".vst" };
			List<string> pathPlugins = new List<string>();

			// BASS is started on the default device before any plugin is attached as a DSP.
			Un4seen.Bass.Bass.BASS_Init(-1, 44100, Un4seen.Bass.BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
			StreamVST=0;// VST stream handle
			// Phase one gathers candidates: a folder is searched with FindFiles, and a file path
			// is taken directly if its extension matches.
			foreach( string path in bradavanBoxVSTPaths.Items)
			{
				if (Directory.Exists(path))
				{
					using (FindFiles ff = new FindFiles(true))
					{
						ff.SearchProgress = new FindFiles.SearchDirHandler(this.SearchDirHandler);
						try
						{
							// A failed search skips this path; an exception is logged and the next
							// path is tried.
							if (!ff.Search(path, "*.*"))
								continue;
							foreach (string file in ff.Files)
							{
								// Extensions are compared in lowercase, so .DLL matches as well.
								string extension = Path.GetExtension(file).ToLower();
								// Find plugins
								foreach (string ext in pluginExtensions)
								{
									if (ext.CompareTo(extension) == 0)
									{
										pathPlugins.Add(file);
										break;
									}
								}
							}
						}
						catch (Exception e)
						{
							Utils.LogWrite(LogEventType.Error, string.Format("GatherVSTPluginRoots: {0}: {1}", path, e.Message));
							continue;
						}
					}
				}
				else if (File.Exists(path))
				{
					string extension = Path.GetExtension(path).ToLower();
					foreach (string ext in pluginExtensions)
					{
						if (ext.CompareTo(extension) == 0)
						{
							pathPlugins.Add(path);
							break;
						}
					}
				}

				DoEvents();
			}
			// Check whether plugins are VST
			IntPtr result = Marshal.AllocHGlobal(262140);// VST return string buffer
			// Stage 1: Check if plugins are normal VSTs

			try
			{
				Action ActionPluginScanning = null;

				foreach (string path in pathPlugins)
				{

					// Check if plugins is blacklisted
					bool bBlacklist = false;

					// Blacklist entries match as case-insensitive substrings of the full path, so
					// an entry naming a folder excludes every plugin under it.
					foreach (string blackListedPlugin in bradavanBoxVSTBlackList.Items)
					{
						if (path.ToLower().Contains(blackListedPlugin.ToLower()))
						{
							bBlacklist = true;
							break;
						}
					}
					if (!bBlacklist)
					{
						DoEvents();
						StreamVST=0;

						pluginScan=path;
						VSTScanStart(path);
						this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, ActionPluginScanning = () =>   
						{
							lblPlugin.Content=path;
							lblMarker.Content="Scanning Plugins ...";
							lblMarker.Visibility=Visibility.Visible;
						});
						DoEvents();
						// Blacklist plugins that are causing trouble
						string[] culpritPlugins = { "soundtoys", "audioease", "chopper", "quadrafuzz",
													  "absynth 5", "rhino", "avox", "waveshell-vst 5.0", 
													  "waveshell-vst 5.2", "blue", "alchemy", "filtergate", "FM8", "maschine"};
						// Paths containing any of these fragments, compared in lowercase, skip
						// both load stages and are neither whitelisted nor blacklisted.
						foreach (string culpritPlugin in culpritPlugins)
						{
							if (path.ToLower().Contains(culpritPlugin.ToLower()))
							{
								bBlacklist = true;
								break;
							}
						}
						if (!bBlacklist)
						{
							// The path is saved before loading so that, if loading ends the
							// process, the saved settings still name it; it is reset to empty once
							// the probe finishes.
							WindowMain.settings.VSTLastScanned=path;
							WindowMain.self.SaveSettings();
							try 
							{
								// Paths containing "uad " are never loaded; they pass both checks
								// by name alone and are whitelisted with uid 0.
								if(!path.ToLower().Contains("uad "))
									StreamVST=Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelSetDSP(0, path, 0, 0);
								if (StreamVST!=0 ||path.ToLower().Contains("uad "))
								{
									int pos=path.LastIndexOf('\\');
									// Takes the file name and strips ".dll", e.g. C:\VST\Foo.dll
									// gives Foo; a .vst file keeps its extension.
									string pluginName=path.Remove(0,pos+1);
									pluginName=pluginName.Replace(".dll","");
									Un4seen.Bass.AddOn.Vst.BASS_VST_INFO bassVSTInfo = new Un4seen.Bass.AddOn.Vst.BASS_VST_INFO();
									// A plugin is accepted only if its info can be read and it has
									// more than one input channel and an editor.
									if (Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_GetInfo(StreamVST, bassVSTInfo)
										&& bassVSTInfo.chansIn > 1 && bassVSTInfo.hasEditor || path.ToLower().Contains("uad "))
									{
										AddPluginToWhitelist(pluginName,path,0);
									}

									WindowMain.settings.VSTLastScanned="";
									WindowMain.settings.VSTPlugins.Sort();
									WindowMain.self.SaveSettings();
									Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelRemoveDSP(0, StreamVST);
									// A successful single load skips the shell stage; the finally
									// block still runs.
									continue;
								}
							}
							catch (Exception e)
							{
								// A throwing load blacklists the path and moves focus to the
								// Blacklist tab.
								AddPluginToBlacklist(pluginScan);
								tabBlacklist.Focus();
								Utils.LogWrite(LogEventType.Error, string.Format("GatherVSTPluginRoots: {0}: {1}", path, e.Message));
								continue;
							}
							finally
							{
								// Free resources, delete VST stream
								if (StreamVST!=0)
									Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelRemoveDSP(0, StreamVST);

								Un4seen.Bass.AddOn.Vst.BassVst.FreeMe();
							}

							// Stage 2: Check if plugins are shell VSTs
							try
							{
								// Reached only when the single load returned zero. Loading again
								// with id 0 fills result with the shell's list; a non-zero handle
								// here is logged and the plugin skipped.
								StreamVST = SoundPlayer.BASS_VST_ChannelSetDSPEx(0,Utils.szStringBuilder(path).ToString(), 0, 0, result, 262140, 0);
								if (StreamVST!=0)
								{
									Utils.LogWrite(LogEventType.Error, string.Format("GatherVSTPluginRoots: Non zero shell vstplugin enumeration {0}", path));
									continue;
								}
								char[] breakCharIdentifier = { '\n' };
								char[] breakCharTitle = { '\t' };
								// The buffer is read as one ANSI string of lines, each name TAB
								// id; e.g. "Foo\t123" loads sub-plugin 123 and whitelists it as
								// Foo.
								string pluginData = Marshal.PtrToStringAnsi(result);
								string[] subPlugins = pluginData.Split(breakCharIdentifier);

								if (subPlugins.Length > 0)
								{
									foreach (string subPlugin in subPlugins)
									{
										if(subPlugin.Length==0) continue;

										string[] subPlugInfo = subPlugin.Split(breakCharTitle);
										if (subPlugInfo.Length > 1)
										{
											// A non-numeric id throws here, and the catch then
											// blacklists the whole file.
											int subPlugID = Convert.ToInt32(subPlugInfo[1]);
											// Entries with an id of zero or less are skipped.
											if (subPlugID > 0)
											{
												StreamVST =SoundPlayer.BASS_VST_ChannelSetDSPEx(0, 
													Utils.szStringBuilder(path).ToString(), 0, 0, result, 262140, subPlugID);
												if (StreamVST != 0)
												{
													// check if the sub plugin is the right one

													Un4seen.Bass.AddOn.Vst.BASS_VST_INFO bassVSTInfo = new Un4seen.Bass.AddOn.Vst.BASS_VST_INFO();
													if (Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_GetInfo(StreamVST, bassVSTInfo) && bassVSTInfo.chansIn > 1 &&
														bassVSTInfo.hasEditor)
													{
														AddPluginToWhitelist(subPlugInfo[0],path,subPlugID);
														Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelRemoveDSP(0, StreamVST);
													}
													else
														Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelRemoveDSP(0, StreamVST);
												}
											}
										}
									}
								}
							}
							catch (Exception e)
							{AddPluginToBlacklist(pluginScan);
							Utils.LogWrite(LogEventType.Error, string.Format("GatherVSTPluginRoots: {0}: {1}", path, e.Message));
							continue;
							}
							finally
							{
								// Free resources, delete VST stream
								if (StreamVST!=0)
									Un4seen.Bass.AddOn.Vst.BassVst.BASS_VST_ChannelRemoveDSP(0, StreamVST);
								Un4seen.Bass.AddOn.Vst.BassVst.FreeMe();

							}
							DoEvents();
							WindowMain.settings.VSTLastScanned="";
							WindowMain.settings.VSTPlugins.Sort();
							WindowMain.self.SaveSettings();
						}
					}
				}
				// Reached only when the loop ends without an escaping exception; clearing
				// pluginScan stops the finally block from blacklisting the last plugin probed.
				VSTScanSuccess();
				Utils.LogWrite(LogEventType.Error, "Scanned VST:"+pluginScan);
				pluginScan="";
				StreamVST=0;
				WritePlugins();
				return true;
			}
			catch (Exception e)
			{
				// An escaping exception shows an error over this window and returns false;
				// pluginScan still holds the failing path, so the finally block blacklists it.
				WindowMain.ShowError(Handle,"VST Scan Error: "+pluginScan+"\r\nThis Plugin will be Blacklisted!!\r\nRescan after clicking OK to Continue Scanning!!",e.Message);

				return false;
			}
			finally
			{
				Marshal.FreeHGlobal(result);
				if (pluginScan!="")
					AddPluginToBlacklist(pluginScan);

			}
		}
		void VSTScanStart(string path)
		{
		}
		void VSTScanSuccess()
		{
		}


		/// <summary>
		/// Replaces the saved plugin list with the non-blank VSTList lines, saves, and empties
		/// VSTList.
		/// </summary>
		void WritePlugins()
		{
			WindowMain.settings.VSTPlugins.Clear();
			foreach (string path in VSTList)
			{
				if (path.Trim().Length>0)
					WindowMain.settings.VSTPlugins.Add(path);
			}
			WindowMain.self.SaveSettings();
			VSTList.Clear();
		}
		void btnScan_Click(object sender, RoutedEventArgs e)
		{

			// Only one scan runs per session: bScanned is set before scanning and reset here only
			// when the path list is empty.
			if (WindowMain.self.bScanned)
			{
				lblPlugin.Content="Restart ElveZo before Scaninng Plugins again!!";
				btnScan.IsEnabled=false;
				btnScan.Opacity=0.4;
				return;
			}
			WindowMain.self.bScanned=true;
			// The four VST combos on the main window are reset to index 0 before their plugin list
			// is rebuilt.
			WindowMain.self.cmbVST1.SelectedIndex=0;
			WindowMain.self.cmbVST2.SelectedIndex=0;
			WindowMain.self.cmbVST3.SelectedIndex=0;
			WindowMain.self.cmbVST4.SelectedIndex=0;
			btnScan.IsEnabled=false;
			btnScan.Opacity=0.4;
			if (bradavanBoxVSTPaths.Items.Count==0 )
			{				
				lblMarker.Content="No Paths in the List";
				lblMarker.Visibility=Visibility.Visible;
				WindowMain.self.bScanned=false;
				btnScan.IsEnabled=true;
				btnScan.Opacity=1;
				return;
			}
			else 
				WriteVSTPaths();
			lblMarker.Visibility=Visibility.Hidden;
			// The scan runs on the UI thread; PopulateVSTCombos is called only when it returns
			// true, while BASS and BassVst are released whatever the result.
			if (ScanVSTPlugins())
			{
				WindowMain.self.PopulateVSTCombos();
			}
			lblMarker.Visibility=Visibility.Hidden;
			btnScan.IsEnabled=true;
			btnScan.Opacity=1;
			_backgroundWorker.Dispose();
			VSTList.Clear();
			Un4seen.Bass.Bass.FreeMe();
			Un4seen.Bass.AddOn.Vst.BassVst.FreeMe();
			lblPlugin.Content="VST Scan Completed!";
			//-----------------
			GC.Collect();

		}
		void btnClose_Click(object sender, RoutedEventArgs e)
		{
			// Closing saves both lists.
			WriteVSTBlackList();
			WriteVSTPaths();
			this.Close();
		}
		public void WriteVSTBlackList()
		{
			// Works like WriteVSTPaths, keeping list box order.
			WindowMain.settings.VSTBlackList.Clear();
			foreach(string path in bradavanBoxVSTBlackList.Items)
			{
				WindowMain.settings.VSTBlackList.Add(path);
			}
			WindowMain.self.SaveSettings();
		}
		#endregion
		//----------------------
		void tabPaths_GotFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			// Puts the shared buttons in path mode and hides the blacklist entry grid, since Add
			// now picks folders.
			lblPaths.Visibility=Visibility.Visible;
			lblBlacklist.Visibility=Visibility.Hidden;
			btnPathsDefault.Visibility=Visibility.Visible;
			btnPathsAdd.ToolTip="Add a VST Path";
			grdBlacklist.Visibility=Visibility.Hidden;
		}
		//-----------------------------
		void tabBlacklist_GotFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			lblPaths.Visibility=Visibility.Hidden;
			lblBlacklist.Visibility=Visibility.Visible;
			btnPathsDefault.Visibility=Visibility.Hidden;
			btnPathsAdd.ToolTip="Manually Add a Blacklist Plugin or Folder";
			// The path list is saved whenever the Blacklist tab gets focus.
			WriteVSTPaths();

			lblBlacklist.Foreground= new SolidColorBrush(Color.FromArgb(255,129,159,68));
			lblBlacklist.Content="Blacklisted plugins are plugins that didn't load correctly \r\nor crashed ElveZo while scanning. \r\n You can also manually add them to this list by pressing the plus icon";
		}

		private void btnAdd_BlackList_Click(object sender, RoutedEventArgs e)
		{
			// The text is added as typed, with no trim or duplicate check; empty text adds
			// nothing, but the grid is still hidden and the blacklist saved.
			string text=txtCreateBlackList.Text;
			if (text.Length!=0)
				bradavanBoxVSTBlackList.Items.Add(text);
			grdBlacklist.Visibility=Visibility.Hidden;
			txtCreateBlackList.Focus();
			txtCreateBlackList.SelectAll();

			WriteVSTBlackList();
		}

		private void btnClose_BlackList_Click(object sender, RoutedEventArgs e)
		{
			grdBlacklist.Visibility=Visibility.Hidden;
		}

		#region read more
		private void lblReadMore_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			try
			{
				// Opens the online manual with the default handler; a failure to start it is
				// ignored.
				System.Diagnostics.Process.Start("http://www.manuals.example/online-manual-3x-pc?showall=&start=9");
			}
			catch
			{
			}
		}
		#endregion
		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			// Dragging anywhere on the window moves it.
			this.DragMove();

		}
		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Ctrl+W closes the window; without Ctrl, Escape closes it. The modifier state comes
			// from WinForms Control.ModifierKeys, not from the event.
			if ((((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control)==System.Windows.Forms.Keys.Control)))
			{
				switch (e.Key)
				{
					case Key.W:
						this.Close();
						e.Handled=true;
						break;
				}
			}
			else
			{

				switch (e.Key)
				{
					case Key.Escape:

						this.Close();
						e.Handled=true;
						break;

				}
			}

		}

		private void txtCreateBlackList_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key==Key.Return || e.Key==Key.Enter)
			{
				// Enter runs the Add handler directly; it does not read its sender or args, so
				// null is passed.
				btnAdd_BlackList_Click(null,null);
			}

		}


	}
}
