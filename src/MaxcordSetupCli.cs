/*
 * Runs a console installer. It finds install-engine.ps1 and update-config.json next to its own
 * executable, turns its own arguments into a powershell.exe command line, runs that script and
 * returns the script's exit code. For an install without -Zweige or -NurInstall, it first detects
 * which Discord branches are installed under LOCALAPPDATA and asks which ones to patch. For an
 * uninstall, it asks for confirmation unless -NurInstall or -Probelauf is given. After a
 * successful install with -DiscordNeustart, it kills the selected running branches and starts them
 * again through MaxcordLauncher.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

/// <summary>
/// Konsolen-Installer.
/// </summary>
static class MaxcordSetupCli
{
    /// <summary>
    /// Any exception that escapes Run is printed to stderr and becomes exit code 1, after the same
    /// optional pause used on normal exits.
    /// </summary>
    static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (Exception exc)
        {
            Console.Error.WriteLine("Unerwarteter Fehler: " + exc.Message);
            Pause(args);
            return 1;
        }
    }

    /// <summary>
    /// Matches whole arguments only, ignoring case, so "-nurinstall" counts but "-NurInstall=1"
    /// does not. A value that follows another switch is also checked against the name.
    /// </summary>
    static bool HatFlag(string[] args, string name)
    {
        for (int index = 0; index < args.Length; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>ENTER-Pause nur interaktiv. Unter Inno-Setup (-NurInstall) gibt es keine Konsole lesen.</summary>
    static void Pause(string[] args)
    {
        if (HatFlag(args, "-NurInstall"))
        {
            return;
        }
        // Errors from the key read are swallowed, for example when console input is redirected, so
        // closing the window never changes the exit code.
        try
        {
            Console.WriteLine();
            Console.Write("Beliebige Taste zum Schliessen ...");
            Console.ReadKey(true);
            Console.WriteLine();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps a value in double quotes following the Microsoft C runtime command-line rules, so
    /// powershell.exe receives it as exactly one argument; null becomes "".
    /// </summary>
    static string Quote(string wert)
    {
        if (wert == null)
        {
            wert = "";
        }
        // Each quote is escaped, and the backslashes directly before it are doubled. For example,
        // a"b becomes a\"b, and x\" becomes x\\\".
        wert = Regex.Replace(wert, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are counted and then doubled after the value, so they cannot escape
        // the closing quote. For example, C:\dir\ becomes "C:\dir\\".
        int zaehler = 0;
        for (int index = wert.Length - 1; index >= 0 && wert[index] == '\\'; index--)
        {
            zaehler++;
        }
        return "\"" + wert + new string('\\', zaehler) + "\"";
    }

    /// <summary>
    /// Meldung, wenn das PowerShell-Nebenmodul fehlt. Der typische Anwenderfehler ist, die Installer-Exe
    /// aus der geoeffneten ZIP-Datei heraus zu starten: der Explorer zeigt die Exe als ausfuehrbar an,
    /// lagert sie fuer die Ausfuehrung aber in einen schreibgeschuetzten Zwischenordner OHNE install-engine.ps1.
    /// Im entpackten Ordner existiert die Datei.
    /// </summary>
    internal static string SidecarFehltText(string name)
    {
        return "Die Datei \"" + name + "\" liegt nicht neben dem Installer." + Environment.NewLine +
               "Bitte das heruntergeladene ZIP zuerst vollstaendig entpacken (Rechtsklick > \"Alle extrahieren\") "
               + "und MaxcordSetupCli.exe aus dem entpackten Ordner starten. Ein Start direkt aus der ZIP-Ansicht "
               + "reicht nicht - Windows entpackt dabei nur die Exe, nicht die Dateien daneben.";
    }

    static string ZweigeAusArgs(string[] args)
    {
        // The loop stops one element early, so a final -Zweige with no value gives "".
        // HatZweigeParam still reports that case as present, so no prompt is shown and the restart
        // step receives an empty list.
        for (int index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], "-Zweige", StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }
        return "";
    }

    static bool HatZweigeParam(string[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            if (string.Equals(args[index], "-Zweige", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Ein Zweig, der hier gepatcht (und erkannt) werden kann.
    sealed class CliBranch
    {
        public string Key;       // stable | ptb | canary
        public string Name;      // Anzeigename
        public string Folder;    // Ordner unter %LOCALAPPDATA%
        public string ProcName;  // Prozessname (Neustart + Pruefung)
        public string LauncherArg; // Argument fuer den Launcher (--branch ptb / canary, Stable ohne)
    }

    /// <summary>
    /// The order of this table decides the order of the menu in ZweigeAbfragen. The keys are the
    /// tokens used in -Zweige lists and are compared in lower case by NeustartBranches.
    /// </summary>
    static readonly CliBranch[] CLIBRANCHES = new CliBranch[] {
        new CliBranch { Key = "stable", Name = "Discord", Folder = "Discord", ProcName = "Discord", LauncherArg = "" },
        new CliBranch { Key = "ptb", Name = "Discord PTB", Folder = "DiscordPTB", ProcName = "DiscordPTB", LauncherArg = "--branch ptb" },
        new CliBranch { Key = "canary", Name = "Discord Canary", Folder = "DiscordCanary", ProcName = "DiscordCanary", LauncherArg = "--branch canary" }
    };

    static string LocalAppData()
    {
        // The LOCALAPPDATA environment variable is preferred; the system folder lookup is used
        // only when the variable is unset or empty.
        string ergebnis = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (!string.IsNullOrEmpty(ergebnis))
        {
            return ergebnis;
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>Ist der Zweig installiert?</summary>
    static bool IstInstalliert(CliBranch zweig)
    {
        try
        {
            // A branch counts as installed only if its folder contains Update.exe and at least one
            // app-* subfolder has a resources directory. Any I/O exception counts as not
            // installed.
            string wurzel = Path.Combine(LocalAppData(), zweig.Folder);
            if (!Directory.Exists(wurzel))
            {
                return false;
            }
            if (!File.Exists(Path.Combine(wurzel, "Update.exe")))
            {
                return false;
            }
            string[] appOrdner = Directory.GetDirectories(wurzel, "app-*");
            for (int index = 0; index < appOrdner.Length; index++)
            {
                if (Directory.Exists(Path.Combine(appOrdner[index], "resources")))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    static List<CliBranch> InstallierteZweige()
    {
        // Keeps the order of CLIBRANCHES, so menu number n refers to the n-th installed branch in
        // table order.
        List<CliBranch> ergebnis = new List<CliBranch>();
        for (int index = 0; index < CLIBRANCHES.Length; index++)
        {
            if (IstInstalliert(CLIBRANCHES[index]))
            {
                ergebnis.Add(CLIBRANCHES[index]);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Eingabe wie "1,3", "a" oder "" -> kommagetrennte Liste der angebotenen Keys.
    /// Unbekannte Nummern werden ignoriert; kommt nichts Brauchbares heraus, gilt alle.
    /// </summary>
    internal static string AuswahlParsen(string eingabe, string[] angebotenKeys)
    {
        // With no keys on offer the result is empty; in every other case the result is a non-empty
        // list of keys.
        if (angebotenKeys == null || angebotenKeys.Length == 0)
        {
            return "";
        }
        if (eingabe != null)
        {
            eingabe = eingabe.Trim();
        }
        if (string.IsNullOrEmpty(eingabe))
        {
            return string.Join(",", angebotenKeys);
        }
        string klein = eingabe.ToLowerInvariant();
        // These words for "all" are compared after trimming and lowering the case, so " ALLE "
        // also selects every branch.
        if (klein == "a" || klein == "alle" || klein == "all" || klein == "*")
        {
            return string.Join(",", angebotenKeys);
        }
        List<string> gewaehlt = new List<string>();
        // Commas, semicolons, spaces and tabs all separate tokens. Numbers are 1-based, and the
        // keys keep the order in which they were typed.
        string[] teile = eingabe.Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < teile.Length; index++)
        {
            int nummer;
            // Example with keys [stable, canary] and input "3, 1 3 x": the 3s are out of range, x
            // is not a number, and 1 gives stable, so the result is "stable". Input "2,2,1" gives
            // "canary,stable".
            if (int.TryParse(teile[index].Trim(), out nummer) && nummer >= 1 && nummer <= angebotenKeys.Length)
            {
                string key = angebotenKeys[nummer - 1];
                if (!gewaehlt.Contains(key))
                {
                    gewaehlt.Add(key);
                }
            }
        }
        if (gewaehlt.Count == 0)
        {
            return string.Join(",", angebotenKeys);
        }
        return string.Join(",", gewaehlt.ToArray());
    }

    static string ZweigeAbfragen(List<CliBranch> installiert)
    {
        Console.WriteLine("Welche Discord-Version(en) sollen zu Maxcord gepatcht werden?");
        Console.WriteLine();
        for (int index = 0; index < installiert.Count; index++)
        {
            Console.WriteLine("  " + (index + 1) + ") " + installiert[index].Name);
        }
        Console.WriteLine();
        Console.Write("Auswahl (z. B. 1,3 - a oder leer = alle): ");
        string eingabe;
        // A failed read counts like end of input (null); AuswahlParsen then treats it as empty and
        // selects every branch on offer.
        try
        {
            eingabe = Console.ReadLine();
        }
        catch
        {
            eingabe = null;
        }
        string[] keys = new string[installiert.Count];
        for (int index = 0; index < installiert.Count; index++)
        {
            keys[index] = installiert[index].Key;
        }
        // The keys array mirrors the numbers printed above, so the user's choice n maps to
        // installiert[n-1].
        string ergebnis = AuswahlParsen(eingabe, keys);
        Console.WriteLine();
        Console.WriteLine("Gepatcht wird: " + ergebnis);
        Console.WriteLine();
        return ergebnis;
    }

    /// <summary>
    /// Sicherheitsabfrage vor der Deinstallation. Ohne Bestaetigung bleibt alles liegen.
    /// </summary>
    static bool Bestaetigt()
    {
        Console.WriteLine("Maxcord wird entfernt:");
        Console.WriteLine("  - Discord bekommt seine Original-Datei zurueck");
        Console.WriteLine("  - Autostart und Verknuepfungen werden zurueckgesetzt");
        Console.WriteLine("  - %LOCALAPPDATA%\\Maxcord und %APPDATA%\\Maxcord werden geloescht");
        Console.WriteLine("    (Maxcord-Einstellungen und Plugin-Daten sind damit weg)");
        Console.WriteLine();
        Console.WriteLine("Discord-Konto, Chats und normale Discord-Einstellungen bleiben unangetastet.");
        Console.WriteLine();
        Console.Write("Wirklich deinstallieren? [j/N]: ");
        string antwort;
        try
        {
            antwort = Console.ReadLine();
        }
        catch
        {
            antwort = null;
        }
        Console.WriteLine();
        // End of input or a failed read counts as a refusal. Any answer other than j, ja, y or
        // yes, including an empty line, also refuses, so the default is No.
        if (antwort == null)
        {
            return false;
        }
        string klein = antwort.Trim().ToLowerInvariant();
        return klein == "j" || klein == "ja" || klein == "y" || klein == "yes";
    }

    /// <summary>Discord-Prozesse beenden und Discord frisch starten, damit die gepatchte app.asar sofort gilt.</summary>
    static void NeustartBranches(string zweige)
    {
        // A null or empty list yields no keys. The filter below then lets every branch in the
        // table through, so all running branches are restarted.
        string[] keys = (string.IsNullOrEmpty(zweige) ? "" : zweige).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> gewaehlt = new List<string>();
        for (int index = 0; index < keys.Length; index++)
        {
            // Keys are trimmed and lowered so that, for example, "PTB" matches the key "ptb".
            gewaehlt.Add(keys[index].Trim().ToLowerInvariant());
        }

        string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrEmpty(localAppData))
        {
            localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        // The launcher is expected in LOCALAPPDATA\Maxcord; if it does not exist, branches are
        // killed but not started again.
        string launcher = Path.Combine(localAppData, "Maxcord", "MaxcordLauncher.exe");

        for (int index = 0; index < CLIBRANCHES.Length; index++)
        {
            CliBranch zweig = CLIBRANCHES[index];
            if (gewaehlt.Count > 0 && !gewaehlt.Contains(zweig.Key))
            {
                continue;
            }
            // Laeuft der Zweig ueberhaupt?
            bool laeuft;
            try
            {
                // Only branches that have a running process are restarted. A failed process query
                // counts as not running.
                laeuft = Process.GetProcessesByName(zweig.ProcName).Length > 0;
            }
            catch
            {
                laeuft = false;
            }
            if (!laeuft)
            {
                continue;
            }
            Console.WriteLine("Starte " + zweig.ProcName + " neu ...");
            try
            {
                // taskkill with /T /F force-kills the process tree for that image name. The wait
                // is capped at 15 seconds, and any failure is ignored so the other branches are
                // still handled.
                ProcessStartInfo beenden = new ProcessStartInfo("taskkill.exe", "/IM " + zweig.ProcName + ".exe /T /F");
                beenden.UseShellExecute = false;
                beenden.CreateNoWindow = true;
                using (Process p = Process.Start(beenden))
                {
                    p.WaitForExit(15000);
                }
            }
            catch
            {
            }
            // Waits a further 1.5 seconds after the kill before starting the launcher for this
            // branch.
            Thread.Sleep(1500);
            try
            {
                if (File.Exists(launcher))
                {
                    // LauncherArg selects the branch; it is empty for stable, so stable is started
                    // with no arguments.
                    ProcessStartInfo starten = new ProcessStartInfo(launcher, zweig.LauncherArg);
                    starten.UseShellExecute = true;
                    Process.Start(starten);
                }
            }
            catch
            {
            }
        }
    }

    static int Run(string[] args)
    {
        // Both spellings switch to uninstall mode; only -Rueckgaengig is later passed to the
        // script.
        bool rueckgaengig = HatFlag(args, "-Rueckgaengig") || HatFlag(args, "--uninstall");

        // Zweigauswahl nur abfragen, wenn explizit nichts uebergeben wurde und nicht die
        // Deinstallation - ohne Konsole (Inno-Setup) fallen wir auf alle Zweige zurueck.
        string gewaehlteZweige = null;
        // The prompt appears only when a user is expected at the console. If no branch is
        // detected, gewaehlteZweige stays null and no -Zweige is added, which leaves the choice to
        // the script.
        if (!rueckgaengig && !HatZweigeParam(args) && !HatFlag(args, "-NurInstall"))
        {
            List<CliBranch> installiert = InstallierteZweige();
            if (installiert.Count > 0)
            {
                gewaehlteZweige = ZweigeAbfragen(installiert);
            }
        }

        if (rueckgaengig)
        {
            // Confirmation is skipped under -NurInstall and -Probelauf; a refusal returns 0
            // without starting PowerShell.
            if (!HatFlag(args, "-NurInstall") && !HatFlag(args, "-Probelauf") && !Bestaetigt())
            {
                Console.WriteLine("Abgebrochen - es wurde nichts veraendert.");
                Pause(args);
                return 0;
            }
            Console.WriteLine("Maxcord Setup (CLI) - Deinstallation beginnt ...");
        }
        else
        {
            Console.WriteLine("Maxcord Setup (CLI) - Installation beginnt ...");
        }
        Console.WriteLine();

        // Nebengelegte Dateien im Installer-Ordner suchen.
        string exePfad = Process.GetCurrentProcess().MainModule.FileName;
        // Both sidecar files are looked up beside the running executable, not in the current
        // working directory.
        string exeOrdner = Path.GetDirectoryName(exePfad);
        string enginePfad = Path.Combine(exeOrdner, "install-engine.ps1");
        string konfigPfad = Path.Combine(exeOrdner, "update-config.json");
        if (!File.Exists(enginePfad))
        {
            Console.Error.WriteLine(SidecarFehltText("install-engine.ps1"));
            Pause(args);
            return 1;
        }
        // A missing config file is tolerated only for -DevPfad or an uninstall; in those cases
        // -ConfigDatei is left out of the command line.
        if (!File.Exists(konfigPfad))
        {
            // -DevPfad (Entwicklerlauf aus dem Repo) darf ohne Konfigurationsdatei starten.
            if (!HatFlag(args, "-DevPfad") && !rueckgaengig)
            {
                Console.Error.WriteLine(SidecarFehltText("update-config.json"));
                Pause(args);
                return 1;
            }
            konfigPfad = null;
        }

        StringBuilder psArgs = new StringBuilder();
        // -ExecutionPolicy Bypass lets the script run regardless of the machine's policy, and
        // -NoProfile keeps user profile scripts out of the run.
        psArgs.Append("-NoProfile -ExecutionPolicy Bypass -File ").Append(Quote(enginePfad));
        if (konfigPfad != null)
        {
            psArgs.Append(" -ConfigDatei ").Append(Quote(konfigPfad));
        }
        // Every other argument, including -Zweige with its value, -DevPfad and -Probelauf, is
        // quoted and passed through in its original order.
        for (int index = 0; index < args.Length; index++)
        {
            if (string.Equals(args[index], "-NurInstall", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[index], "-DiscordNeustart", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[index], "-Rueckgaengig", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[index], "--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                // Funktionsumschalter und Hinweisschalter gehoeren nicht an den Maschinenteil
                continue;
            }
            psArgs.Append(" ").Append(Quote(args[index]));
        }
        // Deinstallation einheitlich als -Rueckgaengig an den Maschinenteil geben.
        if (rueckgaengig)
        {
            // Added once here, so either uninstall spelling reaches the script in the same form.
            psArgs.Append(" -Rueckgaengig");
        }
        // Only the prompt result is appended here. The prompt is skipped whenever -Zweige was
        // given, so the command line never carries two -Zweige values.
        if (gewaehlteZweige != null)
        {
            psArgs.Append(" -Zweige ").Append(Quote(gewaehlteZweige));
        }

        int exitCode;
        ProcessStartInfo psInfo = new ProcessStartInfo("powershell.exe", psArgs.ToString());
        // Without shell execution, PowerShell shares this console, so its output appears in the
        // same window.
        psInfo.UseShellExecute = false;
        using (Process ps = Process.Start(psInfo))
        {
            // Blocks with no timeout until the script ends.
            ps.WaitForExit();
            exitCode = ps.ExitCode;
        }
        // The restart runs only after a successful install with -DiscordNeustart. It uses the
        // prompt result, or else the -Zweige value, and "" from either means all branches.
        if (exitCode == 0 && !rueckgaengig && HatFlag(args, "-DiscordNeustart"))
        {
            NeustartBranches(gewaehlteZweige != null ? gewaehlteZweige : ZweigeAusArgs(args));
        }
        Pause(args);
        // The script's exit code becomes this program's exit code, including on failure.
        return exitCode;
    }
}
