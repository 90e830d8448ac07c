using System.Text.Json.Nodes;

namespace Garvora.Core.Config;

/// <summary>Which backend circuit a brand's data lives in: the owner's storage directly, or the
/// account circuit reached through presigned documents.</summary>
public enum BrandCircuit
{
    AwsOwner,
    AccountCircuit,
}

/// <summary>The endpoints and buckets of the backend the app signed in to, as the backend's
/// brand info reports them.</summary>
public sealed record BrandInfo(
    string Domain,
    string ApiBase,
    string StorageBase,
    string WsUrl,
    string AdminWebBase,
    string DataBucket,
    string OrdersBucket,
    string OrdersPublicBase,
    string CodesHost,
    BrandCircuit Circuit)
{
    /// <summary>Until the backend answers: only the API base is known.</summary>
    public static BrandInfo Unknown(string apiBase) =>
        new(new Uri(apiBase).Host, apiBase, "", "", "", "", "", "", "", BrandCircuit.AwsOwner);

    public static BrandInfo Parse(JsonObject o) => new(
        (string?)o["domain"] ?? "", (string?)o["apiBase"] ?? "", (string?)o["storageBase"] ?? "",
        (string?)o["wsUrl"] ?? "", (string?)o["adminWebBase"] ?? "", (string?)o["dataBucket"] ?? "",
        (string?)o["ordersBucket"] ?? "", (string?)o["ordersPublicBase"] ?? "", (string?)o["codesHost"] ?? "",
        (string?)o["circuit"] == "account" ? BrandCircuit.AccountCircuit : BrandCircuit.AwsOwner);
}
