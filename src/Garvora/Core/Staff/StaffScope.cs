using Garvora.Auth.Session;

namespace Garvora.Core.Staff;

/// <summary>Whose data the signed-in person works on and in what role (owner or staff), read from
/// the session's claims.</summary>
public sealed class StaffScope(SessionManager sessions)
{
    public SessionManager Sessions { get; } = sessions;

    public async Task<bool> IsOwnerAsync(CancellationToken ct = default) =>
        await Sessions.CurrentRoleAsync(ct).ConfigureAwait(false) == "owner";
}
