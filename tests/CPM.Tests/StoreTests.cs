/*
 * Exercises CPManager's calls for purchased packs and for the two sound stores, PSE and SES,
 * against the JSON catalogues the fixture serves. PSE calls take an API key and a user key; a user
 * key the store rejects yields a false result with "Unauthorized". SES calls first obtain an
 * access token from LoginSES and pass it to each later call. The waveform tests check that a
 * missing file returns false and leaves no destination file, and that binary data is stored
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elvezo.CPM;
using Newtonsoft.Json.Linq;

namespace CPM.Tests;

[Collection("CloudServer")]
public class StoreTests
{
    private const string ApiKey = "YOUR_PSE_API_KEY";
    private const string UserKey = "pse_api_test";
    private readonly CloudServerFixture _f;

    public StoreTests(CloudServerFixture fixture)
    {
        _f = fixture;
    }

    [Fact]
    public void PurchasedPacksOfAUserAreReadAndAnErrorAnswerGivesNone()
    {
        // User 12 gets an empty list, which is distinct from the null returned on an error answer.
        var list = CPManager.GetPurchasedCPs(CloudServerFixture.UserId);
        Assert.NotNull(list);
        Assert.Equal(0, list.count);
        Assert.Empty(list.cloudpacks);

        // The shop answers "nouser" for an unknown user: the client reads that as no list at all.
        Assert.Null(CPManager.GetPurchasedCPs(""));
    }

    [Fact]
    public void PseSearchPagesByContinuationToken()
    {
        var cts = new CancellationTokenSource();
        // A page size of 2 over the four door matches leaves a non-empty continuation token.
        var first = JObject.Parse(CPManager.GetSearchForPSE(cts, "door", ApiKey, UserKey, 2));
        string token = first["continuationToken"].ToString();
        Assert.NotEqual("", token);

        // With the token and a page size of 100, the rest arrives and the token comes back empty,
        // marking the last page.
        var next = JObject.Parse(CPManager.GetNextSearchForPSE(cts, ApiKey, UserKey, 100, token));
        Assert.Equal("", next["continuationToken"].ToString());

        var ids = first["sounds"].Concat(next["sounds"]).Select(s => s["id"].ToString()).ToList();
        // Together the two pages hold each sound exactly once and in order, so nothing is skipped
        // or repeated at the page boundary.
        Assert.Equal(new[] { "s1", "s2", "s3", "s4" }, ids);
    }

    [Fact]
    public void PseLibrariesLibrarySearchAndSoundsById()
    {
        var (ok, body) = CPManager.GetPSELibraries(ApiKey, UserKey);
        Assert.True(ok);
        Assert.Equal(new[] { "L1", "L2" }, JArray.Parse(body).Select(l => l["library"]["id"].ToString()));

        // Limited to L2, the door query matches only s4 (rain_door.wav), even though s1 to s3 also
        // contain "door".
        var inLibrary = JObject.Parse(CPManager.GetPSESearchForLibrary(new CancellationTokenSource(), "door", "L2", 10,
            new List<KeyValuePair<string, string>>(), ApiKey, UserKey));
        Assert.Equal("s4", Assert.Single(inLibrary["sounds"])["id"].ToString());

        var byId = JObject.Parse(CPManager.GetPSESoundsFromId(new List<string> { "s2" }, new List<string> { "L1" }, ApiKey, UserKey));
        Assert.Equal("s2", Assert.Single(byId["sounds"])["id"].ToString());

        // A key the store doesn't know asks for a new sign-in.
        Assert.Equal((false, "Unauthorized"), CPManager.GetPSELibraries(ApiKey, "expired"));
    }

    [Fact]
    public async Task SesSignInLibrariesSearchAndSounds()
    {
        string token = JObject.Parse(await CPManager.LoginSES("me@example.com", "secret", "Y2omKI43ZpFnQ3UtnX=="))["access_token"].ToString();

        var (ok, libraries) = await CPManager.GetLibrariesForSES(token);
        Assert.True(ok);
        Assert.Equal("S1", Assert.Single(JArray.Parse(libraries))["library"]["id"].ToString());

        var found = JObject.Parse(await CPManager.GetSearchForSES(new CancellationTokenSource(), "rain", token));
        var sound = Assert.Single(found["sounds"]);
        Assert.Equal("r1", sound["id"].ToString());
        Assert.EndsWith("/ses/r1.flac", sound["soundFiles"][0]["url"].ToString());

        var inLibrary = JObject.Parse(await CPManager.GetSoundsForSES(new CancellationTokenSource(), "", "S1", token));
        // An empty query over S1 returns both of its sounds, including r2, which has no sound
        // files; t1 is left out because it belongs to S2.
        Assert.Equal(new[] { "r1", "r2" }, inLibrary["sounds"].Select(s => s["id"].ToString()));

        // A token the server does not accept yields false as the first tuple item.
        Assert.False((await CPManager.GetLibrariesForSES("not-a-token")).Item1);
    }

    [Fact]
    public async Task PseWaveformDataTheServerLacksIsNotSaved()
    {
        string dest = Path.Combine(_f.Root, "pse-missing.json");
        // Nothing is served at /pse/missing.json, so the call returns false and must not create
        // the destination file.
        Assert.False(await CPManager.DownloadWaveFormDataForPSE(_f.Host.BaseUrl + "/pse/missing.json", dest));
        Assert.False(File.Exists(dest));
    }

    [Fact]
    public async Task SesWaveformDataIsSavedByteForByte()
    {
        // Several bytes are above 0x7F, so any text round-trip on the way would change them.
        byte[] data = { 0x52, 0x49, 0x46, 0x46, 0xFF, 0xFE, 0x00, 0x80, 0xC3 };
        _f.Write("ses/r1.wf", data);
        string dest = Path.Combine(_f.Root, "ses-r1.wf");
        Assert.True(await CPManager.DownloadWaveFormDataForSES(_f.Host.BaseUrl + "/ses/r1.wf", dest));
        Assert.Equal(data, File.ReadAllBytes(dest));
    }
}
