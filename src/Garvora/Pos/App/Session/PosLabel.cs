namespace Garvora.Pos.App.Session;

/// <summary>The receipt's "label" switch, so the server can turn it off and fall back to a receipt.</summary>
public static class PosLabelSwitch
{
    /// <summary>What the server last said. A cheap check <i>before</i> asking for a choice (so we don't ask when printing falls back to a receipt).</summary>
    public static bool On { get; internal set; }
}

/// <summary>One label page's parameters.</summary>
/// <param name="WidthMm">The sticker width.</param>
/// <param name="HeightMm">The label height.</param>
/// <param name="Lines">The content lines.</param>
/// <param name="Code">The code of the label.</param>
/// <param name="Output">How to print.</param>
public sealed record LabelPage(
    double WidthMm,
    double HeightMm,
    IReadOnlyList<string> Lines,
    string Code,
    string Output,
    string TextSize);
