/*
 * Turns each text command received from the license server connection into updates on this view
 * model and on the Teams, Manage DB, main window and user session singletons. MessageReceived
 * decodes the payload as UTF-8, matches it against MESSAGE_TYPE names in one if/else chain and
 * reads that message's fields from the metadata dictionary sent with it. Scalar fields are mostly
 * parsed on the thread that raised the event, while bound collections, properties and popups are
 * changed in work scheduled on RxApp.MainThreadScheduler. Most branches read a status code, show a
 * success or error popup and ask a view model to reload from the server; the LAN certificate
 * response also stores or removes LAN.cert and applies server-side permission and offline
 * settings.
 */
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enums;
using elvezo.Tcp;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Svg;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive;
using System.ServiceModel.Syndication;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using InputElement = Avalonia.Input.InputElement;
using Key = Avalonia.Input.Key;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;

namespace elvezo.ViewModels
{
    public partial class LicenseWindowViewModel : ReactiveObject
    {


        #region Received Message Handlers -
        /// <summary>
        /// Handles one received frame. The (sender, args) signature fits an event handler, so it
        /// returns void while still awaiting the reply send; any exception raised in the body,
        /// including from that await, is logged by the outer catch. Work given to
        /// RxApp.MainThreadScheduler runs later on the UI thread and is outside that catch, which
        /// is why several scheduled blocks carry their own try.
        /// </summary>
        private async void MessageReceived(object? sender, TcpMessageReceivedEventArgs args)
        {
            try
            {
                // A frame with no payload bytes is dropped without any log entry; the command name
                // travels only in Data, while the fields travel separately in args.Metadata.
                if (args.Data != null)
                {
                    // The whole payload is the command: after UTF-8 decoding it is compared with
                    // == to each MESSAGE_TYPE name, an exact, case-sensitive ordinal match. Text
                    // such as REQUEST_LICENSE_EXPIRE followed by a newline matches no branch, and
                    // a command matching none of the names falls through the chain with no further
                    // action.
                    string? cmd = System.Text.Encoding.UTF8.GetString(args.Data);
                    if (cmd != null)
                    {
                        // Every decoded command is written to the deep log before dispatch,
                        // including ones that no branch handles, so this entry is where an unknown
                        // command shows up.
                        Helper.Utils.DeepLogWrite("MessageReceived : 01 - " + cmd, "", "MessageReceived");
                        // A request rather than a response: the server asks for the expiry details
                        // and the client answers at once, on the receiving thread.
                        if (cmd == License.MESSAGE_TYPE.REQUEST_LICENSE_EXPIRE.ToString())
                        {
                            // This send is the only await in the method. The reply carries one
                            // metadata field, id, filled from Utils.GetMACAddress, so the
                            // receiving side must read that exact key. A failed send throws into
                            // the outer catch and is logged, with no retry.
                            await _LSClient.SendAsync(License.MESSAGE_TYPE.RESPONSE_LICENSE_EXPIRE.ToString(),
                                                            new Dictionary<string, object>{
                                                                { "id", Helper.Utils.GetMACAddress()},
                                                            });

                        }
                        else if (cmd == License.MESSAGE_TYPE.REQUEST_SERVER_LOGS.ToString())
                        {
                            // that is this same instance; the lambda below reads and writes its
                            // properties once it runs on the UI thread.
                            var that = this;
                            Helper.Utils.DeepLogWrite("MessageReceived : 02 - Send Logs", "", "MessageReceived");
                            // When the frame has no metadata nothing is scheduled and the log list
                            // is left unchanged.
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // The collection is created on the UI thread right before use,
                                    // so the first response that finds it null still has somewhere
                                    // to put its rows.
                                    if (that.ServerLogList == null)
                                        that.ServerLogList = new ObservableCollection<Models.Tools.ExtraLogModel>();
                                    try
                                    {
                                        // data["Log"] is one text block split on
                                        // Environment.NewLine with empty pieces removed. On
                                        // Windows, where that separator is \r\n, the text
                                        // a\r\n\r\nb\r\n yields the two rows a and b. A missing
                                        // Log key throws KeyNotFoundException, which the catch
                                        // below logs; rows added before a failure stay in the
                                        // list.
                                        foreach (string log in data["Log"].ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            if (log.Length > 0)
                                            {
                                                // Each line becomes its own ExtraLogModel row
                                                // appended after the existing ones; the list is not
                                                // cleared here, so repeated log requests keep adding
                                                // rows.
                                                Models.Tools.ExtraLogModel lm = new Models.Tools.ExtraLogModel
                                                {
                                                    Log = log,
                                                };
                                                that.ServerLogList.Add(lm);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only the exception message is logged; rows already added
                                        // for this response remain in the list.
                                        Helper.Utils.DeepLogWrite("MessageReceived : 03 - Error Adding Log: " + ex.Message, "", "MessageReceived");
                                    }
                                });

                            }
                        }
                        //Response Update TeamsInfo
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CHANGE_ADMIN_PASSWORD.ToString())
                        {
                            // Here and in the other early branches the key is lower-case status.
                            // It is parsed on the receiving thread, so a missing key or
                            // non-numeric value throws into the outer catch and no popup is shown.
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["status"].ToString());
                                if (status == 200)
                                {
                                    // On status 200 UpdateUserPassword runs on the receiving
                                    // thread before the confirmation popup is queued; any other
                                    // status leaves it uncalled and only asks the user to retry.
                                    ViewModels.Options.TeamsOptionViewModel.Instance.UpdateUserPassword();
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        Utils.ShowInfoMessage(LogEventType.Information, "Changed Admin Info Successfully!", "");
                                    });
                                }
                                else
                                {
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        Utils.ShowInfoMessage(LogEventType.Error, "Please Retry it!", "");
                                    });
                                }
                            }
                        }
                        //Response License Syncing
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LICENSE_SYNC.ToString())
                        {
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                // Both message and status are read before scheduling, so the popup
                                // lambda captures plain values rather than looking them up later.
                                // A missing message or status key throws into the outer catch and
                                // no popup appears.
                                string message = data["message"].ToString();
                                int status = int.Parse(data["status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Status chooses only the popup severity, while the server
                                    // text is always shown as the detail: 314 gives Information,
                                    // 200 gives Success, and any other value, for example 500,
                                    // gives Error.
                                    if (status == 314)
                                        Utils.ShowInfoMessage(LogEventType.Information, "License Syncing: ", message);
                                    else if (status == 200)
                                        Utils.ShowInfoMessage(LogEventType.Success, "License Syncing: ", message);
                                    else
                                        Utils.ShowInfoMessage(LogEventType.Error, "License Syncing: ", message);
                                });
                            }
                        }
                        //Response Client Info
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CLIENT_INFO.ToString())
                        {
                            var that = this;
                            Helper.Utils.DeepLogWrite("MessageReceived : 02 - Response Client Info", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                Helper.Utils.DeepLogWrite("MessageReceived : 03 - Response Client Info", "", "MessageReceived");
                                // Everything in this branch after the log entry runs on the UI
                                // thread: the counts are replaced first, and ClientInfos is
                                // cleared only once all three have parsed.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // int.Parse needs each of Available, InUse and Connections to
                                    // be present and numeric, for example "3"; the values replace
                                    // the previous counts outright.
                                    that.AvailableLicenses = int.Parse(data["Available"].ToString());
                                    that.InUseLicenses = int.Parse(data["InUse"].ToString());
                                    that.Connections = int.Parse(data["Connections"].ToString());
                                    Helper.Utils.DeepLogWrite("MessageReceived : 04 - Response Client Info", "", "MessageReceived");
                                    // Clearing before parsing means a response whose Clients value
                                    // is malformed leaves an empty or partly filled list rather
                                    // than the previous one.
                                    that.ClientInfos.Clear();

                                    try
                                    {
                                        // Clients must be a JsonElement holding an array; any
                                        // other runtime type throws InvalidCastException, and a
                                        // non-array element throws InvalidOperationException from
                                        // EnumerateArray, both logged by the catch of this lambda
                                        // as step 08. Each element is then wrapped as a nullable
                                        // JsonElement before being turned back into text below.
                                        var jsonElement = (System.Text.Json.JsonElement)data["Clients"];
                                        var list = jsonElement.EnumerateArray().Select(x => (System.Text.Json.JsonElement?)x).ToList();

                                        Helper.Utils.DeepLogWrite("MessageReceived : 05 - Response Client Info", "", "MessageReceived");
                                        foreach (var item in list)
                                        {
                                            // ToString on the nullable forwards to the
                                            // JsonElement, which for an object element returns its
                                            // raw JSON text, so JsonSerializer can read it again
                                            // as a ClientInfo.
                                            string? json = item.ToString();
                                            try
                                            {
                                                ClientInfo? clientInfo = JsonSerializer.Deserialize<ClientInfo>(json);
                                                // IpPort arrives as host:port; splitting on ':' and
                                                // keeping the first piece drops the port, so
                                                // host:5000 becomes host, while a value without a
                                                // colon gives one piece and stays as it is. A
                                                // deserialisation error, a null result or a null
                                                // IpPort throws into the per-item catch, which logs
                                                // it and moves on to the next client.
                                                var address = clientInfo.IpPort.Split(':', StringSplitOptions.RemoveEmptyEntries);
                                                if (address.Length > 1)
                                                {
                                                    clientInfo.IpPort = address[0];
                                                }
                                                that.ClientInfos.Add(clientInfo);
                                            }
                                            catch (Exception ex)
                                            {
                                                // One bad element costs only that client; the loop
                                                // continues with the remaining ones.
                                                Helper.Utils.DeepLogWrite("MessageReceived : 06 - Response Client Info " + ex.Message, "", "MessageReceived");
                                            }

                                        }
                                        // Step 07 is logged after the loop whether or not some
                                        // elements were skipped.
                                        Helper.Utils.DeepLogWrite("MessageReceived : 07 - Response Client Info", "", "MessageReceived");
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.DeepLogWrite("MessageReceived : 08 - Response Client Info " + ex.Message, "", "MessageReceived");
                                    }
                                });
                            }
                        }
                        //Response Server Info
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_SERVER_INFO.ToString())
                        {
                            var that = this;
                            Helper.Utils.DeepLogWrite("MessageReceived : 02 - Response Server Info", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                Helper.Utils.DeepLogWrite("MessageReceived : 03 - Response Server Info", "", "MessageReceived");
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // A fresh, empty LicenseServerInfo is built for every response
                                    // and assigned at the end whatever the status, so a non-200
                                    // response replaces the previous details with blank ones.
                                    License.LicenseServerInfo info = new License.LicenseServerInfo();
                                    // Parsed inside the UI lambda; the status decides whether any
                                    // of the fields below are read at all.
                                    int status = int.Parse(data["status"].ToString());
                                    Helper.Utils.DeepLogWrite("MessageReceived : 04 - Response Server Info - " + status.ToString(), "", "MessageReceived");
                                    if (status == 200)
                                    {
                                        Helper.Utils.DeepLogWrite("MessageReceived : 05 - Response Server Info", "", "MessageReceived");
                                        // ServerInfo, UserID and UserEmail are required on status
                                        // 200; a missing key throws KeyNotFoundException inside
                                        // this lambda and the remaining steps are not reached.
                                        info.ServerInfo = data["ServerInfo"].ToString();
                                        info.UserID = data["UserID"].ToString();
                                        info.UserEmail = data["UserEmail"].ToString();

                                        // The server's email is adopted only when it is non-empty
                                        // and the local UserEmail is exactly the empty string; an
                                        // email already known locally is not overwritten by this
                                        // branch.
                                        if (info.UserEmail != "" && that.UserEmail == "")
                                        {
                                            that.UserEmail = info.UserEmail;
                                            // When the activated license object exists, the
                                            // adopted email is copied onto it as well, so later
                                            // reads of that license see the same address.
                                            if (that.ActivatedLicense?.GetLicense() != null)
                                            {
                                                that.ActivatedLicense.GetLicense().Email = that.UserEmail;
                                            }
                                            // The main window tooltip gets two lines: the server
                                            // name from GetServerName, then the adopted email.
                                            MainWindowViewModel.Instance.SignInOutToolTip = string.Format("Server: {0}\nEmail: {1}",
                                                                                                        that.GetServerName(), that.UserEmail);
                                            // UserName is the text before the first @, and
                                            // UserShortName is the email's first two characters
                                            // upper-cased: for user@host these are user and US.
                                            MainWindowViewModel.Instance.UserName = that.UserEmail.Split("@")[0];
                                            MainWindowViewModel.Instance.UserShortName = that.UserEmail.Substring(0, 2).ToUpper();
                                        }

                                        // The remaining license fields are copied as text, so
                                        // values such as LicEndDate keep whatever format the
                                        // server sent.
                                        info.UserName = data["UserName"].ToString();
                                        info.LicID = data["LicID"].ToString();
                                        info.LicVersion = data["LicVersion"].ToString();
                                        info.Subscription = data["LicSubscription"].ToString();
                                        info.EndDate = data["LicEndDate"].ToString();
                                        // LicenseFlags is optional: when present and an integer it
                                        // is cast to LICENSE_FLAGS and stored as that enum's
                                        // ToString text; when absent or not numeric ServerAddOn
                                        // holds the name of None. The cast accepts any integer, so
                                        // a value with no matching name may show as digits.
                                        if (data.ContainsKey("LicenseFlags") &&
                                            int.TryParse(data["LicenseFlags"].ToString(), out int flagsInt))
                                        {
                                            LICENSE_FLAGS serverFlag = (LICENSE_FLAGS)flagsInt;
                                            info.ServerAddOn = serverFlag.ToString();
                                        }
                                        else
                                        {
                                            info.ServerAddOn = LICENSE_FLAGS.None.ToString();
                                        }

                                        // Quantity, LicType, LicStatus and IsOffline are also
                                        // required on status 200; IsOffline is kept as text here,
                                        // whereas the cert branch parses it into OFFLINE_TYPE.
                                        info.Quantity = data["Quantity"].ToString();
                                        info.LicType = data["LicType"].ToString();
                                        info.LicStatus = data["LicStatus"].ToString();
                                        info.IsOffline = data["IsOffline"].ToString();
                                        Helper.Utils.DeepLogWrite("MessageReceived : 06 - Response Server Info", "", "MessageReceived");

                                        // A successful answer switches the server panel to tab
                                        // index 1 and then refreshes the same counts and client
                                        // list as the client-info response.
                                        that.SelectedServerTabIndex = 1;
                                        that.AvailableLicenses = int.Parse(data["Available"].ToString());
                                        that.InUseLicenses = int.Parse(data["InUse"].ToString());
                                        that.Connections = int.Parse(data["Connections"].ToString());
                                        that.ClientInfos.Clear();

                                        Helper.Utils.DeepLogWrite("MessageReceived : 07 - Response Server Info", "", "MessageReceived");
                                        try
                                        {
                                            // Same parsing as the client-info branch, except both
                                            // failure paths are silent: a bad element is skipped
                                            // and a bad Clients value stops filling the list, with
                                            // nothing logged.
                                            var jsonElement = (System.Text.Json.JsonElement)data["Clients"];
                                            var list = jsonElement.EnumerateArray().Select(x => (System.Text.Json.JsonElement?)x).ToList();
                                            Helper.Utils.DeepLogWrite("MessageReceived : 08 - Response Server Info", "", "MessageReceived");
                                            foreach (var item in list)
                                            {
                                                string? json = item.ToString();
                                                try
                                                {
                                                    ClientInfo? clientInfo = JsonSerializer.Deserialize<ClientInfo>(json);
                                                    var address = clientInfo.IpPort.Split(':', StringSplitOptions.RemoveEmptyEntries);
                                                    if (address.Length > 1)
                                                    {
                                                        clientInfo.IpPort = address[0];
                                                    }
                                                    that.ClientInfos.Add(clientInfo);
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }

                                        Helper.Utils.DeepLogWrite("MessageReceived : 09 - Response Server Info", "", "MessageReceived");
                                    }
                                    else if (status == 201)
                                    {
                                        // Statuses 201, 404 and any other value set no fields;
                                        // each only writes its own numbered deep-log step, and the
                                        // empty info built above still replaces LicenseServerInfo
                                        // below.
                                        Helper.Utils.DeepLogWrite("MessageReceived : 10 - Response Server Info", "", "MessageReceived");

                                    }
                                    else if (status == 404)
                                    {
                                        Helper.Utils.DeepLogWrite("MessageReceived : 11 - Response Server Info", "", "MessageReceived");
                                    }
                                    else
                                    {
                                        Helper.Utils.DeepLogWrite("MessageReceived : 12 - Response Server Info", "", "MessageReceived");

                                    }

                                    // Assigned last, so the property changes once, after all
                                    // fields and the client list are in place.
                                    that.LicenseServerInfo = info;
                                });
                            }
                        }
                        //Response License Login
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LICENSE_LOGIN.ToString())
                        {
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Status is parsed on the UI thread; anything other than 200
                                    // does nothing at all, not even a log entry.
                                    int status = int.Parse(data["status"].ToString());
                                    if (status == 200)
                                    {
                                        // On success the main options are saved first, then
                                        // UpdateNewUserPassword runs, then the admin info panel is
                                        // shown, in that order.
                                        Models.elvezoOptions.Instance.SaveMainOption();
                                        ViewModels.Options.TeamsOptionViewModel.Instance.UpdateNewUserPassword();
                                        ViewModels.Options.TeamsOptionViewModel.Instance.GoToAdminInfoPanel();
                                    }
                                });
                            }
                        }
                        //Response License Server Status
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LICENSE_SERVER_STATUS.ToString())
                        {
                            var that = this;
                            Dictionary<string, object>? data = args.Metadata;
                            // Extract DeviceSerial if present
                            if (data != null && data.ContainsKey("DeviceSerial"))
                            {
                                // DeviceSerial is stored on the receiving thread before the
                                // callback is queued, so OnLicenseServerStatusReceived already
                                // sees it; when the key is missing the previous serial is kept.
                                that.ServerDeviceSerial = data["DeviceSerial"].ToString();
                            }
                            // The callback is queued even when the frame carries no metadata.
                            RxApp.MainThreadScheduler.Schedule(that.OnLicenseServerStatusReceived);
                        }
                        //Response CertLAN
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CERT_LAN.ToString())
                        {
                            var that = this;
                            Helper.Utils.DeepLogWrite("MessageReceived : 02 - Response License", "", "MessageReceived");
                            // OnLicenseResponseReceived is queued before any metadata is read, so
                            // it runs even when the metadata is null or when parsing below throws
                            // and abandons the rest of this branch.
                            RxApp.MainThreadScheduler.Schedule(that.OnLicenseResponseReceived);
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                Helper.Utils.DeepLogWrite("MessageReceived : 04 - Response License", "", "MessageReceived");
                                // Every key read in this initializer and in the assignments that
                                // follow is required; a missing one throws KeyNotFoundException
                                // into the outer catch, so no cert is kept, LAN.cert is neither
                                // written nor removed and none of the settings below are applied.
                                // Each cast of args.Metadata refers to the same dictionary as
                                // data.
                                CertLANLicense cert = new CertLANLicense
                                {
                                    Version = Helper.Encryption.ToEnum<LICENSE_VERSION>(((Dictionary<string, object>)args.Metadata)["Version"].ToString()),
                                    UserName = ((Dictionary<string, object>)args.Metadata)["UserName"].ToString(),
                                    LicenseName = ((Dictionary<string, object>)args.Metadata)["LicenseName"].ToString(),
                                    DeviceType = Helper.Encryption.ToEnum<DEVICE_TYPE>(((Dictionary<string, object>)args.Metadata)["DeviceType"].ToString()),
                                    DeviceSerial = ((Dictionary<string, object>)args.Metadata)["DeviceSerial"].ToString(),
                                    Email = ((Dictionary<string, object>)args.Metadata)["Email"].ToString(),
                                    Key = ((Dictionary<string, object>)args.Metadata)["Key"].ToString(),
                                    Os = ((Dictionary<string, object>)args.Metadata)["Os"].ToString(),
                                    UserID = ((Dictionary<string, object>)args.Metadata)["UserID"].ToString(),
                                    SubscriptionType = License.License.GetSubscriptionType(((Dictionary<string, object>)args.Metadata)["SubscriptionType"].ToString()),
                                    Certification = ((Dictionary<string, object>)args.Metadata)["Certification"].ToString(),
                                    License_Key = ((Dictionary<string, object>)args.Metadata)["License_Key"].ToString()
                                };

                                Helper.Utils.DeepLogWrite("MessageReceived : 04 - Response License", "", "MessageReceived");
                                // SubscriptionEnd must be exactly yyyy-MM-dd; the parsed midnight
                                // plus 23.9 hours lands at 23:54 on that same day, since 0.9 hour
                                // is 54 minutes. Any other layout throws FormatException into the
                                // outer catch.
                                cert.SubscriptionEnd = DateTime.ParseExact(((Dictionary<string, object>)args.Metadata)["SubscriptionEnd"].ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddHours(23.9);
                                cert.Notes = ((Dictionary<string, object>)args.Metadata)["Notes"].ToString();
                                cert.SearchString = ((Dictionary<string, object>)args.Metadata)["SearchString"].ToString();
                                cert.LicenseStatus = ((Dictionary<string, object>)args.Metadata)["LicenseStatus"].ToString();
                                cert.Tag = ((Dictionary<string, object>)args.Metadata)["Tag"].ToString();
                                // Enum.Parse accepts a member name or its numeric text; anything
                                // else throws ArgumentException and ends the branch the same way
                                // as a missing key.
                                cert.IsOffline = Enum.Parse<OFFLINE_TYPE>(((Dictionary<string, object>)args.Metadata)["IsOffline"].ToString());
                                // Expiry is counted from the moment of receipt on this machine's
                                // local clock: AbsoluteExpiration and GracePeriodEnd are both now
                                // plus 48 hours, and Ticks holds that span, 48 × 36,000,000,000 =
                                // 1,728,000,000,000 ticks of 100 ns. Each new response pushes both
                                // dates forward again.
                                cert.LastConnected = DateTime.Now;
                                cert.AbsoluteExpiration = DateTime.Now.AddHours(48);
                                cert.Ticks = TimeSpan.FromHours(48).Ticks;
                                cert.GracePeriodEnd = cert.AbsoluteExpiration;

                                // Parse LicenseFlags (STAN-016)
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("LicenseFlags"))
                                {
                                    // LicenseFlags is optional and logged raw before parsing; a
                                    // value like 3 becomes (LICENSE_FLAGS)3, while non-numeric
                                    // text or an absent key gives None, each case with its own
                                    // deep-log line.
                                    string flagsRaw = ((Dictionary<string, object>)args.Metadata)["LicenseFlags"].ToString();
                                    Helper.Utils.DeepLogWrite($"MessageReceived: LicenseFlags raw value = '{flagsRaw}'", "", "MessageReceived");
                                    if (int.TryParse(flagsRaw, out int flagsInt))
                                    {
                                        cert.LicenseFlags = (LICENSE_FLAGS)flagsInt;
                                        Helper.Utils.DeepLogWrite($"MessageReceived: LicenseFlags parsed = {flagsInt} ({cert.LicenseFlags})", "", "MessageReceived");
                                    }
                                    else
                                    {
                                        cert.LicenseFlags = LICENSE_FLAGS.None;
                                        Helper.Utils.DeepLogWrite("MessageReceived: LicenseFlags parse failed, set to None", "", "MessageReceived");
                                    }
                                }
                                else
                                {
                                    cert.LicenseFlags = LICENSE_FLAGS.None;
                                    Helper.Utils.DeepLogWrite("MessageReceived: LicenseFlags key not found in metadata, set to None", "", "MessageReceived");
                                }

                                // Only a cert whose status equals Activated becomes
                                // _currentLANCert and is written to LAN.cert in the certificates
                                // folder; any other status clears the field and tries to remove
                                // that file, so no earlier activated cert stays on disk or in
                                // memory.
                                if (cert.LicenseStatus == LICENSE_STATUS.Activated)
                                {
                                    Helper.Utils.DeepLogWrite("MessageReceived : 05 - Response License", "", "MessageReceived");
                                    that._currentLANCert = cert;
                                    cert.WriteCertKey(Path.Combine(Helper.Utils.GetCertificatesFolder(), "LAN.cert"));
                                    Helper.Utils.DeepLogWrite("MessageReceived : 06 - Response License - Wrote .cert key", "", "MessageReceived");
                                }
                                else
                                {
                                    that._currentLANCert = null;
                                    that.TryRemoveLANCertFile();
                                }

                                // Parse PermissionsEnabled if present (later response with PermissionsEnabled key)
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("PermissionsEnabled"))
                                {
                                    // bool.Parse accepts True or False in any letter case and
                                    // throws on other text, ending this branch in the outer catch.
                                    // The value goes to both the session manager and the Teams
                                    // view model so the two agree.
                                    bool permissionsEnabled = bool.Parse(((Dictionary<string, object>)args.Metadata)["PermissionsEnabled"].ToString());
                                    Model.Services.UserSessionManager.Instance.SetPermissionsEnabled(permissionsEnabled);
                                    Options.TeamsOptionViewModel.Instance.PermissionsEnabled = permissionsEnabled;
                                    Helper.Utils.DeepLogWrite($"License response: PermissionsEnabled = {permissionsEnabled}", "", "MessageReceived");

                                    // If permissions are disabled, auto-refresh users/teams/databases so admin can access them
                                    if (!permissionsEnabled)
                                    {
                                        // These refreshes run on the receiving thread, not through
                                        // the scheduler, and only when the server reports
                                        // permissions as disabled; when enabled, the lists are
                                        // left as they are.
                                        Helper.Utils.DeepLogWrite("Permissions disabled - auto-refreshing users, teams, and databases for admin access", "", "MessageReceived");
                                        Options.TeamsOptionViewModel.Instance.RefreshUsers();
                                        Options.TeamsOptionViewModel.Instance.RefreshTeams();
                                        Options.TeamsOptionViewModel.Instance.RefreshSharedDatabases(false);
                                    }
                                }

                                // Parse DisablePasswordChanging if present
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("DisablePasswordChanging"))
                                {
                                    // Same pattern as PermissionsEnabled: optional key, strict
                                    // bool.Parse, value stored in both the session manager and the
                                    // Teams view model.
                                    bool disablePasswordChanging = bool.Parse(((Dictionary<string, object>)args.Metadata)["DisablePasswordChanging"].ToString());
                                    Model.Services.UserSessionManager.Instance.SetPasswordChangingDisabled(disablePasswordChanging);
                                    Options.TeamsOptionViewModel.Instance.DisablePasswordChanging = disablePasswordChanging;
                                    Helper.Utils.DeepLogWrite($"License response: DisablePasswordChanging = {disablePasswordChanging}", "", "MessageReceived");
                                }

                                // Parse TeamsAddonEnabled if present
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("TeamsAddonEnabled"))
                                {
                                    // An absent key leaves the previous add-on state untouched,
                                    // since neither setter is called.
                                    bool teamsAddonEnabled = bool.Parse(((Dictionary<string, object>)args.Metadata)["TeamsAddonEnabled"].ToString());
                                    Model.Services.UserSessionManager.Instance.SetTeamsAddonEnabled(teamsAddonEnabled);
                                    Options.TeamsOptionViewModel.Instance.TeamsAddonEnabled = teamsAddonEnabled;
                                    Helper.Utils.DeepLogWrite($"License response: TeamsAddonEnabled = {teamsAddonEnabled}", "", "MessageReceived");
                                }

                                // Reset offline override flags from last license response (before applying admin overrides)
                                Options.TeamsOptionViewModel.Instance.ResetOfflineOverrideFlags();

                                // Parse ServerOfflineOverride if present (admin toggle from Admins tab)
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("ServerOfflineOverride"))
                                {
                                    // The override is applied only when the key exists and its
                                    // value is neither null nor empty text; a null or empty value
                                    // leaves the state set by the reset call above. Any other
                                    // value must parse as a bool or the outer catch ends the
                                    // branch.
                                    var serverOfflineValue = ((Dictionary<string, object>)args.Metadata)["ServerOfflineOverride"];
                                    if (serverOfflineValue != null && serverOfflineValue.ToString() != "")
                                    {
                                        bool serverOfflineOverride = bool.Parse(serverOfflineValue.ToString());
                                        Options.TeamsOptionViewModel.Instance.SetServerOfflineModeFromServer(serverOfflineOverride);
                                        Helper.Utils.DeepLogWrite($"License response: ServerOfflineOverride = {serverOfflineOverride}", "", "MessageReceived");
                                    }
                                }

                                // Parse ClientsOfflineOverride if present (admin toggle from Admins tab)
                                if (((Dictionary<string, object>)args.Metadata).ContainsKey("ClientsOfflineOverride"))
                                {
                                    // Handled exactly like ServerOfflineOverride, but routed to
                                    // the clients' offline setting.
                                    var clientsOfflineValue = ((Dictionary<string, object>)args.Metadata)["ClientsOfflineOverride"];
                                    if (clientsOfflineValue != null && clientsOfflineValue.ToString() != "")
                                    {
                                        bool clientsOfflineOverride = bool.Parse(clientsOfflineValue.ToString());
                                        Options.TeamsOptionViewModel.Instance.SetClientsOfflineModeFromServer(clientsOfflineOverride);
                                        Helper.Utils.DeepLogWrite($"License response: ClientsOfflineOverride = {clientsOfflineOverride}", "", "MessageReceived");
                                    }
                                }

                                // Refresh Admin license info after receiving license response
                                Options.TeamsOptionViewModel.Instance.RefreshLicenseInfo();

                                // Only this final part is queued on the UI thread; everything
                                // above, including the Teams refresh calls and RefreshLicenseInfo,
                                // has already run on the receiving thread.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    that.IsNoValidLicenseFound = false;
                                    Helper.Utils.DeepLogWrite("MessageReceived : 07 - Response License", "", "MessageReceived");
                                    // The received cert is passed on as a one-element list, the
                                    // shape OnRefreshFromServer takes.
                                    that.OnRefreshFromServer(new List<License.License>() { cert });
                                    Helper.Utils.DeepLogWrite("MessageReceived : 08 - Response License", "", "MessageReceived");
                                    // When _isOfflineLANCertKey is set, this response shows the
                                    // restored notice and clears the flag, so the notice appears
                                    // once until the flag is set again.
                                    if (that._isOfflineLANCertKey)
                                    {
                                        Helper.Utils.DeepLogWrite("MessageReceived : 09 - Response License", "", "MessageReceived");
                                        Utils.ShowInfoMessage(LogEventType.Information, "LAN License Server Restored:", "The License Server is back online and is being used again.");
                                        that._isOfflineLANCertKey = false;
                                    }

                                    // Auto-login to Teams if credentials are saved (after server OR backup license is ready)
                                    Helper.Utils.DeepLogWrite("MessageReceived : 10 - Attempting Teams auto-login", "", "MessageReceived");
                                    // Auto-login is attempted after OnRefreshFromServer, so it
                                    // starts with the received license already applied.
                                    Options.TeamsOptionViewModel.Instance.TryAutoLogin();
                                });
                            }
                        }
                        //Response User Login (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_USER_LOGIN.ToString())
                        {
                            // Unlike most branches, this one has its own try, so validation
                            // failures become a visible Login Error popup instead of only a log
                            // entry. Keys here are capitalised: Status, Message, UserId and so on.
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_USER_LOGIN", "", "MessageReceived");
                            try
                            {
                                Dictionary<string, object>? data = args.Metadata;
                                if (data == null)
                                {
                                    // Without metadata the user is told the response is invalid
                                    // and the handler returns.
                                    Helper.Utils.LogWrite(LogEventType.Error, "Login response missing metadata");
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        Utils.ShowMessage(LogEventType.Error, "Login Failed", "Invalid server response (missing metadata)");
                                    });
                                    return;
                                }

                                // Status must be present and an integer; otherwise a popup reports
                                // a missing status and the handler returns.
                                if (!data.ContainsKey("Status") || !int.TryParse(data["Status"]?.ToString(), out int status))
                                {
                                    Helper.Utils.LogWrite(LogEventType.Error, "Login response missing or invalid Status field");
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        Utils.ShowMessage(LogEventType.Error, "Login Failed", "Invalid server response (missing status)");
                                    });
                                    return;
                                }

                                // Message is optional and defaults to empty text; it is only shown
                                // when login fails.
                                string message = data.ContainsKey("Message") ? data["Message"]?.ToString() ?? "" : "";

                                if (status == 200)
                                {
                                    // Validate required fields for success response
                                    if (!data.ContainsKey("UserId") || !long.TryParse(data["UserId"]?.ToString(), out long userId))
                                    {
                                        // An exception thrown here is caught by this branch's
                                        // catch and shown in a Login Error popup with its message,
                                        // so each check carries text a user can read. UserId must
                                        // parse as long and PermissionLevel as int.
                                        throw new Exception("Server response missing or invalid UserId");
                                    }

                                    if (!data.ContainsKey("PermissionLevel") || 
                                        !int.TryParse(data["PermissionLevel"]?.ToString(), out int permissionLevel))
                                    {
                                        throw new Exception("Server response missing or invalid PermissionLevel");
                                    }

                                    // Username and SessionToken fall back to null and must be
                                    // non-empty; Email and Teams fall back to empty text when
                                    // their keys are absent and are not checked further.
                                    string username = data.ContainsKey("Username") ? data["Username"]?.ToString() : null;
                                    string email = data.ContainsKey("Email") ? data["Email"]?.ToString() : "";
                                    string sessionToken = data.ContainsKey("SessionToken") ? data["SessionToken"]?.ToString() : null;
                                    string teams = data.ContainsKey("Teams") ? data["Teams"]?.ToString() ?? "" : "";

                                    if (string.IsNullOrEmpty(username))
                                    {
                                        throw new Exception("Server response missing Username");
                                    }

                                    if (string.IsNullOrEmpty(sessionToken))
                                    {
                                        throw new Exception("Server response missing SessionToken");
                                    }

                                    // Check if this is an auto-login (suppress success message)
                                    bool isAutoLogin = data.ContainsKey("IsAutoLogin") && 
                                                       bool.TryParse(data["IsAutoLogin"]?.ToString(), out bool isAuto) && isAuto;

                                    // Save session locally (persists across restarts)
                                    Model.Services.UserSessionManager.Instance.SetLoginSuccess(userId, username, email, permissionLevel, sessionToken, teams, isAutoLogin);

                                    // Update LAN cert username and permission level to reflect the logged-in user
                                    UpdateLANCertWithUserPermission(username, permissionLevel);

                                    // DeepLog: login success
                                    if (!isAutoLogin)
                                        Helper.Utils.LogWrite(LogEventType.Information, $"Login Successful: {username} ({(Model.Enums.PermissionLevel)permissionLevel})");
                                    else
                                        Helper.Utils.DeepLogWrite($"Auto-login successful: {username} ({(Model.Enums.PermissionLevel)permissionLevel})", "", "MessageReceived");

                                    // Show visual notification (unless auto-login - silent logout)
                                    if (!isAutoLogin)
                                    {
                                        // IsAutoLogin counts only when present, parsable and true;
                                        // for an auto-login the session is still saved and the LAN
                                        // cert updated, but the welcome popup is skipped and the
                                        // success goes to the deep log instead.
                                        RxApp.MainThreadScheduler.Schedule(() =>
                                        {
                                            Utils.ShowMessage(LogEventType.Information, "Login Successful:", $"Welcome, {username}!");
                                        });
                                    }
                                    else
                                    {
                                        Helper.Utils.DeepLogWrite($"Auto-login successful for {username}, suppressing success message", "", "MessageReceived");
                                    }
                                }
                                else
                                {
                                    // Login failed
                                    Helper.Utils.LogWrite(LogEventType.Error, $"Login Failed: {message}");

                                    // Show visual notification
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        // Any non-200 status shows the server's Message, which is
                                        // empty text when the key was absent.
                                        Utils.ShowMessage(LogEventType.Error, "Login Failed:", message);
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // JSON deserialization or validation error
                                Helper.Utils.LogWrite(LogEventType.Error, $"Error processing login response: {ex.Message}");
                                // This catch receives the validation exceptions thrown above and
                                // any parse error; the popup repeats ex.Message so the user sees
                                // which field was missing.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    Utils.ShowMessage(LogEventType.Error, "Login Error", $"Failed to process login response: {ex.Message}");
                                });
                            }
                        }
                        //Response User Logout (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_USER_LOGOUT.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_USER_LOGOUT", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                // Status and Message are read directly, so either key missing
                                // throws into the outer catch; a non-200 status is ignored without
                                // a popup.
                                int status = int.Parse(data["Status"].ToString());
                                string message = data["Message"]?.ToString();

                                if (status == 200)
                                {
                                    // DeepLog: logout
                                    Helper.Utils.LogWrite(LogEventType.Debug, "Logout Successful:");

                                    // Show visual notification
                                    RxApp.MainThreadScheduler.Schedule(() =>
                                    {
                                        // The wording depends on the session's PermissionsEnabled
                                        // at the moment the popup runs: with permissions enabled
                                        // the user is told access drops to Read Only until the
                                        // next login.
                                        if (Model.Services.UserSessionManager.Instance.PermissionsEnabled)
                                        {
                                            Utils.ShowMessage(LogEventType.Success, "Logout Successful:",
                                                "You have been logged out.\nYou now have 'Read Only' access until you log back in.");
                                        }
                                        else
                                        {
                                            Utils.ShowMessage(LogEventType.Debug, "Logout Successful:",
                                                "You have been logged out.");
                                        }
                                    });
                                }
                            }
                        }
                        //Response List Users (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LIST_USERS.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_LIST_USERS", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            // The list is rebuilt only when the response carries a Users key;
                            // otherwise the current list stays as it is.
                            if (data != null && data.ContainsKey("Users"))
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    try
                                    {
                                        // If the value is a JsonElement, ToString returns a string
                                        // element's content or an array's raw text, and either
                                        // deserializes to the same list. Clear runs after
                                        // deserialisation, so malformed JSON leaves the old list
                                        // intact, while a JSON null clears it and then fails in
                                        // the loop, which the catch logs.
                                        string json = data["Users"].ToString();
                                        var users = JsonSerializer.Deserialize<List<Options.UserDisplayModel>>(json);
                                        Options.TeamsOptionViewModel.Instance.Users.Clear();
                                        foreach (var user in users)
                                        {
                                            Options.TeamsOptionViewModel.Instance.Users.Add(user);
                                        }
                                        Helper.Utils.DeepLogWrite($"Loaded {users.Count} users from LLS", "", "MessageReceived");
                                        
                                        // Update UserTeams in UserSessionManager from JSON data
                                        Options.TeamsOptionViewModel.Instance.UpdateUserTeamMembership();
                                        // Membership is recomputed from the new list before
                                        // NotifyUsersChanged, so handlers of that notification run
                                        // after the update.
                                        Options.TeamsOptionViewModel.Instance.NotifyUsersChanged();
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.LogWrite(LogEventType.Error, $"Error parsing user list: {ex.Message}");
                                    }
                                });
                            }
                        }
                        //Response Create User (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CREATE_USER.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_CREATE_USER", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                // Status is parsed on the receiving thread; on 200 the user list
                                // is reloaded from the server rather than patched locally,
                                // otherwise the server's Message, or Unknown error when absent, is
                                // shown. The update and delete user branches below follow the same
                                // pattern with their own titles.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "User Created", "User created successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshUsers();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Create Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Update User (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_UPDATE_USER.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_UPDATE_USER", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "User Updated:", "User updated successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshUsers();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Update Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Delete User (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_DELETE_USER.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_DELETE_USER", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "User Deleted", "User deleted successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshUsers();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Delete Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Change User Password (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD.ToString())
                        {
                            // Unlike the create, update and delete user branches, success here
                            // reloads nothing and only shows a popup; the change-my-password
                            // branch below behaves the same way.
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_CHANGE_USER_PASSWORD", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Password Changed", "Password changed successfully");
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Password Change Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Change My Password (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_CHANGE_MY_PASSWORD", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Password Changed", "Your password has been changed successfully");
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Password Change Failed", message);
                                    }
                                });
                            }
                        }
                        //Response List Teams (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LIST_TEAMS.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_LIST_TEAMS", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null && data.ContainsKey("Teams"))
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    try
                                    {
                                        // Teams are rebuilt like users: deserialize, clear,
                                        // re-add, with malformed JSON leaving the old list.
                                        // RestorePendingTeamSelection runs only after the
                                        // collection has been refilled.
                                        string json = data["Teams"].ToString();
                                        var teams = JsonSerializer.Deserialize<List<Options.TeamDisplayModel>>(json);
                                        Options.TeamsOptionViewModel.Instance.Teams.Clear();
                                        foreach (var team in teams)
                                        {
                                            Options.TeamsOptionViewModel.Instance.Teams.Add(team);
                                        }
                                        Helper.Utils.DeepLogWrite($"Loaded {teams.Count} teams from LLS", "", "MessageReceived");
                                        Options.TeamsOptionViewModel.Instance.RestorePendingTeamSelection();
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.LogWrite(LogEventType.Error, $"Error parsing team list: {ex.Message}");
                                    }
                                });
                            }
                        }
                        //Response Create Team (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_CREATE_TEAM.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_CREATE_TEAM", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                // Team create, update and delete mirror the user branches: status
                                // from the receiving thread, and on 200 the team list is reloaded
                                // with RefreshTeams.
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Team Created", "Team created successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshTeams();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Create Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Update Team (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_UPDATE_TEAM.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_UPDATE_TEAM", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Team Updated", "Team updated successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshTeams();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Update Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Delete Team (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_DELETE_TEAM.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_DELETE_TEAM", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "Team Deleted", "Team deleted successfully");
                                        Options.TeamsOptionViewModel.Instance.RefreshTeams();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Delete Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Add User To Team (user is added to team)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_ADD_USER_TO_TEAM", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                // Message is read before scheduling and defaults to a success
                                // sentence when absent; on 200 users and teams are reloaded
                                // together while keeping the current selection.
                                string message = data.ContainsKey("Message") ? data["Message"].ToString() : "User added to team successfully";
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Information, "User Added:", message);
                                        Options.TeamsOptionViewModel.Instance.RefreshUsersAndTeamsPreservingSelection();
                                    }
                                    else
                                    {
                                        Utils.ShowMessage(LogEventType.Error, "Add Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Remove User From Team (user is removed from team)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_REMOVE_USER_FROM_TEAM", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                // Same as adding a user to a team, with a Debug-level popup on
                                // success.
                                string message = data.ContainsKey("Message") ? data["Message"].ToString() : "User removed from team successfully";
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Debug, "User Removed:", message);
                                        Options.TeamsOptionViewModel.Instance.RefreshUsersAndTeamsPreservingSelection();
                                    }
                                    else
                                    {
                                        Utils.ShowMessage(LogEventType.Error, "Remove Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Get Team Members (STAN-016)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_GET_TEAM_MEMBERS.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_GET_TEAM_MEMBERS", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null && data.ContainsKey("Members"))
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    try
                                    {
                                        string json = data["Members"].ToString();
                                        // Members is a JSON array of names shown in one popup, one
                                        // per line; an empty array shows No members. A JSON null
                                        // deserializes to null and the Count access throws, which
                                        // the catch logs.
                                        var members = JsonSerializer.Deserialize<List<string>>(json);
                                        string memberList = members.Count > 0 ? string.Join("\n", members) : "No members";
                                        Utils.ShowMessage(LogEventType.Debug, "Team Members", memberList);
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.LogWrite(LogEventType.Error, $"Error parsing team members: {ex.Message}");
                                    }
                                });
                            }
                        }
                        //Response Toggle Permissions
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_TOGGLE_PERMISSIONS", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                Helper.Utils.DeepLogWrite($"RESPONSE_TOGGLE_PERMISSIONS status: {status}", "", "MessageReceived");
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        // PermissionsEnabled is read only on status 200, inside
                                        // the UI lambda, and must parse as bool there. The session
                                        // manager is updated through UpdatePermissionsEnabledState
                                        // rather than SetPermissionsEnabled as in the license
                                        // response, and the Teams view model's PermissionsEnabled
                                        // is left unchanged.
                                        bool permissionsEnabled = bool.Parse(data["PermissionsEnabled"].ToString());
                                        Helper.Utils.DeepLogWrite($"Permissions toggled to: {permissionsEnabled}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Information, "Permissions Updated:", permissionsEnabled ? "User permissions enabled" : "User permissions disabled");

                                        // Update local state so checks work immediately without re-login
                                        Model.Services.UserSessionManager.Instance.UpdatePermissionsEnabledState(permissionsEnabled);

                                        // Don't refresh - we need Admin tab to remain accessible to enforce permissions
                                    }
                                    else
                                    {
                                        // Failures log status and message to the deep log and show
                                        // the server text, or Unknown error without a Message key;
                                        // no local state changes.
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Helper.Utils.DeepLogWrite($"Toggle failed with status {status}: {message}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Error, "Toggle Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Toggle Disable Password Changing
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_TOGGLE_PASSWORD_CHANGING", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                Helper.Utils.DeepLogWrite($"RESPONSE_TOGGLE_PASSWORD_CHANGING status: {status}", "", "MessageReceived");
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        // Unlike the permissions toggle, this one writes the new
                                        // value to both the session manager and the Teams view
                                        // model.
                                        bool disablePasswordChanging = bool.Parse(data["DisablePasswordChanging"].ToString());
                                        Helper.Utils.DeepLogWrite($"Password changing disabled toggled to: {disablePasswordChanging}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Information, "Setting Updated",
                                            disablePasswordChanging ? "Password changing disabled for non-Admin users" : "Password changing enabled for all users");

                                        // Update local state so checks work immediately without re-login
                                        Model.Services.UserSessionManager.Instance.SetPasswordChangingDisabled(disablePasswordChanging);

                                        // Also update TeamsOptionViewModel for admin panel state
                                        Options.TeamsOptionViewModel.Instance.DisablePasswordChanging = disablePasswordChanging;
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Helper.Utils.DeepLogWrite($"Toggle failed with status {status}: {message}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Error, "Toggle Failed", message);
                                    }
                                });
                            }
                        }
                        //Response Set Server Offline (admin toggle)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_SET_SERVER_OFFLINE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                Helper.Utils.DeepLogWrite($"RESPONSE_SET_SERVER_OFFLINE status: {status}", "", "MessageReceived");
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        // A 200 without the ServerOfflineOverride key is treated
                                        // as false, and the value is written straight into
                                        // ServerOfflineMode.
                                        bool serverOverride = data.ContainsKey("ServerOfflineOverride") ? bool.Parse(data["ServerOfflineOverride"].ToString()) : false;
                                        Helper.Utils.DeepLogWrite($"Server offline override set to: {serverOverride}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Information, "Setting Updated", "Server internet checks enabled (overriding license setting)");
                                        // Update the view model directly so the value persists
                                        Options.TeamsOptionViewModel.Instance.ServerOfflineMode = serverOverride;
                                    }
                                    else
                                    {
                                        // On failure the toggle is reset from IsOfflineAll, so the
                                        // switch shows the license's own setting rather than the
                                        // value that was requested.
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Helper.Utils.DeepLogWrite($"Set server offline failed with status {status}: {message}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Error, "Setting Failed", message);
                                        // Restore toggle to actual license state
                                        Options.TeamsOptionViewModel.Instance.ServerOfflineMode = Options.TeamsOptionViewModel.Instance.IsOfflineAll;
                                    }
                                });
                            }
                        }
                        //Response Set Clients Offline (admin toggle)
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_SET_CLIENTS_OFFLINE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                Helper.Utils.DeepLogWrite($"RESPONSE_SET_CLIENTS_OFFLINE status: {status}", "", "MessageReceived");
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        // Mirrors the server offline branch: a missing
                                        // ClientsOfflineOverride key counts as false, and the
                                        // popup wording follows the value.
                                        bool clientsOverride = data.ContainsKey("ClientsOfflineOverride") ? bool.Parse(data["ClientsOfflineOverride"].ToString()) : false;
                                        Helper.Utils.DeepLogWrite($"Clients offline override set to: {clientsOverride}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Information, "Setting Updated", clientsOverride ? "Clients offline mode enabled" : "Clients offline mode disabled");
                                        // Update the view model directly so the value persists
                                        Options.TeamsOptionViewModel.Instance.ClientsOffline = clientsOverride;
                                    }
                                    else
                                    {
                                        // A failure puts ClientsOffline back to
                                        // IsClientsOfflineLicense.
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Helper.Utils.DeepLogWrite($"Set clients offline failed with status {status}: {message}", "", "MessageReceived");
                                        Utils.ShowMessage(LogEventType.Error, "Setting Failed", message);
                                        // Restore toggle to actual license state
                                        Options.TeamsOptionViewModel.Instance.ClientsOffline = Options.TeamsOptionViewModel.Instance.IsClientsOfflineLicense;
                                    }
                                });
                            }
                        }
                        //Response List Shared Databases
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES.ToString())
                        {
                            var that = this;
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_LIST_SHARED_DATABASES", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            // Nothing is touched unless the response carries Databases; UserTeams
                            // is optional on top of that.
                            if (data != null && data.ContainsKey("Databases"))
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    try
                                    {
                                        // Deserialized before SharedDatabases is cleared, so
                                        // malformed JSON leaves the current list and, because the
                                        // whole block shares one try, also skips the team and
                                        // access steps below.
                                        string json = data["Databases"].ToString();
                                        var databases = JsonSerializer.Deserialize<List<Options.SharedDatabaseDisplayModel>>(json);
                                        Options.TeamsOptionViewModel.Instance.SharedDatabases.Clear();
                                        foreach (var db in databases)
                                        {
                                            Options.TeamsOptionViewModel.Instance.SharedDatabases.Add(db);
                                        }
                                        // The count covers every database in the response.
                                        Helper.Utils.DeepLogWrite($"Loaded {databases.Count} shared databases from LLS", "", "MessageReceived");

                                        // Update user's current teams if provided
                                        if (data.ContainsKey("UserTeams"))
                                        {
                                            string userTeamsStr = data["UserTeams"]?.ToString() ?? "";
                                            // UserTeams is cleared whenever the key is present, so
                                            // an empty value leaves the user with no teams.
                                            Model.Services.UserSessionManager.Instance.UserTeams.Clear();
                                            if (!string.IsNullOrEmpty(userTeamsStr))
                                            {
                                                // Parse comma-separated teams
                                                string[] teams = userTeamsStr.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                                                // The text is split on comma-plus-space exactly:
                                                // "Alpha, Beta" gives Alpha and Beta, while
                                                // "Alpha,Beta" stays one entry.
                                                Model.Services.UserSessionManager.Instance.UserTeams.AddRange(teams);
                                            }
                                            // Logged even when the value is empty, so the deep log
                                            // shows when a user's team list was cleared.
                                            Helper.Utils.DeepLogWrite($"Updated user teams from LLS: {userTeamsStr}", "", "MessageReceived");
                                            
                                            // Notify Manage DB tab that user teams have changed
                                            Options.ManageDBOptionViewModel.Instance?.RefreshUserTeamsForRemoteTab();
                                        }

                                        // Reset the user's currently-loaded database if they no longer have team access
                                        that.CheckCurrentDatabaseAccess(databases);
                                        // Rebuild the hotswap database menu so it stays in sync with team changes
                                        MainWindowViewModel.Instance?.UpdateHotSwapDB();
                                        // Notify Manage DB tab to refresh its shared+team filtered list
                                        Options.ManageDBOptionViewModel.Instance?.RefreshTeamsRemoteDatabases();
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.LogWrite(LogEventType.Error, $"Error parsing shared database list: {ex.Message}");
                                    }
                                });
                            }
                        }
                        //Response Register Database
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_REGISTER_DATABASE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Both 200 and 201 count as success; 201 gets the
                                    // newly-registered wording and 200 the updated wording, then
                                    // shared databases are reloaded and the Manage DB panel
                                    // re-reads its share port.
                                    if (status == 200 || status == 201)
                                    {
                                        string msg = status == 201 ? "Database has been registered with the License Server for team access control." : "Database registration updated with the License Server.";
                                        Utils.ShowMessage(LogEventType.Debug, "Database Registered:", msg);
                                        Options.TeamsOptionViewModel.Instance.RefreshSharedDatabases(true);
                                        // Re-read the persisted SharePort from the DB and update the config panel
                                        Options.ManageDBOptionViewModel.Instance?.RefreshSelectedShareDBPort();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        // A 409 replaces whatever Message the server sent with a
                                        // fixed port-conflict text; other failures show the server
                                        // text or Unknown error.
                                        if (status == 409)
                                        {
                                            // Port conflict response - LLS detected duplicate port
                                            message = "The assigned port is already in use by another shared database. Please try sharing again to get a new port.";
                                        }
                                        Utils.ShowMessage(LogEventType.Error, "Registration Failed:", message);
                                    }
                                });
                            }
                        }
                        //Response Unregister Database
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_UNREGISTER_DATABASE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    // Only 200 counts as success here, unlike registration, where
                                    // 201 does too.
                                    if (status == 200)
                                    {
                                        Utils.ShowMessage(LogEventType.Debug, "Database Unregistered:", "Database has been unregistered from the License Server.");
                                        Options.TeamsOptionViewModel.Instance.RefreshSharedDatabases(true);
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Unregistration Failed:", message);
                                    }
                                });
                            }
                        }
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_GET_NEXT_PORT.ToString())
                        {
                            // This reply completes a request waiting in ManageDBOptionViewModel,
                            // so it is handled on the receiving thread with no scheduling. A
                            // status that fails to parse throws into the outer catch and the
                            // waiting request is not completed.
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_GET_NEXT_PORT", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                // Port is parsed only when status is 200 and the key exists; every
                                // other status reports -1. If the Manage DB view model or its
                                // pending request is null, the result is discarded.
                                if (status == 200 && data.ContainsKey("Port"))
                                {
                                    int port = int.Parse(data["Port"].ToString());
                                    Helper.Utils.DeepLogWrite($"LLS assigned port: {port}", "", "MessageReceived");
                                    Options.ManageDBOptionViewModel.Instance?._portRequestTcs?.TrySetResult(port);
                                }
                                else
                                {
                                    Helper.Utils.DeepLogWrite($"RESPONSE_GET_NEXT_PORT failed: status={status}", "", "MessageReceived");
                                    Options.ManageDBOptionViewModel.Instance?._portRequestTcs?.TrySetResult(-1);
                                }
                            }
                        }
                        //Response Assign Team To Database
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_ASSIGN_TEAM_TO_DATABASE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        // The popup names the team from
                                        // LastDatabaseTeamActionName, falling back to Team, read
                                        // at the moment the popup runs.
                                        string teamName = Options.TeamsOptionViewModel.Instance.LastDatabaseTeamActionName ?? "Team";
                                        Utils.ShowMessage(LogEventType.Information, "Team Assigned:",
                                            $"'{teamName}' has been granted access to this database.");
                                        Options.TeamsOptionViewModel.Instance.RefreshDatabaseTeamsForCurrentSelection();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Assignment Failed:", message);
                                    }
                                });
                            }
                        }
                        //Response Remove Team From Database
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_REMOVE_TEAM_FROM_DATABASE", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null)
                            {
                                int status = int.Parse(data["Status"].ToString());
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    if (status == 200)
                                    {
                                        string teamName = Options.TeamsOptionViewModel.Instance.LastDatabaseTeamActionName ?? "Team";
                                        Utils.ShowMessage(LogEventType.Information, "Team Removed:",
                                            $"'{teamName}' access to this database has been revoked.");
                                        // On success only the team list of the currently selected
                                        // database is reloaded.
                                        Options.TeamsOptionViewModel.Instance.RefreshDatabaseTeamsForCurrentSelection();
                                    }
                                    else
                                    {
                                        string message = data.ContainsKey("Message") ? data["Message"].ToString() : "Unknown error";
                                        Utils.ShowMessage(LogEventType.Error, "Removal Failed:", message);
                                    }
                                });
                            }
                        }
                        //Response List Database Teams
                        else if (cmd == License.MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS.ToString())
                        {
                            Helper.Utils.DeepLogWrite("MessageReceived: RESPONSE_LIST_DATABASE_TEAMS", "", "MessageReceived");
                            Dictionary<string, object>? data = args.Metadata;
                            if (data != null && data.ContainsKey("Teams"))
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    try
                                    {
                                        string json = data["Teams"].ToString();
                                        var teams = JsonSerializer.Deserialize<List<Options.TeamDisplayModel>>(json);
                                        // DatabaseTeams is rebuilt like Teams: deserialize, clear,
                                        // re-add; malformed JSON is logged and leaves the list as
                                        // it was.
                                        Options.TeamsOptionViewModel.Instance.DatabaseTeams.Clear();
                                        foreach (var team in teams)
                                        {
                                            Options.TeamsOptionViewModel.Instance.DatabaseTeams.Add(team);
                                        }
                                        Helper.Utils.DeepLogWrite($"Loaded {teams.Count} teams for selected database", "", "MessageReceived");
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.Utils.LogWrite(LogEventType.Error, $"Error parsing database teams: {ex.Message}");
                                    }
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown before the method returns, including the reply send and
                // parse errors in branches without their own try. The error log gets only the
                // message; the deep log gets the full exception text with its stack trace.
                Helper.Utils.LogWrite(LogEventType.Error, "MessageReceived: Unhandled error processing server response: " + ex.Message);
                Helper.Utils.DeepLogWrite($"MessageReceived exception details: {ex}", "", "MessageReceived");
            }
        }
        #endregion
    }
}
