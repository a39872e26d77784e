/*
 * Looks for a WebView2 runtime bundled with the app: first the WebView2Runtime folder beside the
 * executable, then its x64 subfolder. It returns null when neither holds msedgewebview2.exe, so
 * callers can fall back to the default runtime.
 */
using System.IO;

namespace PDFify.Windows.Services;

public static class RuntimeLocator
{
    public static string? TryGetFixedRuntimePath()
    {
        var baseDir = Path.Combine(AppContext.BaseDirectory, "WebView2Runtime");
        if (HasRuntimeExe(baseDir))
        {
            return baseDir;
        }

        var x64Dir = Path.Combine(baseDir, "x64");
        if (HasRuntimeExe(x64Dir))
        {
            return x64Dir;
        }

        return null;
    }

    private static bool HasRuntimeExe(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return false;
        }

        return File.Exists(Path.Combine(folder, "msedgewebview2.exe"));
    }
}
