using Garvora.Auth.Session;
using Garvora.Core.Support;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Voice.Windows;

/// <summary>Builds a voice session on the Windows speech services: the system recogniser hears
/// the commands and the system voice says the replies.</summary>
public static class WindowsVoice
{
    /// <param name="ownsSessionLifetime">The session disposes the speech services with itself.</param>
    /// <param name="inputFormsEnabled">The mic UI offers a box for typed commands.</param>
    public static VoiceSession Create(IVoiceContext context, IVoiceHandler handler, SessionManager sessions, HttpClient http,
        ICoreLog log, bool ownsSessionLifetime = true, bool inputFormsEnabled = true) =>
        new(context, handler, sessions, http, log, new WindowsSpeechEngine(), new WindowsSystemTts(log), VoiceStrings.Say,
            ownsEngines: ownsSessionLifetime, inputFormsEnabled: inputFormsEnabled);
}
