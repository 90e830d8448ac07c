/*
 * Four editor actions; None is zero, so it is the enum's default value.
 */
namespace BrareTec.Screens.Locations;

public enum LocationEditorAction
{
    None,
    Save,
    Archive,
    Restore
}
