/*
 * Shows a product's license agreement in a user control. When opened with a product code, it
 * downloads the agreement file for the first dash-separated part of that code, reads it as text,
 * converts it to XML and hands it to a rich-text viewer with a layout driver sized to the viewer.
 * It also sets the logo, code and a close callback on the shared window view model. Closing, from
 * the close button or that callback, deletes the downloaded file if the user did not agree, hides
 * the view through the main view model, then invokes CloseAction. SKU must be set before
 * EULAWindow_Opened; if it is empty, opening does nothing.
 */
using System;
using System.IO;
using System.Reactive;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using elvezo.Controls;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Services;
using elvezo.ViewModels;
using Itenso.Rtf.Converter.Xml;
using Itenso.Rtf.Support;
using Newtonsoft.Json;
using ScrollViewer = Avalonia.Controls.ScrollViewer;

namespace elvezo.Views.Tools;

public partial class EULAView : UserControl
{
    /// <summary>
    /// Holds the most recently constructed instance.
    /// </summary>
    public static EULAView Instance;

    public string SKU = "";
    /// <summary>
    /// Invoked last in Close, after cleanup and hiding.
    /// </summary>
    public Action CloseAction;

    public EULAView()
    {
        InitializeComponent();
        Instance = this;

        this.DataContext = EULAWindowViewModel.Instance;

        closeButton.IsView = true;

        closeButton.CloseAction += () =>
        {
            Close();
        };
    }

    private void Close()
    {
        // Runs first so the file cleanup sees the current agreement state.
        EULAWindow_Closed();
        MainWindowViewModel.Instance.IsVisibleEULAView = false;
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Stays empty until EULAWindow_Opened runs; then File.Exists is false and nothing is deleted.
    /// </summary>
    private string _rtfPath = "";

    public void EULAWindow_Closed()
    {
        // 辞退
        if (EULAWindowViewModel.Instance != null
            && !EULAWindowViewModel.Instance.IsAgree)
        {
            // Deletion errors are swallowed so closing still completes.
            try
            {
                if (File.Exists(_rtfPath))
                {
                    File.Delete(_rtfPath);
                }
            }
            catch
            {
            }
        }
    }

    public void EULAWindow_Opened()
    {
        if (SKU == "")
        {
            return;
        }

        // For example "ABC-123" gives "ABC"; a code without a dash is used whole.
        string _sku = this.SKU.Split('-')[0];
        _rtfPath = CPManager.DownloadEULA(_sku,
            LicenseWindowViewModel.Instance.GetServerName(),
            LicenseWindowViewModel.Instance.LoginId);

        // Get Rtf
        if (File.Exists(_rtfPath))
        {
            var rtf = ReadDefaultRtf(_rtfPath);
            rtfViewer.Xml = ToXml(rtf);

            // Layout uses the viewer's bounds at the moment of opening.
            var tabledriver = new RichTextDriver(rtfViewer.Xml, new Rect(0, 0,
                rtfViewer.Bounds.Width,
                rtfViewer.Bounds.Height));
            tabledriver.Parse();
            rtfViewer.RichTextDriver = tabledriver;

            EULAWindowViewModel.Instance.IsLoadedEULA = true;
        }
        else
        {
            EULAWindowViewModel.Instance.IsLoadedEULA = false;
        }

        EULAWindowViewModel.Instance.Logo = Utils.GetIconPathFromSKU(
            this.SKU);

        EULAWindowViewModel.Instance.SKU = this.SKU;

        // Replaces any earlier callback; on decline it reports the refusal before closing.
        EULAWindowViewModel.Instance.CloseAction
            = () =>
            {
                // 辞退
                if (!EULAWindowViewModel.Instance.IsAgree)
                {
                    Utils.DontAgreeOnEULA(
                        this.SKU,
                        LicenseWindowViewModel.Instance.LoginId);
                }

                this.Close();
            };
    }

    private string ReadDefaultRtf(string url)
    {
        var rtf = string.Empty;

        try
        {
            using (Stream st = new FileStream(url, FileMode.Open))
            {
                if (st != null)
                {
                    using (var streamReader = new StreamReader(st, Encoding.Default))
                    {
                        rtf = streamReader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception e)
        {
        }

        // Trims whitespace, then any leading or trailing null, CR and LF characters; a failed read
        // yields an empty string.
        return rtf.Trim().Trim('\0', '\r', '\n');
    }

    private string ToXml(string rtf)
    {
        string xml = "";

        try
        {
            var doc = RtfInterpreterTool.BuildDoc(rtf);

            // declare the XML document settings
            var xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = "  ";
            var stringBuilder = new StringBuilder();

            using (var xmlWriter = XmlWriter.Create(stringBuilder, xmlSettings))
            {
                // create the converter for RTF syntax into XML syntax and run the conversion
                var converter = new RtfXmlConverter(doc, xmlWriter);
                converter.Convert();
                xmlWriter.Flush();

                // output the resulting XML code
                xml = stringBuilder.ToString();
            }
        }
        catch (Exception e)
        {
        }

        // Empty if parsing or conversion throws.
        return xml;
    }
}
