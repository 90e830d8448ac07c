/*
 * Provides a fixed catalog of payment providers, each with the credential fields needed to
 * configure it. ForCountry narrows the catalog to one country code, and ById looks up a provider
 * by its identifier. Providers with no country list are offered for every country. Stripe, Bank of
 * Georgia and TBC are marked Live and define their own fields. Every other provider is built by
 * PlannedKeySecret, which marks it not live and gives it the same two-field key and secret shape.
 */
namespace BrareTec.Screens.Locations;

/// <summary>
/// Optional defaults to false, so a field is required unless it is flagged otherwise.
/// </summary>
public sealed record PaymentCredField(string Key, string Label, bool Secret, bool Optional = false);

/// <summary>
/// A null Countries list means the provider is available everywhere. Otherwise the uppercase codes
/// are matched exactly by ForCountry.
/// </summary>
public sealed record PaymentProvider(
    string Id, string Name, IReadOnlyList<string>? Countries, bool Live,
    IReadOnlyList<PaymentCredField> Fields);

public static class PaymentProviders
{
    /// <summary>
    /// ById returns the first match, so each Id should appear only once in this list.
    /// </summary>
    public static readonly IReadOnlyList<PaymentProvider> All = new[]
    {
        new PaymentProvider("stripe", "Stripe", null, Live: true, new[]
        {
            new PaymentCredField("secretKey",      "Secret key (sk_live_… / sk_test_…)",      Secret: true),
            new PaymentCredField("webhookSecret",  "Webhook signing secret (whsec_…)",        Secret: true,  Optional: true),
            new PaymentCredField("publishableKey", "Publishable key (pk_…)",                  Secret: false, Optional: true),
        }),
        new PaymentProvider("bog", "Bank of Georgia (iPay)", new[] { "GE" }, Live: true, new[]
        {
            new PaymentCredField("clientId",     "Client ID",     Secret: false),
            new PaymentCredField("clientSecret", "Client secret", Secret: true),
        }),
        new PaymentProvider("tbc", "TBC Bank (E-commerce)", new[] { "GE" }, Live: true, new[]
        {
            new PaymentCredField("apiKey",       "API key (apikey)", Secret: false),
            new PaymentCredField("clientId",     "Client ID",        Secret: false),
            new PaymentCredField("clientSecret", "Client secret",    Secret: true),
        }),
        PlannedKeySecret("paypal",       "PayPal"),
        PlannedKeySecret("adyen",        "Adyen"),
        PlannedKeySecret("checkoutcom",  "Checkout.com"),
        PlannedKeySecret("braintree",    "Braintree"),
        PlannedKeySecret("mollie",       "Mollie",        "NL", "BE", "DE", "FR", "AT", "GB", "IT", "ES", "PT"),
        PlannedKeySecret("square",       "Square",        "US", "CA", "GB", "AU", "JP", "IE", "FR", "ES"),
        PlannedKeySecret("klarna",       "Klarna",        "SE", "NO", "FI", "DK", "DE", "AT", "NL", "GB", "US"),
        PlannedKeySecret("payze",        "Payze",         "GE"),
        PlannedKeySecret("flitt",        "Flitt",         "GE", "UA"),
        PlannedKeySecret("tranzzo",      "Tranzzo",       "GE", "UA"),
        PlannedKeySecret("iyzico",       "iyzico",        "TR"),
        PlannedKeySecret("paytr",        "PayTR",         "TR"),
        PlannedKeySecret("param",        "Param",         "TR"),
        PlannedKeySecret("yookassa",     "ЮKassa",        "RU"),
        PlannedKeySecret("cloudpayments","CloudPayments", "RU"),
        PlannedKeySecret("tinkoff",      "Т-Банк (Tinkoff)", "RU"),
        PlannedKeySecret("liqpay",       "LiqPay",        "UA"),
        PlannedKeySecret("fondy",        "Fondy",         "UA"),
        PlannedKeySecret("monobank",     "monobank acquiring", "UA"),
        PlannedKeySecret("przelewy24",   "Przelewy24",    "PL"),
        PlannedKeySecret("mobilepay",    "MobilePay",     "DK", "FI"),
        PlannedKeySecret("vipps",        "Vipps",         "NO"),
        PlannedKeySecret("swish",        "Swish",         "SE"),
        PlannedKeySecret("twint",        "TWINT",         "CH"),
        PlannedKeySecret("mercadopago",  "Mercado Pago",  "AR", "BR", "MX", "CL", "CO", "PE", "UY"),
        PlannedKeySecret("conekta",      "Conekta",       "MX"),
    };

    public static IReadOnlyList<PaymentProvider> ForCountry(string? country)
    {
        // A null or blank country returns the whole catalog unfiltered. Otherwise a new list holds
        // the global providers plus those that list the code, kept in catalog order. For example,
        // " ge " becomes "GE", which yields stripe, bog, tbc, paypal, adyen, checkoutcom,
        // braintree, payze, flitt and tranzzo.
        var c = (country ?? "").Trim().ToUpperInvariant();
        return c.Length == 0 ? All : All.Where(p => p.Countries is null || p.Countries.Contains(c)).ToList();
    }

    /// <summary>
    /// The match is exact and case-sensitive, and an unknown id returns null.
    /// </summary>
    public static PaymentProvider? ById(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Calling it with no country codes stores a null Countries list, so a provider such as PayPal
    /// is offered in every country.
    /// </summary>
    private static PaymentProvider PlannedKeySecret(string id, string name, params string[] countries) =>
        new(id, name, countries.Length == 0 ? null : countries, Live: false, KeySecret());

    /// <summary>
    /// A new array is built on each call, so no two planned providers share a field list instance.
    /// </summary>
    private static IReadOnlyList<PaymentCredField> KeySecret() => new[]
    {
        new PaymentCredField("apiKey",    "API key / Merchant ID", Secret: false),
        new PaymentCredField("secretKey", "Secret key",            Secret: true),
    };
}
