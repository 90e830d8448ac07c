using BrareTec.Common;

namespace BrareTec;

/// <summary>Entry options.</summary>
public sealed record BusinessOptions(AdminMode? ModeOverride, bool SignOutFirst, string? Tab);
