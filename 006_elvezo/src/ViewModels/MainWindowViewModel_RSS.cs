/*
 * Builds the news list from an RSS feed and raises update notices from the same feed.
 * DownloadRSSFeed caches the feed as rss.xml for up to 24 hours, parses it with SyndicationFeed,
 * routes each item by its title prefixes and passes the kept items to AddNewsItem, which filters
 * them by edition into Children. The loaded feed is stored in notification_feed, so
 * AlertNotification does nothing until a download has loaded it. AlertNotification queues the
 * entries whose title carries a version newer than the running assembly, as judged by
 * FindVersions. Read state is kept in RSSReadList as a comma-joined list of item IDs; the read
 * commands rewrite it and IsReadItem searches it.
 */
#pragma warning disable IDE0051

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using System.Xml;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Models;
using elvezo.Services;
using ReactiveUI;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
	#region Command
	public ICommand MarkAllAsUnReadCommand {
		get;
	}

	/// <summary>
	/// Clearing RSSReadList makes every ID unread for IsReadItem on later loads, and the count can
	/// be set straight to Children.Count because every item was just marked unread.
	/// </summary>
	public void OnMarkAllAsUnReadCommand(object? args)
	{
		_MainOption.RSSReadList = "";

		foreach (var item in this.Children) {
			item.isRead = false;
		}
		UnreadNum = Children.Count;
	}

	public ICommand NavigateCommand {
		get;
	}

	private void OnNavigateCommand(string link)
	{
		Helper.Utils.OpenUrl(link);
	}

	public ICommand ReadCommand {
		get;
	}

	/// <summary>
	/// The list is rebuilt from scratch after each toggle, so RSSReadList always mirrors the
	/// current isRead flags of Children and ends with a trailing comma, for example "a,b,".
	/// </summary>
	public void OnReadCommand(object index)
	{
		// The command parameter arrives as an object, so it is parsed through its string form; a
		// value that is not an integer or falls outside Children throws here.
		int nIdx = int.Parse(index.ToString( )!);

		this.Children[nIdx].isRead = !this.Children[nIdx].isRead;
		UnreadNum = GetUnReadMessageCount( );

		_MainOption.RSSReadList = "";

		foreach (var item in this.Children) {
			if (item.isRead) {
				_MainOption.RSSReadList += item.ID + ",";
			}
		}
	}
	#endregion

	#region Function
	/// <summary>
	/// Being async void, callers cannot await it or see its exceptions; failures inside the try
	/// block are only logged.
	/// </summary>
	public async void DownloadRSSFeed( )
	{
		Helper.Utils.LogWrite(LogEventType.Debug, "DownloadRSSFeed() Start  >>>>>>>>>>>");

		// When there is no connection, Children keeps its previous contents because the early
		// return comes before the list is cleared.
		if (await Helper.Utils.CheckInternetAsync(false) == false) {
			ShowConnectError = true;
			return;
		}

		// Both tick values are turned into total hours so their difference is the age of the last
		// download; more than 24 hours forces a fresh download by deleting the cached copy.
		TimeSpan TS = TimeSpan.FromTicks(DateTime.Now.Ticks);
		TimeSpan TSLast = TimeSpan.FromTicks(elvezoOptions.Instance.MainOption.LastRSSDate);
		bool isRSSDownDate = TS.TotalHours - TSLast.TotalHours > 24;

		// The list is emptied before parsing, so a failed download or parse leaves it empty and
		// UnreadNum at 0.
		Children.Clear( );
		UnreadNum = 0;

		string strRSSUpdateURL = "https://feeds.example/RSS/news.xml";
		string strLocalRSS = Path.Combine(Helper.Utils.GetAppCPMDataPath( ), "rss.xml");

		// A failed delete is ignored, which simply keeps using the old cached file.
		try {
			if (isRSSDownDate) {
				if (File.Exists(strLocalRSS)) {
					File.Delete(strLocalRSS);
				}
			}
		} catch { /**/ }

		// check if local rss file exists
		try {
			Helper.Utils.LogWrite(LogEventType.Debug, "Start Download News >>>>>>>>>>>");

			string sAppURLforMsg = "";
			string strKilledText = "";

			XmlReaderSettings settings = new( )
			{
				DtdProcessing = DtdProcessing.Ignore
			};

			// The remote feed is fetched only when no cached copy exists; WriteNode copies the
			// whole remote document into the local file, and the timestamp is stored only after
			// that copy finishes without throwing.
			if (File.Exists(strLocalRSS) == false) {
				XmlWriterSettings writerSettings = new( )
				{
					Indent = true,
					Encoding = Encoding.UTF8
				};

				using (var remote = XmlReader.Create(strRSSUpdateURL, settings)) {
					using (var dest = XmlWriter.Create(strLocalRSS, writerSettings)) {
						dest.WriteNode(remote, true);
					}
					elvezoOptions.Instance.MainOption.LastRSSDate = DateTime.Now.Ticks;
				}
			}

			// If the download did not produce a file, the method returns without reaching the
			// final unread count update.
			if (File.Exists(strLocalRSS) == false) {
				return;
			}

			// load RSS xml data from local file
			using (XmlReader reader = XmlReader.Create(strLocalRSS, settings)) {
				this.notification_feed = SyndicationFeed.Load(reader);

				if (this.notification_feed != null) {
					Helper.Utils.LogWrite(LogEventType.Debug, "News Download Completed  >>>>>>>>>");

					string strTitleText = this.notification_feed.Title.Text;
					int nIdx = 0;
					bool isRead = false;

					// Items are routed by case-insensitive title prefixes: "kill:" items are never
					// listed, "mac:" items only on macOS and "pc:" items only elsewhere, while
					// items without a platform prefix are listed on both. Within each branch
					// "update:" and other titles are listed and "free:" titles only when the
					// version is Cracked.
					foreach (SyndicationItem item in this.notification_feed.Items) {
						string strLinkAddress = "";

						// Only the first link is used; items without links keep an empty link.
						if (item.Links.Count > 0) {
							strLinkAddress = item.Links[0].Uri.ToString( );
						}

						// Items whose content is plain text use that content as the description;
						// any other item, including one with non-text content, falls to the
						// Summary branch further down.
						if (item.Content != null && item.Content.Type == "text") {
							strTitleText = item.Title.Text;

							if (strTitleText.ToLower( ).StartsWith("kill:")) {
								// The text after "kill:" is read by position: characters 5 to 15
								// become strKilledText and the title starts at character 17, so a
								// title shorter than 17 characters throws and the outer catch ends
								// processing of all remaining items.
								strTitleText = strTitleText.Substring(17).Trim( );
								sFreeKilledTitle = strTitleText;
								sFreeKilledDescription = ((TextSyndicationContent)item.Summary).Text;
								strKilledText = item.Title.Text.Substring(5, 11);

								// FindVersions succeeds only if those 11 characters contain a
								// version newer than the running one; the dialog is awaited before
								// the link opens and the window closes.
								if (Instance.Version == VersionControl.Cracked) {
									if (FindVersions(strKilledText, out sAppURLforMsg)) {
										await Utils.ShowDialog(sFreeKilledTitle, sFreeKilledDescription);
										Utils.OpenUrl(item.Links[0].Uri.ToString( ));
										this.WindowClose( );
									}
								}
							} else if (strTitleText.ToLower( ).StartsWith("mac:")
										|| strTitleText.ToLower( ).StartsWith("pc:")) {
								// A "mac:" item on another platform, or a "pc:" item on macOS,
								// matches neither inner branch and is skipped.
								if (Helper.Utils.IsMacOS( ) == true
										&& strTitleText.ToLower( ).StartsWith("mac:")) {
									// For example "MAC: Update: Fix" becomes "Update: Fix" after
									// the 4-character prefix is removed, then "Fix" after the
									// 7-character "update:" is removed; the untouched original
									// title is passed separately.
									strTitleText = strTitleText.Substring(4).Trim( );

									if (strTitleText.ToLower( ).StartsWith("update:")) {
										strTitleText = strTitleText.Substring(7).Trim( );
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											((TextSyndicationContent)item.Content).Text,
											isRead,
											strLinkAddress);
										nIdx++;
									} else if (strTitleText.ToLower( ).StartsWith("free:")) {
										if (Instance.Version == VersionControl.Cracked) {
											strTitleText = strTitleText.Substring(5).Trim( );
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												((TextSyndicationContent)item.Content).Text,
												isRead,
												strLinkAddress);
											nIdx++;
										}
									} else {
										// Titles without an "update:" or "free:" tag are listed
										// with their platform prefix removed but otherwise
										// unchanged.
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											((TextSyndicationContent)item.Content).Text,
											isRead,
											strLinkAddress);
										nIdx++;
									}
								} else if (Helper.Utils.IsMacOS( ) == false
											&& strTitleText.ToLower( ).StartsWith("pc:")) {
									// Same routing as the macOS branch, after removing the
									// 3-character "pc:" prefix.
									strTitleText = strTitleText.Substring(3).Trim( );

									if (strTitleText.ToLower( ).StartsWith("update:")) {
										strTitleText = strTitleText.Substring(7).Trim( );
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											((TextSyndicationContent)item.Content).Text,
											isRead,
											strLinkAddress);
										nIdx++;
									} else if (strTitleText.ToLower( ).StartsWith("free:")) {
										if (Instance.Version == VersionControl.Cracked) {
											strTitleText = strTitleText.Substring(5).Trim( );
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												((TextSyndicationContent)item.Content).Text,
												isRead,
												strLinkAddress);
											nIdx++;
										}
									} else {
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											((TextSyndicationContent)item.Content).Text,
											isRead,
											strLinkAddress);
										nIdx++;
									}
								}
							} else {
								// Items with no platform prefix are shown on every platform.
								if (strTitleText.ToLower( ).StartsWith("update:")) {
									strTitleText = strTitleText.Substring(7).Trim( );
									isRead = IsReadItem(item.Id);
									AddNewsItem(
										nIdx,
										item.Id,
										item.Title.Text,
										strTitleText,
										((TextSyndicationContent)item.Content).Text,
										isRead,
										strLinkAddress);
									nIdx++;
								} else if (strTitleText.ToLower( ).StartsWith("free:")) {
									if (Instance.Version == VersionControl.Cracked) {
										strTitleText = strTitleText.Substring(5).Trim( );
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											((TextSyndicationContent)item.Content).Text,
											isRead,
											strLinkAddress);
										nIdx++;
									}
								} else {
									isRead = IsReadItem(item.Id);
									AddNewsItem(
										nIdx,
										item.Id,
										item.Title.Text,
										strTitleText,
										((TextSyndicationContent)item.Content).Text,
										isRead,
										strLinkAddress);
									nIdx++;
								}
							}
						} else {
							// Items with neither text content nor a Summary are dropped entirely.
							if (item.Summary != null) {
								strTitleText = item.Title.Text;

								// Mirrors the text-content branch above, with Summary.Text as the
								// description.
								if (strTitleText.ToLower( ).StartsWith("kill:")) {
									strTitleText = strTitleText.Substring(17).Trim( );
									sFreeKilledTitle = strTitleText;
									sFreeKilledDescription = item.Summary.Text;
									strKilledText = item.Title.Text.Substring(5, 11);

									if (Instance.Version == VersionControl.Cracked) {
										if (FindVersions(strKilledText, out sAppURLforMsg)) {
											await Utils.ShowDialog(sFreeKilledTitle, sFreeKilledDescription);
											Utils.OpenUrl(item.Links[0].Uri.ToString( ));
											this.WindowClose( );
										}
									}
								} else if (strTitleText.ToLower( ).StartsWith("mac:")
											|| strTitleText.ToLower( ).StartsWith("pc:")) {
									if (Helper.Utils.IsMacOS( ) == true
											&& strTitleText.ToLower( ).StartsWith("mac:")) {
										strTitleText = strTitleText.Substring(4).Trim( );

										if (strTitleText.ToLower( ).StartsWith("update:")) {
											strTitleText = strTitleText.Substring(7).Trim( );
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												item.Summary.Text,
												isRead,
												strLinkAddress);
											nIdx++;
										} else if (strTitleText.ToLower( ).StartsWith("free:")) {
											if (Instance.Version == VersionControl.Cracked) {
												strTitleText = strTitleText.Substring(5).Trim( );
												isRead = IsReadItem(item.Id);
												AddNewsItem(
													nIdx,
													item.Id,
													item.Title.Text,
													strTitleText,
													item.Summary.Text,
													isRead,
													strLinkAddress);
												nIdx++;
											}
										} else {
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												item.Summary.Text,
												isRead,
												strLinkAddress);
											nIdx++;
										}
									} else if (Helper.Utils.IsMacOS( ) == false
												&& strTitleText.ToLower( ).StartsWith("pc:")) {
										strTitleText = strTitleText.Substring(3).Trim( );

										if (strTitleText.ToLower( ).StartsWith("update:")) {
											strTitleText = strTitleText.Substring(7).Trim( );
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												item.Summary.Text,
												isRead,
												strLinkAddress);
											nIdx++;
										} else if (strTitleText.ToLower( ).StartsWith("free:")) {
											if (Instance.Version == VersionControl.Cracked) {
												strTitleText = strTitleText.Substring(5).Trim( );
												isRead = IsReadItem(item.Id);
												AddNewsItem(
													nIdx,
													item.Id,
													item.Title.Text,
													strTitleText,
													item.Summary.Text,
													isRead,
													strLinkAddress);
												nIdx++;
											}
										} else {
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												item.Summary.Text,
												isRead,
												strLinkAddress);
											nIdx++;
										}
									}
								} else {
									if (strTitleText.ToLower( ).StartsWith("update:")) {
										strTitleText = strTitleText.Substring(7).Trim( );
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											item.Summary.Text,
											isRead,
											strLinkAddress);
										nIdx++;
									} else if (strTitleText.ToLower( ).StartsWith("free:")) {
										if (Instance.Version == VersionControl.Cracked) {
											strTitleText = strTitleText.Substring(5).Trim( );
											isRead = IsReadItem(item.Id);
											AddNewsItem(
												nIdx,
												item.Id,
												item.Title.Text,
												strTitleText,
												item.Summary.Text,
												isRead,
												strLinkAddress);
											nIdx++;
										}
									} else {
										isRead = IsReadItem(item.Id);
										AddNewsItem(
											nIdx,
											item.Id,
											item.Title.Text,
											strTitleText,
											item.Summary.Text,
											isRead,
											strLinkAddress);
										nIdx++;
									}
								}
							}
						}
					}
				}
			}
		} catch (Exception ex) {
			// Any exception, including one from a too-short title, stops the item loop; items
			// already added stay in Children.
			Helper.Utils.LogWrite(LogEventType.Error, "DownloadRSSFeed() ERROR >>  " + ex.Message);
		}
		// Counted from Children rather than incremented during parsing, because AddNewsItem can
		// reject items.
		UnreadNum = GetUnReadMessageCount( );
		Helper.Utils.LogWrite(LogEventType.Debug, "DownloadRSSFeed() End.  <<<<<<<<<<<");
	}

	/// <summary>
	/// An exact match against one of the comma-separated IDs is required, so an ID that only
	/// appears inside a longer entry does not count as read.
	/// </summary>
	private bool IsReadItem(string itemID)
	{
		bool isRead = false;

		string[] arrTemp = _MainOption.RSSReadList.Split(',');

		foreach (var readItem in arrTemp) {
			if (readItem == itemID) {
				isRead = true;
				break;
			}
		}

		return isRead;
	}

	/// <summary>
	/// Builds a queue of update notices and shows them one at a time from a timer. The feed-level
	/// entry gets a publish tick of 0, which the timer treats as the latest-version notice: it is
	/// shown and the timer stops. Because it is queued first, its presence means no item notices
	/// are shown in that run.
	/// </summary>
	public void AlertNotification( )
	{
		try {
			if (notification_feed == null) {
				return;
			}

			// The version whitelist is pruned before notices are collected.
			removeOldVersionValue( );

			var options = elvezoOptions.Instance;
			string title = "";
			string msg = "";
			string link = "";
			string version = "";
			var notify_queue = new List<string>( );
			bool isMaintenanceExpired = false;

			// The feed title is searched for the tag anywhere in the text, not only as a prefix,
			// so "Release update: 1000.4.0" yields the title " 1000.4.0".
			if (notification_feed.Title.Text.ToLower( ).Contains("update:")) {
				// The title is taken from after the "update:" tag, wherever the tag stands.
				title = notification_feed.Title.Text.Substring(notification_feed.Title.Text.ToLower( ).IndexOf("update:") + 7);
				msg = notification_feed.Description.Text;

				if (notification_feed.Links.Count > 0) {
					link = notification_feed.Links[0].Uri.ToString( );
				}

				if (FindVersions(title, out version)) {
					// Queue entries are fields joined by "::::". Empty fields keep their positions
					// when the entry is split again.
					notify_queue.Add(
						title + "::::" +
						msg + "::::" +
						link + "::::" +
						0.ToString( ) + "::::" +
						version
					);
				}
			}

			// Each item resets link so a previous item's link does not carry over, while title,
			// msg and version are overwritten only for items that qualify.
			foreach (SyndicationItem item in notification_feed.Items) {
				link = "";

				if (item.Links.Count > 0) {
					link = item.Links[0].Uri.ToString( );
				}

				if (item.Content != null && item.Content.Type == "text") {
					// for global news
					if (item.Title.Text.ToLower( ).Contains("update:")) {
						title = item.Title.Text.Substring(item.Title.Text.ToLower( ).IndexOf("update:") + 7);

						msg = ((TextSyndicationContent)item.Content).Text;

						if (FindVersions(title, out version)) {
							// add notify
							notify_queue.Add(
								title + "::::" +
								msg + "::::" +
								link + "::::" +
								item.PublishDate.Ticks.ToString( ) + "::::" +
								version
							);
						}
					}
				} else {
					if (item.Summary != null && item.Title.Text.ToLower( ).Contains("update:")) {
						title = item.Title.Text.Substring(item.Title.Text.ToLower( ).IndexOf("update:") + 7);
						msg = item.Summary.Text;

						if (FindVersions(title, out version)) {
							// add notify
							notify_queue.Add(
								title + "::::" +
								msg + "::::" +
								link + "::::" +
								item.PublishDate.Ticks.ToString( ) + "::::" +
								version
							);
						}
					}
				}
			}

			// Message Box show queue loop
			if (notify_queue.Count > 0) {
				// The queue index lives outside the handler so each tick continues where the
				// previous one stopped.
				int i = 0;

				// System.Timers.Timer raises Elapsed on a thread-pool thread every 3000 ms, and
				// each tick handles at most one entry, including skipped ones, so entry i is
				// reached about 3 × (i + 1) seconds after start.
				var timer = new System.Timers.Timer { Interval = 3000 };
				timer.Elapsed += (sender, e) =>
				{
					if (i >= notify_queue.Count) {
						timer.Stop( );
						return;
					}

					// Splitting keeps field positions 0 to 4 (title, message, link, publish ticks,
					// version) only while no field itself contains "::::".
					string[] arrPara = notify_queue[i].Split("::::", StringSplitOptions.None);

					// latest version notice
					if (Convert.ToDouble(arrPara[3]) == 0) {
						// Only this entry is shown, and stopping here leaves any later entries
						// unshown in this run.
						Utils.ShowMessage(LogEventType.Information, arrPara[0], arrPara[1], arrPara[2]);
						timer.Stop( );
						return;
					}

					// The stored ticks rebuild the item's publish date for the age test below.
					DateTime publishDate = new(Convert.ToInt64(arrPara[3]));

					// Check if this notice has been dismissed
					if (options.MainOption.AlertedVersion.Contains(arrPara[0])) {
						// Check if "not remind" was set
						if (options.MainOption.AlertedVersion.Contains("@" + arrPara[0])) {
							// Check if 5 days have passed since "not remind" was set
							if (options.MainOption.NotRemindDate != 0 && options.MainOption.NotRemindDate + 4320000000000 < DateTime.Now.Ticks) {
								// 5 days have passed, remove the "not remind" mark and show the notice again
								options.MainOption.AlertedVersion = options.MainOption.AlertedVersion.Replace("@" + arrPara[0], "");
								options.MainOption.NotRemindDate = 0;
							} else {
								// "Not remind" still active, skip this notice
								i++;
								return;
							}
						} else {
							// Normal dismissed notice - skip
							i++;
							return;
						}
					} else {
						// Check expiration for non-dismissed notices
						if (arrPara[0].Contains("Maintenance") && arrPara[0].Contains("expired")) {
							// The flag is captured by the closure and persists across ticks, so a
							// maintenance-expired notice earlier in the queue unlocks the "Having
							// trouble" notice that follows it.
							isMaintenanceExpired = true;
						} else if (arrPara[0].Contains("Having trouble using elvezo without maintenance?")) {
							if (isMaintenanceExpired == false) {
								i++;
								return;
							}
						} else {
							// 1728000000000 ticks is two days at 10,000,000 ticks per second: a
							// notice is skipped if it was published more than two days ago or if
							// LastUpdateMsgTime is less than two days old.
							if ((DateTime.Now.Ticks - publishDate.Ticks) > 1728000000000 ||
								(DateTime.Now.Ticks - options.MainOption.LastUpdateMsgTime) < 1728000000000) {
								i++;
								return;
							}
						}
					}

					// Reached by undismissed notices that pass the checks above, and by a "not
					// remind" notice whose five days have run out.
					Utils.ShowMessage(LogEventType.Debug, arrPara[0], arrPara[1], arrPara[2]);
					i++;
				};
				timer.Start( );
			}
		} catch (Exception ex) {
			Helper.Utils.LogWrite(LogEventType.Error, "Alert Notification: " + ex.Message);
		}
	}

	/// <summary>
	/// Counts items whose isRead flag is false; an empty Children gives 0.
	/// </summary>
	private int GetUnReadMessageCount( )
	{
		int UndreadCount = 0;

		foreach (var item in this.Children) {
			if (item.isRead == false) {
				UndreadCount++;
			}
		}

		return UndreadCount;
	}

	/// <summary>
	/// The last two characters of the assembly version are dropped, so "1000.3.5.0" becomes
	/// "1000.3.5"; the result is expected to have at least three dot-separated numbers for
	/// FindVersions.
	/// </summary>
	public string GetVersion( )
	{
		string iVersion = Assembly.GetExecutingAssembly( ).GetName( ).Version.ToString( );
		return iVersion[..^2];
	}

	/// <summary>
	/// Returns true when the first "dddd.x.y" version found in input is newer than the running
	/// version. With the current version 1000.3.5: 1001.0.0 gives true through the major test,
	/// 1000.4.0 through the minor test, and 1000.3.6 through the build test. 1000.3.5 and 999.9.9
	/// give false, and 1000.2.9 also gives false because its minor part is lower. With no match, or
	/// with any parse failure, it returns false, and sVersion is left empty when there is no match.
	/// </summary>
	public bool FindVersions(string input, out string sVersion)
	{
		bool bRet = false;
		sVersion = "";

		try {
			string strCurrVersion = GetVersion( );
			int nCurVersion = Convert.ToInt32(strCurrVersion.Split('.')[0]);
			int nMinVersion = Convert.ToInt32(strCurrVersion.Split('.')[1]);
			int nBuildVersion = Convert.ToInt32(strCurrVersion.Split('.')[2]);

			// The major part must be exactly four digits, while the minor and build parts may be
			// any length, including empty, which makes the Convert call throw and the catch return
			// false.
			string pattern = @"(\d\d\d\d)\.(\d*)\.(\d*)";

			// Instantiate the regular expression object.
			Match m = Regex.Match(input, pattern, RegexOptions.IgnoreCase);

			if (m.Success) {
				Console.WriteLine("Found '{0}' at position {1}.", m.Value, m.Index);
				string strVersion = m.Groups[0].Value;
				sVersion = strVersion;

				int nTargetVersion = Convert.ToInt32(m.Groups[1].Value);
				int nTargetMinVersion = Convert.ToInt32(m.Groups[2].Value);
				int nTargetBuildVersion = Convert.ToInt32(m.Groups[3].Value);

				if (nTargetVersion > nCurVersion) {
					bRet = true;
				}

				if (nTargetMinVersion > nMinVersion
						&& nTargetVersion >= nCurVersion) {
					bRet = true;
				}

				if (nTargetBuildVersion > nBuildVersion
						&& nTargetVersion >= nCurVersion
						&& nTargetMinVersion >= nMinVersion
				) {
					bRet = true;
				}
			} else {
				bRet = false;
			}
		} catch (Exception) {
			bRet = false;
		}

		return bRet;
	}

	/// <summary>
	/// Keeps only the whitelist entries whose text contains the current year as digits and rewrites
	/// the list comma-joined with a trailing comma; empty entries are dropped, so an empty list
	/// stays empty.
	/// </summary>
	private void removeOldVersionValue( )
	{
		var options = elvezoOptions.Instance;

		string s = DateTime.Now.Year.ToString( );

		string[] arrayKeywords = options.MainOption.strRSSversionWhiteList.Split(
			[','],
			StringSplitOptions.RemoveEmptyEntries
		);

		var sb = new StringBuilder( );

		foreach (var item in arrayKeywords) {
			if (item.Contains(s)) {
				sb.Append(item);
				sb.Append(",");
			}
		}

		options.MainOption.strRSSversionWhiteList = sb.ToString( );
	}

	/// <summary>
	/// Filters by the title after the prefixes are stripped: titles starting with "stand" are shown
	/// only to the Lite and Full versions, titles starting with "lite" only to Lite, and every
	/// other title is added. The caller's index still advances when an item is rejected here.
	/// </summary>
	private void AddNewsItem(int p_nIdx, string p_strID, string originalTitle, string title, string desc,
																										 bool p_bIsRead, string link = "")
	{
		bool isValid = true;

		if (title.ToLower( ).StartsWith("stand")) {
			// STAND ITEMS = only VersionControl.Lite and VersionControl.Full versions can see 'stand' items
			if (Instance.Version == VersionControl.Lite
					|| Instance.Version == VersionControl.Full) {
				isValid = true;
			} else {
				isValid = false;
			}
		} else if (title.ToLower( ).StartsWith("lite")) {
			// LITE ITEMS = only VersionControl.Lite versions can see 'lite' items
			if (Instance.Version == VersionControl.Lite) {
				isValid = true;
			} else {
				isValid = false;
			}
		}

		if (isValid) {
			Children.Add(new RSSItem(p_nIdx, p_strID, originalTitle, title, desc, p_bIsRead, link));
		}
	}
	#endregion
}
