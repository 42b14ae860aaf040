/*
 * Speaks text through one Windows SpeechSynthesizer, which is given a Spanish voice at
 * construction when one can be selected. SpeakAsync first stops any speech in progress and then
 * queues the new text, so only one reply is voiced at a time. The synthesizer's start and end
 * events set the shared _isSpeaking flag, which gates both stop methods, and are raised again as
 * this class's own events. Dispose stops speech and then releases the cancellation source and the
 * synthesizer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Speech.Synthesis;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio de síntesis de voz para EvvilinBot
    /// Implementa TTS usando System.Speech nativo de Windows
    /// </summary>
    public class TextToSpeechService : IDisposable
    {
        /// <summary>
        /// A single synthesizer serves every call and belongs to this instance, which releases it
        /// only in Dispose.
        /// </summary>
        private readonly SpeechSynthesizer _synthesizer;
        /// <summary>
        /// Replaced on each SpeakAsync call, and the stop methods cancel whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource _currentCancellation;
        
        // Eventos para notificar cuando comienza y termina la síntesis
        public event EventHandler<SpeakingEventArgs> SpeakingStarted;
        public event EventHandler<SpeakingEventArgs> SpeakingCompleted;
        
        /// <summary>
        /// Private and assigned only here, so IsEnabled always reports true.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Only the synthesizer event handlers change it, and both stop methods do nothing while it
        /// is false, so a stop issued before SpeakStarted fires has no effect.
        /// </summary>
        private bool _isSpeaking = false;
        
        public TextToSpeechService()
        {
            _synthesizer = new SpeechSynthesizer();
            // Volume runs from 0 to 100 and Rate from -10 to 10, so 80 is below full volume and 0
            // is the default speed.
            _synthesizer.Volume = 80; // Volumen moderado
            _synthesizer.Rate = 0;    // Velocidad normal
            
            // ConfigureSpanishVoice catches every exception, so a failed voice selection never
            // aborts construction.
            ConfigureSpanishVoice();
            
            _synthesizer.SpeakStarted += (s, e) =>
            {
                // The flag is set before subscribers are notified, so a handler that reads
                // IsSpeaking sees true.
                _isSpeaking = true;
                SpeakingStarted?.Invoke(this, new SpeakingEventArgs { Text = e.ToString() });
            };
            
            _synthesizer.SpeakCompleted += (s, e) =>
            {
                // The flag is cleared before subscribers are notified, so a later SpeakAsync skips
                // its stop step.
                _isSpeaking = false;
                SpeakingCompleted?.Invoke(this, new SpeakingEventArgs { Text = e.ToString() });
            };
        }
        
        /// <summary>
        /// Configura la voz en español priorizando voces Microsoft
        /// </summary>
        private void ConfigureSpanishVoice()
        {
            try
            {
                // Priorizar voces Microsoft en español
                var preferredVoices = new[]
                {
                    "Microsoft Sabina Desktop",    // Español México - Mujer
                    "Microsoft Helena Desktop",    // Español España - Mujer 
                    "Microsoft Laura Desktop",     // Español España - Mujer
                    "Microsoft Raul Desktop",      // Español México - Hombre
                    "Microsoft Pablo Desktop"      // Español España - Hombre
                };
                
                // Intentar con voces preferidas
                foreach (var voiceName in preferredVoices)
                {
                    // Names are tried in array order, and SelectVoice throws when a name is not
                    // installed, so each miss is logged and the loop moves on to the next name.
                    try
                    {
                        _synthesizer.SelectVoice(voiceName);
                        System.Console.WriteLine($"Voz configurada: {voiceName}");
                        // The first voice that works ends the method, so the fallback search never
                        // runs.
                        return;
                    }
                    catch (Exception voiceEx)
                    {
                        Diagnostics2.ErrorLogger.LogException("Chat", "TextToSpeechService.ConfigureSpanishVoice", voiceEx);
                    }
                }
                
                // Fallback: Buscar cualquier voz instalada en español
                var installedVoices = _synthesizer.GetInstalledVoices();
                foreach (var voice in installedVoices)
                {
                    // Any Spanish culture matches by its language code, for example es-MX or
                    // es-ES, and the first one in installed order wins.
                    if (voice.VoiceInfo.Culture.TwoLetterISOLanguageName == "es")
                    {
                        _synthesizer.SelectVoice(voice.VoiceInfo.Name);
                        System.Console.WriteLine($"Voz configurada (fallback): {voice.VoiceInfo.Name}");
                        return;
                    }
                }
                
                // Reached only when neither pass selected a voice, so the synthesizer keeps the
                // system default voice.
                System.Console.WriteLine("No se encontro voz en espanol, usando voz predeterminada");
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-voice catch, such as in listing installed voices
                // or in the fallback SelectVoice.
                Diagnostics2.ErrorLogger.LogException("Chat", "TextToSpeechService.ConfigureSpanishVoice", $"Error configurando voz: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Pronuncia el texto dado de forma asíncrona
        /// </summary>
        /// <param name="text">Texto a pronunciar</param>
        /// <returns>Task que se completa cuando termina la síntesis</returns>
        public async Task SpeakAsync(string text)
        {
            // A null, empty or whitespace-only text returns here without stopping speech already
            // playing.
            if (!_isEnabled || string.IsNullOrWhiteSpace(text))
                return;
                
            // Stopping first, including its short wait, clears the synthesizer queue so the new
            // text is not spoken after the old reply. Any exception from either step is logged and
            // not rethrown.
            try
            {
                // Detener cualquier síntesis anterior
                await StopSpeakingAsync();
                
                // Crear nuevo token de cancelación
                _currentCancellation = new CancellationTokenSource();
                
                // Iniciar síntesis de voz
                await Task.Run(() => 
                {
                    try
                    {
                        _synthesizer.SpeakAsync(text);
                    }
                    catch (OperationCanceledException)
                    {
                        // Síntesis cancelada, no es un error
                    }
                }, _currentCancellation.Token);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "TextToSpeechService.SpeakAsync", $"Error en sintesis de voz asincrona: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Detiene la síntesis de voz actual
        /// </summary>
        public void StopSpeaking()
        {
            if (_isSpeaking)
            {
                // Cancels all queued and current prompts and the token passed to SpeakAsync's
                // background task.
                _synthesizer.SpeakAsyncCancelAll();
                _currentCancellation?.Cancel();
            }
        }
        
        /// <summary>
        /// Detiene la síntesis de voz de forma asíncrona
        /// </summary>
        public async Task StopSpeakingAsync()
        {
            // Same steps as StopSpeaking followed by a 100 ms pause, which gives the
            // SpeakCompleted handler a chance to clear _isSpeaking before SpeakAsync queues new
            // text.
            if (_isSpeaking)
            {
                _synthesizer.SpeakAsyncCancelAll();
                _currentCancellation?.Cancel();
                
                // Esperar un poco para que se complete el stop
                await Task.Delay(100);
            }
        }
        
        /// <summary>
        /// Indica si actualmente se está pronunciando texto
        /// </summary>
        public bool IsSpeaking => _isSpeaking;
        
        /// <summary>
        /// Indica si el servicio TTS está habilitado
        /// </summary>
        public bool IsEnabled => _isEnabled;
        
        /// <summary>
        /// Speech is stopped while the synthesizer can still be used, and only then are the token
        /// source and the synthesizer disposed.
        /// </summary>
        public void Dispose()
        {
            StopSpeaking();
            _currentCancellation?.Dispose();
            _synthesizer?.Dispose();
        }
    }
    
    /// <summary>
    /// Argumentos del evento de síntesis de voz
    /// </summary>
    public class SpeakingEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty string, so it stays non-null unless a caller assigns null.
        /// </summary>
        public string Text { get; set; } = "";
    }
}
