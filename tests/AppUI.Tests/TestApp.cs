using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(AppUI.Tests.TestApp))]

namespace AppUI.Tests
{
    /// <summary>Headless application with the Fluent theme and the DataGrid styles the app's views use.</summary>
    public class TestApp : Application
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
            Styles.Add(new StyleInclude(new System.Uri("avares://AppUI.Tests/"))
            {
                Source = new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
            });
        }
    }
}
