/*
 * Runs the guest chat end to end. A guest message is posted to the backend's public widget
 * endpoint. A GuestInbox over a GuestChatClient then opens that conversation, answers it and takes
 * it, and a second inbox reads the stored state back. The other two cases check the not-found path
 * and the pure snooze and view rules, which need no backend.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Chat.Guest;

namespace Business.Tests;

/// <summary>
/// xUnit runs the classes of this collection one after another and hands each the same
/// BackendFixture.
/// </summary>
[Collection("backend")]
public sealed class GuestChatTests(BackendFixture backend)
{
    [Fact]
    public async Task AReplyToAGuestIsStoredAndReadBackByTheInbox()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann");
        var sub = (await auth.Sessions.CurrentUserSubAsync())!;
        using var http = new HttpClient();
        // The widget post carries no auth header. The signed-up owner's sub in the path picks the
        // inbox it lands in, and the response carries the new conversation id.
        using var sent = await http.PostAsJsonAsync($"{backend.Address}/guest-chat/widget/{sub}/messages",
            new JsonObject { ["visitor"] = "Bob", ["channel"] = "telegram", ["text"] = "Table for two?" });
        var conversation = (string)(await sent.Content.ReadFromJsonAsync<JsonObject>())!["conversationId"]!;

        var inbox = new GuestInbox(new GuestChatClient(auth.Sessions), () => sub);
        await inbox.OpenAsync(conversation);
        Assert.Equal("Table for two?", Assert.Single(inbox.Messages).Text);
        // The padded text is read back trimmed. The note that follows is stored as a staff message
        // with Note set, but it does not become the listed LastText.
        Assert.True(await inbox.SendAsync("  Yes, at 8?  ", note: false));
        Assert.True(await inbox.SendAsync("VIP guest", note: true));
        // Taking the conversation makes the signed-in owner its assignee. That is what puts it in
        // the Mine view and fills AssigneeName.
        Assert.True(await inbox.TakeAsync());

        var again = new GuestInbox(new GuestChatClient(auth.Sessions), () => sub);
        again.SetView(GuestChatView.Mine);
        await again.OpenAsync(conversation);
        Assert.Equal(["Table for two?", "Yes, at 8?", "VIP guest"], again.Messages.Select(m => m.Text));
        Assert.Equal([GuestAuthor.Guest, GuestAuthor.Staff, GuestAuthor.Staff], again.Messages.Select(m => m.Author));
        Assert.True(again.Messages[2].Note);
        var listed = Assert.Single(again.Visible);
        Assert.Equal("Yes, at 8?", listed.LastText);
        Assert.Equal("Ann", listed.AssigneeName);
    }

    [Fact]
    public async Task AnUnknownConversationIsReportedNotFound()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var inbox = new GuestInbox(new GuestChatClient(auth.Sessions), () => "");
        await inbox.OpenAsync("missing");
        // Opening an unknown id sets Error to NotFound and selects nothing. With nothing selected,
        // SendAsync returns false instead of throwing.
        Assert.Equal(GuestInboxError.NotFound, inbox.Error);
        Assert.Null(inbox.Selected);
        Assert.False(await inbox.SendAsync("hello", note: false));
    }

    [Fact]
    public void ASnoozedConversationLeavesItsListUntilItsTimeComes()
    {
        var now = new DateTimeOffset(2026, 12, 14, 15, 30, 0, TimeSpan.FromHours(4)); // a Monday
        var c = new GuestConversation("c1", null, "widget", GuestConversationStatus.Open, null, null,
            GuestInbox.SnoozeUntil(GuestSnooze.Monday, now), "hi", now);

        // Snoozing until Monday from a Monday afternoon lands on the following Monday at 9:00,
        // seven days on. Tomorrow lands at 9:00 the next day. Both keep the offset of now.
        Assert.Equal(new DateTimeOffset(2026, 12, 21, 9, 0, 0, TimeSpan.FromHours(4)), c.SnoozedUntil);
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 9, 0, 0, TimeSpan.FromHours(4)), GuestInbox.SnoozeUntil(GuestSnooze.Tomorrow, now));
        // While the snooze runs, the conversation shows only under Snoozed. Eight days on, now is
        // past SnoozedUntil and it is back in Open.
        Assert.False(GuestInbox.InView(c, GuestChatView.Open, "me", now));
        Assert.True(GuestInbox.InView(c, GuestChatView.Snoozed, "me", now));
        Assert.True(GuestInbox.InView(c, GuestChatView.Open, "me", now.AddDays(8)));
        // A resolved conversation stays out of Snoozed even with a future snooze time. Clearing
        // SnoozedUntil does not by itself put it in Mine.
        Assert.False(GuestInbox.InView(c with { Status = GuestConversationStatus.Resolved }, GuestChatView.Snoozed, "me", now));
        Assert.False(GuestInbox.InView(c with { SnoozedUntil = null }, GuestChatView.Mine, "", now));
    }
}
