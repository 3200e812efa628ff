// Stand-in for the text-to-sound and text-to-speech web service the app's generator panel calls (the
// service named by the generator settings), served by the same loopback server. It answers the voice
// list and makes a WAV for each request itself: a sound effect is noise and a tone shaped by the
// prompt's words (each request a new variation), speech is one voiced syllable per word at the chosen
// voice's pitch. Any API key is taken. The app reaches it when ELVEZO_GENERATOR_URL is this server's address.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer;

public static class GeneratorService
{
    private const int Rate = 44100;

    // id, name, accent, age, gender, description, pitch (Hz)
    private static readonly (string Id, string Name, string Accent, string Age, string Gender, string Description, double Pitch)[] Voices =
    {
        ("v-ada", "Ada", "british", "young", "female", "calm narrator", 220),
        ("v-bram", "Bram", "american", "middle_aged", "male", "deep announcer", 110),
        ("v-cleo", "Cleo", "australian", "young", "female", "bright", 260),
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/voices", () => Results.Text(new JsonObject
        {
            ["voices"] = new JsonArray(Voices.Select(v => (JsonNode)new JsonObject
            {
                ["voice_id"] = v.Id, ["name"] = v.Name,
                ["labels"] = new JsonObject { ["accent"] = v.Accent, ["age"] = v.Age, ["gender"] = v.Gender, ["description"] = v.Description }
            }).ToArray())
        }.ToJsonString(), "application/json"));
        app.MapPost("/v1/sound-generation", SoundEffect);
        app.MapPost("/v1/text-to-speech/{voiceId}", Speech);
    }

    private static async Task<JsonObject> Body(HttpRequest req) =>
        JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();

    private static async Task<IResult> SoundEffect(HttpRequest req)
    {
        var body = await Body(req);
        string text = (string)body["text"] ?? "";
        if (text.Trim().Length == 0) return Results.BadRequest("text is empty");
        double seconds = body["duration_seconds"]?.GetValue<double>() ?? 2.0;
        seconds = Math.Clamp(seconds <= 0 ? 2.0 : seconds, 0.5, 22);

        // The words pick the tone and how dark the noise is; the random source makes each request a variation.
        int hash = text.ToLowerInvariant().Aggregate(17, (h, c) => unchecked(h * 31 + c));
        double tone = 80 + (uint)hash % 800;
        double smooth = 0.05 + ((uint)hash >> 10) % 90 / 100.0;
        var random = new Random();
        int n = (int)(seconds * Rate);
        var left = new short[n];
        var right = new short[n];
        double low = 0, phase = random.NextDouble() * Math.PI;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double envelope = Math.Min(1, t / 0.01) * Math.Exp(-3 * t / seconds);
            low += smooth * (random.NextDouble() * 2 - 1 - low);
            double s = envelope * (0.6 * low + 0.3 * Math.Sin(2 * Math.PI * tone * t + phase));
            left[i] = (short)(s * 30000);
            right[i] = (short)(s * 28000);
        }
        return Results.File(Wav(2, n, i => i % 2 == 0 ? left[i / 2] : right[i / 2]), "audio/wav");
    }

    private static async Task<IResult> Speech(string voiceId, HttpRequest req)
    {
        var voice = Voices.FirstOrDefault(v => v.Id == voiceId);
        if (voice.Id == null) return Results.NotFound($"voice {voiceId} not found");
        var body = await Body(req);
        string[] words = ((string)body["text"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Results.BadRequest("text is empty");

        // Each word is a syllable as long as its letters, with a short pause after it.
        var samples = new System.Collections.Generic.List<short>();
        foreach (string word in words)
        {
            int length = (int)(Rate * Math.Min(0.6, 0.08 + 0.04 * word.Length));
            double vowel = 500 + (char.ToLowerInvariant(word[0]) % 7) * 150;
            for (int i = 0; i < length; i++)
            {
                double t = (double)i / Rate;
                double envelope = Math.Sin(Math.PI * i / length);
                double pitch = voice.Pitch * (1 + 0.05 * Math.Sin(2 * Math.PI * 5 * t));
                double s = 0.6 * Math.Sin(2 * Math.PI * pitch * t) + 0.25 * Math.Sin(2 * Math.PI * vowel * t) * Math.Sin(2 * Math.PI * pitch * t);
                samples.Add((short)(envelope * s * 26000));
            }
            samples.AddRange(new short[Rate * 8 / 100]);
        }
        return Results.File(Wav(1, samples.Count, i => samples[i]), "audio/wav");
    }

    // A 16-bit PCM WAV of frames x channels samples.
    private static byte[] Wav(int channels, int frames, Func<int, short> sample)
    {
        int bytes = frames * channels * 2;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(Rate);
        w.Write(Rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(bytes);
        for (int i = 0; i < frames * channels; i++) w.Write(sample(i));
        w.Flush();
        return stream.ToArray();
    }
}
