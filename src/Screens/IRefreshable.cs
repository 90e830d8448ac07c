/*
 * A screen that can be asked to refresh itself.
 */
namespace BrareTec.Screens;

public interface IRefreshable
{
    void Refresh();
}
