using Garvora.Auth.Session;

namespace Garvora.Auth.Orders;

/// <summary>What the orders lists need from the session: whose orders, where they are kept, and
/// the token to read them with.</summary>
public sealed class SessionOrdersListAuth(SessionManager sessions)
{
    public SessionManager Sessions { get; } = sessions;

    /// <summary>The brand's data bucket (after reading the brand info).</summary>
    public async Task<string> DataBucketAsync(CancellationToken ct = default) =>
        (await Sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
}
