/*
 * Declares the records for a print-document workspace and for a register linked to it by
 * WorkspaceId, and the init-only set of dependencies the workspace is built from. Members marked
 * required must be set in the object initializer. The others fall back to defaults such as an
 * empty location name, no live printer and a log that does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Storage;
namespace BrareTec.PrintDocs;

/// <summary>Рабочее пространство печатных документов.</summary>
public sealed record PrintDocsWorkspace(string Id, string Name);

/// <summary>
/// WorkspaceId links a register to a PrintDocsWorkspace by its Id.
/// </summary>
public sealed record PrintDocsRegister(string Id, string Label, string WorkspaceId, string Freshness);

/// <summary>Зависимости рабочего пространства печатных документов.</summary>
public sealed class PrintDocsAdminPorts
{
    /// <summary>Имя точки для шапки печати.</summary>
    public string LocationName { get; init; } = "";

    /// <summary>id точки.</summary>
    public required string LocationId { get; init; }

    /// <summary>Вертикаль бизнеса.</summary>
    public string? Vertical { get; init; }


    /// <summary>Валюта сцены печати.</summary>
    public string Currency { get; init; } = "";

    public required IS3Storing Storage { get; init; }
    /// <summary>
    /// A function rather than a string, so the bucket is read anew on each use instead of being
    /// fixed at construction.
    /// </summary>
    public required Func<string> Bucket { get; init; }
    /// <summary>Владелец сцен.</summary>
    public required Func<CancellationToken, Task<string>> OwnerId { get; init; }

    public required string DataDir { get; init; }
    public Func<string, CancellationToken, Task<bool>>? SendFrame { get; init; }

    public Func<CancellationToken, Task<System.Text.Json.Nodes.JsonObject?>>? BridgeAccount { get; init; }

    /// <summary>Порт печати; пустой — без живого принтера.</summary>
    public Garvora.Orders.Pay.IHardwareCommands? Relay { get; init; }
    /// <summary>
    /// Defaults to false, so unless a check is supplied the relay is treated as disconnected.
    /// </summary>
    public Func<bool> RelayConnected { get; init; } = () => false;
    public required Func<bool> CanEdit { get; init; }

    /// <summary>Текст предчека для печати.</summary>
    public Func<Garvora.Orders.Bill.PrecheckText>? Paper { get; init; }

    /// <summary>Тексты POS-ядра.</summary>
    public Garvora.Pos.PosText Text { get; init; }

    /// <summary>Журнал.</summary>
    public Action<string> Log { get; init; } = _ => { };
    /// <summary>Язык превью/печати.</summary>
    public Func<string> Locale { get; init; } = () => "en";
    /// <summary>Текущее время.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}
