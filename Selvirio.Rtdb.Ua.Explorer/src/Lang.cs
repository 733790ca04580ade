/*
 * Holds the interface language as one static flag loaded from a per-user text file. T returns the
 * Chinese or English string depending on that flag.
 */
using System;
using System.IO;

namespace Selvirio.Rtdb.Ua.Explorer;

public static class Lang
{
    /// <summary>
    /// Read once, when Lang is first used. A missing or unreadable file, or any content other than
    /// "en", gives Chinese.
    /// </summary>
    public static bool Zh = Load();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio.Ua.Explorer", "lang.txt");

    private static bool Load()
    {
        try { return File.ReadAllText(FilePath).Trim() != "en"; } catch { return true; }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Callers must run Save after changing Zh. Write errors are ignored, so the choice is
            // simply not kept.
            File.WriteAllText(FilePath, Zh ? "zh" : "en");
        }
        catch { }
    }

    public static string T(string zh, string en) => Zh ? zh : en;
}
