/*
 * Turns one Microsoft Defender detection record into a plain-language explanation made of a
 * summary, descriptive paragraphs, a list of likely origins, advice text and an encyclopedia
 * lookup address. Explain first splits the detection name into type, platform, family and suffix
 * with Parse. It then looks each part up in switch tables and in the family data to build the
 * descriptive paragraphs. Origin clues come from the detection's resource strings, its process
 * name and its detection source id, kept in first-seen order, and a family or type fallback is
 * added when nothing more specific is found. All shared state is static and read-only: the family
 * records, the variant-to-index map, the generic-name set and the piracy word list.
 */
using DriveSpacer.Models;

namespace DriveSpacer.Services;

/// <summary>Explains a <see cref="ThreatItem"/> in plain language.</summary>
public static class ThreatExplainer
{
    /// <summary>
    /// Builds the result in a fixed order: paragraphs, then origins, then advice, then summary and
    /// lookup. WhatItIs joins the paragraphs with blank lines, and WhereFrom is the ordered origin
    /// list. Example: "Trojan:Win32/Foo.A!ml" parses to type Trojan, platform Win32, family Foo and
    /// suffix ml. That gives the trojan paragraph, no family paragraph, no platform paragraph
    /// (Win32 is null) and the machine-learning paragraph. The summary is "Trojan · Foo · Windows
    /// program".
    /// </summary>
    public static ThreatExplanation Explain(ThreatItem t)
    {
        // Any of the four parts comes back empty when its separator is missing from t.Name.
        var (type, platform, family, suffix) = Parse(t.Name);

        // The type paragraph always comes first. An empty type still produces a generic "flagged
        // as harmful" sentence, so paragraphs is never empty.
        var paragraphs = new List<string> { TypeDescription(type) };

        // A known family wins over the heuristic and generic checks. The three branches are
        // exclusive, so at most one family paragraph is added, and the lookup ignores case.
        var fam = FindFamily(family);
        // The "Susp" prefix test ignores case and runs before the generic-set check. A family of
        // "Suspicious", which is also in GenericFamilies, therefore gets the heuristic text rather
        // than the generic one.
        if (fam is not null) paragraphs.Add(fam.Description);
        else if (family.StartsWith("Susp", StringComparison.OrdinalIgnoreCase))
            paragraphs.Add("“" + family + "” is a heuristic detection: Defender saw something that malware typically does (for example a program launching a hidden or unusual command) rather than a known malicious file. These are worth checking but are also triggered by legitimate scripts, developer tools and automation.");
        else if (family.Length > 0 && IsGenericFamily(family))
            paragraphs.Add("“" + family + "” is a generic name Microsoft uses for files that look malicious but don't match a named family. It's commonly attached to cracked software, game cheats, keygens and fake installers. A small share are false positives on unsigned homemade or niche tools.");

        // Win32, Win64, DOS and empty platforms return null, so they add no paragraph.
        var platformLine = PlatformDescription(platform);
        if (platformLine is not null) paragraphs.Add(platformLine);

        // Unknown suffixes return null. Matching ignores case because SuffixDescription lowercases
        // the suffix first.
        var suffixLine = SuffixDescription(suffix);
        if (suffixLine is not null) paragraphs.Add(suffixLine);

        // Where it comes from, as far as Defender could tell us.
        var origins = new List<string>();
        // Hints from every resource are merged with a linear Contains check, which keeps
        // first-seen order and drops repeated sentences. For example, two files in the same
        // Downloads folder give the Downloads sentence only once.
        foreach (var r in t.Resources)
            foreach (var hint in ResourceHints(r))
                if (!origins.Contains(hint)) origins.Add(hint);

        // The result is null for a blank name, for "Unknown", or for Defender's own scanning
        // processes. Otherwise it is deduplicated against the resource hints already collected.
        var processHint = ProcessHint(t.ProcessName);
        if (processHint is not null && !origins.Contains(processHint)) origins.Add(processHint);

        // This is added without a duplicate check. Every SourceHint sentence begins with "Defender
        // ", and the fallback test below relies on that prefix.
        var sourceHint = SourceHint(t.DetectionSourceId);
        if (sourceHint is not null) origins.Add(sourceHint);

        // When a family record was found, its origin always closes the list. Otherwise the type's
        // general origin is appended only if the list is empty or every entry starts with
        // "Defender ", because those sentences say how it was caught rather than where it came
        // from. A folder, download or process hint therefore suppresses the fallback.
        if (fam?.Origin is { } famOrigin) origins.Add(famOrigin);
        else if (origins.Count == 0 || origins.All(o => o.StartsWith("Defender ")))
            origins.Add(TypeOrigin(type));

        // Exactly one base sentence is chosen, in priority order: allowed status first, then an
        // item still needing action, then an already handled item. The steps after this only
        // append to it.
        string action;
        // Status 5 is checked before NeedsAction, so an allowed item gets the allow warning even
        // if NeedsAction is also set.
        if (t.StatusId == 5) // allowed
            action = "You chose to allow this item, so Defender is ignoring it. Only keep it if you're certain it's safe and you trust where it came from; otherwise remove the allow in Windows Security → Protection history.";
        else if (t.NeedsAction)
            action = "It's still on this PC. Press “Remove active threats”, or open Protection history to quarantine it. Then run a full scan.";
        else
            action = "Defender has already dealt with it, so no action is needed for this file. If you know the file is safe (a false positive), you can restore it from Protection history.";

        // An item counts as a data stealer if its type is one of the four spying or remote-control
        // types, or if its family record sets StealsData. A plain Trojan whose family maps to the
        // info-stealer record therefore still counts.
        var stealer = type is "PWS" or "TrojanSpy" or "Backdoor" or "RemoteAccess" || (fam?.StealsData ?? false);
        // Having run outranks the stealer-only warning. A stealer that ran gets the
        // password-change advice, and any other type that ran gets a rescan note. A stealer that
        // did not run gets the softer note only while it still needs action, and nothing is
        // appended otherwise.
        if (t.DidExecute)
            action += stealer
                ? " It ran before it was caught, and this kind of malware steals saved passwords, browser cookies and crypto wallets. From a different, clean device, change your important passwords (email first), sign out of all sessions, and turn on two-factor authentication."
                : " It ran before it was caught, so run a full scan to check it didn't leave anything else behind.";
        else if (stealer && t.NeedsAction)
            action += " If you opened the file, treat your saved passwords as exposed and change them from another device.";

        // This is an ordinal prefix test, so every PUA-prefixed type, such as PUAMiner, also gets
        // the apps-and-extensions tip. Each tip is appended to the same string, so one result can
        // carry several extra sentences.
        if (type.StartsWith("PUA", StringComparison.Ordinal) || type is "SoftwareBundler" or "Adware" or "BrowserModifier")
            action += " Check Settings → Apps for anything you don't remember installing, and remove unknown browser extensions.";

        // The comparison is exact, so only the type "Ransom" itself gets the ransomware note.
        if (type == "Ransom")
            action += " Don't pay. Check your files and backups, and disconnect the PC from the network if files are being renamed or encrypted.";

        // The parts are the friendly type, then the family record's display name (or else the raw
        // family), then the short platform. Null or empty parts are dropped by the join below. A
        // bare name such as "Foo", with no colon or slash, therefore yields just "Foo".
        var summaryParts = new[] { FriendlyType(type), fam?.Name ?? (family.Length > 0 ? family : null), PlatformShort(platform) };
        // Example: "PUAMiner:Win32/Foo" joins to "Potentially unwanted app · Foo · Windows
        // program".
        var summary = string.Join(" · ", summaryParts.Where(x => !string.IsNullOrEmpty(x)));

        // The full detection name, not just the family, is escaped with Uri.EscapeDataString. This
        // lets characters such as ':', '/' and '!' travel intact as one query value.
        var encyclopedia = "https://www.microsoft.com/en-us/wdsi/threats/malware-encyclopedia-description?Name=" + Uri.EscapeDataString(t.Name);
        return new ThreatExplanation(
            Summary: summary,
            WhatItIs: string.Join("\n\n", paragraphs),
            WhereFrom: origins,
            WhatToDo: action,
            LookupUrl: encyclopedia);
    }

    // ------------------------------------------------------------------
    // Name parsing (Type:Platform/Family.Variant!Suffix)
    // ------------------------------------------------------------------

    private static (string Type, string Platform, string Family, string Suffix) Parse(string name)
    {
        // These defaults mean that when a separator is missing, its part stays empty and the whole
        // remainder stays in the family.
        var type = "";
        var platform = "";
        var family = name;
        var suffix = "";

        // A colon at index 0 is ignored because of colon > 0, so ":X" keeps the colon as part of
        // the family text.
        var colon = family.IndexOf(':');
        if (colon > 0) { type = family[..colon]; family = family[(colon + 1)..]; }

        // The suffix is cut off before the platform split, so a '/' that appears after '!' stays
        // in the suffix instead of being read as the platform separator. A '!' at index 0 is
        // accepted (bang >= 0) and leaves an empty family.
        var bang = family.IndexOf('!');
        if (bang >= 0) { suffix = family[(bang + 1)..]; family = family[..bang]; }

        var slash = family.IndexOf('/');
        // As with the colon, a slash at index 0 is not treated as a separator.
        if (slash > 0) { platform = family[..slash]; family = family[(slash + 1)..]; }

        // Only the text before the first dot survives, which drops the variant: "Foo.A" and
        // "Foo.gen" both become "Foo". Split always returns at least one element, so an empty
        // family simply stays empty.
        family = family.Split('.')[0];

        // Trace: "Trojan:Win32/Foo.A!ml" loses "Trojan" at the colon, then "ml" at the bang, then
        // "Win32" at the slash, then ".A" at the dot, returning ("Trojan", "Win32", "Foo", "ml").
        return (type, platform, family, suffix);
    }

    /// <summary>
    /// Gives the short label used in the summary. The PUA prefix arm is tested before the exact
    /// names. Types without an arm, such as Trojan or Worm, pass through unchanged, and an empty
    /// type maps to an empty string so the summary join drops it.
    /// </summary>
    private static string FriendlyType(string type) => type switch
    {
        "" => "",
        _ when type.StartsWith("PUA", StringComparison.Ordinal) => "Potentially unwanted app",
        "PWS" => "Password stealer",
        "HackTool" => "Hack tool",
        "VirTool" => "Malware-building tool",
        "TrojanDownloader" => "Trojan downloader",
        "TrojanDropper" => "Trojan dropper",
        "TrojanSpy" => "Spyware trojan",
        "TrojanClicker" => "Click-fraud trojan",
        "TrojanProxy" => "Proxy trojan",
        "Ransom" => "Ransomware",
        "SoftwareBundler" => "Software bundler",
        "BrowserModifier" => "Browser hijacker",
        "RemoteAccess" => "Remote access tool",
        "MonitoringTool" => "Monitoring tool",
        "Behavior" => "Suspicious behavior",
        _ => type,
    };

    /// <summary>
    /// Arms are tried in order. Exact names match first, and the PUA prefix arm catches every PUA
    /// variant, appending an extra miner sentence only for PUAMiner. "Tool" and "Program" share one
    /// sentence, and any type without an arm is quoted back inside a generic sentence.
    /// </summary>
    private static string TypeDescription(string type) => type switch
    {
        "Trojan" => "A trojan is a malicious program disguised as something you'd want to run — a game, a crack, an installer or a document. Once it runs it can download more malware, steal data, or give someone else control of the PC.",
        "TrojanDownloader" => "A trojan downloader is a small program whose job is to fetch and install other malware from the internet. On its own it's a doorway; the danger is what it pulls in.",
        "TrojanDropper" => "A trojan dropper carries other malware hidden inside it and unpacks (“drops”) it onto the PC when it runs.",
        "TrojanSpy" => "Spyware that quietly records what you do — keystrokes, screenshots, saved logins — and sends it to the attacker.",
        "TrojanClicker" => "Malware that secretly loads web pages or clicks ads in the background to earn money for its author.",
        "TrojanProxy" => "Malware that turns the PC into a relay so criminals can route their internet traffic through your connection.",
        "PWS" => "A password stealer (info stealer) grabs saved browser passwords, cookies, session tokens, Discord/Steam logins and crypto wallets, and uploads them to the attacker, usually within seconds of running.",
        "Backdoor" => "A backdoor lets an attacker connect to the PC remotely and run commands, upload files or install more malware without you noticing.",
        "Ransom" => "Ransomware encrypts your files and demands payment to unlock them.",
        "Worm" => "A worm copies itself to other places on its own — USB drives, network shares, other PCs — without you running it each time.",
        "Virus" => "A virus infects other files (usually programs) by inserting its own code into them, so it spreads whenever an infected file is run or shared.",
        "Exploit" => "An exploit is code that abuses a bug in software (a browser, Office, Windows, a PDF reader) to run commands without your permission. It's usually the first step in installing other malware.",
        "HackTool" => "A hack tool isn't malware in itself but is used to break into or bypass protections — for example password crackers, license activators (KMS), cheat injectors or keygens. Criminals often hide real malware inside them.",
        "VirTool" => "A tool used to build, pack or hide malware. Finding one usually means malware was being prepared or unpacked on the PC.",
        "SoftwareBundler" => "A software bundler is an installer that sneaks extra programs (toolbars, “PC optimizers”, adware) onto the PC alongside the one you wanted.",
        "Adware" => "Adware shows unwanted ads, pop-ups or injects ads into web pages.",
        "BrowserModifier" => "A browser hijacker changes your browser's homepage, search engine or settings without asking, usually to show ads or track searches.",
        "RemoteAccess" => "A remote access tool lets someone control the PC from elsewhere. Legitimate ones exist (support tools), but this one was flagged because it's often abused.",
        "MonitoringTool" => "Monitoring software that records activity (keystrokes, screens, messages). It can be installed by someone with access to the PC to watch what you do.",
        "Behavior" => "Defender didn't flag a file but something a program did — for example a document launching PowerShell, or a process injecting code into another. The program responsible was stopped.",
        "Misleading" => "A program that makes false claims, such as fake “your PC has 500 errors” warnings, to scare you into paying.",
        "Rogue" => "Fake security software that pretends to find infections so you'll pay for a “full version”.",
        "Tool" or "Program" => "A program that isn't strictly malicious but has features that are commonly misused.",
        _ when type.StartsWith("PUA", StringComparison.Ordinal) =>
            "A potentially unwanted app (PUA) isn't a virus, but it's software most people don't want: bundled installers, adware, browser toolbars, aggressive “cleaners” or hidden crypto miners." +
            (type == "PUAMiner" ? " This one is a crypto miner, which uses your CPU or GPU to earn cryptocurrency for someone else, making the PC slow, hot and noisy." : ""),
        "" => "Microsoft Defender flagged this item as harmful.",
        _ => "Microsoft Defender classifies this as “" + type + "”.",
    };

    /// <summary>
    /// Used only as the origin fallback in Explain. The adware-style arm needs a when guard because
    /// it combines a prefix test with exact names. Anything unmatched, including Trojan and an
    /// empty type, falls through to the general download text.
    /// </summary>
    private static string TypeOrigin(string type) => type switch
    {
        "PWS" or "TrojanSpy" or "Backdoor" or "RemoteAccess" => "This kind of malware is usually spread through fake cracks and “free” paid software, game cheats, YouTube/TikTok videos linking to “free” downloads, Discord messages, and phishing emails.",
        "Worm" or "Virus" => "Usually picked up from a USB drive or shared folder, or from an old program copied from another PC.",
        "Exploit" => "Usually triggered by a malicious website, ad, or a booby-trapped document or PDF.",
        "Ransom" => "Usually arrives through a phishing email attachment, a cracked program, or a remote desktop login with a weak password.",
        _ when type.StartsWith("PUA", StringComparison.Ordinal) || type is "SoftwareBundler" or "Adware" or "BrowserModifier" =>
            "Usually comes from a free-software download site or installer where an extra offer was pre-ticked, or from a download button that was really an ad.",
        "HackTool" => "Usually downloaded on purpose — a cheat, activator, crack or keygen — from a forum, torrent or download site.",
        _ => "Most trojans arrive as downloads: pirated software and cracks, game cheats and mods, fake installers or updates, and email or chat attachments.",
    };

    /// <summary>
    /// Returns null for common Windows programs, DOS and an empty platform, so no paragraph appears
    /// for them. Any other unrecognised platform becomes a bare "Platform: X." line.
    /// </summary>
    private static string? PlatformDescription(string platform) => platform switch
    {
        "Win32" or "Win64" => null,
        "MSIL" => "It's a .NET program (an .exe or .dll written in C# or similar).",
        "JS" or "JavaScript" => "It's JavaScript — either a .js file meant to be double-clicked, or code on a web page.",
        "VBS" => "It's a VBScript (.vbs) file, a script Windows runs when double-clicked. These are almost never sent legitimately by email.",
        "PowerShell" => "It's a PowerShell script or command.",
        "Script" => "It's a script (JavaScript, VBScript, PowerShell, batch or similar) rather than a regular program.",
        "BAT" => "It's a batch (.bat/.cmd) file.",
        "HTML" => "It's a web page or HTML file, often a phishing page or a page that redirects to malware.",
        "O97M" or "W97M" or "X97M" or "P97M" => "It's a macro inside an Office document (Word, Excel or PowerPoint). The macro runs if you click “Enable content”.",
        "PDF" => "It's inside a PDF file.",
        "LNK" => "It's a Windows shortcut (.lnk) file that runs hidden commands when opened.",
        "AutoIt" => "It's an AutoIt script, a scripting tool malware authors often use to hide their code.",
        "Python" => "It's a Python script or a program built from one.",
        "Java" => "It's a Java program (.jar).",
        "AndroidOS" => "It's an Android app (.apk). It can't run on Windows; it was probably downloaded or copied from a phone.",
        "MacOS" or "OSX" => "It's a macOS program and can't run on Windows.",
        "Linux" => "It's a Linux program and can't run directly on Windows (it may be inside WSL or a downloaded archive).",
        "DOS" or "" => null,
        _ => "Platform: " + platform + ".",
    };

    /// <summary>
    /// Gives the short platform label for the summary. Unlisted platforms pass through unchanged,
    /// and an empty platform returns empty, so the summary join drops it.
    /// </summary>
    private static string? PlatformShort(string platform) => platform switch
    {
        "Win32" or "Win64" => "Windows program",
        "MSIL" => ".NET program",
        "JS" or "VBS" or "BAT" or "PowerShell" or "Script" or "AutoIt" or "Python" => "Script",
        "O97M" or "W97M" or "X97M" or "P97M" => "Office macro",
        "HTML" => "Web page",
        "PDF" => "PDF",
        "LNK" => "Shortcut",
        "AndroidOS" => "Android app",
        _ => platform,
    };

    /// <summary>
    /// The suffix is lowercased before matching, so "!MTB" and "!mtb" are treated alike. The five
    /// cloud endings share one sentence, and any other suffix returns null.
    /// </summary>
    private static string? SuffixDescription(string suffix) => suffix.ToLowerInvariant() switch
    {
        "ml" => "The “!ml” ending means Defender's machine-learning model flagged it based on how it looks and behaves rather than an exact signature match. These are usually right, but this is also where most false positives come from.",
        "mtb" => "The “!MTB” ending means it was caught by Microsoft's behavior-based threat signatures.",
        "msr" => "The “!MSR” ending means Microsoft researchers confirmed this specific sample.",
        "cl" or "pz" or "rfn" or "bit" or "atmn" => "The ending on the name shows it was flagged by Defender's cloud protection.",
        _ => null,
    };

    // ------------------------------------------------------------------
    // Known families
    // ------------------------------------------------------------------

    private static Family? FindFamily(string family)
        => family.Length > 0 && FamilyIndex.TryGetValue(family, out var i) ? Families[i] : null;

    /// <summary>
    /// Membership ignores case through the set's comparer. Explain calls this only after the family
    /// lookup and the "Susp" prefix check have both failed.
    /// </summary>
    private static bool IsGenericFamily(string family)
        => GenericFamilies.Contains(family);

    // ------------------------------------------------------------------
    // Clues from the detection's resources / remediation info
    // ------------------------------------------------------------------

    private static IEnumerable<string> ResourceHints(string raw)
    {
        // Defender's "resource" field looks like "scheme:_path".
        var split = raw.IndexOf(":_", StringComparison.Ordinal);
        // If ":_" is missing, or sits at position 0, the scheme is empty and the whole string
        // becomes the path. That path then falls through to the file-path checks further down.
        var scheme = split > 0 ? raw[..split].ToLowerInvariant() : "";
        // Adding 2 skips both characters of the separator. For example,
        // "file:_C:\Users\x\Downloads\a.exe" gives scheme "file" and path
        // "C:\Users\x\Downloads\a.exe".
        var path = split > 0 ? raw[(split + 2)..] : raw;
        if (scheme == "webfile")
        {
            // A web-file path holds the saved file path and its source address separated by '|'.
            // Only the second part is parsed as an address.
            var parts = path.Split('|');
            // A sentence is produced only when the address parses as absolute and has a host. A
            // relative or hostless value adds nothing here, but parsing still continues below.
            if (parts.Length > 1 && Uri.TryCreate(parts[1], UriKind.Absolute, out var u) && u.Host.Length > 0)
            {
                // The host comes first for a quick read, followed by the full address exactly as
                // received.
                yield return $"It was downloaded from {u.Host} (full address: {parts[1]}).";
            }
            // Carry on with the embedded file path.
            path = parts[0];
            // Switching the scheme to "file" lets the path checks below run on the local part. A
            // web download can therefore get folder hints after its source sentence.
            scheme = "file";
        }
        if (scheme == "cmdline")
        {
            // lower is used only for the keyword tests. trimmed keeps the original case, so the
            // launcher is shown as written.
            var lower = path.ToLowerInvariant();
            var trimmed = path.TrimStart();
            // The launcher is taken in order of preference: a quoted first token, else, when the
            // first word is a path, everything up to and including the first ".exe" (which keeps
            // unquoted paths with spaces intact), else the first space-separated word.
            var launcher = trimmed.StartsWith('"')
                ? trimmed[1..].Split('"')[0]
                : trimmed.Contains(".exe", StringComparison.OrdinalIgnoreCase) && trimmed.Split(' ')[0].Contains('\\')
                    ? trimmed[..(trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4)]
                    : trimmed.Split(' ')[0];
            // Example: for the command C:\Program Files\Tool\run.exe -x, the first word contains a
            // backslash, so the launcher becomes "C:\Program Files\Tool\run.exe" and its shown
            // name is "run.exe". An empty command, or one that is only quotes, leaves the launcher
            // empty and skips this sentence.
            if (launcher.Length > 0)
                yield return $"The command was run by {Path.GetFileName(launcher)} ({launcher}). If you recognise that program and were using it at the time, this may be a false positive.";
            // A command line always gets exactly one of the next two sentences. The
            // download-and-run one needs "powershell" together with any listed encoding or
            // download marker; otherwise the generic stopped-command sentence is used. The tests
            // run on lowercased substrings, so "-EncodedCommand" also matches "-enc".
            if (lower.Contains("powershell") && (lower.Contains("-enc") || lower.Contains("frombase64") || lower.Contains("downloadstring") || lower.Contains("iwr ") || lower.Contains("invoke-webrequest") || lower.Contains("irm ")))
                yield return "A PowerShell command tried to download or run hidden code. This often happens after pasting a command from a “verify you're human” / fake CAPTCHA page into the Run box, or after opening a malicious document or shortcut.";
            else
                yield return "Defender stopped a command that was being run. Something already on the PC (a script, shortcut, scheduled task or another program) launched it.";
            // Command lines stop here, so the command text is never run through the file-path
            // heuristics below.
            yield break;
        }
        if (scheme == "regkey" || scheme == "regkeyvalue")
        {
            // Exactly one registry sentence is returned. The Run-key test is a substring match, so
            // keys such as RunOnce count as Run keys as well.
            var lower = path.ToLowerInvariant();
            if (lower.Contains("\\currentversion\\run"))
                yield return "It had set itself to start automatically with Windows (a Run key in the registry), so it had already been installed and run at least once.";
            else if (lower.Contains("\\policies\\"))
                yield return "It changed Windows policy settings in the registry, which malware does to disable security features.";
            else
                yield return "It left settings in the registry, meaning it had been installed or run at some point.";
            // Each non-file scheme returns its fixed sentences and ends the sequence, so folder
            // and name heuristics never see registry, service, process or script-scan resources.
            yield break;
        }
        if (scheme == "service")
        {
            // The text is the same for every service resource; the service path itself is not
            // examined.
            yield return "It was installed as a Windows service so it runs in the background, which needs administrator rights — it was likely installed by an installer you approved.";
            yield break;
        }
        if (scheme == "process")
        {
            // Process resources give this one fixed sentence; the path is not examined.
            yield return "It was caught while running as a process in memory.";
            yield break;
        }
        if (scheme == "amsi")
        {
            // Script-scan resources also give one fixed sentence without looking at the path.
            yield return "It was caught in script code as it was about to run (for example in PowerShell, a macro, or a script on a web page).";
            yield break;
        }
        // Behaviour resources yield no hint at all. The origin is then left to the process, source
        // or fallback clues in Explain.
        if (scheme == "behavior") yield break;

        // Archive members are written as "outer->inner", for example "D:\x.zip->setup.exe". Plain
        // file paths contain no arrow and pass through whole.
        var item = path.Trim();
        // outer is the container path ("D:\x.zip" in the example). It is also the path used for
        // the removable-drive check at the end.
        var outer = item.Split("->")[0].Trim();
        var lowerItem = item.ToLowerInvariant();
        // file is the lowercased name of the innermost item ("setup.exe" in the example). It is
        // used for the torrent and disguised-extension tests.
        var file = Path.GetFileName(item.Split("->").Last().Trim()).ToLowerInvariant();

        // Only the container's file name is shown, not its folder or the inner chain.
        if (item.Contains("->"))
            yield return "It was inside the archive or installer “" + Path.GetFileName(outer) + "”.";

        // These delivery-channel tests form one else-if chain, so only the first match is
        // reported, with mail folders checked first. Because && binds tighter than ||, the "\olk"
        // test counts only when the cache folder is also in the path.
        if (lowerItem.Contains("\\content.outlook\\") || lowerItem.Contains("\\olk") && lowerItem.Contains("\\inetcache\\") || lowerItem.Contains("\\outlook\\") || lowerItem.Contains("\\thunderbird\\"))
            yield return "It's in your email program's attachments folder, so it most likely arrived as an email attachment.";
        else if (lowerItem.Contains("\\telegram desktop\\"))
            yield return "It's in the Telegram downloads folder, so it was received in a Telegram chat or channel.";
        else if (lowerItem.Contains("\\whatsapp"))
            yield return "It came through WhatsApp.";
        else if (lowerItem.Contains("\\discord\\") || lowerItem.Contains("cdn.discordapp"))
            yield return "It came through Discord.";
        else if (lowerItem.Contains("\\downloads\\"))
            yield return "It's in your Downloads folder, so it was downloaded from the internet, usually with a web browser.";

        // The extension and cache tests are a separate chain, so one path can get both a Downloads
        // hint and a cache hint.
        if (lowerItem.Contains("\\extensions\\") && (lowerItem.Contains("\\chrome\\") || lowerItem.Contains("\\edge\\") || lowerItem.Contains("\\brave") || lowerItem.Contains("\\opera")))
            yield return "It's inside a browser extension, so a browser add-on you installed (or that was installed for you) is the source.";
        else if (lowerItem.Contains("\\inetcache\\") || (lowerItem.Contains("\\cache\\") && (lowerItem.Contains("\\chrome\\") || lowerItem.Contains("\\edge\\") || lowerItem.Contains("\\firefox\\") || lowerItem.Contains("\\mozilla\\"))))
            yield return "It's in your browser's cache, meaning a website you visited (or an ad on it) delivered it. Being in the cache doesn't mean it ran.";

        // From here on each check is independent, so one path can collect several sentences. For
        // example, a temp-folder item whose name contains a piracy word gets both the temp hint
        // and the culprit hint.
        if (lowerItem.Contains("\\appdata\\local\\temp\\") || lowerItem.Contains("\\windows\\temp\\"))
            yield return "It was in a temporary folder, where installers unpack their files and where archives are extracted when you open a file directly from a ZIP. Check what you installed or opened around the detection time.";

        // This matches the per-user or shared Startup folder anywhere in the path, without regard
        // to case.
        if (lowerItem.Contains("\\start menu\\programs\\startup\\"))
            yield return "It was in your Startup folder, so it was set to run every time you sign in.";

        // These are substring tests on folder names. Any path containing a "\mods\" folder counts,
        // even outside a known game library.
        if (lowerItem.Contains("\\steamapps\\") || lowerItem.Contains("\\epic games\\") || lowerItem.Contains("\\riot games\\") || lowerItem.Contains("\\mods\\") || lowerItem.Contains("\\curseforge\\") || lowerItem.Contains("\\.minecraft\\"))
            yield return "It's in a game folder, so it most likely came with a game mod, cheat, trainer or unofficial game file.";

        // The ".torrent" test uses only the innermost file name, while the client-folder tests use
        // the whole path.
        if (lowerItem.Contains("\\utorrent") || lowerItem.Contains("\\bittorrent") || lowerItem.Contains("\\qbittorrent") || file.EndsWith(".torrent"))
            yield return "It's linked to a torrent download.";

        // The OneDrive test has no trailing backslash, so differently named OneDrive folders also
        // match.
        if (lowerItem.Contains("\\onedrive") || lowerItem.Contains("\\dropbox\\") || lowerItem.Contains("\\google drive\\"))
            yield return "It's in a cloud-synced folder, so it may have been added from another device or shared with you.";

        if (lowerItem.Contains("\\$recycle.bin\\"))
            yield return "It was in the Recycle Bin — something you'd already deleted.";

        // Both the 64-bit and 32-bit system folders are covered.
        if (lowerItem.Contains("\\windows\\system32\\") || lowerItem.Contains("\\windows\\syswow64\\"))
            yield return "It was inside the Windows system folder, which takes administrator rights to write to. Something you ran with admin permission put it there.";

        // Every segment of the chain is checked, outer first, and the first distinct file name
        // that contains any piracy word is reported. For example,
        // "C:\dl\game_crack.zip->setup.exe" names "game_crack.zip". The match is a
        // case-insensitive substring test, so a word counts anywhere inside a name.
        var culprit = path.Split("->").Select(s => Path.GetFileName(s.Trim())).Where(n => n.Length > 0).Distinct()
            .FirstOrDefault(n => PiracyWords.Any(w => n.Contains(w, StringComparison.OrdinalIgnoreCase)));
        if (culprit is not null)
            yield return "The name “" + culprit + "” suggests a crack, cheat, activator or pirated download — by far the most common way people get this kind of detection.";

        // These checks use the innermost lowercase name. Any ".scr" file counts whatever comes
        // before the extension, while the other endings need the exact double extension.
        if (file.EndsWith(".pdf.exe") || file.EndsWith(".doc.exe") || file.EndsWith(".jpg.exe") || file.EndsWith(".mp4.exe") || file.EndsWith(".scr"))
            yield return "The file pretends to be a document or picture but is actually a program — a classic trick in email and chat attachments.";

        // The check uses the outer path, so an archive on a USB stick is reported by its drive
        // root even when the detection is an inner file.
        if (IsRemovable(outer))
            yield return "It's on a removable drive (" + Path.GetPathRoot(outer) + "), so it came from a USB stick or external drive.";
    }

    /// <summary>
    /// Answers whether the path's drive is currently a removable drive, using a drive lookup.
    /// </summary>
    private static bool IsRemovable(string path)
    {
        // Any exception from path parsing or the drive lookup yields false, so a malformed path
        // never interrupts the sequence of hints.
        try
        {
            var root = Path.GetPathRoot(path);
            // Relative paths with no root and UNC network paths are never treated as removable.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
            // This queries the live drive, so the answer reflects what is mounted under that
            // letter when the explanation is built, not at detection time.
            return new DriveInfo(root).DriveType == DriveType.Removable;
        }
        catch { return false; }
    }

    private static string? ProcessHint(string process)
    {
        // Blank names and the literal "Unknown", in any case, produce no process sentence.
        if (string.IsNullOrWhiteSpace(process) || process.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            return null;
        // Only the lowercased file name is matched, so a full path such as C:\x\Y.EXE matches
        // "y.exe".
        var name = Path.GetFileName(process).ToLowerInvariant();
        // Defender's own engine and command-line processes return null, because they add nothing
        // about the source. Any unlisted process yields a sentence naming the value exactly as
        // given, path included.
        return name switch
        {
            "chrome.exe" => "Google Chrome was saving or opening it, so it came from a website or download in Chrome.",
            "msedge.exe" => "Microsoft Edge was saving or opening it, so it came from a website or download in Edge.",
            "firefox.exe" => "Firefox was saving or opening it, so it came from a website or download in Firefox.",
            "vivaldi.exe" or "browser.exe" or "brave.exe" or "opera.exe" => "Your web browser was saving or opening it, so it came from a website or download.",
            "outlook.exe" or "olk.exe" or "thunderbird.exe" or "hxoutlook.exe" => "Your email program was opening it, so it came from an email attachment.",
            "discord.exe" => "Discord was handling it, so it was sent or downloaded through Discord.",
            "telegram.exe" => "Telegram was handling it, so it was received in a Telegram chat.",
            "whatsapp.exe" => "WhatsApp was handling it, so it was received in a WhatsApp chat.",
            "teams.exe" or "ms-teams.exe" => "Microsoft Teams was handling it, so it was shared in Teams.",
            "winrar.exe" or "peazip.exe" or "7zg.exe" or "bandizip.exe" or "7zfm.exe" or "7z.exe" => "It was found while being extracted from an archive (ZIP/RAR/7z).",
            "steam.exe" or "steamwebhelper.exe" => "Steam was handling it — possibly a workshop item, mod or a file sent through Steam chat.",
            "qbittorrent.exe" or "utorrent.exe" or "bittorrent.exe" => "A torrent client was downloading it.",
            "explorer.exe" => "It was caught when File Explorer touched it — when you opened, copied, unzipped or browsed to it.",
            "wscript.exe" or "cscript.exe" or "mshta.exe" or "cmd.exe" or "pwsh.exe" or "powershell.exe" => "It was being run by " + Path.GetFileName(process) + ", a script host. Something (a document, shortcut, scheduled task or pasted command) started it.",
            "winword.exe" or "excel.exe" or "powerpnt.exe" => "An Office document was running it, likely through a macro.",
            "acrobat.exe" or "acrord32.exe" => "It was triggered from a PDF.",
            "msmpeng.exe" or "mpcmdrun.exe" => null,
            _ => "The program involved was " + process + ".",
        };
    }

    /// <summary>
    /// Only ids 1 to 5 and 7 have sentences. Any other id, including 0 and 6, returns null and adds
    /// nothing to the origin list.
    /// </summary>
    private static string? SourceHint(int source) => source switch
    {
        1 => "Defender found it during a scan you started (it may have been sitting there for a while).",
        2 => "Defender found it on its own, through background protection or a scheduled scan.",
        3 => "Defender caught it in real time, the moment it was saved, opened or run.",
        4 => "Defender caught it as it was being downloaded or saved from an attachment.",
        5 => "Defender caught it in network traffic.",
        7 => "Defender caught it while Windows was starting up.",
        _ => null,
    };

    // ------------------------------------------------------------------
    // Family data
    // ------------------------------------------------------------------

    private sealed record Family(string Name, string Description, string Origin, bool StealsData = false);

    /// <summary>
    /// Order matters here: FamilyIndex stores positions into this array, so inserting or reordering
    /// entries shifts every mapping after that point. Name appears in the summary, Description
    /// becomes a paragraph, Origin always closes the origin list when matched, and StealsData feeds
    /// the stealer advice.
    /// </summary>
    private static readonly Family[] Families =
    [
        new("EICAR test file", "This is the EICAR test file — a harmless, industry-standard file used to check that antivirus works. It isn't malware.", "Someone (perhaps you or a security tool) downloaded or created it to test antivirus."),
        new("KMS activator", "A KMS activator (such as KMSpico or KMSAuto) is a tool for activating pirated copies of Windows or Office. Many copies online also contain stealers or miners.", "Downloaded from a piracy site, torrent or YouTube video to activate Windows/Office without a license."),
        new("Crack / keygen", "A crack, patch or keygen is a tool for unlocking paid software without paying. These are a very common hiding place for real malware.", "Came with pirated software, usually from a torrent, a “free download” site or a link in a video description."),
        new("Crypto miner", "A crypto miner uses your CPU or graphics card to generate cryptocurrency for someone else. Signs: the PC runs hot, loud and slow, especially when idle.", "Miners are commonly bundled with cracked games and software, fake game cheats, and some “free” download installers."),
        new("Bundled installer / adware", "Adware or a bundling installer that adds extra programs, toolbars or ads you didn't ask for.", "Typically from a free-software download site, a fake “Download” button that was an ad, or an installer with pre-ticked extra offers."),
        new("Info stealer", "A well-known information stealer that collects saved browser passwords, cookies (which can let attackers into your accounts without your password), Discord/Steam/Telegram sessions and crypto wallets.", "Stealers like this are mostly spread through fake cracks and “free” paid software, fake game cheats, links in YouTube/TikTok video descriptions, Discord DMs (“try my game”), and malicious ads in search results.", StealsData: true),
        new("Remote access trojan", "A remote access trojan (RAT) gives an attacker full control of the PC: they can watch the screen, log keys, steal files and turn on the webcam.", "Usually arrives through a phishing email attachment, a fake crack or game cheat, or a file sent in Discord/Telegram.", StealsData: true),
        new("Email-borne loader", "A well-known malware loader spread by spam campaigns. It installs other malware such as banking trojans or ransomware.", "Almost always arrives as an email attachment (Office document, ZIP, OneNote or PDF) or a link in an email, often replying to a real-looking conversation."),
        new("USB worm / file infector", "Old but still common malware that spreads by copying itself onto USB drives and network shares, or by infecting other programs.", "Usually picked up from a USB stick or external drive that was plugged into an infected PC, or from old program files copied from another computer."),
        new("Fake browser update", "Malware delivered by a fake “Your browser is out of date — update now” page injected into a hacked website.", "You visited a legitimate website that had been hacked, and it showed a fake browser update prompt."),
        new("Malicious browser extension", "A malicious browser extension that hijacks searches, injects ads and can read the pages you visit.", "Often installed from a QR code or download on a pirated movie/game site, or bundled with another download."),
        new("Botnet / loader", "Malware that enrolls the PC in a criminal network and downloads more malware (stealers, miners, proxies) on command.", "Most often spread through cracked software, fake installers and pay-per-install download sites.", StealsData: true),
        new("Mimikatz", "Mimikatz is a well-known tool for extracting Windows passwords and login tokens from memory. Attackers use it after breaking in.", "Either downloaded deliberately (security testing) or dropped by an attacker who already had access."),
    ];

    // Variant -> index into Families. Matching is on the family name, so these
    // cover the different names Microsoft uses for the same families.
    private static readonly Dictionary<string, int> FamilyIndex = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EICAR_Test_File"] = 0,
        ["AutoKMS"] = 1, ["KMSpico"] = 1, ["KMSAuto"] = 1, ["KMSActivator"] = 1, ["Kmsauto"] = 1,
        ["Keygen"] = 2, ["Crack"] = 2, ["Patcher"] = 2, ["Gendows"] = 2,
        ["CoinMiner"] = 3, ["BitCoinMiner"] = 3, ["Miner"] = 3, ["XMRig"] = 3, ["Xmrig"] = 3,
        ["Presenoker"] = 4, ["Bundlore"] = 4, ["InstallCore"] = 4, ["OpenCandy"] = 4, ["DownloadAssistant"] = 4,
        ["DealPly"] = 4, ["Softcnapp"] = 4, ["Wajam"] = 4, ["OutBrowse"] = 4, ["ICLoader"] = 4, ["CandyOpen"] = 4,
        ["FusionCore"] = 4,
        ["RedLine"] = 5, ["RedLineStealer"] = 5, ["Lumma"] = 5, ["LummaStealer"] = 5, ["LummaC"] = 5,
        ["Vidar"] = 5, ["Raccoon"] = 5, ["AgentTesla"] = 5, ["Formbook"] = 5, ["Stealc"] = 5, ["RisePro"] = 5,
        ["MetaStealer"] = 5, ["Azorult"] = 5, ["Lokibot"] = 5,
        ["Remcos"] = 6, ["AsyncRAT"] = 6, ["AsyncRat"] = 6, ["NjRAT"] = 6, ["Bladabindi"] = 6, ["DarkComet"] = 6,
        ["Quasar"] = 6, ["QuasarRAT"] = 6, ["NanoCore"] = 6, ["XWorm"] = 6, ["DCRat"] = 6,
        ["Emotet"] = 7, ["Qakbot"] = 7, ["Qbot"] = 7, ["IcedID"] = 7, ["Nemucod"] = 7, ["Ursnif"] = 7, ["Dridex"] = 7,
        ["TrickBot"] = 7, ["Bumblebee"] = 7,
        ["Gamarue"] = 8, ["Jenxcus"] = 8, ["Dorkbot"] = 8, ["Conficker"] = 8, ["Ramnit"] = 8, ["Sality"] = 8,
        ["Virut"] = 8, ["Phorpiex"] = 8,
        ["SocGholish"] = 9, ["FakeUpdates"] = 9, ["ClearFake"] = 9,
        ["ChromeLoader"] = 10, ["Choziosi"] = 10, ["Lnkr"] = 10,
        ["Glupteba"] = 11, ["Smokeloader"] = 11, ["SmokeLoader"] = 11, ["Amadey"] = 11, ["PrivateLoader"] = 11,
        ["Mimikatz"] = 12,
    };

    // Defender names these for anything it can't classify specifically; they
    // appear on the widest range of files (cracked software, keygens, cheats).
    private static readonly HashSet<string> GenericFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Wacatac", "Wacapew", "Sabsik", "Bearfoos", "Kepavll", "Phonzy", "Zpevdo", "Ulise", "Casdet", "Tiggre",
        "Leonem", "Woreflint", "Cerbu", "Znyonm", "Malgent", "Sonbokli", "Ymacco", "Vigorf", "Fuerboos", "Occamy",
        "Tnega", "Agent", "Mikey", "Lazy", "Seheq", "Sdum", "Generic", "Suspicious", "Heur", "Ditertag", "Spursint",
        "Convagent",
    };

    /// <summary>
    /// Used only by the culprit check in ResourceHints, as case-insensitive substrings of file
    /// names. Entries that contain a space match only names that include that same space.
    /// </summary>
    private static readonly string[] PiracyWords =
    [
        "crack", "keygen", "patch", "activator", "kmspico", "kmsauto", "loader", "cheat", "hack", "trainer",
        "injector", "mod menu", "modmenu", "aimbot", "unlocker", "repack", "fitgirl", "dodi", "torrent",
        "free download", "premium", "serial", "bypass",
    ];
}
