using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;

[assembly: AvaloniaTestApplication(typeof(AppUI.Tests.TestApp))]
// One app for all tests: the test classes run one after another, not side by side on its shared state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AppUI.Tests.DisposeFolderWatchers]

namespace AppUI.Tests
{
    /// <summary>
    /// The app itself (elvezo.App: its App.axaml styles and resources, its database services, the main window view model
    /// it creates on start) on the headless platform, started as Program.Main starts it, with a temporary home folder.
    /// </summary>
    public static class TestApp
    {
        /// <summary>The app keeps its options, catalogues and logs under the user's folders: a temporary home here.</summary>
        public static readonly string Home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "appui-tests-" + System.Guid.NewGuid().ToString("N"));

        private sealed class AppMode : Splat.IModeDetector
        {
            public bool? InUnitTestRunner() => false;
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            // A folder the app recreated after an earlier run had ended is removed now.
            foreach (var old in System.IO.Directory.GetDirectories(System.IO.Path.GetTempPath(), "appui-tests-*"))
            {
                try { System.IO.Directory.Delete(old, true); } catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { }
            }
            System.IO.Directory.CreateDirectory(Home);
            System.Environment.SetEnvironmentVariable("HOME", Home);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Home, ".config"));
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Home, ".local", "share"));
            System.AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // The taglist watcher writes the default list again when its folder goes: stopped first.
                elvezo.ViewModels.Documents.TaglistViewModel.Instance?.StopFileWatcher();
                for (int i = 0, absent = 0; i < 20 && absent < 3; i++)
                {
                    absent = System.IO.Directory.Exists(Home) ? 0 : absent + 1;
                    try { if (absent == 0) System.IO.Directory.Delete(Home, true); }
                    catch (System.IO.IOException) { }
                    catch (System.UnauthorizedAccessException) { }
                    System.Threading.Thread.Sleep(100);
                }
            };
            // ReactiveUI runs as in the app (UseReactiveUI's UI-thread scheduler), not in its test-runner mode.
            Splat.ModeDetector.OverrideModeDetector(new AppMode());

            // Each test sets the headless platform up anew; a worker of an earlier test's app that asks for the UI dispatcher
            // before the platform is set up gets one running on this same loop, not one that can't run (PushFrame throws).
            const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            object root = typeof(AvaloniaLocator).GetProperty("CurrentMutable", any)!.GetValue(null)!;
            object bind = typeof(AvaloniaLocator).GetMethod("Bind", any)!.MakeGenericMethod(typeof(Avalonia.Threading.IDispatcherImpl)).Invoke(root, null)!;
            var loop = new Avalonia.Controls.Platform.ManagedDispatcherImpl(null);
            bind.GetType().GetMethod("ToConstant", any)!.MakeGenericMethod(loop.GetType()).Invoke(bind, new object[] { loop });
            // Likewise the shared locator holds no font manager, so each test's app makes its own (a shared one would be
            // disposed with the first test's clean-up; the font failures seen were a failed clean-up, see ForgetFailedCleanUp).
            bind = typeof(AvaloniaLocator).GetMethod("Bind", any)!.MakeGenericMethod(typeof(Avalonia.Media.FontManager)).Invoke(root, null)!;
            bind.GetType().GetMethod("ToFunc", any)!.MakeGenericMethod(typeof(Avalonia.Media.FontManager))
                .Invoke(bind, new object[] { (System.Func<Avalonia.Media.FontManager>)(() => null) });
            Root = root;
            elvezo.Helper.Utils.Init();
            elvezo.Models.elvezoOptions.Instance.ReadOptions();
            var app = AppBuilder.Configure<elvezo.App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
            var runtime = app.RuntimePlatformServicesInitializer;
            return app.UseRuntimePlatformSubsystem(() => { ForgetFailedCleanUp(); runtime(); }, app.RuntimePlatformServicesName);
        }

        private static object Root;

        /// <summary>
        /// A test whose clean-up fails (work it left behind throws on the dispatcher's last run) leaves its locator scope
        /// and its dispatcher's synchronization context current, and each later test's scope, when it ends, makes that scope
        /// current again. Each later test's scope would sit on that scope: on its disposed font manager (every window after
        /// fails with 'fonts:SystemFonts' not found) and on its render loop, which the headless platform's compositor takes
        /// though its timer no longer ticks (no later window is drawn, so no click hits anything); and its app would keep
        /// that context (awaits then resume on a dispatcher no one runs, and the test hangs). Before each test's platform is
        /// set up (its compositor takes the render loop it finds), the left context is dropped so the app installs its own,
        /// its scope is hung on the shared root again and the left scope's font manager is dropped.
        /// </summary>
        private static void ForgetFailedCleanUp()
        {
            if (System.Threading.SynchronizationContext.Current is Avalonia.Threading.AvaloniaSynchronizationContext)
                System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var parent = typeof(AvaloniaLocator).GetField("_parentScope", any)!;
            object current = typeof(AvaloniaLocator).GetProperty("Current", any)!.GetValue(null)!;
            object left = parent.GetValue(current);
            if (current == Root || left == null || left == Root)
                return;
            ((System.Collections.IDictionary)typeof(AvaloniaLocator).GetField("_registry", any)!.GetValue(left)!).Remove(typeof(Avalonia.Media.FontManager));
            parent.SetValue(current, Root);
        }
    }

    /// <summary>
    /// Tests start apps of their own, whose view models watch folders; a view model a later app replaces keeps its watchers.
    /// Each holds one of the user's 128 inotify instances, so before each test the watchers of replaced view models are disposed.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    internal sealed class DisposeFolderWatchersAttribute : Xunit.Sdk.BeforeAfterTestAttribute
    {
        private static readonly System.Type[] Watching =
        {
            typeof(elvezo.ViewModels.MainWindowViewModel), typeof(elvezo.ViewModels.Documents.TaglistViewModel),
            typeof(elvezo.ViewModels.Tools.ProcessViewModel), typeof(elvezo.ViewModels.Tools.RenameViewModel),
            typeof(elvezo.ViewModels.LicenseWindowViewModel)
        };
        private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        private static readonly System.Collections.Generic.List<object> Seen = new();

        public override void Before(System.Reflection.MethodInfo methodUnderTest)
        {
            var current = new System.Collections.Generic.List<object>();
            foreach (var type in Watching)
                foreach (var instance in type.GetFields(All | System.Reflection.BindingFlags.Static))
                    if (instance.FieldType == type && instance.GetValue(null) is { } owner)
                        current.Add(owner);
            foreach (var old in Seen)
                if (!current.Contains(old))
                    foreach (var field in old.GetType().GetFields(All | System.Reflection.BindingFlags.Instance))
                        if (field.FieldType == typeof(System.IO.FileSystemWatcher))
                            (field.GetValue(old) as System.IO.FileSystemWatcher)?.Dispose();
            Seen.Clear();
            Seen.AddRange(current);
        }
    }
}
