namespace Garvora.Pos.App.Session;

/// <summary>The receipt's "sheet printing" switch, so the server can turn it off and fall back to a receipt.</summary>
public static class PosSheetSwitch
{
    /// <summary>What the server last said. A cheap check <i>before</i> asking for a choice (so we don't ask when printing falls back to a receipt).</summary>
    public static bool On { get; internal set; }
}

/// <summary>One page's worth of parameters read from the server's setting.</summary>
public sealed record SheetPage(
    string Size,
    int WidthMm,
    int HeightMm,
    int Top, int Right, int Bottom, int Left,
    bool Logo,
    bool Requisites,
    string SheetKind);
