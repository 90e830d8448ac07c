/*
 * Pairs an editor action with optional original and edited drafts, both defaulting to null.
 */
using BrareTec.Locations;

namespace BrareTec.Screens.Locations;

public sealed record LocationEditorResult(
    LocationEditorAction Action,
    LocationDraft? Original = null,
    LocationDraft? Draft = null);
