using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Mail.UI.Core;

/// <summary>A mailbox of the venue. A locked box has a password this device does not hold yet;
/// its messages are asked with <see cref="MailCore.UnlockAsync"/> first.</summary>
public sealed record MailBox(string Id, string Address, string Name, int Unread, bool Locked);

/// <summary>A message; in a list <see cref="Text"/> holds only its first lines.</summary>
public sealed record MailMessage(string Id, string From, string To, string Subject, string Text, DateTimeOffset At, bool Read, bool Sent);

/// <summary>
/// The mail section without its views: the owner's mailboxes and their unread counts (the summary),
/// messages, reading, replying, the mailbox passwords kept on this device, this device's
/// notification choice, and what a push shows. Runs on any thread; <see cref="SummaryChanged"/> is
/// raised on the thread that finished the refresh.
/// </summary>
public sealed class MailCore(MailSectionConfig config)
{
    private IReadOnlyList<MailBox> _boxes = [];
    private MailDeviceNotify? _notify;

    public MailSectionConfig Config => config;
    public IReadOnlyList<MailBox> Boxes => _boxes;
    public bool HasMailboxes => _boxes.Count > 0;
    public int Unread => _boxes.Sum(b => b.Unread);

    /// <summary>The mailboxes or their unread counts changed.</summary>
    public event Action? SummaryChanged;

    /// <summary>Reads the mailboxes again; a failure keeps the last summary.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var list = await SendAsync(HttpMethod.Get, "/mail/boxes", null, null, ct).ConfigureAwait(false);
            var saved = Passwords();
            var boxes = list.AsArray().Select(b => new MailBox((string)b!["id"]!, (string?)b["address"] ?? "",
                (string?)b["name"] ?? "", (int?)b["unread"] ?? 0,
                (bool?)b["protected"] == true && !saved.ContainsKey((string)b["id"]!))).ToList();
            if (boxes.SequenceEqual(_boxes)) return;
            _boxes = boxes;
            SummaryChanged?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException)
        {
            config.Log?.Warn("mail", "mailboxes not read", e);
        }
    }

    /// <summary>The box's messages, newest first.</summary>
    public async Task<IReadOnlyList<MailMessage>> MessagesAsync(string box, CancellationToken ct = default) =>
        (await SendAsync(HttpMethod.Get, $"/mail/boxes/{Uri.EscapeDataString(box)}/messages", box, null, ct).ConfigureAwait(false))
        .AsArray().Select(m => Message(m!, "preview")).ToList();

    /// <summary>The whole message; an unread one is marked read (and the summary refreshed).</summary>
    public async Task<MailMessage> ReadAsync(string box, string id, CancellationToken ct = default)
    {
        var path = $"/mail/boxes/{Uri.EscapeDataString(box)}/messages/{Uri.EscapeDataString(id)}";
        var msg = Message(await SendAsync(HttpMethod.Get, path, box, null, ct).ConfigureAwait(false), "text");
        if (msg.Read) return msg;
        await SendAsync(HttpMethod.Post, path + "/read", box, null, ct).ConfigureAwait(false);
        await RefreshAsync(ct).ConfigureAwait(false);
        return msg with { Read = true };
    }

    /// <summary>Sends a reply to message <paramref name="id"/>; returns the stored reply.</summary>
    public async Task<MailMessage> ReplyAsync(string box, string id, string text, CancellationToken ct = default) =>
        Message(await SendAsync(HttpMethod.Post, $"/mail/boxes/{Uri.EscapeDataString(box)}/messages/{Uri.EscapeDataString(id)}/reply",
            box, new JsonObject { ["text"] = text }, ct).ConfigureAwait(false), "text");

    /// <summary>Tries a password on a locked box; a password the box takes is kept on this device.</summary>
    public async Task<bool> UnlockAsync(string box, string password, CancellationToken ct = default)
    {
        try
        {
            await SendAsync(HttpMethod.Get, $"/mail/boxes/{Uri.EscapeDataString(box)}/messages", box, null, ct, password).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Forbidden) { return false; }
        var saved = Passwords();
        saved[box] = password;
        config.Secrets.Write(SecretName(), saved.ToJsonString());
        await RefreshAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Whether mailbox passwords of this owner are kept on this device.</summary>
    public bool HasSavedPasswords => Passwords().Count > 0;

    /// <summary>Forgets the kept mailbox passwords and the summary (sign-out).</summary>
    public void SignOut()
    {
        config.Secrets.Delete(SecretName());
        if (_boxes.Count == 0) return;
        _boxes = [];
        SummaryChanged?.Invoke();
    }

    /// <summary>Whether this device shows new mail; kept in the app's folder.</summary>
    public MailDeviceNotify Notify
    {
        get => _notify ??= ReadNotify() ?? config.NotifyThisDeviceDefault;
        set
        {
            _notify = value;
            File.WriteAllText(NotifyFile, JsonSerializer.Serialize(value));
        }
    }

    /// <summary>The notification for a push, or null when this device does not show mail.</summary>
    public MailToast? Toast(MailPushEvent e)
    {
        if (!Notify.Enabled) return null;
        var box = _boxes.FirstOrDefault(b => b.Id == e.Box);
        return new MailToast(MailPushModel.LaunchData(e), e.From ?? box?.Address ?? CommonStrings.NewMail,
            e.Subject ?? box?.Name, MailPushModel.CollapseKey(e));
    }

    private string NotifyFile => Path.Combine(config.Layout.Root, $"{config.App}-mail-device.json");

    private MailDeviceNotify? ReadNotify()
    {
        try { return File.Exists(NotifyFile) ? JsonSerializer.Deserialize<MailDeviceNotify>(File.ReadAllText(NotifyFile)) : null; }
        catch (JsonException) { return null; }
    }

    private string SecretName() => "mail-boxes-" + (config.OwnerId() ?? "");

    private JsonObject Passwords()
    {
        try { return config.Secrets.Read(SecretName()) is { } s ? JsonNode.Parse(s) as JsonObject ?? [] : []; }
        catch (JsonException) { return []; }
    }

    private static MailMessage Message(JsonNode m, string textField) => new(
        (string)m["id"]!, (string?)m["from"] ?? "", (string?)m["to"] ?? "", (string?)m["subject"] ?? "",
        (string?)m[textField] ?? "", DateTimeOffset.FromUnixTimeMilliseconds((long?)m["at"] ?? 0),
        (bool?)m["read"] ?? false, (bool?)m["sent"] ?? false);

    /// <summary>One mail route under the id token, with the box's kept password; failures throw.</summary>
    private async Task<JsonNode> SendAsync(HttpMethod method, string path, string? box, JsonObject? body,
        CancellationToken ct, string? password = null)
    {
        var sessions = config.Sessions;
        var token = await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new HttpRequestException("not signed in", null, HttpStatusCode.Unauthorized);
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(method, brand.ApiBase.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (box is not null && (password ?? (string?)Passwords()[box]) is { } pw) req.Headers.Add("X-Mail-Password", pw);
        if (body is not null) req.Content = JsonContent.Create(body);
        using var r = await sessions.Http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.Unauthorized) sessions.ReportRefused();
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"mail {method} {path} → {(int)r.StatusCode}", null, r.StatusCode);
        return r.StatusCode == HttpStatusCode.NoContent ? new JsonObject()
            : await r.Content.ReadFromJsonAsync<JsonNode>(ct).ConfigureAwait(false) ?? new JsonObject();
    }
}
