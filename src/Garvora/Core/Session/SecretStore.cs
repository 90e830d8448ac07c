namespace Garvora.Core.Session;

/// <summary>Small named secrets kept between runs (a refresh token, a mailbox password).</summary>
public interface ISecretStore
{
    string? Read(string name);
    void Write(string name, string value);
    void Delete(string name);
}

/// <summary>Secrets as files in one folder; <see cref="Protect"/>/<see cref="Unprotect"/> let a
/// platform store encrypt them (DPAPI on Windows).</summary>
public class FileSecretStore(string directory) : ISecretStore
{
    public string Directory { get; } = directory;

    protected virtual byte[] Protect(byte[] plain) => plain;
    protected virtual byte[] Unprotect(byte[] stored) => stored;

    private string PathOf(string name) => Path.Combine(Directory, Uri.EscapeDataString(name) + ".secret");

    public string? Read(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return null;
        try { return System.Text.Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path))); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    public void Write(string name, string value)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var tmp = PathOf(name) + ".tmp";
        File.WriteAllBytes(tmp, Protect(System.Text.Encoding.UTF8.GetBytes(value)));
        File.Move(tmp, PathOf(name), true);
    }

    public void Delete(string name) => File.Delete(PathOf(name));
}
