using System.Security.Cryptography;

namespace BrareTec.Staff;

/// <summary>An employee of the account.</summary>
public sealed record StaffEmployee(string Sub, string Name, string? Email, string Role, bool IsActive, bool LoginEnabled,
    string? Color = null, string? Source = null)
{
    public string DisplayName => Name.Trim().Length > 0 ? Name.Trim() : Email ?? Sub;
    public string Initial => DisplayName.Length > 0 ? char.ToUpperInvariant(DisplayName[0]).ToString() : "?";
}

/// <summary>An account role: its tier (one of <see cref="StaffRoles.All"/>) and its names by language.</summary>
public sealed record StaffRole(string Id, string Tier, IReadOnlyDictionary<string, string> Names);

/// <summary>A planned shift (UTC ms) and its clock-in/out, if any.</summary>
public sealed record StaffShift(string Id, string Sub, long StartMs, long EndMs, long? ClockInMs, long? ClockOutMs);

/// <summary>Where a shift stands now.</summary>
public enum ShiftState { Upcoming, On, Off, Open, Missed }

/// <summary>A month of one employee: planned and worked minutes and shifts, and the flagged ones.</summary>
public sealed record StaffPlanFact(int PlannedMin, int ActualMin, int PlannedShifts, int WorkedShifts, int Late, int Missed, int Open);

public enum StaffFilter { All, OnShift, Blocked }

public enum StaffTab { List, Sheet }

public enum StaffErrorKind
{
    Generic, NoNetwork, OwnerOnly, WeakPassword, InvalidEmail, EmailAlreadyEmployee, EmailRegistered, Limit, CannotAddSelf,
    NoLogin, MailFailed,
}

public static class StaffErrors
{
    /// <summary>The kind of a staff function's error code ("network" when it was not reached).</summary>
    public static StaffErrorKind Kind(string code) => code switch
    {
        "network" => StaffErrorKind.NoNetwork,
        "owner_only" => StaffErrorKind.OwnerOnly,
        "weak_password" => StaffErrorKind.WeakPassword,
        "invalid_email" => StaffErrorKind.InvalidEmail,
        "email_already_employee" => StaffErrorKind.EmailAlreadyEmployee,
        "email_registered" => StaffErrorKind.EmailRegistered,
        "limit" => StaffErrorKind.Limit,
        "cannot_add_self" => StaffErrorKind.CannotAddSelf,
        "no_login" => StaffErrorKind.NoLogin,
        "mail_failed" => StaffErrorKind.MailFailed,
        _ => StaffErrorKind.Generic,
    };
}

/// <summary>A staff function's answer: the value, or the error code (and whether the e-mail's
/// existing account may be attached instead).</summary>
public abstract record StaffResult<T>
{
    public sealed record Ok(T Value) : StaffResult<T>;
    public sealed record Err(string Code, bool Attachable = false) : StaffResult<T>;
}

/// <summary>An invitation: sent to <see cref="SentTo"/>, or manual (no mail went out) with a temporary password.</summary>
public sealed record StaffInvite(bool IsManual, string TempPassword, string SentTo);

/// <summary>After blocking: the property the employee still holds.</summary>
public sealed record StaffUpdate(IReadOnlyList<string> UnreturnedProperty);

public static class StaffRoles
{
    public static readonly IReadOnlyList<string> All = ["manager", "waiter", "cook", "courier", "master"];
}

public static class StaffCredentials
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    /// <summary>A random 12-character password without look-alike characters.</summary>
    public static string GeneratePassword() => RandomNumberGenerator.GetString(Alphabet, 12);
}
