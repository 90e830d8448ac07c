namespace Garvora.Auth.Aws;

/// <summary>Whether the storage takes this person's writes.</summary>
public enum WriterTrust
{
    Trusted,
    /// <summary>The storage refused a write under this person's token.</summary>
    StorageDenied,
}
