using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Config;

namespace Garvora.Auth.Account;

/// <summary>What the account backend says about the signed-in owner's company.</summary>
public abstract record BootstrapReply
{
    /// <summary>The company exists: the owner and the company's name and business type.</summary>
    public sealed record Completed(string OwnerId, string CompanyName, string? BusinessType) : BootstrapReply;

    /// <summary>Not done yet: the step the owner is at.</summary>
    public sealed record Pending(OwnerSignupStep Step) : BootstrapReply;

    public static BootstrapReply Parse(JsonObject o) => (string?)o["step"] switch
    {
        "completed" => new Completed((string?)o["ownerId"] ?? "", (string?)o["companyName"] ?? "", (string?)o["businessType"]),
        "activation" => new Pending(OwnerSignupStep.Activation),
        "verification" => new Pending(OwnerSignupStep.Verification),
        "billing" => new Pending(OwnerSignupStep.Billing),
        "no_company" => new Pending(OwnerSignupStep.NoCompany),
        _ => new Pending(OwnerSignupStep.CreateOwner),
    };
}

/// <summary>Where an owner's company setup stands.</summary>
public enum OwnerSignupStep
{
    CreateOwner,
    Activation,
    Verification,
    Billing,
    /// <summary>Signed in, and the account has no company yet: the owner creates it from the form.</summary>
    NoCompany,
    Completed,
}

/// <summary>The free plan: its code and its limits by key (locations, dishes…).</summary>
public sealed record FreePlanInfo(string Code, IReadOnlyDictionary<string, int> Limits);

/// <summary>What the sign-up offers before anyone signs in.</summary>
public sealed record SignupOptions(FreePlanInfo? FreePlan);

/// <summary>
/// An owner's company setup after sign-in: asks the account backend where the owner stands
/// (<see cref="CheckAfterSignInAsync"/>) and creates the company from the form
/// (<see cref="ContinueAsync"/>). <see cref="Result"/> is set once the company exists.
/// </summary>
public sealed class OwnerSignupFlow(SessionManager sessions, string app, string channel)
{
    public string App { get; } = app;
    public string Channel { get; } = channel;
    public string AppVersion { get; set; } = "";
    public string Language { get; set; } = "en";

    /// <summary>The company form's fields.</summary>
    public string CompanyName { get; set; } = "";
    public string BusinessType { get; set; } = "restaurant";

    public OwnerSignupStep Step { get; private set; } = OwnerSignupStep.CreateOwner;
    public BootstrapReply.Completed? Result { get; private set; }
    /// <summary>The last failure's text, for the form.</summary>
    public string? Error { get; private set; }

    public event Action? Changed;

    public async Task<SignupOptions?> LoadOptionsAsync(BrandInfo brand, CancellationToken ct = default)
    {
        var o = await sessions.Http.GetFromJsonAsync<JsonObject>(brand.ApiBase.TrimEnd('/') + "/account/signup-options", ct)
            .ConfigureAwait(false);
        if (o?["freePlan"] is not JsonObject free) return o is null ? null : new SignupOptions(null);
        var limits = (free["limits"] as JsonObject ?? []).ToDictionary(p => p.Key, p => (int?)p.Value ?? 0);
        return new SignupOptions(new FreePlanInfo((string?)free["code"] ?? "free", limits));
    }

    /// <summary>Asks where the owner stands; sets <see cref="Step"/> and, when done, <see cref="Result"/>.</summary>
    public async Task<BootstrapReply> CheckAfterSignInAsync(CancellationToken ct = default) =>
        Apply(await SendAsync(HttpMethod.Get, null, ct).ConfigureAwait(false));

    /// <summary>Moves the setup on from its step: at <see cref="OwnerSignupStep.CreateOwner"/> or
    /// <see cref="OwnerSignupStep.NoCompany"/> it creates the company from the form; at any other step it asks again.</summary>
    public async Task ContinueAsync(CancellationToken ct = default)
    {
        Error = null;
        try
        {
            if (Step is not (OwnerSignupStep.CreateOwner or OwnerSignupStep.NoCompany) || string.IsNullOrWhiteSpace(CompanyName))
            {
                await CheckAfterSignInAsync(ct).ConfigureAwait(false);
                return;
            }
            Apply(await SendAsync(HttpMethod.Post, new JsonObject
            {
                ["companyName"] = CompanyName.Trim(), ["businessType"] = BusinessType, ["language"] = Language,
                ["channel"] = Channel, ["app"] = App, ["appVersion"] = AppVersion,
            }, ct).ConfigureAwait(false));
        }
        catch (HttpRequestException e)
        {
            Error = e.Message;
            Changed?.Invoke();
        }
    }

    private BootstrapReply Apply(BootstrapReply reply)
    {
        if (reply is BootstrapReply.Completed done) { Result = done; Step = OwnerSignupStep.Completed; }
        else if (reply is BootstrapReply.Pending p) Step = p.Step;
        Changed?.Invoke();
        return reply;
    }

    private async Task<BootstrapReply> SendAsync(HttpMethod method, JsonObject? body, CancellationToken ct)
    {
        var token = await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new HttpRequestException("not signed in", null, System.Net.HttpStatusCode.Unauthorized);
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(method, brand.ApiBase.TrimEnd('/') + "/account/bootstrap");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) req.Content = JsonContent.Create(body);
        using var r = await sessions.Http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized) sessions.ReportRefused();
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"account bootstrap → {(int)r.StatusCode}", null, r.StatusCode);
        return BootstrapReply.Parse(await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false) ?? []);
    }
}
