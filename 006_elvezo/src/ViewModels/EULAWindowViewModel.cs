/*
 * Runs the license-agreement dialog for a free pack. SetEULAText fills the title, subtitle and
 * user email, and the two commands record the user's choice against SKU and the login id taken
 * from the shared LicenseWindowViewModel. Agreeing calls AddEULA on a task-pool thread. A 200 or
 * 201 result closes the dialog on the UI thread, and a 200 result alone may also send a
 * notification email. Declining records the refusal on the calling thread and closes at once.
 * SetEULAText reads the current VendorEmail, so VendorEmail, SKU and CloseAction should be set
 * before the dialog is used.
 */
using System;
using System.Reactive.Concurrency;
using System.Windows.Input;
using ReactiveUI;

namespace elvezo.ViewModels
{
    public class EULAWindowViewModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Backing field for Instance, created on first read and reused after that; the constructor
        /// is public, so other instances can still be made.
        /// </summary>
        private static EULAWindowViewModel _Inst;
        public static EULAWindowViewModel Instance
        {
            get
            {
                if (_Inst == null) { _Inst = new EULAWindowViewModel(); }
                return _Inst;
            }
        }

        private bool _IsLoadedEULA = false;
        private bool _IsBBC = false;

        /// <summary>
        /// Stays false until AddEULA returns 200 or 201, when it is set true on the UI thread;
        /// OnDontAgree sets it false.
        /// </summary>
        public bool IsAgree;

        #region COMMANDS
        public ICommand AgreeCommand { get; }
        public ICommand DontAgreeCommand { get; }
        #endregion

        #region Properties
        private string _Title = "";
        public string Title
        {
            get { return _Title; }
            set { this.RaiseAndSetIfChanged(ref _Title, value); }
        }

        private string _Vendor = "";
        public string Vendor
        {
            get { return _Vendor; }
            set { this.RaiseAndSetIfChanged(ref _Vendor, value); }
        }

        private string _SubTitle = "";
        public string SubTitle
        {
            get { return _SubTitle; }
            set { this.RaiseAndSetIfChanged(ref _SubTitle, value); }
        }

        private string _Logo = "";
        public string Logo
        {
            get { return _Logo; }
            set { this.RaiseAndSetIfChanged(ref _Logo, value); }
        }

        public bool IsLoadedEULA
        {
            get { return _IsLoadedEULA; }
            set { this.RaiseAndSetIfChanged(ref _IsLoadedEULA, value); }
        }

        public bool IsBBC
        {
            get { return _IsBBC; }
            set { this.RaiseAndSetIfChanged(ref _IsBBC, value); }
        }

        private string _EULAText = "";
        public string EULAText
        {
            get { return _EULAText; }
            set { this.RaiseAndSetIfChanged(ref _EULAText, value); }
        }

        private string _UserEmail = "";
        public string UserEmail
        {
            get { return _UserEmail; }
            set { this.RaiseAndSetIfChanged(ref _UserEmail, value); }
        }

        private string _VendorEmail = "";
        public string VendorEmail
        {
            get { return _VendorEmail; }
            set { this.RaiseAndSetIfChanged(ref _VendorEmail, value); }
        }

        /// <summary>
        /// Pack identifier passed to both AddEULA and DontAgreeOnEULA; it is empty unless the
        /// caller assigns it.
        /// </summary>
        public string SKU = "";

        #endregion

        public EULAWindowViewModel()
        {
            AgreeCommand = ReactiveUI.ReactiveCommand.Create(OnAgree);
            DontAgreeCommand = ReactiveUI.ReactiveCommand.Create(OnDontAgree);

        }

        /// <summary>
        /// Called after either choice to close the window; when it is null, both commands still
        /// record the choice but nothing closes.
        /// </summary>
        public System.Action CloseAction;

        private void OnAgree()
        {
            elvezo.Helper.Utils.DeepLogWrite("OnAgree() Clicked:");
            // The network call and the mailing run off the UI thread; any change to bound state
            // such as IsAgree is scheduled back onto MainThreadScheduler.
            ReactiveUI.RxApp.TaskpoolScheduler.Schedule(() =>
            {
                int returnCode = elvezo.Helper.Utils.AddEULA(SKU, ViewModels.LicenseWindowViewModel.Instance.LoginId);
                if (returnCode == 201 || returnCode == 200)
                {
                    ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        this.IsAgree = true;
                        if (this.CloseAction != null)
                        {
                            this.CloseAction();
                        }
                        // This return ends only the scheduled lambda; the background code below
                        // keeps running, so a 200 result both closes the dialog and continues to
                        // the email step.
                        return;
                    });
                }

                // Worked cases: 201 closes the dialog and sends no email; 200 closes it and tries
                // to email; any other code, for example 500, leaves the dialog open and sends
                // nothing.
                if (returnCode == 200) //new EULA for this sku, send mail, if sku is one of the free sign ups
                {
                    elvezo.Helper.Utils.DeepLogWrite("OnAgree() Result 200:");
                    string vendor = Vendor;
                    // Case-insensitive substring match on the vendor name; a matching vendor ends
                    // the task here, so no email is sent.
                    if (vendor.ToLower().Contains("bbc archive"))//special case for BBC, they don't want to get the email.
                    {
                        return;
                    }

                    // List.Contains compares whole strings, so an entry matches only a lowercased
                    // user email that is identical to it.
                    System.Collections.Generic.List<string> sendEmails = new System.Collections.Generic.List<string>()
                        {"user1@mail.example",
                        "user2@mail.example",
                        "user3@mail.example",
                        "@company.example" }; // internal addresses, don't send twice.

                    var subject = "'" + vendor + "' Free Pack was just Activated in elvezo";
                    var body = "A elvezo user with the email:  " + ViewModels.LicenseWindowViewModel.Instance.UserEmail + " just activated your FREE pack and gave consent to be added to the '" + vendor + "' mailing list.\r\n\r\n-ElveZo, LLC";

                    // Only exceptions thrown synchronously while creating the service, calling
                    // Init or starting SendMailAsync are caught and logged; the returned task is
                    // not awaited here.
                    try
                    {
                        elvezo.Helper.Utils.DeepLogWrite("OnAgree() Try to send Mail to LoginId:" + ViewModels.LicenseWindowViewModel.Instance.LoginId);
                        elvezo.Services.EmailService service = new elvezo.Services.EmailService();
                        elvezo.Helper.Utils.DeepLogWrite("OnAgree() Email Service Created");
                        service.Init(ViewModels.LicenseWindowViewModel.Instance.LoginId);
                        // A listed user email or a blank one sends the notice to the internal
                        // address rather than to the vendor.
                        if (sendEmails.Contains(ViewModels.LicenseWindowViewModel.Instance.UserEmail.ToLower()) || ViewModels.LicenseWindowViewModel.Instance.UserEmail == "")
                        {
                            service.SendMailAsync("cpm@company.example",
                                            ViewModels.LicenseWindowViewModel.Instance.UserEmail,
                                            subject,
                                            body,
                                            "");
                            elvezo.Helper.Utils.DeepLogWrite("OnAgree() Sent Successfully to ElveZo Only");
                        }
                        else //send to vendor.
                        {
                            elvezo.Helper.Utils.DeepLogWrite("OnAgree() Try to Send to Vendor: " + vendor);
                            // The vendor is mailed only when VendorEmail is non-empty and contains
                            // '@'; otherwise nothing is sent, yet the success line below is still
                            // logged.
                            if (this.VendorEmail != null && this.VendorEmail.Length > 0 && this.VendorEmail.Contains("@"))
                            {
                                service.SendMailAsync(this.VendorEmail,
                                            ViewModels.LicenseWindowViewModel.Instance.UserEmail,
                                            subject,
                                            body, "");
                            }

                            elvezo.Helper.Utils.DeepLogWrite("OnAgree() Sent Successfully to Vendor: " + vendor);
                        }
                    }
                    catch (Exception se)
                    {
                        elvezo.Helper.Utils.DeepLogWrite("OnAgree() Send MailError: " + se.ToString());
                    }
                }
            });

        }

        private void OnDontAgree()
        {
            IsAgree = false;
            // Unlike OnAgree, this call runs on the calling thread, and its result is not checked
            // before the dialog closes.
            elvezo.Helper.Utils.DontAgreeOnEULA(SKU, ViewModels.LicenseWindowViewModel.Instance.LoginId);
            if (this.CloseAction != null)
            {
                this.CloseAction();
            }
        }

        public void SetEULAText(string vendor, string userEmail, string vendorEmail)
        {
            Title = "Unlock FREE CloudPack by '" + vendor + "'?";
            this.Vendor = vendor;
            // A case-insensitive substring match on the vendor chooses a fixed subtitle; all other
            // vendors get a subtitle with the vendor name formatted in.
            if (vendor.ToLower().Contains("gods"))
            {
                SubTitle = string.Format("To use this FREE pack created by Alex Morgan, he requests your email to be added to the ElveZo, LLC Mailing List.  If you are cool will that, then read and agree to Alex's EULA below.", vendor);
            }
            else
            {
                SubTitle = string.Format("To use this FREE streaming pack, the vendor requests your email to be added to the '{0}' Mailing List.  If you are cool will that, then read and agree to their EULA below.", vendor);
            }

            // This override replaces either subtitle above whenever VendorEmail is null, empty or
            // lacks '@'. For example, with VendorEmail "" the text only asks the user to read and
            // agree, with no mention of a mailing list.
            if (this.VendorEmail == null || this.VendorEmail.Length == 0 || !this.VendorEmail.Contains("@"))
            {
                SubTitle = string.Format("To use this FREE streaming pack by '{0}', first read and agree to their EULA below.", vendor);
            }

            UserEmail = userEmail;

        }

    }
}
