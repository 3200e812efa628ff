using System;
using System.IO;
using System.Runtime.CompilerServices;
using elvezo.Helper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppServices.Tests;

/// <summary>
/// Points the app's data and document folders at a temp folder for the whole test run, through the
/// external-settings hooks the app itself sets, so no test reads or writes the user's settings,
/// logs or collections. The folder goes when the run ends.
/// </summary>
internal static class AppFolders
{
    public static string Root { get; private set; }

    [ModuleInitializer]
    internal static void Redirect()
    {
        Root = Directory.CreateTempSubdirectory("elvezo-app-").FullName;
        Utils.IsUsingExternalSettings = () => true;
        Utils.GetExternalSettingsPath = () => Root;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        };
    }
}
