using System.Globalization;
using Garvora.UI.Localization;

namespace BrareTec.Orders;

/// <summary>The texts of the orders data layer (pause, history, phone search, settings, couriers):
/// one table, <c>OrdersTexts.resx</c>, keys prefixed by their text class.</summary>
public static class OrdersTexts
{
    public static readonly GarvoraStringTable Table = new(typeof(OrdersTexts).Assembly, "BrareTec.Orders.OrdersTexts", "business-orders-texts");

    /// <summary>The template with each {name} replaced by its value; unknown names stay.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) =>
        values.Aggregate(template, (t, v) => t.Replace("{" + v.Name + "}", Convert.ToString(v.Value, CultureInfo.CurrentCulture)));
}
