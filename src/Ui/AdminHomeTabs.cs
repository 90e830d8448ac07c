/*
 * Fixes the order of the admin home tabs and maps each tab to a lowercase id and to a test id
 * prefixed with "nav-". Both mappings throw for any value outside the seven listed tabs.
 */
namespace BrareTec.Ui;

/// Tab order and stable ids of the admin home tabs.
public static class AdminHomeTabs
{
    /// <summary>
    /// The array order is the tab order, and a new enum value needs an entry here as well as in
    /// both switches.
    /// </summary>
    public static readonly AdminHomeTab[] All =
    [
        AdminHomeTab.Menu,
        AdminHomeTab.Labels,
        AdminHomeTab.Codes,
        AdminHomeTab.Locations,
        AdminHomeTab.Orders,
        AdminHomeTab.Phone,
        AdminHomeTab.Account,
    ];

    public static string Id(this AdminHomeTab tab) => tab switch
    {
        AdminHomeTab.Menu => "menu",
        AdminHomeTab.Labels => "labels",
        AdminHomeTab.Codes => "codes",
        AdminHomeTab.Locations => "locations",
        AdminHomeTab.Orders => "orders",
        AdminHomeTab.Phone => "phone",
        AdminHomeTab.Account => "account",
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>
    /// Test ids are the plain ids with "nav-" in front, e.g. Codes gives "nav-codes".
    /// </summary>
    public static string TestId(this AdminHomeTab tab) => tab switch
    {
        AdminHomeTab.Menu => "nav-menu",
        AdminHomeTab.Labels => "nav-labels",
        AdminHomeTab.Codes => "nav-codes",
        AdminHomeTab.Locations => "nav-locations",
        AdminHomeTab.Orders => "nav-orders",
        AdminHomeTab.Phone => "nav-phone",
        AdminHomeTab.Account => "nav-account",
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };
}
