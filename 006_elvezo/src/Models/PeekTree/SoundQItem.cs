/*
 * Specializes a cloud-pack item for an external service that needs user sign-in instead of a
 * database add. Its add/remove command either starts sign-in by generating a client id and opening
 * the returned URL in the browser, or clears the identified state when already identified.
 * OnEnable later receives an API key, asks the service for identity and, on success, sets the
 * title from the subscription key and marks the item identified. OnSearch forwards searches with
 * the stored client id and key, so it relies on sign-in and OnEnable having run.
 */
using Newtonsoft.Json.Linq;
using elvezo.CPM;
using elvezo.Helper;
using FluentAvalonia.UI.Controls;
using System;
using System.Reactive.Concurrency;

namespace elvezo.Models.PeekTree;
public class SoundQItem : CloudPackItem
{
    private bool isIdentify;
    public bool IsIdnetify { get {  return isIdentify; } }

    private string ClientId = "";
    private string ApiKey = "";

    public SoundQItem() : base()
    {
        // Replaces the base add/remove command, so activating the item runs authentication
        // instead.
        AddRemoveCommand = ReactiveUI.ReactiveCommand.Create(OnAuthenticateUrl);
    }
    private async void OnAuthenticateUrl()
    {
        if (!isIdentify)
        {
            IsProcessing = true;
            ProcessingTitle = "Authorizing...";

            var dr = await Utils.ShowQuestion("SoundQ is not Authorized:", "We will take you to the Pro Sound Effects Site to Login in or Create an account now.");
            if (dr == ContentDialogResult.Primary)
            {
                // A fresh client id, prefixed with "bh-", is made on each sign-in attempt. It is
                // stored in the field because OnEnable must send the same id.
                ClientId = "bh-"+Guid.NewGuid().ToString();

                string returnUrl = CPManager.GetAuthenticateUrl(ClientId);
                if (returnUrl.Length > 0)
                {
                    // Only a URL starting with one of the two fixed host prefixes is opened. The
                    // method then returns with IsProcessing still true, and OnEnable resets it. An
                    // empty or other reply, or a declined dialog, resets the processing state
                    // here.
                    if (returnUrl.StartsWith("https://app.prosoundeffects.com") || returnUrl.StartsWith("https://teams.prosoundeffects.com"))
                    {
                        Utils.OpenUrl(returnUrl);
                        return;
                    }
                }
            }
            IsProcessing = false;
            ProcessingTitle = Description;
        }
        else
        {
            IsProcessing = false;
            ProcessingTitle = Description;
            isIdentify = false;
            IsShowHide = false;
            ToolTip = "";
            RefreshToolTip();
        }
    }

    /// <summary>
    /// Expects JSON whose status is "success" and whose user.soundQSubscription.key names the plan.
    /// A key containing "monthly" in any letter case gives the subscription title; any other key
    /// gives the free title. Parse errors or missing fields are swallowed and end like a failed
    /// reply, resetting the processing state.
    /// </summary>
    public void OnEnable(string apiKey)
    {
        ApiKey = apiKey;
        string str = CPManager.GetIdentify(ClientId, ApiKey);

        try
        {
        if (str.Length > 0)
        {
            JObject jObj = JObject.Parse(str);
            if (jObj != null)
            {
                JToken jStatus = jObj.GetValue("status");
                if (jStatus != null && jStatus.ToString() == "success")
                {
                    JObject jUser = JObject.Parse(jObj.GetValue("user").ToString());
                    JObject jSQSub = JObject.Parse(jUser.GetValue("soundQSubscription").ToString());
                    string strSQ = jSQSub.GetValue("key").ToString();

                    if (strSQ.ToLower().Contains("monthly"))
                    {
                        Title = "SoundQ Subscription";
                    }
                    else
                    {
                        Title = "SoundQ Free";
                    }

                    IsShowHide = true;
                    isIdentify = true;
                    ToolTip = "";
                    ProcessingTitle = "by Pro Sound Effects";
                    IsProcessing = false;

                    Utils.ShowInfoMessage(LogEventType.Information, "SoundQ Successfully Connected:", "It will now be activated in the CloudPacks Node");
                    Utils.DeepLogWrite("SoundQ Response: " + str);
                    return;
                }
            }
        }
        }
        catch (Exception)
        {
        }
        IsProcessing = false;
        ProcessingTitle = Description;
    }

    /// <summary>
    /// isFree chooses which search call is made, and both pass the id and key stored by sign-in and
    /// OnEnable. The call's result is returned as an object.
    /// </summary>
    public object OnSearch(string searchWord,bool isFree = true)
    {
        if (isFree)
        {
            return CPManager.GetFreeSoundSearchForPSE(searchWord, ClientId,ApiKey);
        }
        return CPManager.GetSoundQSearchForPSE(searchWord, ClientId, ApiKey);
    }
}
