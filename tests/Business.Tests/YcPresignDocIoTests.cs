/*
 * Tests document I/O through presigned requests for a signed-up owner. Under the owner's own key,
 * a read of a missing document gives null, and a write with ifAbsent is refused once the document
 * exists. A write with an ETag that a later write has replaced is refused with a precondition
 * failure, and a delete makes the key read as missing again. A key under another owner's prefix is
 * refused with 403.
 */
using BrareTec.Session;
using BrareTec.Yc;

namespace Business.Tests;

[Collection("backend")]
public sealed class YcPresignDocIoTests(BackendFixture backend)
{
    [Fact]
    public async Task WritesReadsRefusesAStaleIfMatchAndDeletes()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        var io = new YcPresignDocIo(auth.Sessions, new HttpClient());
        var key = $"users/{owner}/docs/signals.json";

        // A missing document reads as null rather than throwing.
        Assert.Null(await io.ReadAsync(key));
        await io.WriteAsync(key, "{\"v\":1}", ifAbsent: true);
        // Once the document exists, an ifAbsent write is refused and the first body stays.
        await Assert.ThrowsAsync<YcPreconditionFailedException>(() => io.WriteAsync(key, "{\"v\":0}", ifAbsent: true));
        var first = await io.ReadAsync(key);
        Assert.Equal("{\"v\":1}", first?.Body);

        await io.WriteAsync(key, "{\"v\":2}", ifMatch: first!.ETag);
        // The write of v2 replaced the ETag, so the old one no longer matches and v3 is refused.
        await Assert.ThrowsAsync<YcPreconditionFailedException>(() => io.WriteAsync(key, "{\"v\":3}", ifMatch: first.ETag));
        Assert.Equal("{\"v\":2}", (await io.ReadAsync(key))?.Body);

        await io.DeleteAsync(key);
        Assert.Null(await io.ReadAsync(key));
    }

    [Fact]
    public async Task AnotherOwnersKeyIsRefused()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var io = new YcPresignDocIo(auth.Sessions, new HttpClient());

        // A key outside this owner's users/{owner} prefix is refused with 403 Forbidden.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => io.ReadAsync("users/someone-else/docs/a.json"));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, e.StatusCode);
    }
}
