using System.Text.Json.Nodes;
using Garvora.Auth.Login;

namespace BrareTec.Devices;

/// <summary>The device that used a link code: an app (name) or a browser, its OS and model.</summary>
public sealed record LinkDevice(string? Kind, string? App, string? Browser, string? Os, string? Model);

/// <summary>A link code after use: who used it, from where, and whether its session was revoked.</summary>
public sealed record LinkStatus(string State, string? UsedAt, bool Revoked, LinkDevice? Device, string? Ip, string? Country);

/// <summary>What the link panel shows.</summary>
public abstract record LinkView
{
    public sealed record Loading : LinkView;
    public sealed record Showing(string QrUrl, DateTimeOffset RotateAt) : LinkView;
    public sealed record Done(LinkStatus Status, string? UsedAt) : LinkView;
    /// <summary>The code was taken down while nobody could see it.</summary>
    public sealed record Paused : LinkView;
    public sealed record Failed(ConnectError Error) : LinkView;
}

/// <summary>Short-lived login codes that sign another device in as the signed-in person.</summary>
public sealed class LinkCodeApi(LoginApi api)
{
    /// <summary>The admin web page the other device opens from the QR.</summary>
    public static string QrUrl(string adminWebBase, string locale, string code) =>
        $"{adminWebBase.TrimEnd('/')}/{locale}/link?code={Uri.EscapeDataString(code)}";

    public async Task<(string Code, DateTimeOffset RotateAt)> CreateAsync(CancellationToken ct)
    {
        var o = await ConnectErrors.CallAsync(api, HttpMethod.Post, "/devices/link", null, ct);
        return ((string?)o["code"] ?? throw new ConnectApiException(502, "bad_reply", null),
            DateTimeOffset.Parse((string)o["rotateAt"]!, System.Globalization.CultureInfo.InvariantCulture));
    }

    public async Task<LinkStatus> StatusAsync(string code, CancellationToken ct) =>
        ConnectErrors.Read<LinkStatus>(await ConnectErrors.CallAsync(api, HttpMethod.Get, "/devices/link/" + Uri.EscapeDataString(code), null, ct));

    public Task DeleteAsync(string code, CancellationToken ct) =>
        ConnectErrors.CallAsync(api, HttpMethod.Delete, "/devices/link/" + Uri.EscapeDataString(code), null, ct);

    public async Task<LinkStatus> RevokeAsync(string code, CancellationToken ct) =>
        ConnectErrors.Read<LinkStatus>(await ConnectErrors.CallAsync(api, HttpMethod.Post, "/devices/link/" + Uri.EscapeDataString(code) + "/revoke", null, ct));
}

/// <summary>
/// One showing of a rotating login QR: creates a code, swaps it for a new one when it runs out,
/// watches whether a device used it, takes it down while the window is hidden, and can revoke the
/// session a device got with it. The view calls <see cref="TickAsync"/> once a second.
/// </summary>
public sealed class LinkCodeSession(LinkCodeApi api, Func<string, string> qrUrlOf)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _code;
    private int _gen;

    public event Action? Changed;

    public LinkView View { get; private set; } = new LinkView.Loading();

    public async Task StartAsync(CancellationToken ct)
    {
        var gen = ++_gen;
        await _gate.WaitAsync(ct);
        try
        {
            await DropAsync();
            Set(new LinkView.Loading());
            await ShowNewAsync(gen, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Checks the shown code: used → Done; window hidden → Paused; ran out → a new code.</summary>
    public async Task TickAsync(bool hidden, CancellationToken ct)
    {
        if (View is not LinkView.Showing showing || !_gate.Wait(0)) return;
        var gen = _gen;
        try
        {
            if (_code is not { } code) return;
            if (hidden)
            {
                await DropAsync();
                Set(new LinkView.Paused());
                return;
            }
            var status = await api.StatusAsync(code, ct);
            if (gen != _gen) return;
            if (status.State == "used") { Set(new LinkView.Done(status, status.UsedAt)); return; }
            if (DateTimeOffset.UtcNow >= showing.RotateAt)
            {
                await DropAsync();
                await ShowNewAsync(gen, ct);
            }
        }
        catch (ConnectApiException e) { if (gen == _gen) Set(new LinkView.Failed(ConnectErrors.Of(e))); }
        finally { _gate.Release(); }
    }

    /// <summary>Takes the shown code down (the tab was left or the screen closed).</summary>
    public async Task CloseAsync()
    {
        ++_gen;
        await _gate.WaitAsync();
        try
        {
            if (View is LinkView.Showing) await DropAsync();
            _code = null;
            Set(new LinkView.Loading());
        }
        finally { _gate.Release(); }
    }

    /// <summary>Revokes the session the used code produced; throws <see cref="ConnectApiException"/>.</summary>
    public async Task RevokeSessionAsync(CancellationToken ct)
    {
        if (View is not LinkView.Done done || _code is not { } code) return;
        var status = await api.RevokeAsync(code, ct);
        Set(new LinkView.Done(status, status.UsedAt ?? done.UsedAt));
    }

    private async Task ShowNewAsync(int gen, CancellationToken ct)
    {
        try
        {
            var (code, rotateAt) = await api.CreateAsync(ct);
            if (gen != _gen) { await api.DeleteAsync(code, CancellationToken.None); return; }
            _code = code;
            Set(new LinkView.Showing(qrUrlOf(code), rotateAt));
        }
        catch (ConnectApiException e) { if (gen == _gen) Set(new LinkView.Failed(ConnectErrors.Of(e))); }
    }

    /// <summary>Deletes the unused code on the backend; a failure only leaves it to run out.</summary>
    private async Task DropAsync()
    {
        if (_code is not { } code || View is not LinkView.Showing) return;
        _code = null;
        try { await api.DeleteAsync(code, CancellationToken.None); }
        catch (ConnectApiException) { }
    }

    private void Set(LinkView view)
    {
        View = view;
        Changed?.Invoke();
    }
}
