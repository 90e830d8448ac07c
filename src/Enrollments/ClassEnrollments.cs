namespace BrareTec.Enrollments;

/// <summary>What a class-seat notification opens: the class session, and the seat and location if known.</summary>
public sealed record EnrollmentTarget(string SessionId, string? SeatId, string? LocationId);

public static partial class ClassEnrollments
{
    /// <summary>The target of a class-seat payload ("class_seat:…" with a "sessionId"); null for any other.</summary>
    public static EnrollmentTarget? Target(IReadOnlyDictionary<string, string> data) =>
        data.GetValueOrDefault("type")?.StartsWith("class_seat", StringComparison.Ordinal) == true
        && data.GetValueOrDefault("sessionId") is { Length: > 0 } session
            ? new EnrollmentTarget(session, NonEmpty(data.GetValueOrDefault("seatId")), NonEmpty(data.GetValueOrDefault("locationId")))
            : null;

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
