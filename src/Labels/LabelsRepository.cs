using BrareTec.Data;

namespace BrareTec.Labels;

/// <summary>The labels catalogue, read and changed through the data layer.</summary>
public sealed class LabelsRepository(BusinessEnv env)
{
    public BusinessEnv Env { get; } = env;
}
