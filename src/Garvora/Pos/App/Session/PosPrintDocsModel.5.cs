using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

public sealed partial class PosPrintDocsModel
{
    // POS-04722/04723 л.124 — раздел «Готовые сценарии» (стек v2): образец-приёмник → ЧТО из каталога
    // менять по-умолчанию + правки ФОРМЫ («быстрее/точнее/сразу сохранить»), непересекающиеся пресеты.
    public sealed record Preset(string Id, string Title, IReadOnlyList<string> Fields,
        Func<PrintDocSettings, PrintDocSettings> Apply);

    // POS-04700 — каталожные (не выбираемые) документы этого режима.
    public sealed record LabelDoc(string Kind, string Title, string Hint);
}
