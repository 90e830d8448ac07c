using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

public sealed partial class PosPrintDocsModel
{
    // Раздел «Готовые сценарии» (стек v2): образец-приёмник → ЧТО из каталога
    // менять по-умолчанию + правки ФОРМЫ («быстрее/точнее/сразу сохранить»), непересекающиеся пресеты.
    public sealed record Preset(string Id, string Title, IReadOnlyList<string> Fields,
        Func<PrintDocSettings, PrintDocSettings> Apply);

    // Каталожные (не выбираемые) документы этого режима.
    public sealed record LabelDoc(string Kind, string Title, string Hint);
}
