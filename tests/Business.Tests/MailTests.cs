/*
 * Covers the mail section core. Push data becomes a toast and a launch target, and a mailbox
 * created through the backend is unlocked with its password, read and answered. Each MailCore is
 * built from the auth's sessions and layout, with secrets kept under that layout, so two cores on
 * one layout share saved mailbox passwords.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Mail.UI.Core;

namespace Business.Tests;

[Collection("backend")]
public sealed class MailTests(BackendFixture backend)
{
    /// <summary>
    /// OwnerId is fixed, and device notifications start enabled without sound. One test switches
    /// them off through Notify.
    /// </summary>
    private static MailCore Core(AuthServices auth) => new(new MailSectionConfig
    {
        Sessions = auth.Sessions,
        Layout = auth.Layout,
        Secrets = BackendFixture.Secrets(auth.Layout),
        App = "business",
        OwnerId = () => "owner-1",
        NotifyThisDeviceDefault = MailDeviceNotify.Default(sound: false),
    });

    [Fact]
    public void AMailPushLeadsToItsMessageAndAToastUnlessThisDeviceIsOff()
    {
        var data = new Dictionary<string, string> { ["type"] = "mail", ["box"] = "b1", ["msg"] = "m7", ["from"] = "guest@example.test", ["subject"] = "Table for two" };
        // Parse accepts only data whose type is mail; order data returns null.
        var mail = MailPushModel.Parse(data)!;
        var core = Core(backend.NewAuth());

        var toast = core.Toast(mail)!;
        // The collapse key groups toasts by mailbox, and the launch data maps back to the box and
        // message ids.
        Assert.Equal(("guest@example.test", "Table for two", "mail:b1"), (toast.Title, toast.Body, toast.CollapseKey));
        Assert.Equal(new MailPushTarget("b1", "m7"), MailPushModel.TargetOf(toast.LaunchData));
        Assert.Null(MailPushModel.Parse(new Dictionary<string, string> { ["type"] = "order", ["box"] = "b1" }));

        // The with expression copies the settings with notifications off, and Toast then returns
        // null.
        core.Notify = core.Notify with { Enabled = false };
        Assert.Null(core.Toast(mail));
    }

    [Fact]
    public async Task TheOwnersMailboxOpensWithItsPasswordAndAReplyIsStored()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var address = $"hello-{Guid.NewGuid():N}@venue.test";
        using var http = new HttpClient();
        using var create = new HttpRequestMessage(HttpMethod.Post, backend.Address + "/mail/boxes")
        {
            Content = JsonContent.Create(new JsonObject { ["address"] = address, ["name"] = "Hello", ["password"] = "box-pw" }),
        };
        // The mailbox is created as the signed-up owner, with the ID token as bearer. The inbound
        // mail post carries no token.
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.Sessions.CurrentIdTokenAsync());
        (await http.SendAsync(create)).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync(backend.Address + "/mail/inbound",
            new JsonObject { ["to"] = address, ["from"] = "guest@example.test", ["subject"] = "Booking", ["text"] = "Can we come at 8?" })).EnsureSuccessStatusCode();
        var core = Core(auth);

        await core.RefreshAsync();
        var box = Assert.Single(core.Boxes);
        // A new mailbox starts locked, and a wrong password makes UnlockAsync return false.
        Assert.True(box.Locked);
        Assert.False(await core.UnlockAsync(box.Id, "wrong"));
        Assert.True(await core.UnlockAsync(box.Id, "box-pw"));
        // After unlocking, the unread count is 1 for the inbound message. Reading that message
        // brings it to 0.
        Assert.Equal(1, core.Unread);

        var message = Assert.Single(await core.MessagesAsync(box.Id));
        Assert.Equal("Can we come at 8?", (await core.ReadAsync(box.Id, message.Id)).Text);
        Assert.Equal(0, core.Unread);
        await core.ReplyAsync(box.Id, message.Id, "Yes, see you at 8.");

        // A fresh section on the same device reads the stored reply with the kept password.
        var reply = (await Core(auth).MessagesAsync(box.Id))[0];
        // The stored reply is the first message listed. Its subject gets a Re: prefix, it is
        // addressed to the guest's sender address, and it is marked sent.
        Assert.Equal(("Re: Booking", "guest@example.test", true), (reply.Subject, reply.To, reply.Sent));
        Assert.True(core.HasSavedPasswords);
        // SignOut clears the saved mailbox passwords.
        core.SignOut();
        Assert.False(core.HasSavedPasswords);
    }
}
