// Stand-in for the Vosk speech library (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Vosk
{
    /// <summary>Stand-in: recognition is the native library's work; every result is empty text.</summary>
    public class VoskRecognizer : IDisposable
    {
        private const string Vacio = "{\n  \"text\" : \"\"\n}";

        public VoskRecognizer(Model model, float sampleRate) { Model = model; SampleRate = sampleRate; }

        public Model Model { get; }
        public float SampleRate { get; }
        public void SetMaxAlternatives(int maxAlternatives) { }
        public void SetWords(bool words) { }
        /// <summary>False: no utterance ends here.</summary>
        public bool AcceptWaveform(byte[] data, int len) => false;
        public string Result() => Vacio;
        public string FinalResult() => Vacio;
        public void Dispose() { }
    }
}
