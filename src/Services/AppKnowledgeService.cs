/*
 * Fills the Info fields of one installed-app item with a category, description, advice level,
 * advice text, colour and label, so the list can explain each entry before the user uninstalls it.
 * Enrich takes one of three paths. Browser web apps get fixed wording built from the host browser
 * name and return early. Other items are tested against the ordered rule table, where the first
 * matching pattern wins, and items that no rule matched get keyword-based generic text.
 * Browser-core items then get an extra warning that counts the web apps depending on them, and
 * LevelColor and LevelLabel turn the level string into the display colour and label at the end of
 * every path.
 */
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;

/// <summary>
/// Static knowledge base: explains what an installed app/driver is, what it's used for,
/// and whether it is safe to remove. Enriches InstalledAppItem rows before display.
/// Pure pattern matching on DisplayName — no network required.
/// </summary>
public static class AppKnowledgeService
{
    /// <summary>
    /// The three advice levels are plain strings stored on the item. LevelColor and LevelLabel
    /// compare against these exact values, so any other string is styled as CHECK.
    /// </summary>
    private const string Keep = "KEEP";
    private const string Check = "CHECK";
    private const string Safe = "SAFE";

    /// <summary>
    /// One catalogue entry. Pattern is tested with Regex.IsMatch against DisplayName, so it matches
    /// anywhere in the name unless it is anchored with ^ or $. The other four fields are copied
    /// unchanged onto the item when this entry is the first hit.
    /// </summary>
    private sealed record Rule(
        string Pattern,      // regex matched against DisplayName (IgnoreCase)
        string Category,     // e.g. "Graphics Driver"
        string Description,  // what it is / what it's used for
        string Level,        // KEEP | CHECK | SAFE
        string Advice);      // short removal recommendation

    // Order matters: first match wins. More specific patterns come before generic ones.
    private static readonly Rule[] Rules =
    [
        // ---------------- Runtime libraries ----------------
        new(@"Visual C\+\+.*Redistributable|Visual C\+\+ \d{4}.*Runtime", "Runtime Library",
            "Microsoft Visual C++ runtime files. Many games and programs (Adobe, Steam games, drivers) need these DLLs to start.",
            Keep, "Do NOT uninstall — apps and games may show 'MSVCP140.dll / VCRUNTIME140.dll missing' errors."),
        new(@"\.NET( Framework| Runtime| Desktop Runtime|Core)|Microsoft ASP\.NET|Windows Desktop Runtime", "Runtime Framework",
            "Microsoft .NET runtime that lets .NET-based applications run (including many utilities and this kind of software).",
            Keep, "Keep it unless you are sure no app needs this .NET version."),
        new(@"WebView2", "Runtime Component",
            "Microsoft Edge WebView2 Runtime — lets apps like Teams, Outlook, Widgets and many installers show web content.",
            Keep, "Do NOT uninstall — many modern Windows apps depend on it."),
        new(@"DirectX", "Graphics Runtime",
            "DirectX runtime components used by games and 3D/graphics applications.",
            Keep, "Keep for games and graphics apps."),
        new(@"\bJava\b|Java\(TM\)|OpenJDK|Temurin|Zulu", "Runtime (Java)",
            "Java runtime/JDK that runs Java-based programs (Minecraft Java, some banking/government tools, IDEs).",
            Check, "Safe to remove if you don't run any Java programs."),
        new(@"^Python \d|Python Launcher", "Programming Runtime",
            "Python programming language interpreter used by scripts and developer tools.",
            Check, "Remove only if you don't write/run Python scripts or tools that need it."),
        new(@"Node\.js", "Programming Runtime",
            "Node.js JavaScript runtime used for web development tools.",
            Check, "Remove only if you don't do JavaScript/web development."),
        new(@"Microsoft Update Health Tools|Windows PC Health Check|Update for Windows|KB\d{6,}", "Windows Component",
            "Windows Update helper / health check component installed by Microsoft.",
            Keep, "Leave it — Windows Update uses it."),
        new(@"GameInput|Gaming Services|Xbox", "Windows Gaming Component",
            "Microsoft gaming / Xbox services used by Xbox app, Game Pass and controller support.",
            Check, "Keep if you play Game Pass / Xbox games or use controllers."),

        // ---------------- GPU & chipset drivers ----------------
        new(@"NVIDIA (Graphics Driver|Display|PhysX|HD Audio|FrameView|App|GeForce)|GeForce Experience", "GPU Driver / Utility",
            "NVIDIA graphics driver or companion tool that makes your NVIDIA GPU work properly (display, games, video).",
            Keep, "Do NOT uninstall the graphics driver — screen resolution and game performance can break."),
        new(@"AMD (Software|Radeon|Chipset)|Radeon Software|AMD Adrenalin", "GPU / Chipset Driver",
            "AMD graphics or chipset driver software for your AMD hardware.",
            Keep, "Keep — required for AMD GPU/CPU features."),
        new(@"Intel\(R\)|Intel (Graphics|Driver|Management|Rapid|Wireless|Bluetooth|Chipset|Arc)", "Hardware Driver (Intel)",
            "Intel driver or hardware management component (graphics, Wi-Fi, Bluetooth, chipset, storage).",
            Keep, "Keep — removing can break Wi-Fi, Bluetooth, display or storage features."),
        new(@"Realtek", "Audio / Network Driver",
            "Realtek audio, card reader or network driver that powers your sound or LAN/Wi-Fi hardware.",
            Keep, "Keep — removing can stop your speakers/headphones or internet adapter working."),
        new(@"Synaptics|ELAN|Precision Touchpad", "Touchpad Driver",
            "Laptop touchpad driver and gesture settings.",
            Keep, "Keep — touchpad gestures may stop working."),
        new(@"Logitech|Razer|Corsair|SteelSeries|HyperX", "Peripheral Utility",
            "Software for your mouse/keyboard/headset (RGB lighting, macros, DPI settings).",
            Check, "Safe to remove if you don't need the RGB/macro customization."),
        new(@"MSI Afterburner|RivaTuner|HWiNFO|CPU-Z|GPU-Z|CrystalDisk", "Hardware Monitoring",
            "Tool to monitor or tune CPU/GPU temperatures, clocks and disk health.",
            Safe, "Safe to remove if you don't use it."),
        new(@"^(HP|Dell|Lenovo|ASUS|Acer|MSI) ", "OEM Laptop Utility",
            "Manufacturer utility from your PC brand (updates, battery, function keys, support).",
            Check, "Some control hotkeys/battery modes — remove only if you don't need them."),

        // ---------------- Browsers ----------------
        new(@"^Google Chrome", "Web Browser",
            "Google Chrome web browser — also hosts Chrome web apps you installed (YouTube, Gmail, etc.).",
            Check, "Uninstalling removes Chrome AND all Chrome web apps. To remove only one Chrome app, uninstall that app instead."),
        new(@"^Microsoft Edge", "Web Browser (Windows)",
            "Microsoft Edge browser built into Windows; many Windows features open links in it.",
            Keep, "Windows needs Edge — keep it."),
        new(@"Mozilla Firefox", "Web Browser",
            "Mozilla Firefox web browser.",
            Check, "Safe to remove if you use another browser (export bookmarks first)."),
        new(@"^Brave|^Vivaldi|^Opera", "Web Browser",
            "Alternative Chromium-based web browser.",
            Check, "Safe to remove if you use another browser."),

        // ---------------- Office & office-adjacent ----------------
        new(@"Microsoft 365|Microsoft Office|Office 16|Office 15", "Office Suite",
            "Microsoft Word, Excel, PowerPoint, Outlook office apps.",
            Check, "Keep if you use Word/Excel. Reinstalling requires your Microsoft account/license."),
        new(@"Microsoft Teams|^Teams", "Communication",
            "Microsoft Teams chat, meeting and video call app.",
            Check, "Safe to remove if you don't use Teams."),
        new(@"OneDrive", "Cloud Storage",
            "Microsoft OneDrive — syncs your Desktop/Documents/Pictures to the cloud.",
            Check, "Make sure your files are fully synced/downloaded before uninstalling."),
        new(@"Adobe Acrobat|Acrobat Reader", "PDF Reader",
            "Adobe software to open, fill and sign PDF files.",
            Safe, "Safe to remove if you use another PDF reader (Edge/Chrome can open PDFs)."),
        new(@"Adobe (Photoshop|Premiere|After Effects|Illustrator|Lightroom|Creative Cloud)", "Creative Software",
            "Adobe creative application for photo/video/design editing.",
            Check, "Remove via Creative Cloud if possible; keep if you use it."),
        new(@"Notepad\+\+|Sublime Text", "Text Editor",
            "Advanced text/code editor.",
            Safe, "Safe to remove if unused."),

        // ---------------- Developer tools ----------------
        new(@"Visual Studio Code|^Microsoft Visual Studio|JetBrains|IntelliJ|PyCharm|Android Studio", "Developer IDE",
            "Code editor / development environment for programming.",
            Check, "Remove only if you no longer develop software."),
        new(@"Windows Software Development Kit|Windows SDK|Windows Kits", "Developer SDK",
            "Windows SDK tools used to build software.",
            Check, "Safe to remove if you don't compile Windows software."),
        new(@"^Git( version|$| \d)|GitHub Desktop", "Developer Tool",
            "Git version control for source code.",
            Check, "Remove only if you don't use Git."),
        new(@"Docker", "Developer Tool",
            "Docker containers platform.",
            Check, "Removing deletes local containers/images."),
        new(@"VirtualBox|VMware", "Virtual Machine",
            "Runs other operating systems inside a virtual PC.",
            Check, "Your virtual machines won't open after uninstall."),

        // ---------------- Games, media & entertainment ----------------
        new(@"VLC", "Media Player",
            "VLC media player — plays almost any video/audio format.",
            Safe, "Safe to remove if you use another player."),
        new(@"K-Lite|Codec", "Video Codecs",
            "Codec pack that lets players open extra video/audio formats.",
            Check, "Some videos may stop playing in old players."),
        new(@"Spotify", "Music Streaming",
            "Spotify music streaming app.",
            Safe, "Safe to remove (web player still works)."),
        new(@"iTunes|Apple (Mobile|Application) Support|Bonjour", "Apple Component",
            "Apple iTunes / iPhone connection support components.",
            Check, "Keep if you connect an iPhone/iPad to this PC."),
        new(@"OBS Studio", "Screen Recording",
            "OBS Studio for streaming and screen recording.",
            Safe, "Safe to remove if unused."),
        new(@"Zoom", "Video Meetings",
            "Zoom video conferencing app.",
            Safe, "Safe to remove (can join via browser)."),
        new(@"Discord", "Chat / Voice",
            "Discord voice and text chat app (gaming communities).",
            Safe, "Safe to remove if unused."),
        new(@"Telegram|WhatsApp|Messenger|Skype|Viber", "Messaging",
            "Desktop messaging app.",
            Safe, "Safe to remove; chats stay in your phone/cloud."),
        new(@"AnyDesk|TeamViewer|RustDesk|Chrome Remote Desktop", "Remote Access",
            "Remote desktop tool — lets someone control this PC remotely.",
            Check, "Remove if you don't use it (unused remote tools are a security risk)."),
        new(@"^Steam$|Steam Client", "Game Launcher",
            "Steam game store and launcher.",
            Check, "Uninstalling Steam can also remove installed Steam games."),
        new(@"Epic Games|EA app|Origin|Ubisoft Connect|Battle\.net|GOG Galaxy|Riot", "Game Launcher",
            "Game store/launcher required to start its games.",
            Check, "Its games won't launch without it."),

        // ---------------- Utilities & security ----------------
        new(@"7-Zip|WinRAR|PeaZip|Bandizip", "Archive Tool",
            "Opens and creates ZIP/RAR/7Z compressed files.",
            Safe, "Safe to remove (Windows can open basic ZIP files)."),
        new(@"Internet Download Manager|IDM", "Download Manager",
            "Accelerates downloads and grabs videos from browsers.",
            Safe, "Safe to remove if unused."),
        new(@"qBittorrent|uTorrent|BitTorrent", "Torrent Client",
            "Downloads files via torrent.",
            Safe, "Safe to remove if unused."),
        new(@"Avast|AVG|McAfee|Norton|Kaspersky|ESET|Bitdefender|Malwarebytes|Avira|Sophos|Trend Micro", "Antivirus / Security",
            "Third-party antivirus or security suite protecting this PC.",
            Check, "If removed, make sure Windows Defender turns back on. Use the vendor's removal tool if uninstall fails."),
        new(@"PowerToys", "Windows Utility",
            "Microsoft PowerToys productivity tools (FancyZones, Color Picker...).",
            Safe, "Safe to remove if unused."),
        new(@"CCleaner|IObit|Driver Booster|Advanced SystemCare|Wise ", "System Utility",
            "Third-party cleanup/optimizer utility (often bundles ads/background services).",
            Safe, "Safe to remove."),
        new(@"Dropbox|Google Drive|MEGA", "Cloud Storage",
            "Cloud file sync app.",
            Check, "Make sure files are synced before removing.")
    ];

    /// <summary>
    /// Fills in the Info* fields on an item.
    /// </summary>
    public static void Enrich(InstalledAppItem app)
    {
        // Web apps never reach the rule table, the generic fallback or the browser-core note. This
        // branch sets every Info field itself, including the colour and label that the normal path
        // sets at the end, and then returns.
        if (app.IsWebApp)
        {
            // HostBrowserName is inserted as stored, so a host of Google Chrome gives the category
            // 'Google Chrome Web App'.
            app.InfoCategory = $"{app.HostBrowserName} Web App";
            app.InfoDescription = $"'{app.DisplayName}' is a website installed as an app through {app.HostBrowserName} " +
                                  $"(it opens in its own window with its own Start menu/taskbar shortcut).";
            // Web apps are always SAFE, whatever their name.
            app.InfoAdviceLevel = Safe;
            app.InfoAdvice = $"Safe to uninstall — only this web app shortcut is removed.";
            // This note lists what is kept, which is the reverse of the browser-core warning that
            // the browser's own row gets further down.
            app.InfoExtraNote = $"🛡 {app.HostBrowserName} itself, your other web apps, bookmarks, passwords and history will NOT be removed.";
            // Colour and label must be set here because the return below skips the shared step at
            // the end of the method.
            app.InfoAdviceColor = LevelColor(app.InfoAdviceLevel);
            app.InfoAdviceLabel = LevelLabel(app.InfoAdviceLevel);
            return;
        }

        // Rules are scanned in array order and the break stops at the first match, so specific
        // patterns must stay above general ones. For example, 'Microsoft Edge WebView2 Runtime'
        // hits the WebView2 rule (KEEP, Runtime Component) before it reaches the ^Microsoft Edge
        // browser rule further down.
        foreach (var r in Rules)
        {
            // IgnoreCase lets 'nvidia geforce experience' match the same rule as the capitalised
            // name. A null DisplayName makes Regex.IsMatch throw ArgumentNullException, so callers
            // must supply a string.
            if (System.Text.RegularExpressions.Regex.IsMatch(app.DisplayName, r.Pattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // All four fields come from the one matching rule, with nothing merged from other
                // rules. InfoExtraNote is not touched here.
                app.InfoCategory = r.Category;
                app.InfoDescription = r.Description;
                app.InfoAdviceLevel = r.Level;
                app.InfoAdvice = r.Advice;
                break;
            }
        }

        // Fall back to generic guidance if nothing matched.
        if (string.IsNullOrWhiteSpace(app.InfoDescription))
        {
            // This block runs only when InfoDescription is still empty or whitespace. Every rule
            // has a non-empty description, so a catalogue match always skips it. A description
            // already present before the call also skips it.
            var name = app.DisplayName;
            // The three keyword tests run in priority order, and each keyword matches as a
            // substring with case ignored. A name holding several keywords takes the first test:
            // 'Sample Chipset Update' contains both chipset and Update, so it becomes a KEEP
            // Hardware Driver rather than a CHECK Background Helper.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"driver|chipset|firmware", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                app.InfoCategory = "Hardware Driver";
                // The description names the publisher rather than the device, because only a
                // keyword in the name was recognised.
                app.InfoDescription = $"Driver software from {app.Publisher} that makes a hardware device in this PC work.";
                // Drivers found by keyword default to KEEP, the same level as the catalogued GPU
                // and chipset rules.
                app.InfoAdviceLevel = Keep;
                app.InfoAdvice = "Keep — removing a driver can disable the related device.";
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(name, @"runtime|redistributable|framework|library|SDK", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // Any name containing runtime, redistributable, framework, library or sdk in any
                // case that no rule caught lands here and is marked KEEP.
                app.InfoCategory = "Runtime / Library";
                app.InfoDescription = $"Shared component from {app.Publisher} that other programs may need in order to run.";
                app.InfoAdviceLevel = Keep;
                app.InfoAdvice = "Keep unless you are sure nothing depends on it.";
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(name, @"update|helper|service|agent", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // This branch is reached only when the name has none of the driver or runtime
                // keywords. For example, 'Sample Update Service' becomes a CHECK Background
                // Helper.
                app.InfoCategory = "Background Helper";
                app.InfoDescription = $"Background updater/helper service from {app.Publisher} for one of its main apps.";
                app.InfoAdviceLevel = Check;
                app.InfoAdvice = "Usually removed automatically with its main app; check before removing alone.";
            }
            else
            {
                // This is the last resort for names with no recognised keyword. The level stays
                // CHECK rather than SAFE because nothing about the program is known.
                app.InfoCategory = "Application";
                // When InstallDate is exactly the dash string, the date clause is dropped and the
                // sentence ends after the publisher. Any other value is inserted as stored, giving
                // 'Program published by P, installed on D.' followed by the Info hint.
                app.InfoDescription = $"Program published by {app.Publisher}" +
                                      (app.InstallDate != "—" ? $", installed on {app.InstallDate}." : ".") +
                                      " Click 'ℹ Info' → Google for full details about what it does.";
                app.InfoAdviceLevel = Check;
                app.InfoAdvice = "Safe to remove if you don't recognize or use it (search Google first if unsure).";
            }
        }

        // Extra context regardless of catalog match.
        if (app.IsBrowserCore)
        {
            // IsBrowserCore is checked after the catalogue and the fallback, so a browser keeps
            // its rule text and only gains this note. With RelatedWebAppCount 3 on Google Chrome,
            // the note warns that 3 web apps go too and points to the 'Chrome Web App' badge. With
            // 0, it only says the whole browser is removed. Items that are not browser cores keep
            // whatever InfoExtraNote they already had.
            app.InfoExtraNote = app.RelatedWebAppCount > 0
                ? $"⚠ Uninstalling {app.HostBrowserName} will ALSO remove {app.RelatedWebAppCount} web app(s) installed from it. " +
                  $"To remove just one, uninstall that web app (teal '{ShortName(app.HostBrowserName)} Web App' badge) instead."
                : $"⚠ This removes the whole {app.HostBrowserName} browser.";
        }

        // This runs for every non-web-app item after the level is final, so the colour and label
        // always agree with InfoAdviceLevel.
        app.InfoAdviceColor = LevelColor(app.InfoAdviceLevel);
        app.InfoAdviceLabel = LevelLabel(app.InfoAdviceLevel);
    }

    /// <summary>
    /// Only the exact names 'Google Chrome' and 'Microsoft Edge' are shortened for the badge text.
    /// The comparison is case-sensitive, and any other browser name, such as 'Brave', is returned
    /// unchanged.
    /// </summary>
    private static string ShortName(string browser) =>
        browser == "Google Chrome" ? "Chrome" :
        browser == "Microsoft Edge" ? "Edge" : browser;

    /// <summary>
    /// Maps a level to a hex colour string. Matching is exact and case-sensitive, so only 'KEEP'
    /// and 'SAFE' get their own colours. Everything else, including CHECK, lowercase 'keep' or
    /// null, gets the third colour.
    /// </summary>
    public static string LevelColor(string level) => level switch
    {
        Keep => "#B91C1C",
        Safe => "#15803D",
        _ => "#B8860B"
    };

    /// <summary>
    /// Uses the same cases as LevelColor, so a level always gets the label that matches its colour.
    /// Unknown values read 'CHECK before removing'.
    /// </summary>
    public static string LevelLabel(string level) => level switch
    {
        Keep => "KEEP — Needed",
        Safe => "SAFE to remove",
        _ => "CHECK before removing"
    };
}
