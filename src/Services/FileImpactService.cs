/*
 * Rates how risky it is to delete a given path and fills in explanatory text for display. Analyze
 * derives the file name, extension and size, then tests the upper-cased path against the Windows,
 * Program Files, temp and Downloads folders and against fixed extension sets. It walks an ordered
 * list of rules, where the first match fills in the result and returns. Every result also carries
 * two search URLs built from the file name, which OpenUrlInBrowser can hand to the shell. The
 * analysis object is a plain settable record, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WinFixCleanPortable.Services
{
    /// <summary>
    /// Result of one Analyze call. The risk fields start at the caution level and its colour, and
    /// Analyze overwrites them on every path through it.
    /// </summary>
    public class FileImpactAnalysis
    {
        public string FileName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        /// <summary>
        /// Recomputed on each read, so it follows any later change to SizeBytes.
        /// </summary>
        public string SizeFormatted => Helpers.FormatHelper.FormatBytes(SizeBytes);

        public string RiskLevel { get; set; } = "CAUTION";
        public string RiskBadgeColor { get; set; } = "#D97706";
        public string RiskTitle { get; set; } = string.Empty;
        public string WhatIsThisFile { get; set; } = string.Empty;
        public string WhatHappensIfDeleted { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        public string GoogleWhatIsUrl { get; set; } = string.Empty;
        public string GoogleDeleteImpactUrl { get; set; } = string.Empty;
    }

    public static class FileImpactService
    {
        /// <summary>
        /// Library, driver and setup-related extensions. They only lead to the caution rule, and
        /// only for paths that no earlier rule claimed.
        /// </summary>
        private static readonly HashSet<string> CriticalSystemExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".sys", ".dll", ".drv", ".ocx", ".cpl", ".efi", ".mui", ".cat", ".inf", ".winmd" };

        private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".cab", ".zst" };

        private static readonly HashSet<string> DiskImageExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".iso", ".img", ".dmg", ".nrg", ".mdf", ".bin", ".cue" };

        private static readonly HashSet<string> VirtualDiskExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".vhd", ".vhdx", ".vmdk", ".vdi", ".ova", ".ovf" };

        /// <summary>
        /// .exe is included, so any executable that no earlier rule caught is rated as an installer
        /// when it is in Downloads or outside AppData/ProgramData.
        /// </summary>
        private static readonly HashSet<string> InstallerExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".msi", ".msix", ".msp", ".exe" };

        /// <summary>
        /// Any of these extensions reaches the SAFE rule from anywhere except the Windows folder
        /// and Program Files, which are checked first.
        /// </summary>
        private static readonly HashSet<string> TempLogExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".tmp", ".temp", ".log", ".bak", ".old", ".dmp", ".chk", ".crdownload", ".part" };

        private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mp3", ".wav", ".flac", ".jpg", ".jpeg", ".png", ".webp", ".heic", ".raw" };

        private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
            { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv", ".psd", ".ai", ".fig", ".blend", ".prproj" };

        /// <summary>
        /// Builds a file/folder deletion impact assessment and search URLs.
        /// Sizes are taken from the scanned record when given; otherwise a single file lookup is made,
        /// without any disk recursion.
        /// </summary>
        public static FileImpactAnalysis Analyze(string fullPath, long sizeBytes = -1)
        {
            string fileName = Path.GetFileName(fullPath);
            // Includes the leading dot; an empty result is shown as "(none)" in Extension and
            // matches none of the sets.
            string ext = Path.GetExtension(fullPath);
            string parentDir = Path.GetDirectoryName(fullPath) ?? string.Empty;
            // Upper-casing this path and each folder path below makes the prefix and substring
            // tests case-insensitive.
            string upperPath = fullPath.ToUpperInvariant();

            // A negative size (the default -1) means none was supplied, so the file's own length
            // is looked up once. File.Exists is false for directories and missing paths, so those
            // keep -1; the clamp below turns that into 0, and a failed lookup also gives 0.
            if (sizeBytes < 0)
            {
                if (File.Exists(fullPath))
                {
                    try { sizeBytes = new FileInfo(fullPath).Length; }
                    catch { sizeBytes = 0; }
                }
            }
            sizeBytes = Math.Max(0, sizeBytes);

            // EscapeDataString percent-encodes the whole query, quotes and spaces included, so
            // characters such as & or # in a file name stay inside the q parameter. For example, a
            // b.iso becomes what%20is%20%22a%20b.iso%22%20file%20windows.
            string queryWhat = Uri.EscapeDataString($"what is \"{fileName}\" file windows");
            string queryDeleteImpact = Uri.EscapeDataString($"is it safe to delete \"{fileName}\" what happens if deleted windows");

            var analysis = new FileImpactAnalysis
            {
                FileName = fileName,
                FullPath = fullPath,
                Extension = string.IsNullOrEmpty(ext) ? "(none)" : ext.ToUpperInvariant(),
                SizeBytes = sizeBytes,
                GoogleWhatIsUrl = $"https://www.google.com/search?q={queryWhat}",
                GoogleDeleteImpactUrl = $"https://www.google.com/search?q={queryDeleteImpact}"
            };

            // 1. Identify critical system paths (Windows / System32 / Program Files)
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToUpperInvariant();
            // GetFolderPath returns an empty string for a folder the system lacks. The
            // IsNullOrEmpty checks below stop an empty prefix from matching every path.
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToUpperInvariant();
            string progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToUpperInvariant();
            // Builds the profile's DOWNLOADS folder in upper case to match the upper-cased path.
            string userDownloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).ToUpperInvariant(), "DOWNLOADS");
            string tempDir = Path.GetTempPath().ToUpperInvariant();

            bool isInWindows = !string.IsNullOrEmpty(winDir) && upperPath.StartsWith(winDir + Path.DirectorySeparatorChar);
            bool isInProgramFiles = (!string.IsNullOrEmpty(progFiles) && upperPath.StartsWith(progFiles)) ||
                                    (!string.IsNullOrEmpty(progFilesX86) && upperPath.StartsWith(progFilesX86));
            // True for the system temp folder and for any path containing a folder named Temp or
            // Cache at any depth, for example D:\GAMES\CACHE\x.pak.
            bool isInTempOrCache = upperPath.StartsWith(tempDir) ||
                                   upperPath.Contains(@"\TEMP\") ||
                                   upperPath.Contains(@"\CACHE\");
            bool isInDownloads = upperPath.StartsWith(userDownloads);
            // A substring match, so a folder named AppData or ProgramData anywhere in the path
            // counts.
            bool isAppDataOrProgramData = upperPath.Contains(@"\APPDATA\") || upperPath.Contains(@"\PROGRAMDATA\");

            // ----------------------------------------------------
            // RULE 1: CRITICAL SYSTEM & OS FILES (STRICTLY DO NOT DELETE)
            // ----------------------------------------------------
            if (fileName.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase) ||
                (isInWindows && !isInTempOrCache))
            {
                // Rules run in order and each one returns, so the first match wins. pagefile,
                // hiberfil and swapfile match by name in any folder. Anything under the Windows
                // folder lands here unless it is also in a temp or cache path:
                // C:\WINDOWS\TEMP\x.log skips this rule and is rated SAFE by rule 3.
                analysis.RiskLevel = "HIGH RISK";
                analysis.RiskBadgeColor = "#DC2626";
                analysis.RiskTitle = "HIGH RISK — Protected Windows System File";
                analysis.WhatIsThisFile = $"'{fileName}' is located inside the Windows OS folder ({parentDir}). Windows relies on files here to boot and run properly.";
                analysis.WhatHappensIfDeleted = "Deleting this file can cause Windows crashes (BSOD), missing DLL errors, broken features, or boot failure.";
                analysis.Recommendation = "DO NOT delete this file manually. Click 'Google Delete Impact' below to verify before touching it.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 2: INSTALLED APPLICATION FILES IN PROGRAM FILES
            // ----------------------------------------------------
            if (isInProgramFiles)
            {
                // Checked before the temp/log rule, so a .log or .bak inside Program Files is
                // still rated HIGH RISK.
                analysis.RiskLevel = "HIGH RISK";
                analysis.RiskBadgeColor = "#DC2626";
                analysis.RiskTitle = "HIGH RISK — Installed Application File";
                analysis.WhatIsThisFile = $"'{fileName}' belongs to an installed program inside Program Files.";
                analysis.WhatHappensIfDeleted = "Deleting individual files inside Program Files will break or corrupt that installed program instead of uninstalling it properly.";
                analysis.Recommendation = "Use the 'App Uninstaller' tab to cleanly remove the whole program instead of deleting this single file.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 3: TEMP / CACHE / LOG / CRASH DUMPS
            // ----------------------------------------------------
            if (isInTempOrCache || TempLogExtensions.Contains(ext))
            {
                // Reached for temp/cache paths, or for temp-style extensions anywhere outside the
                // Windows and Program Files trees. The extension alone is enough;
                // D:\Work\report.bak lands here.
                analysis.RiskLevel = "SAFE";
                analysis.RiskBadgeColor = "#10B981";
                analysis.RiskTitle = "SAFE TO DELETE — Temporary / Log / Cache File";
                analysis.WhatIsThisFile = $"'{fileName}' is a temporary, crash dump, log, or incomplete download file ({analysis.Extension}).";
                analysis.WhatHappensIfDeleted = $"Nothing important will break. Deleting it immediately frees {analysis.SizeFormatted} of disk space; Windows or apps recreate needed caches automatically.";
                analysis.Recommendation = "Safe to move to Recycle Bin or delete permanently.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 4: DISK IMAGE / OS INSTALLER / GAME ISO / BIN
            // ----------------------------------------------------
            if (DiskImageExtensions.Contains(ext))
            {
                // The extension alone decides. .bin and .img are in this set, so any such file
                // outside the earlier folders is rated SAFE here, wherever it sits.
                analysis.RiskLevel = "SAFE";
                analysis.RiskBadgeColor = "#10B981";
                analysis.RiskTitle = "USUALLY SAFE — Disk Image / OS / Game ISO";
                analysis.WhatIsThisFile = $"'{fileName}' is a disc image ({analysis.Extension}, {analysis.SizeFormatted}) typically used to install Windows, Linux, software, or games.";
                analysis.WhatHappensIfDeleted = "Already-installed software or Windows will continue working 100% normally. You will only lose the installer image itself (you would have to re-download it if you need to reinstall later).";
                analysis.Recommendation = "If you already finished installing from this ISO, it is safe to delete and reclaim huge disk space.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 5: EXECUTABLE INSTALLERS (.MSI / .MSIX / .EXE outside AppData/ProgramData, or in Downloads)
            // ----------------------------------------------------
            if (InstallerExtensions.Contains(ext) && (isInDownloads || !isAppDataOrProgramData))
            {
                // Downloads always qualifies; elsewhere the path must not contain AppData or
                // ProgramData. An .exe under AppData falls through to rule 8 and is rated CAUTION.
                analysis.RiskLevel = "SAFE";
                analysis.RiskBadgeColor = "#10B981";
                analysis.RiskTitle = "USUALLY SAFE — Setup / Installer Package";
                analysis.WhatIsThisFile = $"'{fileName}' is an executable installer ({analysis.Extension}) located outside Program Files.";
                analysis.WhatHappensIfDeleted = "If the app is already installed on your PC, deleting the downloaded setup file does NOT uninstall or affect the installed app. (Note: if this is a portable app you run directly, deleting it removes that portable tool.)";
                analysis.Recommendation = "Safe to delete if it's an old setup installer you no longer need.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 6: ARCHIVES (.ZIP / .RAR / .7Z)
            // ----------------------------------------------------
            if (ArchiveExtensions.Contains(ext))
            {
                // Only the level, colour and title depend on Downloads; the explanation and
                // recommendation text is the same either way.
                analysis.RiskLevel = isInDownloads ? "SAFE" : "CAUTION";
                analysis.RiskBadgeColor = isInDownloads ? "#10B981" : "#D97706";
                analysis.RiskTitle = isInDownloads ? "USUALLY SAFE — Downloaded Archive (ZIP/RAR/7Z)" : "CAUTION — Compressed Archive / Backup";
                analysis.WhatIsThisFile = $"'{fileName}' is a compressed archive ({analysis.Extension}, {analysis.SizeFormatted}) containing bundled files or backups.";
                analysis.WhatHappensIfDeleted = "Deleting this archive will NOT affect Windows. However, if you haven't extracted important personal files/backups inside it, those archived contents will be removed.";
                analysis.Recommendation = "Double-check you already extracted what you need (or move to Recycle Bin first so you can restore it if needed).";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 7: VIRTUAL MACHINE & WSL IMAGES (.VHDX / .VHD / .VMDK / .VDI)
            // ----------------------------------------------------
            if (VirtualDiskExtensions.Contains(ext))
            {
                // Rated CAUTION wherever the image sits, since this rule only runs after the
                // folder-based rules above have passed it by.
                analysis.RiskLevel = "CAUTION";
                analysis.RiskBadgeColor = "#D97706";
                analysis.RiskTitle = "CAUTION — Virtual Machine / WSL Disk Image";
                analysis.WhatIsThisFile = $"'{fileName}' is a virtual hard disk ({analysis.Extension}, {analysis.SizeFormatted}) used by Hyper-V, WSL2, VirtualBox, or VMware.";
                analysis.WhatHappensIfDeleted = "Deleting this permanently destroys the virtual machine or Linux/Docker container filesystem stored inside it.";
                analysis.Recommendation = "Only delete if you no longer use that VM / WSL distribution. Click 'Google Delete Impact' to verify.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 8: APPDATA STORAGE / CAUTION FOR CONFIG FILES
            // ----------------------------------------------------
            if (CriticalSystemExtensions.Contains(ext) || isAppDataOrProgramData)
            {
                // Also catches any remaining file under AppData or ProgramData, whatever its
                // extension. Because this comes before the media/document rule, a photo stored in
                // AppData is rated here rather than as a personal file.
                analysis.RiskLevel = "CAUTION";
                analysis.RiskBadgeColor = "#D97706";
                analysis.RiskTitle = "CAUTION — App Data or Runtime Library";
                analysis.WhatIsThisFile = $"'{fileName}' appears to be application configuration, saved data, or a library file ({analysis.Extension}).";
                analysis.WhatHappensIfDeleted = "Deleting it may reset an application's settings, saved logins/profiles, or stop a specific app from opening.";
                analysis.Recommendation = "Search Google using the button below to confirm which app owns this file before deleting.";
                return analysis;
            }

            // ----------------------------------------------------
            // RULE 9: MEDIA / DOCUMENTS / PERSONAL FILES (SAFE FOR WINDOWS, BUT PERSONAL)
            // ----------------------------------------------------
            if (MediaExtensions.Contains(ext) || DocumentExtensions.Contains(ext))
            {
                // Rated CAUTION rather than SAFE because the file may be personal data, even
                // though Windows is unaffected.
                analysis.RiskLevel = "CAUTION";
                analysis.RiskBadgeColor = "#D97706";
                analysis.RiskTitle = "PERSONAL FILE — Media or Document";
                analysis.WhatIsThisFile = $"'{fileName}' is a personal media or document file ({analysis.Extension}, {analysis.SizeFormatted}).";
                analysis.WhatHappensIfDeleted = "Windows and installed apps will NOT be harmed at all, but this personal video/photo/document will be removed (keep a backup if it's important to you!).";
                analysis.Recommendation = "Safe for Windows; delete only if you no longer want this personal file (Recycle Bin recommended).";
                return analysis;
            }

            // ----------------------------------------------------
            // FALLBACK: GENERIC CHECK BEFORE DELETING
            // ----------------------------------------------------
            analysis.RiskLevel = "CAUTION";
            // Reached only when no rule matched, for example a .json file outside the system,
            // AppData, temp and Downloads folders.
            analysis.RiskBadgeColor = "#D97706";
            analysis.RiskTitle = "CHECK BEFORE DELETING — General File";
            analysis.WhatIsThisFile = $"'{fileName}' ({analysis.Extension}, {analysis.SizeFormatted}) stored in '{parentDir}'.";
            analysis.WhatHappensIfDeleted = "If this belongs to a project, game, or software folder, removing it may affect that project/app. If it is an old download or unused file, deleting it safely frees space.";
            analysis.Recommendation = "Use the 'Google Delete Impact Summary' button below to check online what this exact file does before deleting.";

            return analysis;
        }

        /// <summary>
        /// Hands the URL to the shell so the default handler opens it; UseShellExecute must be true
        /// on .NET for a URL to be launched rather than treated as an executable path. Failures are
        /// caught and ignored, so the caller gets no signal when nothing opens.
        /// </summary>
        public static void OpenUrlInBrowser(string url)
        {
            try
            {
                var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
