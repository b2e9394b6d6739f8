/*
 * Runs bcdedit to read the boot store, turns its text into sections, and turns those sections into
 * labelled, status-checked entries. ScanAsync drives the reading: the running entry, the Windows
 * boot manager (menu order, default, timeout), the loader entries and the firmware entries. Each
 * entry then passes through BuildEntry and Classify. Every change validates the entry again,
 * exports the store with BackupAsync and stops if that backup fails, then runs a single bcdedit
 * command line. EFI folder cleanup works on an ESP root from EspMount, which must be disposed to
 * unmount it, and each folder is copied before it is deleted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;

/// <summary>
/// The killer tool. Reads & edits Windows boot entries (bcdedit) for BIOS and UEFI,
/// removes stale entries from dual-boot setups, fixes boot order/default, and
/// cleans leftover EFI folders – with backups before every change.
/// </summary>
public class BootManagerService
{
    // ---------------------------------------------------------------- parsing

    private static readonly Regex GuidRegex = new(@"^\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}$", RegexOptions.Compiled);
    /// <summary>
    /// Same pattern as GuidRegex without anchors, used to pull the first braced GUID out of
    /// free-form command output.
    /// </summary>
    private static readonly Regex AnyGuidRegex = new(@"\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}", RegexOptions.Compiled);
    public const string FwBootMgrGuid = "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}";   // Windows Boot Manager (firmware)
    public const string BootMgrGuid = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";      // Windows Boot Manager (classic)
    public const string MemDiagGuid = "{b2721d73-1db4-4c62-bf78-c548a880142d}";      // Windows Memory Diagnostic

    // bcdedit -v output has field names localized per Windows language — match a keyword
    // loosely against the known UI languages (exact value matching failed on non-English Windows).
    private static readonly string[] DescKeys = { "description", "beschreibung", "descripción", "descrizione", "descrição", "описание", "açıklama", "opis", "beschrijving", "popis", "leírás", "描述", "説明", "설명" };
    private static readonly string[] DeviceKeys = { "device", "gerät", "dispositivo", "périphérique", "устройство", "urządzenie", "apparaat", "zařízení", "eszköz", "aygıt" };
    private static readonly string[] PathKeys = { "path", "pfad", "ruta", "percorso", "chemin", "caminho", "путь", "ścieżka", "pad", "cesta", "elérési út", "yol" };
    private static readonly string[] DisplayOrderKeys = { "displayorder", "anzeigereihenfolge" };
    private static readonly string[] DefaultKeys = { "default", "standard", "predeterminado", "predefinito", "par défaut", "padrão", "по умолчанию", "domyślny", "standaard", "výchozí" };
    private static readonly string[] TimeoutKeys = { "timeout", "zeitlimit", "tiempo de espera", "timeout", "délai d'attente", "tempo limite", "время ожидания", "limit czasu", "time-out" };

    /// <summary>
    /// A section starts at a non-blank line followed by a line of three or more dashes, and lines
    /// before the first header are ignored. Fields are a key, two or more spaces, then a value. A
    /// key with single spaces such as "tiempo de espera" stays whole, because the lazy key only
    /// stops where at least two spaces follow. Indented lines add values to the last field, so a
    /// multi-line list arrives as one field with several values.
    /// </summary>
    public static List<BcdSection> ParseBcdeditOutput(string text)
    {
        var sections = new List<BcdSection>();
        // Dropping carriage returns first makes CRLF and LF output split the same way, so no value
        // ends with a stray '\r'.
        var lines = text.Replace("\r", "").Split('\n');
        BcdSection? cur = null;
        int curField = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string next = i + 1 < lines.Length ? lines[i + 1] : string.Empty;
            // Looking one line ahead lets the header be recognised before its dash line is read.
            if (!string.IsNullOrWhiteSpace(line) && Regex.IsMatch(next.Trim(), @"^-{3,}$"))
            {
                cur = new BcdSection { Title = line.Trim() };
                sections.Add(cur);
                // A new section starts with no open field, so an indented line right after a
                // header is never attached to the previous section's last field.
                curField = -1;
                i++; // skip the dash line
                continue;
            }
            if (cur == null || string.IsNullOrWhiteSpace(line)) continue;

            // An indented line with no open field fails the key pattern below, which needs a
            // non-space first character, so it is skipped.
            if (char.IsWhiteSpace(line[0]) && curField >= 0)
            {
                cur.Items[curField].Value.Add(line.Trim());
                continue;
            }
            var m = Regex.Match(line, @"^(?<k>\S.*?)\s{2,}(?<v>\S.*)$");
            if (m.Success)
            {
                cur.Items.Add((m.Groups["k"].Value.Trim(), new List<string> { m.Groups["v"].Value.Trim() }));
                curField = cur.Items.Count - 1;
            }
        }
        return sections;
    }

    /// <summary>
    /// When no localized display-order key matches, it takes the field after the first whose values
    /// are all braced GUIDs and which has the most of them. For example, a three-GUID list wins
    /// over a one-GUID default field. An empty result leaves every entry marked as not in the menu.
    /// </summary>
    private static List<string> FindDisplayOrder(BcdSection s)
    {
        var all = s.GetAll(DisplayOrderKeys);
        if (all.Count > 0) return all;
        // Localized Windows: fall back to the only list in the section that looks
        // like a bunch of {guid} identifiers.
        return s.Items.Skip(1)
            .Where(it => it.Value.Count > 0 && it.Value.All(v => GuidRegex.IsMatch(v)))
            .OrderByDescending(it => it.Value.Count)
            .Select(it => it.Value)
            .FirstOrDefault() ?? new List<string>();
    }

    /// <summary>
    /// Falls back to the first field after the first that holds a single integer from 0 to 999,
    /// such as "30". Returns -1 when nothing qualifies.
    /// </summary>
    private static int FindTimeout(BcdSection s)
    {
        if (int.TryParse(s.Get(TimeoutKeys), out int t)) return t;
        // fallback: any field whose value is a small bare number
        foreach (var it in s.Items.Skip(1))
        {
            var v = it.Value;
            if (v.Count == 1 && int.TryParse(v[0], out int n) && n >= 0 && n <= 999) return n;
        }
        return -1;
    }

    /// <summary>
    /// Matched as whole words through ContainsWord, so "cd" does not hit "abcd". Classify only uses
    /// these for firmware entries that have no path.
    /// </summary>
    private static readonly string[] FirmwareDeviceKeywords = { "usb", "network", "pxe", "ipv4", "ipv6", "lan", "cd", "dvd", "hard drive", "hdd", "ssd", "nvme", "sata", "onboard", "uefi:", "efi network", "efi usb", "efi dvd", "removable", "floppy", "internal shell", "efi shell", "diskette", "m.2" };

    /// <summary>
    /// Word-boundary match: "arm" (ARM64 Windows) must NOT match inside "firmware",
    /// "cd" must NOT match inside "efi.cd". Prevents false-positive Linux detection.
    /// </summary>
    private static bool ContainsWord(string text, IEnumerable<string> words)
    {
        // The text is lower-cased to match the lower-case keyword lists, and null text becomes
        // empty, which matches nothing.
        string t = (text ?? string.Empty).ToLowerInvariant();
        // A keyword counts only when no letter or digit precedes it and no letter follows it. So
        // "arch" does not hit "search", but "mint" does hit "mint21", because a trailing digit is
        // allowed.
        return words.Any(w => Regex.IsMatch(t, @"(?<![a-z0-9])" + Regex.Escape(w) + @"(?![a-z])"));
    }

    // Linux/GRUB detection keywords (applies to both BIOS OS-loader entries and UEFI boot entries)
    public static readonly string[] LinuxKeywords = { "ubuntu", "linux", "grub", "fedora", "debian", "opensuse", "suse", "manjaro", "arch", "mint", "kali", "pop!_os", "pop_os", "centos", "red hat", "redhat", "rhel", "elementary", "zorin", "deepin", "endeavour", "garuda", "mx linux", "rocky", "alma", "gentoo", "slackware", "solus", "void", "nixos", "refind", "systemd-boot", "shim", "kubuntu", "xubuntu", "lubuntu", "parrot" };

    /// <summary>
    /// Shared by entry classification, which passes description plus path, and EFI folder listing,
    /// which passes the folder name.
    /// </summary>
    public static bool ContainsLinuxKeyword(string text) => ContainsWord(text, LinuxKeywords);

    // ---------------------------------------------------------------- scanning

    public async Task<BootScanResult> ScanAsync(string? espRoot, CancellationToken ct = default)
    {
        // Makes four bcdedit calls. Only a failure of the first aborts the scan with an Error; a
        // failure of any later call just leaves its part empty.
        var result = new BootScanResult();

        // current + default
        var curRun = await ProcessRunner.RunAsync("bcdedit.exe", "/enum {current} /v", ct: ct);
        if (!curRun.Success)
        {
            // Any non-zero exit, or output mentioning "denied", is reported as a rights problem
            // with the raw output appended. Otherwise the raw output is shown alone.
            result.Error = curRun.Combined.Contains("denied", StringComparison.OrdinalIgnoreCase) || curRun.ExitCode != 0
                ? "bcdedit needs Administrator rights — click 'Restart as Admin'. (" + curRun.Combined.Trim() + ")"
                : curRun.Combined;
            return result;
        }
        // The running entry's identifier comes from the first parsed section and is empty when
        // nothing parses. BuildEntry uses it to set IsCurrent.
        var curSection = ParseBcdeditOutput(curRun.StdOut).FirstOrDefault();
        result.CurrentId = curSection?.Identifier ?? string.Empty;

        // windows boot manager menu (order + default)
        var bootRun = await ProcessRunner.RunAsync("bcdedit.exe", "/enum {bootmgr} /v", ct: ct);
        var bootMgr = ParseBcdeditOutput(bootRun.StdOut).FirstOrDefault();
        var winMenuOrder = new List<string>();
        if (bootMgr != null)
        {
            winMenuOrder = FindDisplayOrder(bootMgr);
            result.DefaultId = bootMgr.Get(DefaultKeys);
            result.TimeoutSeconds = FindTimeout(bootMgr);
            var path = bootMgr.Get(PathKeys);
            // A boot manager path ending in ".efi" marks the PC as UEFI. The firmware scan below
            // can still set the flag if this check does not.
            result.IsUefi = path.EndsWith(".efi", StringComparison.OrdinalIgnoreCase);
        }

        // BIOS / legacy entries from the windows boot loader store
        var osRun = await ProcessRunner.RunAsync("bcdedit.exe", "/enum osloader /v", ct: ct);
        foreach (var s in ParseBcdeditOutput(osRun.StdOut))
        {
            // Only sections whose identifier is a literal braced GUID become entries, so named
            // aliases never reach the actions.
            if (!GuidRegex.IsMatch(s.Identifier)) continue;
            // The Windows menu order decides InMenu. espRoot is null here, so the
            // missing-boot-file check in Classify never applies to these entries.
            result.Entries.Add(BuildEntry(s, false, result.CurrentId, result.DefaultId, winMenuOrder, null));
        }

        // UEFI firmware menu entries
        var fwRun = await ProcessRunner.RunAsync("bcdedit.exe", "/enum firmware /v", ct: ct);
        if (fwRun.Success)
        {
            var fwSecs = ParseBcdeditOutput(fwRun.StdOut);
            // The firmware boot manager section supplies the firmware boot order and is skipped as
            // an entry below.
            var fwBoot = fwSecs.FirstOrDefault(s => s.Identifier.Equals(FwBootMgrGuid, StringComparison.OrdinalIgnoreCase));
            var fwOrder = fwBoot != null ? FindDisplayOrder(fwBoot) : new List<string>();
            foreach (var s in fwSecs)
            {
                if (!GuidRegex.IsMatch(s.Identifier)) continue;
                if (s.Identifier.Equals(FwBootMgrGuid, StringComparison.OrdinalIgnoreCase)) continue;
                result.Entries.Add(BuildEntry(s, true, result.CurrentId, result.DefaultId, fwOrder, espRoot));
            }
            // Any firmware section at all also counts as UEFI.
            if (!result.IsUefi) result.IsUefi = fwSecs.Count > 0;
        }

        return result;
    }

    public static BootEntryItem BuildEntry(BcdSection s, bool isFirmware, string currentId, string defaultId,
        List<string> displayOrder, string? espRoot)
    {
        // IsCurrent and IsDefault are only set for Windows menu entries, so a firmware entry with
        // the same identifier stays false. InMenu is a case-insensitive lookup in the order passed
        // in.
        var e = new BootEntryItem
        {
            IsFirmware = isFirmware,
            Store = isFirmware ? "UEFI Firmware Menu" : "Windows Boot Menu",
            Identifier = s.Identifier,
            Description = s.Get(DescKeys),
            Device = s.Get(DeviceKeys),
            Path = s.Get(PathKeys),
            IsCurrent = !isFirmware && s.Identifier.Equals(currentId, StringComparison.OrdinalIgnoreCase),
            IsDefault = !isFirmware && s.Identifier.Equals(defaultId, StringComparison.OrdinalIgnoreCase),
            InMenu = displayOrder.Any(d => d.Equals(s.Identifier, StringComparison.OrdinalIgnoreCase)),
        };

        Classify(e, espRoot);
        return e;
    }

    public static void Classify(BootEntryItem e, string? espRoot)
    {
        string desc = (e.Description + " " + e.Path).ToLowerInvariant();
        bool isWinBootMgr = e.Identifier.Equals(BootMgrGuid, StringComparison.OrdinalIgnoreCase) || e.Path.Contains("bootmgfw.efi", StringComparison.OrdinalIgnoreCase);
        // An entry counts as recovery if its device starts with "ramdisk", its description
        // contains "Recovery", or its path contains "winre".
        bool isRecovery = e.Device.StartsWith("ramdisk", StringComparison.OrdinalIgnoreCase) || e.Description.Contains("Recovery", StringComparison.OrdinalIgnoreCase) || e.Path.Contains("winre", StringComparison.OrdinalIgnoreCase);

        // The checks run in this order and the first match sets kind, colour, protection, reason
        // and advice. For example, an entry that is both running and mentions Linux is labelled as
        // running Windows and protected, because IsCurrent is tested first.
        if (isWinBootMgr) Set(e, "Windows Boot Manager", "#1D4ED8", true, "Starts Windows — deleting it makes the PC unbootable", "Never remove this entry.");
        else if (e.Identifier.Equals(MemDiagGuid, StringComparison.OrdinalIgnoreCase)) Set(e, "Memory Diagnostic", "#475569", true, "Windows memory test tool", string.Empty);
        else if (e.IsCurrent) Set(e, "Windows (running now)", "#15803D", true, "This is the Windows you are using right now", string.Empty);
        else if (isRecovery) Set(e, "Windows Recovery", "#0E7490", true, "Windows Recovery Environment (repair/reset tools)", "Keep it — needed for 'Reset this PC' and startup repair.");
        else if (ContainsLinuxKeyword(desc)) Set(e, "Linux / Other OS (GRUB)", "#B45309", false, string.Empty, "If you already removed this OS, delete this entry AND its leftover EFI folder (EFI Leftovers list) so it doesn't come back.");
        else if (e.IsFirmware && string.IsNullOrWhiteSpace(e.Path) && ContainsWord(desc, FirmwareDeviceKeywords)) Set(e, "Hardware Boot Device (USB/Network/Disk)", "#6D28D9", false, string.Empty, "Created by the BIOS for USB/network/disk boot. Usually harmless; the BIOS may re-create it.");
        else if (!e.IsFirmware || desc.Contains("windows")) Set(e, "Windows Installation", "#1E40AF", false, string.Empty, "Another Windows entry (e.g. old/duplicate install).");
        else Set(e, "Other / Unknown", "#6B531D", false, string.Empty, "Search Google with the entry name if unsure.");

        // Any default entry becomes protected even if its kind was not. A reason already set by a
        // protected kind is kept.
        if (e.IsDefault && !e.IsProtected)
        {
            e.IsProtected = true;
            e.ProtectReason = "Default Windows entry — set another entry as default first";
        }

        e.Status = "OK";
        e.StatusColor = "#15803D";
        // The disk check applies only to Windows menu entries that are neither the running system
        // nor recovery. Firmware entries get the boot-file check below instead.
        if (!e.IsFirmware && !e.IsCurrent && !isRecovery)
        {
            // Reads the drive letter from a device such as "partition=D:". A device in any other
            // form leaves the status OK.
            var drv = Regex.Match(e.Device, @"partition=([A-Za-z]):", RegexOptions.IgnoreCase);
            if (e.Device.Contains("unknown", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(e.Device))
                SetStatus(e, "Broken — target disk not found", "#B91C1C");
            else if (drv.Success)
            {
                string root = drv.Groups[1].Value.ToUpperInvariant() + ":\\";
                string winloadEfi = Path.Combine(root, "Windows", "System32", "winload.efi");
                string winloadExe = Path.Combine(root, "Windows", "System32", "winload.exe");
                // The entry is broken only when neither loader exists. For example, with
                // "partition=D:" it checks D:\Windows\System32\winload.efi and winload.exe.
                if (!File.Exists(winloadEfi) && !File.Exists(winloadExe))
                    SetStatus(e, $"Broken — no Windows found on {root}", "#B91C1C");
            }
        }
        else if (e.IsFirmware && !string.IsNullOrWhiteSpace(e.Path) && !string.IsNullOrWhiteSpace(espRoot) &&
                 !isWinBootMgr && !File.Exists(Path.Combine(espRoot, e.Path.TrimStart('\\'))))
        {
            SetStatus(e, "Stale — boot file missing (OS removed?)", "#B91C1C");
        }

        // "Hidden" is set only when nothing worse was found, so a broken or stale status takes
        // priority over being out of the menu.
        if (!e.InMenu && e.Status == "OK") SetStatus(e, "Hidden from menu", "#6B531D");
    }

    /// <summary>
    /// Every kind sets all five fields together, so a later call replaces earlier values instead of
    /// mixing them.
    /// </summary>
    private static void Set(BootEntryItem e, string kind, string color, bool prot, string reason, string advice)
    {
        e.Kind = kind; e.KindColor = color; e.IsProtected = prot; e.ProtectReason = reason; e.Advice = advice;
    }

    private static void SetStatus(BootEntryItem e, string status, string color) { e.Status = status; e.StatusColor = color; }

    // ---------------------------------------------------------------- actions

    public enum BootAction { Delete, Hide, Show, SetDefault, BootFirst, Rename }

    /// <summary>
    /// Checks an action against the flags Classify set, before any backup or command runs. A
    /// blocked action returns Ok false with a user-facing message.
    /// </summary>
    public static (bool Ok, string Message) ValidateAction(BootEntryItem e, BootAction action)
    {
        // Only literal GUIDs are accepted, and the firmware boot manager can never be the target
        // of any action.
        if (!GuidRegex.IsMatch(e.Identifier) || e.Identifier.Equals(FwBootMgrGuid, StringComparison.OrdinalIgnoreCase))
            return (false, "Invalid or protected boot manager identifier.");
        bool isWinBootMgr = e.Identifier.Equals(BootMgrGuid, StringComparison.OrdinalIgnoreCase) || e.Path.Contains("bootmgfw.efi", StringComparison.OrdinalIgnoreCase);
        switch (action)
        {
            case BootAction.Delete:
                // Delete honours IsProtected, which covers the boot manager, running, recovery,
                // memory diagnostic and default entries.
                if (e.IsProtected) return (false, "Blocked: " + e.ProtectReason + ".");
                break;
            case BootAction.Hide:
                // Hide is checked by role, not by IsProtected, so recovery and memory diagnostic
                // entries can still be hidden.
                if (isWinBootMgr || e.IsCurrent || e.IsDefault) return (false, "Blocked: Windows needs this entry in the menu.");
                break;
            case BootAction.Show: break;
            case BootAction.SetDefault:
                if (e.IsFirmware) return (false, "'Set Default' is for Windows Boot Menu entries. For UEFI entries use 'Boot First'.");
                // These prefix tests depend on the Status texts Classify writes ("Broken — …",
                // "Stale — …"). Changing those texts there changes what is blocked here.
                if (e.Status.StartsWith("Broken")) return (false, "Blocked: this entry is broken — it would make Windows fail to start.");
                // Compares against the exact kind text that Classify sets.
                if (e.Kind == "Windows Recovery") return (false, "Recovery can't be the default entry.");
                break;
            case BootAction.BootFirst:
                if (!e.IsFirmware) return (false, "'Boot First' changes the UEFI firmware order — select a UEFI Firmware Menu entry.");
                if (e.Status.StartsWith("Stale")) return (false, "Blocked: the boot file for this entry is missing.");
                break;
            case BootAction.Rename: break;
            default:
                return (false, "Unknown action.");
        }
        return (true, string.Empty);
    }

    /// <summary>
    /// Removes control/cmdline-untrusted characters so user text can go on the
    /// bcdedit command line safely (no "%" expansion, no ^ shenanigans, no quotes).
    /// </summary>
    public static string SanitizeDescription(string? text)
    {
        // NOTE: we are constructing a command line for bcdedit and user text
        // goes on it — keep it free of ^ % & | < > " and control chars so it
        // can't be misparsed (% expansion, ^ escapes, & injection).
        var clean = Regex.Replace(text ?? string.Empty, @"[""\r\n%^&|<>]", "").Trim();
        // The name is cut to 60 characters after stripping. For example, "My \"Test\" & 100%"
        // becomes "My Test  100", and the inner double space stays because only the ends are
        // trimmed.
        return clean.Length > 60 ? clean[..60] : clean;
    }

    /// <summary>
    /// Backups are kept under the portable base directory, so they stay with the tool.
    /// </summary>
    public static string BackupFolder => Path.Combine(FormatHelper.GetPortableBaseDirectory(), "BCD_Backups");

    public async Task<(bool Ok, string File, string Output)> BackupAsync(Action<string>? log = null)
    {
        Directory.CreateDirectory(BackupFolder);
        // The timestamp is to the second, so changes made at least a second apart get separate
        // backup files.
        string file = Path.Combine(BackupFolder, $"BCD_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.bcd");
        var r = await ProcessRunner.RunAsync("bcdedit.exe", $"/export \"{file}\"", log);
        // A backup counts only when bcdedit reports success and the exported file actually exists.
        bool ok = r.Success && File.Exists(file);
        AppLogger.LogInfo($"BCD backup {(ok ? "OK" : "FAILED")}: {file} {r.Combined.Trim()}");
        return (ok, file, r.Combined.Trim());
    }

    /// <summary>
    /// Imports the chosen export over the live store. Unlike the other changes, it takes no backup
    /// first.
    /// </summary>
    public Task<ProcessResult> RestoreAsync(string file, Action<string>? log = null)
        => ProcessRunner.RunAsync("bcdedit.exe", $"/import \"{file}\"", log);

    public static string BuildCommandArgs(BootEntryItem e, BootAction action, string newName = "")
    {
        string id = e.Identifier;
        // Firmware entries are shown, hidden and moved by editing the firmware boot manager's
        // display order. Windows entries use the /displayorder form for the Windows menu. The
        // renamed description is wrapped in quotes, and because quotes are stripped from it, it
        // cannot end that argument early.
        return action switch
        {
            BootAction.Delete => $"/delete {id} /cleanup",
            BootAction.Hide => e.IsFirmware
                ? $"/set {FwBootMgrGuid} displayorder {id} /remove"
                : $"/displayorder {id} /remove",
            BootAction.Show => e.IsFirmware
                ? $"/set {FwBootMgrGuid} displayorder {id} /addlast"
                : $"/displayorder {id} /addlast",
            BootAction.SetDefault => $"/default {id}",
            BootAction.BootFirst => $"/set {FwBootMgrGuid} displayorder {id} /addfirst",
            BootAction.Rename => $"/set {id} description \"{SanitizeDescription(newName)}\"",
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
    }

    public async Task<(bool Ok, string Message)> ApplyActionAsync(BootEntryItem e, BootAction action, Action<string> log, string newName = "")
    {
        // Validation and the name check run before the backup, so a rejected request leaves no
        // backup file. The backup runs before the command, so a failed backup means the store is
        // untouched.
        var (ok, why) = ValidateAction(e, action);
        if (!ok) return (false, why);
        // The name is checked after sanitizing, so a name made only of stripped characters such as
        // "%%" counts as empty.
        if (action == BootAction.Rename && string.IsNullOrWhiteSpace(SanitizeDescription(newName)))
            return (false, "Please enter a valid name.");

        var (bOk, bFile, bOut) = await BackupAsync(log);
        if (!bOk) return (false, "Change cancelled — automatic BCD backup failed: " + bOut);
        log($"Backup saved: {bFile}");

        string args = BuildCommandArgs(e, action, newName);
        log("> bcdedit " + args);
        var r = await ProcessRunner.RunAsync("bcdedit.exe", args, log);
        // Exit code and output are logged whether or not the command succeeded.
        AppLogger.LogInfo($"Boot action {action} on {e.Identifier} '{e.Description}': exit={r.ExitCode} {r.Combined.Trim()}");
        return (r.Success, r.Success ? $"{action} completed for '{e.DisplayName}'." : "bcdedit failed: " + r.Combined.Trim());
    }

    public async Task<(bool Ok, string Message)> SetTimeoutAsync(int seconds, Action<string> log)
    {
        // The value is clamped before the backup, so 45 becomes 30 and -5 becomes 0, and the
        // message reports the value actually written.
        seconds = Math.Clamp(seconds, 0, 30);
        var (ok, f, o) = await BackupAsync(log);
        if (!ok) return (false, "Cancelled — backup failed: " + o);
        var r = await ProcessRunner.RunAsync("bcdedit.exe", $"/timeout {seconds}", log);
        return (r.Success, r.Success ? $"Boot menu timeout set to {seconds} seconds." : r.Combined.Trim());
    }

    public async Task<(bool Ok, string Message)> AddWindowsEntryAsync(string name, string safeBoot, Action<string> log)
    {
        string desc = SanitizeDescription(name);
        if (string.IsNullOrWhiteSpace(desc)) return (false, "Please enter a name.");
        var (ok, f, o) = await BackupAsync(log);
        if (!ok) return (false, "Cancelled — backup failed: " + o);

        // Copies the running entry under the new description. The doubled braces in the
        // interpolated string produce a literal {current}.
        var r = await ProcessRunner.RunAsync("bcdedit.exe", $"/copy {{current}} /d \"{desc}\"", log);
        // The new entry's identifier is the first braced GUID found anywhere in standard output.
        var m = AnyGuidRegex.Match(r.StdOut);
        if (!r.Success || !m.Success) return (false, "Could not create entry: " + r.Combined.Trim());
        string newId = m.Value;
        if (!string.IsNullOrEmpty(safeBoot))
        {
            var sm = await ProcessRunner.RunAsync("bcdedit.exe", $"/set {newId} safeboot {safeBoot}", log);
            // If the flag fails, the copied entry stays in the store, and the message gives its
            // identifier.
            if (!sm.Success) return (false, "Entry created (" + newId + ") but Safe Mode flag failed: " + sm.Combined.Trim());
        }
        // The result of adding the entry to the menu is not inspected. Success is returned once
        // the copy and the optional flag have succeeded.
        await ProcessRunner.RunAsync("bcdedit.exe", $"/displayorder {newId} /addlast", log);
        AppLogger.LogInfo($"Added boot entry '{desc}' {newId} safeboot={safeBoot}");
        return (true, $"Added boot entry '{desc}'. It will appear in the Windows boot menu at next restart.");
    }

    // ---------------------------------------------------------------- EFI partition mount

    /// <summary>
    /// Mounts the EFI System Partition to a temporary letter. ALWAYS dispose via
    /// <c>await using</c> / Dispose to unmount — the EFI partition is hidden and left
    /// mounted it stays exposed to other programs & confuses the next scan.
    /// </summary>
    public sealed class EspMount : IAsyncDisposable
    {
        /// <summary>
        /// Holds a root such as "Z:\" once mounted, and stays empty otherwise.
        /// </summary>
        public string Root { get; private set; } = string.Empty;
        private string _letter = string.Empty;

        public static async Task<(EspMount? Mount, string Error)> MountAsync()
        {
            var used = DriveInfo.GetDrives().Select(d => d.Name.Substring(0, 1).ToUpperInvariant()).ToHashSet();
            // Tries letters from Z down to N and takes the first one no existing drive name starts
            // with.
            string? free = "ZYXWVUTSRQPON".Select(c => c.ToString()).FirstOrDefault(c => !used.Contains(c));
            if (free == null) return (null, "No free drive letter to mount the EFI partition.");
            var mr = await ProcessRunner.RunAsync("mountvol.exe", $"{free}: /S");
            string root = free + @":\";
            // Success is judged by the root directory appearing, not by mountvol's exit code.
            if (!Directory.Exists(root)) return (null, "Could not mount the EFI partition (needs Admin, UEFI PC): " + mr.Combined.Trim());
            // Only this path sets _letter, so only a mount made here is removed on dispose.
            return (new EspMount { Root = root, _letter = free }, string.Empty);
        }

        public async ValueTask DisposeAsync()
        {
            // Does nothing when no letter was set, so disposing an instance not created by
            // MountAsync runs no command.
            if (!string.IsNullOrEmpty(_letter))
                await ProcessRunner.RunAsync("mountvol.exe", $"{_letter}: /D");
        }
    }


    // ---------------------------------------------------------------- EFI leftover cleanup

    public static readonly HashSet<string> ProtectedEfiFolders = new(StringComparer.OrdinalIgnoreCase) { "Microsoft", "Boot" };

    /// <summary>
    /// Lists each folder directly under \EFI with its size, the firmware entries that point at it,
    /// and a kind. An ESP without an \EFI folder gives an empty list.
    /// </summary>
    public static List<EfiFolderItem> ListEfiFolders(string espRoot, IEnumerable<BootEntryItem> entries)
    {
        var list = new List<EfiFolderItem>();
        string efiDir = Path.Combine(espRoot, "EFI");
        if (!Directory.Exists(efiDir)) return list;

        foreach (string sub in Directory.GetDirectories(efiDir))
        {
            string name = Path.GetFileName(sub);
            var item = new EfiFolderItem { Name = name, SizeBytes = FolderSize(sub) };

            // which UEFI boot entries reference this folder?
            var refs = entries.Where(e => e.IsFirmware && e.Path.Contains(@"\" + name + @"\", StringComparison.OrdinalIgnoreCase)).Select(e => e.DisplayName).ToList();
            item.ReferencedBy = refs.Count == 0 ? "No boot entry uses it" : "Used by: " + string.Join(", ", refs);

            // A protected name is checked first, then a Linux keyword in the folder name, and
            // anything else falls to OEM / Other.
            if (ProtectedEfiFolders.Contains(name))
            {
                item.IsProtected = true;
                item.Kind = name.Equals("Microsoft", StringComparison.OrdinalIgnoreCase) ? "Windows Boot Files" : "Fallback Boot Loader";
                item.KindColor = "#1D4ED8";
                item.Note = "🔒 Required to start Windows — locked.";
            }
            else if (ContainsLinuxKeyword(name))
            {
                item.Kind = "Linux / GRUB leftover"; item.KindColor = "#B45309";
                item.Note = "Leftover from a Linux install. Safe to delete if that Linux is no longer installed on ANY disk.";
                // Linux leftovers are pre-selected only when no firmware entry references them.
                item.IsSelected = refs.Count == 0;
            }
            else
            {
                item.Kind = "OEM / Other"; item.KindColor = "#6B531D";
                item.Note = "May be a laptop vendor tool (HP/Dell/Lenovo diagnostics). Delete only if you know what it is.";
            }
            list.Add(item);
        }
        // False sorts before true, so deletable folders come first, and each group is sorted by
        // name.
        return list.OrderBy(i => i.IsProtected).ThenBy(i => i.Name).ToList();
    }

    public static (bool Ok, string Message) BackupAndDeleteEfiFolder(string espRoot, EfiFolderItem item)
    {
        // The item's own flag is not relied on alone. The name is checked again against the
        // protected set and rejected if it contains ".." or any character invalid in a file name,
        // including path separators, so the combined path stays one level under \EFI.
        if (item.IsProtected || ProtectedEfiFolders.Contains(item.Name) || item.Name.Contains("..") || item.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return (false, $"Blocked: '{item.Name}' is protected.");
        string src = Path.Combine(espRoot, "EFI", item.Name);
        if (!Directory.Exists(src)) return (false, "Folder not found.");

        // Each backup goes into EFI_Backups in the portable base directory, named after the folder
        // plus a timestamp.
        string backup = Path.Combine(FormatHelper.GetPortableBaseDirectory(), "EFI_Backups", $"{item.Name}_{DateTime.Now:yyyyMMdd_HHmmss}");
        try
        {
            // The copy is made before anything is removed, so an exception during copying leaves
            // the source in place and returns failure.
            CopyDirectory(src, backup);
            foreach (string fl in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.SetAttributes(fl, FileAttributes.Normal);
            Directory.Delete(src, recursive: true);
            AppLogger.LogInfo($"Deleted EFI folder \\EFI\\{item.Name} (backup: {backup})");
            return (true, $"Deleted \\EFI\\{item.Name} (backup saved to {backup}).");
        }
        catch (Exception ex)
        {
            AppLogger.LogError("EFI folder delete failed: " + item.Name, ex);
            return (false, "Failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies recursively and overwrites files of the same name already in the destination.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(src)) CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Sums all file lengths below the folder. Any error, such as access being denied on one
    /// subfolder, makes the whole size 0.
    /// </summary>
    private static long FolderSize(string dir)
    {
        try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch { return 0; }
    }
}
