/*
 * Connects this client to a database shared by a server and pulls a local replica, showing
 * progress in the app's progress dialog. It pings the host, checks that a server answers there,
 * then opens a SQLite connection as a secondary node pointed at the server over TCP. It polls that
 * connection's readiness every half second, turning JSON status messages into dialog text and a
 * percentage. When polling ends it closes the connection and deletes the local file if the user
 * cancelled. Each outcome, including an exception, hides the dialog on the main thread and calls
 * the callback, passing true only for an uncancelled pull.
 */
using Avalonia.Media;
using elvezo.Helper;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using elvezo.Database;
using Avalonia.Threading;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using Avalonia.Layout;
using Newtonsoft.Json.Linq;
using System.Reactive.Concurrency;

namespace elvezo.ViewModels.Options
{
    public partial class ManageDBOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Being async void, callers cannot await this; the outcome reaches them only through
        /// completedAction, which may be null and is invoked from a lambda scheduled on the main
        /// thread.
        /// </summary>
        private async void ConnectAndPullServerDB(Action<bool> completedAction)
        {
            // The same host:port string is used for the ping, the server check, the tcp URI and
            // the error texts.
            string ipAddress = $"{GetRemoteIPAddress()}:{RemotePort}";
            // The dialog's cancel handler sets this flag; the polling loop and the later scheduled
            // lambdas read it, so cancelling stops polling and turns the result into a cancelled
            // pull.
            bool isCancelled = false;
            MainWindowViewModel.Instance.ShowProgressDialog("Pulling (S)erver Database:", RemoteDBName, "Preparing to Transmit...", false, () => isCancelled = true);
            try
            {
                if (Utils.PingHost(ipAddress))
                {
                    // errMsg is filled by this check and read only on the failure branch to choose
                    // a message.
                    var result = Utils.IsOnlineDSServer(ipAddress, out string errMsg);
                    if (result)
                    {
                        string localPath = System.IO.Path.Combine(Utils.GetAppRemoteDatabasePath(), RemoteDBName + ".db");
                        string connSyncStr = "file:" + localPath;
                        connSyncStr += "?node=secondary&connect=tcp://" + ipAddress;

                        // Step.5.3: Starts a Stopwatch to measure time taken to prepopulate the database
                        Stopwatch stopwatch = new Stopwatch();
                        // The stopwatch has not started yet, so this reads 0 and the later
                        // subtraction equals the elapsed milliseconds.
                        var stopwatchStartTime = stopwatch.ElapsedMilliseconds;
                        stopwatch.Start();

                        // Step.5.4: Create a database on the client computer and start syncing from the Configured Server's DB
                        // This will check sync status and update the pull progress until it is ready
                        var conn = new SQLite.SQLiteConnection(connSyncStr, true);

                        // Progress state: 0 shows preparing, 1 shows downloading with a
                        // percentage, 2 shows downloaded and completing.
                        int signalRDSProgressState = 0;

                        string subTitle = "Preparing to Transmit...";
                        double progress = 0;

                        string signalRDS_MsgJson = null;

                        // Each pass gets the latest status JSON through the out parameter; the
                        // loop ends once the connection reports ready or the user cancels.
                        while (!conn.IsReady(out signalRDS_MsgJson) && !isCancelled)
                        {
                            if (signalRDS_MsgJson != null && signalRDS_MsgJson.Length > 0)
                            {
                                // Text that is not valid JSON makes Parse throw, which ends the
                                // attempt in the catch below.
                                JObject signalRDS_MsgJson_JSON = JObject.Parse(signalRDS_MsgJson);

                                if (signalRDS_MsgJson_JSON.TryGetValue("download_progress", out JToken downloadPercent))
                                {
                                    progress = downloadPercent.Value<double>();

                                    if (progress == 0)
                                    {
                                        signalRDSProgressState = 0;
                                    }

                                    // This check runs after the zero check, so exactly 100 gives
                                    // state 2 and any other value, 0 included, gives state 1.
                                    if (progress == 100)
                                    {
                                        signalRDSProgressState = 2;
                                    }
                                    else
                                    {
                                        signalRDSProgressState = 1;
                                    }
                                }
                                else
                                {
                                    // A message without download_progress that arrives after
                                    // downloading began is taken to mean the download finished.
                                    if (signalRDSProgressState == 1)
                                    {
                                        signalRDSProgressState = 2;
                                    }
                                }
                            }

                            if (signalRDSProgressState == 0)
                            {
                                subTitle = "Preparing to Transmit...";
                            }
                            else if (signalRDSProgressState == 1)
                            {
                                // A progress of 42.5 shows as "Downloading...42.50%".
                                subTitle = $"Downloading...{progress:F2}%";
                            }
                            else
                            {
                                subTitle = "Downloaded! Completing...";
                            }

                            // Dialog properties are bound to the UI, so they are set on the main
                            // thread; the lambda reads subTitle and progress when it runs.
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.ProgressDialogSubTitle = subTitle;
                                MainWindowViewModel.Instance.ProgressDialogValue = progress;
                            });

                            // Waits half a second between readiness checks without blocking the
                            // thread.
                            await Task.Delay(500);
                        }

                        // Covers the time from just before the connection was created to the
                        // loop's exit; 12340 ms shows as "12.34 seconds".
                        long elapsedTime = stopwatch.ElapsedMilliseconds - stopwatchStartTime;

                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            // The flag is read when the lambda runs, so a cancel just before then
                            // suppresses this notice.
                            if (!isCancelled)
                            {
                                Utils.ShowInfoMessage(LogEventType.Information, "Connected to (S)erver Database:",
                                    "This 'Remote' database is syncing now to DB shared on the server." + Environment.NewLine +
                                    $"Time taken to connect: {(double)elapsedTime / 1000:0.00} seconds.",
                                    0, false, true);
                            }
                        });

                        // Thread.Sleep blocks whichever thread resumed after the last await for
                        // one second before the connection is closed.
                        Thread.Sleep(1000);
                        conn.Close();

                        // Remove the DB if pull request is cancelled.
                        if (isCancelled)
                        {
                            // Waits again after closing before removing the partial local file.
                            Thread.Sleep(1000);

                            try
                            {
                                // A failed delete is swallowed so the cancelled message and
                                // callback still follow.
                                File.Delete(localPath);
                            }
                            catch { }
                        }

                        // Only one of these two branches runs; each hides the dialog, shows a
                        // message and reports the result once.
                        if (!isCancelled)
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();

                                Utils.ShowMessage(LogEventType.Success, "Connected to (S)erver Database:",
                                    "This 'Remote' database is syncing now to DB shared on the server.");

                                if (completedAction != null)
                                    completedAction(true);
                            });
                        }
                        else
                        {
                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideProgressDialog();

                                Utils.ShowMessage(LogEventType.Warning, "Pull Request Cancelled:",
                                    "No database was saved on this client.");

                                if (completedAction != null)
                                    completedAction(false);
                            });
                        }

                    }
                    else
                    {
                        // The host answered the ping but no server responded; errMsg text decides
                        // which explanation the user sees.
                        RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            MainWindowViewModel.Instance.HideProgressDialog();

                            string title;
                            string message;

                            // Text containing "Connection refused" or either listed error code is
                            // treated as a refused connection.
                            if (errMsg.Contains("Connection refused") || errMsg.Contains("Error code: 61") || errMsg.Contains("Error code: 10061"))
                            {
                                title = "Cannot Connect to Database Server:";
                                message = "Connection to " + ipAddress + " was refused.\n\nPossible causes:\n" +
                                    "• The IP address in LLS may be incorrect (check server's Shared tab)\n" +
                                    "• The database may not be 'Activated' on the server\n" +
                                    "• A firewall may be blocking the port\n\nTechnical: " + errMsg;
                            }
                            else if (errMsg.Contains("timed out") || errMsg.Contains("Timeout"))
                            {
                                // The match is case-sensitive, so only "timed out" or "Timeout"
                                // reach this branch; other text falls to the generic message.
                                title = "Connection Timed Out:";
                                message = "Could not reach the database server at " + ipAddress + ".\n\n" +
                                    "The server may be offline or unreachable.\n\nTechnical: " + errMsg;
                            }
                            else
                            {
                                title = "Database Connection Failed:";
                                message = $"Could not connect to the database at {ipAddress}.\n\n" +
                                    $"Reason: {errMsg}";
                            }

                            Utils.ShowMessage(LogEventType.Warning, title, message);

                            if (completedAction != null)
                                completedAction(false);
                        });
                    }
                }
                else
                {
                    // Reached when the ping fails; this path also writes the failure to the deep
                    // log before showing it.
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        MainWindowViewModel.Instance.HideProgressDialog();

                        // Log the Activity
                        Utils.DeepLogWrite("Connect to Database Server:" + System.Environment.NewLine + "Failed to Connect. Make sure the Server IP is correct and currently turned on.");

                        Utils.ShowMessage(LogEventType.Error, "Connect to Database Server:",
                            "Failed to Connect. Make sure the Server IP is correct and currently turned on.");

                        if (completedAction != null)
                            completedAction(false);
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown above ends the attempt as a failure for the caller, with
                // the dialog hidden and the error shown, as the other failures do.
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // An exception ends polling early, so the dialog must be hidden here as well.
                    MainWindowViewModel.Instance.HideProgressDialog();

                    Utils.ShowMessage(LogEventType.Error, "Connect to Database Server:", ex.Message);

                    if (completedAction != null)
                        completedAction(false);
                });
            }
        }
    }
}
