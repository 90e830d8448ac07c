/*
 * Asks the OS shell to open a URL and reports whether the launch started, returning false for the
 * two caught launch errors.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace BrareTec.Screens;

/// <summary>Hands a URL to the OS shell.</summary>
public static class External
{
    public static bool Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
        catch (Exception e) when (e is Win32Exception or System.InvalidOperationException) { return false; }
    }
}
