/*
 * Local stand-in for the product's backend: its sign-in service (owners sign up and sign in with
 * e-mail and password; no real identity provider), its object storage (buckets and keys with ETags,
 * presigned URLs) and its REST functions. Everything is kept as JSON and bytes in one data folder
 * (--data DIR or GARVORA_BACKEND_DATA; default: a folder under the temp dir) and every answer is
 * computed from what is stored there.
 *
 *   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
 */
using Backend;

var data = Arg(args, "--data") ?? Environment.GetEnvironmentVariable("GARVORA_BACKEND_DATA")
           ?? Path.Combine(Path.GetTempPath(), "garvora-backend");
var urls = Arg(args, "--urls") ?? "http://127.0.0.1:5080";
var app = BackendApp.Build(data, urls);
app.Run();

static string? Arg(string[] args, string name)
{
    var i = Array.IndexOf(args, name);
    return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
}
