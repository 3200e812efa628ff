/*
 * Launches the installed REAPER executable with a Lua script path as its argument, but only after
 * checking that both files exist; otherwise it shows an error and starts nothing.
 */
using elvezo.Helper;
using elvezo.Models;
using System.Diagnostics;
using System.IO;

namespace elvezo.ViewModels.Documents;

public partial class ResultsViewModel
{
    /// <summary>
    /// Runs the OpenAssociatedReaperProject script (copied to the scripts folder at start) in the installed REAPER.
    /// </summary>
    public void OpenReaperProject()
    {
        string script = Path.Combine(Utils.GetScriptReaperFolder(), "OpenAssociatedReaperProject_Script.lua");
        string reaper = elvezoOptions.Instance.MainOption.InstalledReaperPath;
        if (!File.Exists(script) || string.IsNullOrEmpty(reaper) || !File.Exists(reaper))
        {
            Utils.ShowMessage(LogEventType.Error, "REAPER Error:",
                "We can't find REAPER or the 'Open Associated Project' script!!\r\nRun the Full Installer and choose the RPI option if you haven't installed it yet.");
            return;
        }
        // The script path is quoted so that a folder name with spaces stays one argument, and the
        // process is started directly rather than through the shell.
        Process.Start(new ProcessStartInfo(reaper, $"\"{script}\"") { UseShellExecute = false });
    }
}
