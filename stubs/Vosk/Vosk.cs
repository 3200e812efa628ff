// Stand-in for the Vosk speech recognizer (a speech model that can't be had here).
// It loads no model and recognizes no words: every result is the empty text.
using System;

namespace Vosk
{
    public static class Vosk
    {
        public static void SetLogLevel(int level) { }
    }

    public class Model : IDisposable
    {
        public Model(string modelPath) { }
        public void Dispose() { }
    }

    public class VoskRecognizer : IDisposable
    {
        public VoskRecognizer(Model model, float sampleRate) { }
        public void SetMaxAlternatives(int maxAlternatives) { }
        public void SetWords(bool words) { }
        // Never completes an utterance: no words are heard.
        public bool AcceptWaveform(byte[] data, int length) => false;
        public string Result() => "{\n  \"text\" : \"\"\n}";
        public string PartialResult() => "{\n  \"partial\" : \"\"\n}";
        public void Dispose() { }
    }
}
