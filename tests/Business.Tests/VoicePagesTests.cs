using BrareTec.Voice;

namespace Business.Tests;

public sealed class VoicePagesTests
{
    [Fact]
    public void TabsAndRoutesMapToTheSectionPagesVoiceOpens()
    {
        Assert.Equal("calls", AdminVoicePages.ForTab("phone"));
        Assert.Equal("locations", AdminVoicePages.ForTab("locations"));
        Assert.Null(AdminVoicePages.ForTab("nowhere"));
        // The home shell has no page of its own: the home tab's page stands.
        Assert.Equal((null, null), AdminVoicePages.ForRoute("home"));
        Assert.Equal(("tasks", null), AdminVoicePages.ForRoute("shift-tasks"));
        Assert.Equal(("mail", "settings"), AdminVoicePages.ForRoute("mail-settings"));
    }
}
