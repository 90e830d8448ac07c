using BrareTec.Data;
using Garvora.Core.Staff;

namespace BrareTec.Codes;

/// <summary>Client codes (QR links to a location's menu), within the locations the staff member may see.</summary>
public sealed class ClientCodesRepository(BusinessEnv env, StaffScope scope)
{
    public BusinessEnv Env { get; } = env;
    public StaffScope Scope { get; } = scope;
}
