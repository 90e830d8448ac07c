using BrareTec.Data;

namespace BrareTec.Menu;

/// <summary>The menu (categories and dishes per language), read and changed through the data layer.</summary>
public sealed class MenuRepository(BusinessEnv env)
{
    public BusinessEnv Env { get; } = env;
}
