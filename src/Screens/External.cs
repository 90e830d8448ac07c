/*
 * Opens a URL with the system's default handler and reports through a bool whether that worked.
 */
using System.Diagnostics;

namespace BrareTec.Screens;

/// <summary>
/// Hand a URL to the operator's own browser. One shared path, so the floor-plan
/// editor and any future external handoff behave alike.
/// </summary>
public static class External
{
    /// <summary>
    /// False when no browser can take it — <see cref="Process.Start"/> throws there
    /// rather than failing quietly, which those call sites rely on.
    /// </summary>
    public static bool Open(string url)
    {
        try
        {
            // UseShellExecute is required for a bare URL on .NET, where the default is false and
            // would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types become false; any other exception still reaches the
            // caller.
            return false;
        }
    }
}
