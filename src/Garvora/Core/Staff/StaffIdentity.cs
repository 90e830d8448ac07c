namespace Garvora.Core.Staff;

/// <summary>The signed-in person: sub, display name and role.</summary>
public sealed record StaffIdentity(string Sub, string Name, string Role);

/// <summary>Why a list of locations is empty.</summary>
public enum StaffLocationsEmpty
{
    /// <summary>It is not empty.</summary>
    None,
    /// <summary>A staff member with no location assigned.</summary>
    NonManager,
    /// <summary>The account has no locations yet.</summary>
    NoLocations,
    /// <summary>The list could not be read.</summary>
    ReadFailed,
}
