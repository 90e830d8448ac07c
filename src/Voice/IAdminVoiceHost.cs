/*
 * The app side of admin voice. The properties tell where the admin is and supply the menu and
 * locations that spoken names are matched against. The Task<bool> writes report success, which the
 * handler turns into Done or Failed. The void methods reload data or change screens.
 */
using System.Text.Json.Nodes;
using BrareTec.Locations;
using BrareTec.Menu;

namespace BrareTec.Voice;

/// <summary>What the admin voice reads and calls in the app: where the admin is, the menu and
/// locations it acts on, the writes, and the screens it opens.</summary>
public interface IAdminVoiceHost
{
    string Locale { get; }
    string CurrentPage { get; }
    string? CurrentTab { get; }
    IReadOnlyList<WindowContextEntry>? Windows { get; }
    VoiceOpenEntity? OpenEntity { get; }
    string? BrandAdminWebBase { get; }
    bool InputFormsEnabled { get; }
    IReadOnlyList<CategorySummary> Categories { get; }
    IReadOnlyList<LocationInfo> Locations { get; }
    LocationInfo? Selected { get; }

    Task<bool> SetPriceAsync(string categoryId, string itemId, double price);
    Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta);
    /// <summary>
    /// until is the spoken end of the stop; the handler passes null when taking the dish off the
    /// list.
    /// </summary>
    Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until);
    Task<bool> SetStatusAsync(string categoryId, string itemId, string status);
    Task<bool> DeleteDishAsync(string categoryId, string itemId);
    /// <summary>
    /// Takes the dish id, its current category id and the resolved target summary, in that order.
    /// </summary>
    Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target);
    Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem);
    Task<bool> CreateCategoryAsync(string name);
    Task<bool> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string> nameTranslations);
    Task<bool> SaveLocationAsync(string locationId, JsonObject updates);

    void RefreshMenu();
    void RefreshLocations();
    void RefreshAccount();
    void LoadProducts();
    void RefreshEditors(VoiceMutationReceipt receipt);
    void Navigate(VoiceTab tab);
    /// <summary>
    /// Returns false when the page can't be opened, which the handler reports as Failed with the
    /// section name.
    /// </summary>
    bool OpenSection(string page, string? tab = null);
}
