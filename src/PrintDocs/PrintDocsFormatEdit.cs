/*
 * Applies a format-doc edit to a location's register settings JSON and writes the edit back out as
 * an op object. Apply checks the kind and deep-clones the file. It then renames the document under
 * the edited level's docs object to a fixed temporary kind, runs PosPrintDocsPatch.Patch on that
 * kind and renames the result back. Docs locates the docs object and Move does both renames.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Print;

namespace BrareTec.PrintDocs;

/// <summary>Строка «документ» в списке «Бланки печати»: вид, формат, имя группы
/// и определение формата <paramref name="Def"/>.</summary>
public sealed record PrintDocsFormatDoc(
	string Kind, string Format, string Group, JsonObject Def);

/// <summary>Правка «Бланков печати»: <c>format-doc</c> = «поставить этому документу вот
/// это сочетание на этот уровень». Перемещает один документ во временный вид, применяет
/// правку настроек (<see cref="PosPrintDocsPatch.Patch"/>) и возвращает его на место,
/// под свой вид.</summary>
public sealed record PrintDocsFormatEdit(
	PrintDocLevel Level,
	string Kind,
	JsonObject? Patch,
	string? WorkspaceId = null,
	string? DeviceId = null
) : PrintDocsEdit {
	/// <summary>Временный вид: на время правки документ лежит под ним и затем
	/// возвращается под свой.</summary>
	private const string TempKind = "system.pd-n8-format";

	public override JsonObject Apply(JsonObject file) {
		if (!KindRx.IsMatch(Kind))
			throw new PrintDocsPatchException("printDocs: негодный kind " + Kind);
		// The clone leaves the caller's file untouched by the first move. If Kind is absent, any
		// leftover entry under the temporary kind is removed instead.
		var moved = Move((JsonObject)file.DeepClone(), Kind, TempKind);
		moved = PosPrintDocsPatch.Patch(moved, Level, TempKind, Patch, WorkspaceId, DeviceId);
		// If the patch leaves nothing under the temporary kind, this move removes Kind, so the
		// document disappears at this level.
		return Move(moved, TempKind, Kind);
	}

	/// <summary>Переносит вид документа в фигуре уровня. Нет фигуры видов — файл
	/// возвращается как есть; нет документа под <paramref name="from"/> — вид
	/// <paramref name="to"/> удаляется.</summary>
	private JsonObject Move(JsonObject f, string from, string to) {
		var docs = Docs(f);
		var node = docs?[from];
		if (docs is null) return f;
		// The node is detached before it is stored under the new key, since System.Text.Json
		// refuses to add a node that still has a parent.
		docs.Remove(from);
		if (node is not null) docs[to] = node;
		else docs.Remove(to);
		return f;
	}

	/// <summary>Фигура видов на этом уровне: корень — общий, <c>byWorkspace</c> /
	/// <c>byDevice</c> — под своим ключом. Пусто — видов на этом уровне нет;
	/// <c>docs</c> под фигурой может отсутствовать.</summary>
	private JsonObject? Docs(JsonObject f) {
		if (f["printDocs"] is not JsonObject printDocs) return null;
		JsonNode? figure = Level switch {
			PrintDocLevel.Workspace => printDocs["byWorkspace"]?[WorkspaceId ?? ""],
			PrintDocLevel.Device => printDocs["byDevice"]?[DeviceId ?? ""],
			_ => printDocs,
		};
		// A missing step, or a docs value that is not an object, yields null, and Move then
		// returns the file unchanged.
		return figure?["docs"] as JsonObject;
	}

	public override JsonObject ToJson() {
		// The patch is deep-cloned, so the wire object does not take the edit's own node, which
		// can belong to only one parent.
		var o = new JsonObject {
			["op"] = "format-doc",
			["level"] = PrintDocLevels.Wire(Level),
			["kind"] = Kind,
			["patch"] = Patch?.DeepClone(),
		};
		if (WorkspaceId is not null) o["workspaceId"] = WorkspaceId;
		if (DeviceId is not null) o["deviceId"] = DeviceId;
		return o;
	}

	/// <summary>Допустимый <c>kind</c>: группа <c>sheet</c>, <c>label</c> или <c>delivery</c>
	/// и имя из строчных латинских букв, цифр и дефиса.</summary>
	private static readonly Regex KindRx = new(@"^(sheet|label|delivery)\.[a-z][a-z0-9-]*\z");
}
