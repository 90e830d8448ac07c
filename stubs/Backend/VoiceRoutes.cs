// Part of the backend stand-in: the voice assistant's intent service.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The voice assistant's backend: reads a command out of an utterance (heard or typed)
/// by plain rules, English and Russian, and answers the intent with its slots. The page in the
/// context fills a bare "refresh".</summary>
public static class VoiceRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/voice/command", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is null) return Results.StatusCode(401);
            var text = ((string?)body["text"] ?? "").Trim();
            var page = (string?)body["context"]?["page"];
            var (intent, slots) = Read(text, page);
            return Results.Ok(new JsonObject { ["intent"] = intent, ["slots"] = slots, ["text"] = text });
        });
    }

    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Num = @"(?<price>\d+(?:[.,]\d+)?)";

    private static readonly (string Word, string Tab)[] Tabs =
    [
        ("menu", "menu"), ("меню", "menu"), ("labels", "labels"), ("этикетк", "labels"), ("codes", "codes"), ("qr", "codes"), ("код", "codes"),
        ("locations", "locations"), ("локаци", "locations"), ("заведени", "locations"), ("orders", "orders"), ("заказ", "orders"),
        ("account", "account"), ("аккаунт", "account"), ("профиль", "account"),
    ];

    private static readonly (string Word, string Section)[] Sections =
    [
        ("tasks", "tasks"), ("задач", "tasks"), ("finance", "finance"), ("финанс", "finance"), ("statistics", "statistics"), ("статистик", "statistics"),
        ("customers", "customers"), ("клиент", "customers"), ("staff", "staff"), ("сотрудник", "staff"), ("персонал", "staff"),
        ("team chat", "team-chat"), ("chat", "team-chat"), ("чат", "team-chat"), ("leads", "leads"), ("заявк", "leads"), ("лид", "leads"),
        ("tables", "tables"), ("столы", "tables"), ("брон", "tables"), ("classes", "classes"), ("заняти", "classes"),
        ("appointments", "appointments"), ("запис", "appointments"), ("inventory", "inventory"), ("инвентар", "inventory"), ("склад", "inventory"),
        ("calls", "calls"), ("звонк", "calls"), ("телефон", "calls"), ("mail", "mail"), ("почт", "mail"),
    ];

    /// <summary>The first rule that matches decides; what no rule reads is "unknown".</summary>
    public static (string, JsonObject) Read(string text, string? page)
    {
        var t = Regex.Replace(text.Trim().TrimEnd('.', '!', '?'), @"\s+", " ");
        Match m;
        if ((m = Regex.Match(t, @"^(?:rename category|переименуй категорию) (?<cat>.+?) (?:to|в|на) (?<name>.+)$", Opt)).Success)
            return ("rename_category", new() { ["category"] = m.Groups["cat"].Value, ["name"] = m.Groups["name"].Value });
        if ((m = Regex.Match(t, @"^(?:rename location|переименуй (?:локацию|заведение)) (?<loc>.+?) (?:to|в|на) (?<name>.+)$", Opt)).Success)
            return ("rename_location", new() { ["location"] = m.Groups["loc"].Value, ["name"] = m.Groups["name"].Value });
        if ((m = Regex.Match(t, @"^(?:rename|переименуй)(?: dish| блюдо)? (?<dish>.+?) (?:to|в|на) (?<name>.+)$", Opt)).Success)
            return ("rename_dish", new() { ["dish"] = m.Groups["dish"].Value, ["name"] = m.Groups["name"].Value });
        if ((m = Regex.Match(t, @"^(?:create|add|new|создай|добавь) (?:a )?(?:category|категорию) (?<name>.+)$", Opt)).Success)
            return ("create_category", new() { ["name"] = m.Groups["name"].Value });
        if ((m = Regex.Match(t, @"^(?:create|add|new|создай|добавь) (?:a )?(?:dish|блюдо) (?<name>.+?) (?:to|in|into|в) (?<cat>.+?)(?: (?:for|price|за|по цене|цена) " + Num + @")?$", Opt)).Success)
            return ("create_dish", WithPrice(new() { ["name"] = m.Groups["name"].Value, ["category"] = m.Groups["cat"].Value }, m));
        if ((m = Regex.Match(t, @"^(?:move|перенеси|перемести) (?<dish>.+?) (?:to|into|в) (?:category |категорию )?(?<cat>.+)$", Opt)).Success)
            return ("move", new() { ["dish"] = m.Groups["dish"].Value, ["category"] = m.Groups["cat"].Value });
        if ((m = Regex.Match(t, @"^(?:set )?(?:the )?(?:price (?:of|for) |цена |цену (?:на )?|поставь цену )(?<dish>.+?) (?:to |=|на )?" + Num + @"$", Opt)).Success
            || (m = Regex.Match(t, @"^(?<dish>.+?) (?:costs|price|стоит|за) " + Num + @"$", Opt)).Success)
            return ("price", WithPrice(new() { ["dish"] = m.Groups["dish"].Value }, m));
        if ((m = Regex.Match(t, @"^(?:un-?86|unstop|return|верни|убери из стопа|сними со стопа) (?<dish>.+?)(?: (?:to the menu|в меню))?$", Opt)).Success
            || (m = Regex.Match(t, @"^(?<dish>.+?) (?:is )?back in stock$", Opt)).Success)
            return ("stop", new() { ["dish"] = m.Groups["dish"].Value, ["on"] = false });
        if ((m = Regex.Match(t, @"^(?:86|stop|стоп|в стоп|поставь в стоп) (?<dish>.+?)(?: (?:until|до) (?<until>.+))?$", Opt)).Success
            || (m = Regex.Match(t, @"^(?<dish>.+?) (?:is )?(?:out of stock|закончил(?:ся|ась|ось|ись))$", Opt)).Success)
        {
            var s = new JsonObject { ["dish"] = m.Groups["dish"].Value, ["on"] = true };
            if (m.Groups["until"].Success && Until(m.Groups["until"].Value) is { } until) s["until"] = until;
            return ("stop", s);
        }
        // Before hide/show, so "show orders" opens the tab and "show borscht" un-hides a dish.
        if ((m = Regex.Match(t, @"^(?:open|go to|show|switch to|открой|перейди (?:в|на)|покажи) (?:the )?(?<what>.+)$", Opt)).Success)
        {
            var what = m.Groups["what"].Value.ToLowerInvariant();
            if (Find(what, Sections) is { } section) return ("open_section", new() { ["section"] = section });
            if (Find(what, Tabs) is { } tab) return ("open_tab", new() { ["tab"] = tab });
        }
        if ((m = Regex.Match(t, @"^(?<verb>hide|show|скрой|спрячь|покажи) (?<dish>.+)$", Opt)).Success)
        {
            var hide = m.Groups["verb"].Value.ToLowerInvariant() is "hide" or "скрой" or "спрячь";
            return ("status", new() { ["dish"] = m.Groups["dish"].Value, ["status"] = hide ? "hidden" : "active" });
        }
        if ((m = Regex.Match(t, @"^(?:delete|remove|удали)(?: (?:dish|блюдо))?(?: (?<dish>.+))?$", Opt)).Success)
            return ("delete", m.Groups["dish"].Success && !IsThis(m.Groups["dish"].Value) ? new() { ["dish"] = m.Groups["dish"].Value } : []);
        if ((m = Regex.Match(t, @"^(?:refresh|reload|update|обнови)(?: (?:the )?(?<what>.+))?$", Opt)).Success)
        {
            var what = m.Groups["what"].Success ? m.Groups["what"].Value.ToLowerInvariant() : "";
            var target = Find(what, Tabs) is { } tab && tab is "menu" or "locations" or "account" ? tab
                : what.Contains("product") || what.Contains("товар") ? "products"
                : page is "menu" or "locations" or "account" ? page : "menu";
            return ("refresh", new() { ["target"] = target });
        }
        return ("unknown", []);
    }

    private static JsonObject WithPrice(JsonObject slots, Match m)
    {
        if (m.Groups["price"].Success && double.TryParse(m.Groups["price"].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p))
            slots["price"] = p;
        return slots;
    }

    /// <summary>"tomorrow", "today" or a yyyy-mm-dd date as a date; else nothing. The menu reads a
    /// date as its midnight, the end of the day before, so "today" (to the end of today) is sent as
    /// tomorrow's date and "tomorrow" (to the end of tomorrow, as the menu's own term) as the next.</summary>
    private static string? Until(string s)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return s.Trim().ToLowerInvariant() switch
        {
            "tomorrow" or "завтра" => today.AddDays(2).ToString("yyyy-MM-dd"),
            "today" or "end of day" or "tonight" or "сегодня" or "конца дня" => today.AddDays(1).ToString("yyyy-MM-dd"),
            var d when DateOnly.TryParseExact(d, "yyyy-MM-dd", out var date) => date.ToString("yyyy-MM-dd"),
            _ => null,
        };
    }

    private static bool IsThis(string s) => s.ToLowerInvariant() is "this" or "it" or "this dish" or "это" or "его" or "это блюдо";

    private static string? Find(string what, (string Word, string Value)[] words) =>
        words.FirstOrDefault(w => what.Contains(w.Word)).Value;
}
