using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.Account;

/// <summary>The account as the account function reports it.</summary>
public sealed record AccountInfo
{
    public string? Name { get; init; }
    public string? Email { get; init; }
    public string? Role { get; init; }
    public string? CompanyName { get; init; }
    public string? BusinessType { get; init; }
    public string? CurrentPlan { get; init; }
    public IReadOnlyList<string> EnabledLanguages { get; init; } = [];
    public string? DefaultCurrency { get; init; }
    public string? DefaultCountry { get; init; }
    public bool DishesAreProducts { get; init; }
    /// <summary>Balance by currency.</summary>
    public IReadOnlyDictionary<string, decimal> Balance { get; init; } = new Dictionary<string, decimal>();
    public IReadOnlyList<Tariff> Plans { get; init; } = [];
}

/// <summary>Reads the account and asks for subscription links.</summary>
public sealed class AccountRepository(BusinessEnv env)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Calls back with the last account read (if any), then with the one read now; a
    /// failed read throws when there is nothing to show.</summary>
    public async Task LoadAsync(Action<Snapshot<AccountInfo>> onSnap, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        Exception? failed = null;
        await env.Cache.LoadAsync<AccountInfo?>("account/" + owner, async c =>
        {
            try { return JsonSerializer.Deserialize<AccountInfo>(await env.ApiOkAsync(HttpMethod.Get, "/account", null, c).ConfigureAwait(false), Web); }
            catch (Exception e) { failed = e; throw; }
        }, null, snap =>
        {
            if (snap.Value is { Plans.Count: > 0 } withPlans) Tariffs.Plans = withPlans.Plans;
            if (snap.Value is { } v) onSnap(new Snapshot<AccountInfo>(v, snap.Source, snap.Failure));
            else if (failed is null) failed = new HttpRequestException("account: empty reply");
        }, ct).ConfigureAwait(false);
        if (failed is not null) throw failed;
    }

    /// <summary>The payment page for a plan (null: top up the balance).</summary>
    public async Task<string> SubscriptionUrlAsync(string locale, string? planId, CancellationToken ct)
    {
        var body = await env.ApiOkAsync(HttpMethod.Post, "/account/subscription-url",
            new JsonObject { ["locale"] = locale, ["planId"] = planId }, ct).ConfigureAwait(false);
        return (string?)JsonNode.Parse(body)?["url"] ?? throw new HttpRequestException("subscription-url: reply without url");
    }
}
