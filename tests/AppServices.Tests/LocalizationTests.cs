using Avalonia;
using Avalonia.Headless;
using elvezo.Services;

namespace AppServices.Tests;

/// <summary>The translated strings come from the string table the app ships as an avares asset.</summary>
public class LocalizationTests
{
    [Fact]
    public void GetString_reads_the_English_table_and_falls_back_to_the_key()
    {
        // Avalonia's platform set-up (headless, with a bare Application) registers the asset loader.
        if (Application.Current == null)
            AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();

        var strings = new LocalizationService();
        strings.InitializeFromOptions();

        Assert.Equal("Create a search block ({0})", strings.GetString("CreateSearchBlockTooltip"));
        Assert.Equal("No file selected", strings.GetString("TXT_NO_FILE_SELECTED"));
        Assert.Equal("TXT_NOT_IN_ANY_TABLE", strings.GetString("TXT_NOT_IN_ANY_TABLE"));
    }
}
