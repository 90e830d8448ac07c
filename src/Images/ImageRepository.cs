using BrareTec.Data;

namespace BrareTec.Images;

/// <summary>Uploaded images (dishes, locations), read and changed through the data layer.</summary>
public sealed class ImageRepository(BusinessEnv env)
{
    public BusinessEnv Env { get; } = env;
}
