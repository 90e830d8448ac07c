/*
 * Seven admin home tabs; Menu is zero, so an unset tab reads as Menu.
 */
namespace BrareTec.Ui;

public enum AdminHomeTab
{
    Menu,
    Labels,
    Codes,
    Locations,
    Orders,
    Phone,
    Account
}
