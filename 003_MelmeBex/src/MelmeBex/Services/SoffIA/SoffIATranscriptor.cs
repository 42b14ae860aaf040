/*
 * Checks the size of the audio bytes a phone sends, wraps raw 16-bit mono PCM in a 44-byte WAV
 * header, and passes the result to whichever recognizer delegate has been assigned.
 * TranscribirAsync is the entry point and reports problems as an error code in its result tuple
 * rather than by throwing.
 */
using System;
using System.Threading.Tasks;

namespace MelmeBex.Services.SoffIA
{
    /// <summary>
    /// Transcribe el audio que manda el móvil para el trato por VOZ del modo
    /// campo.
    ///
    /// Formato FIJO: 16 kHz mono 16 bits (PCM).
    /// </summary>
    internal static class SoffIATranscriptor
    {
        internal const int FrecuenciaHz = 16000;
        internal const int BitsPorMuestra = 16;
        internal const int Canales = 1;
        /// <summary>
        /// At 32000 bytes per second (16000 samples × 2 bytes × 1 channel), 2000 bytes is 0.0625 s
        /// and 1920000 bytes is exactly 60 s.
        /// </summary>
        private const int MinimoBytes = 2000;     // ~0,06 s
        internal const int MaximoBytes = 1920000; // 60 s

        /// <summary>
        /// Reconocedor de voz, inyectado desde fuera.
        ///
        /// Hasta que se inyecta, la transcripción devuelve no_recognizer.
        /// </summary>
        internal static Func<byte[], Task<string>> Reconocedor;

        internal static bool HayReconocedor => Reconocedor != null;

        /// <summary>
        /// PCM16 a WAV completo. Un body que ya es WAV (cabecera RIFF/WAVE)
        /// pasa tal cual.
        /// </summary>
        internal static byte[] Normalizar(byte[] audio)
        {
            // A body that already starts with RIFF/WAVE is returned unchanged, so its own format
            // is never compared with the fixed 16 kHz mono layout.
            if (EsWav(audio)) return audio;
            byte[] cabecera = CabeceraWav(audio.Length);
            var wav = new byte[cabecera.Length + audio.Length];
            Buffer.BlockCopy(cabecera, 0, wav, 0, cabecera.Length);
            Buffer.BlockCopy(audio, 0, wav, cabecera.Length, audio.Length);
            return wav;
        }

        /// <summary>
        /// Only bytes 0–3 and 8–11 are tested; the size field in bytes 4–7 is not read.
        /// </summary>
        internal static bool EsWav(byte[] a)
            => a != null && a.Length >= 12
            && a[0] == 'R' && a[1] == 'I' && a[2] == 'F' && a[3] == 'F'
            && a[8] == 'W' && a[9] == 'A' && a[10] == 'V' && a[11] == 'E';

        private static byte[] CabeceraWav(int bytesDeDatos)
        {
            // For the fixed format this gives 32000 bytes per second and a block alignment of 2
            // bytes.
            int tasaBytes = FrecuenciaHz * (BitsPorMuestra / 8) * Canales;
            short alineacion = (short)((BitsPorMuestra / 8) * Canales);
            byte[] w = new byte[44];
            int i = 0;
            void T(string s) { foreach (char c in s) w[i++] = (byte)c; }
            void L(int v) { w[i++] = (byte)v; w[i++] = (byte)(v >> 8); w[i++] = (byte)(v >> 16); w[i++] = (byte)(v >> 24); }
            void S(short v) { w[i++] = (byte)v; w[i++] = (byte)(v >> 8); }
            // The RIFF size counts everything after its own first 8 bytes, which is 36 header
            // bytes plus the data: 32000 data bytes give 32036 and a 32044-byte file.
            T("RIFF"); L(36 + bytesDeDatos); T("WAVE"); T("fmt "); L(16);
            S(1);                 // PCM
            S((short)Canales);
            L(FrecuenciaHz);
            L(tasaBytes);
            S(alineacion);
            S(BitsPorMuestra);
            T("data"); L(bytesDeDatos);
            return w;
        }

        /// <summary>
        /// Transcribe el audio. Nunca lanza.
        /// </summary>
        internal static async Task<(bool Ok, string Texto, string Error)>
            TranscribirAsync(byte[] audio)
        {
            if (audio == null || audio.Length < MinimoBytes)
                return (false, "", "audio_too_short");
            if (audio.Length > MaximoBytes)
                return (false, "", "audio_too_long");
            // The delegate is read once into a local, so a reassignment made at the same time
            // cannot turn it null between the check and the call.
            var reconocer = Reconocedor;
            if (reconocer == null)
                return (false, "", "no_recognizer");
            try
            {
                string texto = await reconocer(Normalizar(audio)).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(texto))
                    return (false, "", "no_speech");
                return (true, texto.Trim(), "");
            }
            catch (Exception exc)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "SoffIA",
                    "SoffIATranscriptor.TranscribirAsync",
                    "No se pudo transcribir el audio del movil", exc);
                // Any exception from wrapping or recognizing is logged and turned into
                // recognition_failed, which keeps the method from throwing.
                return (false, "", "recognition_failed");
            }
        }
    }
}
