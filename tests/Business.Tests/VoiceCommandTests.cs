/*
 * Tests spoken admin commands: a VoiceSession for a freshly signed-up owner sends text through the
 * backend and acts on a recording host. The host supplies the menu (one category, two dishes), the
 * open editor and the locale, and each mutation it receives is logged as a short string. The tests
 * compare that log, so both the call made and its order are checked, including the editor refresh
 * that follows a change.
 */
using System.Text.Json.Nodes;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Voice;
using Garvora.Voice;

namespace Business.Tests;

[Collection("backend")]
public sealed class VoiceCommandTests(BackendFixture backend)
{
    /// <summary>
    /// Signs up a new owner, then builds the session with a context and a handler over the same
    /// host, so what the backend decides lands in that host's log.
    /// </summary>
    private async Task<(VoiceSession, TestHost)> StartAsync()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var host = new TestHost();
        return (new VoiceSession(new AdminVoiceContext(host), new AdminVoiceHandler(host), auth.Sessions, new HttpClient(), NullLog.Instance), host);
    }

    [Fact]
    public async Task ASpokenPriceGoesThroughTheBackendToTheDishItNames()
    {
        var (voice, host) = await StartAsync();

        // "borscht" has to be matched against the host's menu to reach dish d1 in category c1.
        var reply = await voice.SubmitAsync("Set the price of borscht to 420");

        Assert.Equal(VoiceOutcome.Done, reply?.Outcome);
        // The price change comes first, then the editors are refreshed for the changed dish.
        Assert.Equal(["price c1 d1 420", "editors dish d1"], host.Calls);
    }

    [Fact]
    public async Task DeleteWithoutANameActsOnTheDishOpenInTheEditor()
    {
        var (voice, host) = await StartAsync();
        // An open dish editor gives "this" something to refer to.
        host.OpenEntity = new VoiceOpenEntity { Kind = "dish", Id = "d2" };

        await voice.SubmitAsync("delete this");

        // No dish is named, so the delete falls on d2, the dish open in the editor, followed by an
        // editor refresh for it.
        Assert.Equal(["delete c1 d2", "editors dish d2"], host.Calls);
    }

    /// <summary>The program's host is BusinessVoice; this one records the calls.</summary>
    private sealed class TestHost : IAdminVoiceHost
    {
        /// <summary>
        /// Every call in the order received, as "verb ids…" strings.
        /// </summary>
        public List<string> Calls { get; } = [];
        public string Locale => "en";
        public string CurrentPage => "menu";
        public string? CurrentTab => null;
        public IReadOnlyList<WindowContextEntry>? Windows => null;
        public VoiceOpenEntity? OpenEntity { get; set; }
        public string? BrandAdminWebBase => null;
        public bool InputFormsEnabled => true;
        /// <summary>
        /// One category, c1 "Soups", holding d1 "Borscht" at 350 and d2 "Chicken noodle" at 280.
        /// </summary>
        public IReadOnlyList<CategorySummary> Categories { get; } =
        [
            new CategorySummary("c1", "Soups", new Dictionary<string, string>(), 1)
            {
                Items =
                [
                    new DishSummary("d1", "Borscht", new Dictionary<string, string>(), 350, "active", 1, "c1", 0, null, false, null, null, null, null),
                    new DishSummary("d2", "Chicken noodle", new Dictionary<string, string>(), 280, "active", 2, "c1", 0, null, false, null, null, null, null),
                ],
            },
        ];
        public IReadOnlyList<LocationInfo> Locations => [];
        public LocationInfo? Selected => null;

        /// <summary>
        /// Each mutating call only logs itself and reports success.
        /// </summary>
        private Task<bool> Call(string call) { Calls.Add(call); return Task.FromResult(true); }
        public Task<bool> SetPriceAsync(string categoryId, string itemId, double price) => Call($"price {categoryId} {itemId} {price}");
        public Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta) => Call($"delta {categoryId} {itemId} {delta.ToJsonString()}");
        public Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until) => Call($"86 {categoryId} {itemId} {stoplist} {until}");
        public Task<bool> SetStatusAsync(string categoryId, string itemId, string status) => Call($"status {categoryId} {itemId} {status}");
        public Task<bool> DeleteDishAsync(string categoryId, string itemId) => Call($"delete {categoryId} {itemId}");
        public Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target) => Call($"move {itemId} {sourceCategoryId} {target.Id}");
        public Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem) => Call($"dish {categoryId} {menuItem["name"]}");
        public Task<bool> CreateCategoryAsync(string name) => Call($"category {name}");
        public Task<bool> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string> nameTranslations) => Call($"rename {categoryId} {name}");
        public Task<bool> SaveLocationAsync(string locationId, JsonObject updates) => Call($"location {locationId}");
        public void RefreshMenu() => Calls.Add("refresh menu");
        public void RefreshLocations() => Calls.Add("refresh locations");
        public void RefreshAccount() => Calls.Add("refresh account");
        public void LoadProducts() => Calls.Add("products");
        public void RefreshEditors(VoiceMutationReceipt receipt) => Calls.Add($"editors {receipt.Kind} {receipt.Id}");
        public void Navigate(VoiceTab tab) => Calls.Add($"tab {tab}");
        public bool OpenSection(string page, string? tab = null) { Calls.Add($"section {page}"); return true; }
    }
}
