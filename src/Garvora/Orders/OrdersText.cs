namespace Garvora.Orders;

/// <summary>The orders texts, read through the app's string table.</summary>
public sealed class OrdersText(Func<string, string> text)
{
    public string this[string key] => text(key);
    public string CallReasonBill => text(nameof(CallReasonBill));
    public string CallReasonWater => text(nameof(CallReasonWater));
    public string CallReasonMenuHelp => text(nameof(CallReasonMenuHelp));
    public string CallReasonOther => text(nameof(CallReasonOther));
}
