namespace Garvora.Core.Platform;

/// <summary>Where an app keeps its files: settings, caches, logs, all under <see cref="Root"/>.</summary>
public sealed record AppDataLayout(string Root);
