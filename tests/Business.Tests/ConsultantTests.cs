/*
 * An end-to-end check of the consultant answering typed questions. The test signs up an owner,
 * uploads a one-category menu to the owner's storage, and wires ConsultantSession to server speech
 * engines, a silent audio loop and the knowledge-base client. It asks the same question twice:
 * first on the free plan, where it fails with the subscription code, and again after a paid plan
 * is granted in the backend's accounts file. It then asks something the menu cannot answer. Each
 * ask counts as finished when StateChanged reports an answered or failed state.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Talk.Api;
using Garvora.Talk.Audio;
using Garvora.Talk.Session;
using Garvora.Talk.Speech;

namespace Business.Tests;

[Collection("backend")]
public sealed class ConsultantTests(BackendFixture backend)
{
    [Fact]
    public async Task ATypedQuestionIsAnsweredFromTheOwnersStoredMenu()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        var brand = await auth.Sessions.BrandAsync();
        // The prices 350 and 280 let the answer be checked for the borscht's price and for the
        // absence of the other dish.
        await auth.Sessions.Storage().PutBytesAsync(brand.DataBucket, $"users/{owner}/menu/menu.json", Encoding.UTF8.GetBytes("""
            {"categories":[{"id":"c1","name":"Soups","items":[
              {"id":"d1","name":"Borscht","price":350,"status":"active"},
              {"id":"d2","name":"Chicken noodle","price":280,"status":"active"}]}]}
            """), "application/json");

        var audio = new SilentAudio();
        var mp3 = new ServerMp3TtsEngine();
        var clip = new ServerClipSpeechEngine(audio);
        var api = new KbAskRepository(new SessionVoiceAuth(auth.Sessions), new HttpClient());
        var session = new ConsultantSession(new DefaultEngineRouter(clip, clip, new NoVoice(), mp3), api, audio, mp3,
            new ToneEarcons(), _ => { }, NullLog.Instance);
        var host = new ConsultantHost(session, api.CollectionsAsync, new ConsultantPrefs(Path.GetTempFileName()), NullLog.Instance);
        // Collections are loaded before asking, and the uploaded menu must appear as a collection
        // with id "menu".
        await host.LoadCollectionsAsync(signedIn: true);
        Assert.Contains(host.Collections, c => c.Id == "menu");

        var answered = new TaskCompletionSource();
        session.StateChanged += s => { if (s is TalkState.AnsweredState or TalkState.FailedState) answered.TrySetResult(); };
        // The free plan has no assistant: refused as the subscription's refusal, with the top-up.
        session.AskText("What does the borscht cost?");
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("subscription", Assert.IsType<TalkState.FailedState>(session.State).Code);
        Assert.True(ConsultantText.ShowsTopUp(session.State));

        // A paid plan, stored in the stand-in's account file by the test.
        var accountsFile = Path.Combine(backend.DataDir, "accounts.json");
        // Existing accounts are kept and only this owner's entry is replaced; a missing file
        // starts from an empty object.
        var accounts = File.Exists(accountsFile) ? JsonNode.Parse(File.ReadAllText(accountsFile))!.AsObject() : [];
        accounts[owner!] = new JsonObject { ["plan"] = "pro" };
        File.WriteAllText(accountsFile, accounts.ToJsonString());
        // Each question needs a fresh TaskCompletionSource, because the earlier one is already
        // completed.
        answered = new TaskCompletionSource();
        session.AskText("What does the borscht cost?");
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The refused free-plan ask leaves no turn behind, so the paid ask is the only turn.
        var turn = Assert.Single(session.Turns);
        Assert.True(turn.Found);
        Assert.Contains("350", turn.Full);
        Assert.DoesNotContain("Chicken", turn.Full);
        Assert.Equal(["menu"], ConsultantText.SourceNames(turn));
        Assert.IsType<TalkState.AnsweredState>(session.State);

        // Nothing stored matches: the answer says so.
        answered = new TaskCompletionSource();
        session.AskText("Who repairs the boiler?");
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(session.Turns[^1].Found);
    }

    /// <summary>
    /// A speech engine that never produces audio.
    /// </summary>
    private sealed class NoVoice : ITtsEngine
    {
        public Task<TalkAudio?> SynthesizeAsync(string text, string lang, CancellationToken ct) => Task.FromResult<TalkAudio?>(null);
    }

    /// <summary>
    /// An audio loop that captures no frames and reports every playback as done at once, so nothing
    /// waits on sound.
    /// </summary>
    private sealed class SilentAudio : IAudioLoop
    {
        public async IAsyncEnumerable<PcmFrame> CaptureAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
        {
            await Task.Yield();
            yield break;
        }
        public Task<PlaybackResult> PlayAsync(TalkAudio audio, string tag, CancellationToken ct = default) => Task.FromResult(PlaybackResult.Done);
        public void StopPlayback() { }
        public void Close() { }
    }
}
