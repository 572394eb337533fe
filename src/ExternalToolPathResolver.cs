/*
 * Locates two external Windows executables on disk: the NC viewer, and the ODA file converter,
 * which is also accepted under its Teigha executable name. A configured path is used if it names
 * an existing file with the expected file name. Otherwise a lazily generated candidate sequence is
 * walked in a fixed order: environment variables, folders next to the application, PATH entries,
 * Windows uninstall registry entries, then Program Files folders. FirstValidPath stops at the
 * first candidate that passes the same name-and-existence check, so registry reads and directory
 * scans run only when earlier sources fail. Probe errors of the kinds listed in
 * IsExternalPathProbeException only drop that candidate, and null means nothing was found.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalneDex;

internal static class ExternalToolPathResolver
{
    /// <summary>
    /// These names are compared case-insensitively with the last component of a path. The Teigha
    /// name is accepted as an alternative wherever the ODA converter is validated or probed.
    /// </summary>
    public const string NcViewerFileName = "NcViewer.exe";
    public const string OdaFileConverterFileName = "ODAFileConverter.exe";
    public const string TeighaFileConverterFileName = "TeighaFileConverter.exe";

    /// <summary>
    /// Returns configuredPath unchanged if it passes IsNcViewerExecutable, else the first
    /// discovered candidate, else null. A configured folder is not accepted, because File.Exists is
    /// false for directories; only discovered values such as environment variables are also
    /// expanded as folders.
    /// </summary>
    public static string ResolveNcViewer(string configuredPath)
    {
        if (IsNcViewerExecutable(configuredPath))
            return configuredPath;

        return FirstValidPath(EnumerateNcViewerCandidates(), IsNcViewerExecutable);
    }

    /// <summary>
    /// Works like ResolveNcViewer, but either converter file name counts as a match, so a
    /// configured path ending in TeighaFileConverter.exe is returned as-is.
    /// </summary>
    public static string ResolveOdaFileConverter(string configuredPath)
    {
        if (IsOdaFileConverterExecutable(configuredPath))
            return configuredPath;

        return FirstValidPath(EnumerateOdaFileConverterCandidates(), IsOdaFileConverterExecutable);
    }

    /// <summary>
    /// Existence alone is not enough: an existing C:\Tools\XNcViewer.exe is rejected because its
    /// file name differs. This check is what filters the loose guesses produced by substring
    /// extraction and folder joins.
    /// </summary>
    public static bool IsNcViewerExecutable(string path)
    {
        return IsExecutableFile(path)
            && string.Equals(Path.GetFileName(path), NcViewerFileName, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOdaFileConverterExecutable(string path)
    {
        if (!IsExecutableFile(path))
            return false;

        string name = Path.GetFileName(path);
        return string.Equals(name, OdaFileConverterFileName, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, TeighaFileConverterFileName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only checks that a non-blank path names an existing file; the file's contents are not
    /// inspected.
    /// </summary>
    private static bool IsExecutableFile(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    /// <summary>
    /// Blank entries are dropped and repeats are removed ignoring case before validation. Distinct
    /// streams and keeps the first occurrence, so candidate order and the lazy evaluation of the
    /// source are preserved. Returns null when the sequence runs out.
    /// </summary>
    private static string FirstValidPath(IEnumerable<string> candidates, System.Func<string, bool> validator)
    {
        foreach (string candidate in candidates.Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            if (validator(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Each source is an iterator, so the later and costlier sources (registry, Program Files
    /// scans) are evaluated only while FirstValidPath keeps asking for more candidates.
    /// </summary>
    private static IEnumerable<string> EnumerateNcViewerCandidates()
    {
        string[] exeNames = new[] { NcViewerFileName };

        // Each of the four variables may hold either the executable path or its folder. Unset
        // variables come back null and ExpandLocationValue yields nothing for them.
        foreach (string expanded in ExpandLocationValues(new[]
        {
            System.Environment.GetEnvironmentVariable("NC_VIEWER"),
            System.Environment.GetEnvironmentVariable("NCVIEWER"),
            System.Environment.GetEnvironmentVariable("NC_VIEWER_EXE"),
            System.Environment.GetEnvironmentVariable("NCVIEWER_EXE")
        }, exeNames))
            yield return expanded;

        foreach (string candidate in EnumerateAppLocalCandidates(exeNames))
            yield return candidate;

        foreach (string candidate in EnumeratePathCandidates(exeNames))
            yield return candidate;

        foreach (string candidate in EnumerateInstalledToolCandidates(
            new[] { "NcViewer", "NC Viewer" },
            exeNames))
            yield return candidate;

        foreach (string candidate in EnumerateKnownNcViewerCandidates())
            yield return candidate;
    }

    /// <summary>
    /// Uses the same source order as the NC viewer search, with ODAFileConverter.exe tried before
    /// TeighaFileConverter.exe in every location.
    /// </summary>
    private static IEnumerable<string> EnumerateOdaFileConverterCandidates()
    {
        string[] exeNames = new[] { OdaFileConverterFileName, TeighaFileConverterFileName };

        foreach (string expanded in ExpandLocationValues(new[]
        {
            System.Environment.GetEnvironmentVariable("ODA_FILE_CONVERTER"),
            System.Environment.GetEnvironmentVariable("ODAFILECONVERTER"),
            System.Environment.GetEnvironmentVariable("TEIGHA_FILE_CONVERTER"),
            System.Environment.GetEnvironmentVariable("TEIGHAFILECONVERTER")
        }, exeNames))
            yield return expanded;

        foreach (string candidate in EnumerateAppLocalCandidates(exeNames))
            yield return candidate;

        foreach (string candidate in EnumeratePathCandidates(exeNames))
            yield return candidate;

        // Hints are matched as substrings of DisplayName or the subkey name, so the broad "Open
        // Design Alliance" hint can admit other products. Their paths are still rejected unless
        // the final file name matches.
        foreach (string candidate in EnumerateInstalledToolCandidates(
            new[]
            {
                "ODA File Converter",
                "ODAFileConverter",
                "Open Design Alliance",
                "Teigha File Converter"
            },
            exeNames))
            yield return candidate;

        foreach (string candidate in EnumerateKnownOdaCandidates())
            yield return candidate;
    }

    private static IEnumerable<string> ExpandLocationValues(IEnumerable<string> values, IReadOnlyList<string> exeNames)
    {
        foreach (string value in values)
        {
            foreach (string expanded in ExpandLocationValue(value, exeNames))
                yield return expanded;
        }
    }

    /// <summary>
    /// For one raw value, yields up to three kinds of guesses in order: the executable path pulled
    /// out of a command-like string, the trimmed value itself as a full path, and the value joined
    /// with each exe name as a folder. For example, C:\Tools\NcViewer.exe,0 yields
    /// C:\Tools\NcViewer.exe, then the value itself, then the value with \NcViewer.exe appended;
    /// only the first can pass validation.
    /// </summary>
    private static IEnumerable<string> ExpandLocationValue(string rawValue, IReadOnlyList<string> exeNames)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            yield break;

        // Removes surrounding whitespace, then double quotes at either end, so a quoted folder
        // such as "C:\Tools" can be joined with an exe name.
        string value = rawValue.Trim().Trim('"');
        string exePath = ExtractExecutablePath(value, exeNames);
        if (!string.IsNullOrWhiteSpace(exePath))
            yield return exePath;

        yield return value;

        foreach (string exeName in exeNames)
        {
            string combined = TryCombine(value, exeName);
            if (!string.IsNullOrWhiteSpace(combined))
                yield return combined;
        }
    }

    private static IEnumerable<string> EnumerateAppLocalCandidates(IReadOnlyList<string> exeNames)
    {
        foreach (string root in ExpandCandidateRoots(EnumerateAppLocalRoots(), exeNames))
            yield return root;
    }

    /// <summary>
    /// The same folder list serves both tools, so each tool also probes the other's folder names;
    /// each wasted guess costs one File.Exists. The base directory and its tools subfolder come
    /// first, then named subfolders of each.
    /// </summary>
    private static IEnumerable<string> EnumerateAppLocalRoots()
    {
        string baseDir = System.AppContext.BaseDirectory;
        string toolsDir = Path.Combine(baseDir, "tools");

        yield return baseDir;
        yield return toolsDir;
        yield return Path.Combine(baseDir, "NcViewer");
        yield return Path.Combine(baseDir, "NCViewer");
        yield return Path.Combine(baseDir, "NC Viewer");
        yield return Path.Combine(baseDir, "ODA");
        yield return Path.Combine(baseDir, "ODAFileConverter");
        yield return Path.Combine(baseDir, "ODA File Converter");
        yield return Path.Combine(toolsDir, "NcViewer");
        yield return Path.Combine(toolsDir, "NCViewer");
        yield return Path.Combine(toolsDir, "NC Viewer");
        yield return Path.Combine(toolsDir, "ODA");
        yield return Path.Combine(toolsDir, "ODAFileConverter");
        yield return Path.Combine(toolsDir, "ODA File Converter");
    }

    /// <summary>
    /// Splits on ';', the Windows PATH separator, and tries every exe name in each trimmed,
    /// non-blank entry, in PATH order.
    /// </summary>
    private static IEnumerable<string> EnumeratePathCandidates(IReadOnlyList<string> exeNames)
    {
        string pathValue = System.Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
            yield break;

        foreach (string part in pathValue.Split(';'))
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;

            foreach (string exeName in exeNames)
            {
                string candidate = TryCombine(part.Trim(), exeName);
                if (!string.IsNullOrWhiteSpace(candidate))
                    yield return candidate;
            }
        }
    }

    /// <summary>
    /// Searches the 64-bit registry view before the 32-bit one, and within each view the current
    /// user's hive before the machine hive, giving four uninstall lists in that order.
    /// </summary>
    private static IEnumerable<string> EnumerateInstalledToolCandidates(
        IReadOnlyList<string> displayNameHints,
        IReadOnlyList<string> exeNames)
    {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (string candidate in EnumerateInstalledToolCandidates(
                    hive,
                    view,
                    displayNameHints,
                    exeNames))
                    yield return candidate;
            }
        }
    }

    private static IEnumerable<string> EnumerateInstalledToolCandidates(
        RegistryHive hive,
        RegistryView view,
        IReadOnlyList<string> displayNameHints,
        IReadOnlyList<string> exeNames)
    {
        using RegistryKey baseKey = TryOpenBaseKey(hive, view);
        using RegistryKey uninstallKey = baseKey == null
            ? null
            : TryOpenSubKey(baseKey, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        // The using declarations dispose both keys when this iterator finishes or is abandoned
        // early, which happens when FirstValidPath stops after a match. A hive that cannot be
        // opened, or a missing Uninstall key, yields nothing.
        if (uninstallKey == null)
            yield break;

        // The subkey names are copied into an array inside the try, because C# forbids yield
        // return inside a try block that has a catch clause; the loop below therefore runs outside
        // it.
        string[] subKeyNames;
        try
        {
            subKeyNames = uninstallKey.GetSubKeyNames();
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            yield break;
        }

        foreach (string subKeyName in subKeyNames)
        {
            using RegistryKey itemKey = TryOpenSubKey(uninstallKey, subKeyName);
            // An entry that cannot be opened is skipped rather than ending the scan. itemKey is
            // disposed at the end of each iteration.
            if (itemKey == null)
                continue;

            string displayName = ReadRegistryString(itemKey, "DisplayName");
            string installLocation = ReadRegistryString(itemKey, "InstallLocation");
            string displayIcon = ReadRegistryString(itemKey, "DisplayIcon");
            string uninstallString = ReadRegistryString(itemKey, "UninstallString");

            // An entry counts as the tool if a hint appears in DisplayName or the subkey name, or
            // if an exe name appears in DisplayIcon or UninstallString. All of these comparisons
            // ignore case.
            bool nameMatches = ContainsAny(displayName, displayNameHints)
                || ContainsAny(subKeyName, displayNameHints)
                || ContainsExecutableName(displayIcon, exeNames)
                || ContainsExecutableName(uninstallString, exeNames);
            if (!nameMatches)
                continue;

            // DisplayIcon and UninstallString may carry the exe path together with arguments or an
            // icon index, which ExpandLocationValue strips. InstallLocation is treated only as a
            // folder, without the child-folder scan used for Program Files.
            foreach (string expanded in ExpandLocationValue(displayIcon, exeNames))
                yield return expanded;
            foreach (string expanded in ExpandLocationValue(uninstallString, exeNames))
                yield return expanded;
            foreach (string expanded in ExpandCandidateRoots(new[] { installLocation }, exeNames))
                yield return expanded;
        }
    }

    /// <summary>
    /// Tries three spellings of the viewer folder under each Program Files root, plus one level of
    /// subfolders beneath each, for layouts that nest the executable one folder deeper.
    /// </summary>
    private static IEnumerable<string> EnumerateKnownNcViewerCandidates()
    {
        string[] exeNames = new[] { NcViewerFileName };
        foreach (string programFiles in ProgramFilesRoots())
        {
            // GetFolderPath returns an empty string when the folder is unavailable, and that root
            // is skipped here. If both roots resolve to the same folder, the repeated candidates
            // are dropped by FirstValidPath.
            if (string.IsNullOrWhiteSpace(programFiles))
                continue;

            foreach (string candidate in ExpandCandidateRoots(
                new[]
                {
                    Path.Combine(programFiles, "NcViewer"),
                    Path.Combine(programFiles, "NCViewer"),
                    Path.Combine(programFiles, "NC Viewer")
                },
                exeNames,
                includeOneLevelChildren: true))
                yield return candidate;
        }
    }

    /// <summary>
    /// Follows the same scheme as the NC viewer scan but with the ODA and Open Design Alliance
    /// folders. A path such as C:\Program Files\ODA\&lt;subfolder&gt;\ODAFileConverter.exe is
    /// reached through the child scan.
    /// </summary>
    private static IEnumerable<string> EnumerateKnownOdaCandidates()
    {
        string[] exeNames = new[] { OdaFileConverterFileName, TeighaFileConverterFileName };
        foreach (string programFiles in ProgramFilesRoots())
        {
            if (string.IsNullOrWhiteSpace(programFiles))
                continue;

            foreach (string candidate in ExpandCandidateRoots(
                new[]
                {
                    Path.Combine(programFiles, "ODA"),
                    Path.Combine(programFiles, "Open Design Alliance")
                },
                exeNames,
                includeOneLevelChildren: true))
                yield return candidate;
        }
    }

    private static IEnumerable<string> ProgramFilesRoots()
    {
        yield return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
        yield return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
    }

    /// <summary>
    /// Yields each non-blank root joined with every exe name. With includeOneLevelChildren, it then
    /// does the same for the first 100 immediate subfolders of an existing root, in the order the
    /// file system returns them. Deeper folders are never searched.
    /// </summary>
    private static IEnumerable<string> ExpandCandidateRoots(
        IEnumerable<string> roots,
        IReadOnlyList<string> exeNames,
        bool includeOneLevelChildren = false)
    {
        foreach (string root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;

            foreach (string exeName in exeNames)
            {
                string candidate = TryCombine(root, exeName);
                if (!string.IsNullOrWhiteSpace(candidate))
                    yield return candidate;
            }

            if (!includeOneLevelChildren || !Directory.Exists(root))
                continue;

            string[] childDirs;
            try
            {
                // The listing is materialised inside the try so that errors raised during
                // enumeration are caught here. The cap of 100 bounds the work on a crowded folder.
                childDirs = Directory.EnumerateDirectories(root).Take(100).ToArray();
            }
            catch (System.Exception ex) when (IsExternalPathProbeException(ex))
            {
                continue;
            }

            foreach (string childDir in childDirs)
            {
                foreach (string exeName in exeNames)
                {
                    string candidate = TryCombine(childDir, exeName);
                    if (!string.IsNullOrWhiteSpace(candidate))
                        yield return candidate;
                }
            }
        }
    }

    private static RegistryKey TryOpenBaseKey(RegistryHive hive, RegistryView view)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, view);
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            return null;
        }
    }

    private static RegistryKey TryOpenSubKey(RegistryKey key, string name)
    {
        try
        {
            return key.OpenSubKey(name);
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// A missing value, or a value that is not a string (a DWORD or multi-string, for example),
    /// reads as empty rather than null, so ContainsAny and ExpandLocationValue treat it as blank.
    /// </summary>
    private static string ReadRegistryString(RegistryKey key, string name)
    {
        try
        {
            return key.GetValue(name) as string ?? string.Empty;
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when Path.Combine rejects its arguments. Every caller drops
    /// blank results, so one malformed root loses only its own candidates.
    /// </summary>
    private static string TryCombine(string root, string fileName)
    {
        try
        {
            return Path.Combine(root, fileName);
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            return null;
        }
    }

    private static bool ContainsAny(string value, IReadOnlyList<string> needles)
    {
        return !string.IsNullOrWhiteSpace(value)
            && needles.Any(needle => value.Contains(needle, System.StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsExecutableName(string value, IReadOnlyList<string> exeNames)
    {
        return !string.IsNullOrWhiteSpace(ExtractExecutablePath(value, exeNames));
    }

    private static string ExtractExecutablePath(string rawValue, IReadOnlyList<string> exeNames)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;

        string value = rawValue.Trim();
        if (value.StartsWith("\"", System.StringComparison.Ordinal))
        {
            int endQuote = value.IndexOf('"', 1);
            // A closing quote with at least one character before it is required. An unclosed
            // quote, or an empty pair of quotes, falls through to the substring search below.
            if (endQuote > 1)
            {
                string quotedPath = value.Substring(1, endQuote - 1);
                if (exeNames.Any(exe => string.Equals(GetFileNameSafe(quotedPath), exe, System.StringComparison.OrdinalIgnoreCase)))
                    return quotedPath;
                return null;
            }
        }

        // Names are tried in exeNames order and the first one found anywhere wins. The text up to
        // the end of that name is trimmed of spaces and quotes, so C:\Tools\NcViewer.exe,0 becomes
        // C:\Tools\NcViewer.exe.
        foreach (string exeName in exeNames)
        {
            int index = value.IndexOf(exeName, System.StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                return value.Substring(0, index + exeName.Length).Trim().Trim('"');
        }

        return null;
    }

    private static string GetFileNameSafe(string path)
    {
        try
        {
            return Path.GetFileName(path);
        }
        catch (System.Exception ex) when (IsExternalPathProbeException(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Lists the probe failures that are skipped: argument, access, security, unsupported-path and
    /// I/O errors, including subclasses such as PathTooLongException and
    /// DirectoryNotFoundException. Any other exception escapes to the caller of the Resolve
    /// methods.
    /// </summary>
    private static bool IsExternalPathProbeException(System.Exception ex)
    {
        return ex is System.ArgumentException
            || ex is System.UnauthorizedAccessException
            || ex is System.Security.SecurityException
            || ex is System.NotSupportedException
            || ex is System.IO.IOException;
    }
}
