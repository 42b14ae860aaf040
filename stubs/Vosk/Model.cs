// Stand-in for the Vosk speech library (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.IO;

namespace Vosk
{
    /// <summary>A speech model folder; like the library, a missing folder fails at load.</summary>
    public class Model : IDisposable
    {
        public Model(string modelPath)
        {
            if (!Directory.Exists(modelPath)) throw new IOException("Failed to create a model object: " + modelPath);
            ModelPath = modelPath;
        }

        public string ModelPath { get; }
        public void Dispose() { }
    }
}
