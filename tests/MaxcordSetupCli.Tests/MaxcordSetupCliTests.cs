/*
 * Runs the built installer end to end and checks what it prints, what it returns and which folders
 * it leaves behind. It also calls two of its static helpers directly. xUnit makes a new instance
 * for each test, so every test gets its own temporary root, which Dispose deletes afterwards.
 * ZweigAnlegen builds client folders under that root, and Starten launches the program with piped
 * input and returns its exit code and output. The "Engine:" lines in the output show which values
 * reached the engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built installer as a process, as a user does: stubs/ first on PATH, LOCALAPPDATA and
/// APPDATA in a fresh temporary folder, the answers on standard input.
/// </summary>
public class MaxcordSetupCliTests : IDisposable
{
    /// <summary>
    /// This is resolved from the test output folder, so the tests run the executable that was built
    /// alongside them.
    /// </summary>
    static readonly string PROGRAMM = Path.Combine(AppContext.BaseDirectory, "MaxcordSetupCli");
    readonly string wurzel = Directory.CreateTempSubdirectory("maxcord-").FullName;

    /// <summary>
    /// Neither folder is created here; Directory.CreateDirectory in the tests and in ZweigAnlegen
    /// also creates the missing parent folders.
    /// </summary>
    string Lokal { get { return Path.Combine(wurzel, "Local"); } }
    string Roaming { get { return Path.Combine(wurzel, "Roaming"); } }

    public void Dispose()
    {
        Directory.Delete(wurzel, true);
    }

    /// <summary>
    /// Walks up from the output folder until it finds a folder that contains "stubs". If no such
    /// folder exists, GetDirectoryName eventually returns null and Path.Combine throws.
    /// </summary>
    static string StubsOrdner()
    {
        string ordner = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(ordner, "stubs")))
        {
            ordner = Path.GetDirectoryName(ordner);
        }
        return Path.Combine(ordner, "stubs");
    }

    // A made-up client install: Update.exe (unless left out) and an app-* folder with resources
    // and a copy of the client stand-in named after the branch's process. Returns that copy.
    string ZweigAnlegen(string ordner, bool mitUpdate = true)
    {
        // For example, ZweigAnlegen("DiscordPTB", false) gives Local/DiscordPTB/app-1.0/resources
        // and no Update.exe, and the interactive test relies on such a branch not being offered.
        string app = Path.Combine(Lokal, ordner, "app-1.0");
        Directory.CreateDirectory(Path.Combine(app, "resources"));
        if (mitUpdate)
        {
            // The file is empty because only its existence matters to the tests.
            File.WriteAllText(Path.Combine(Lokal, ordner, "Update.exe"), "");
        }
        // The copy has the same name as its branch folder, e.g. app-1.0/DiscordCanary, so its
        // process name is the one NeueClients looks for.
        string client = Path.Combine(app, ordner);
        // File.Copy throws if the target already exists, so each branch can be created only once
        // per test.
        File.Copy(Path.Combine(StubsOrdner(), "Discord"), client);
        return client;
    }

    /// <summary>
    /// Returns the exit code. The output is all of stdout followed by all of stderr, not
    /// interleaved.
    /// </summary>
    int Starten(string exe, string eingabe, out string ausgabe, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe);
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        // Putting the stubs first means the commands the installer calls resolve to them before
        // any other copies on PATH.
        info.Environment["PATH"] = StubsOrdner() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        info.Environment["LOCALAPPDATA"] = Lokal;
        info.Environment["APPDATA"] = Roaming;
        using (Process p = Process.Start(info))
        {
            // Stderr is read asynchronously before the input is written, so a full stderr pipe
            // cannot stall the child while this side waits on stdout.
            var fehler = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(eingabe);
            // Closing the pipe signals end of input. With an empty eingabe, any prompt sees end of
            // input at once.
            p.StandardInput.Close();
            ausgabe = p.StandardOutput.ReadToEnd() + fehler.Result;
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void InteraktiveInstallation_BietetNurInstallierteZweigeAn()
    {
        ZweigAnlegen("Discord");
        ZweigAnlegen("DiscordPTB", false);
        ZweigAnlegen("DiscordCanary");
        string ausgabe;
        // Update.exe is missing for PTB, so only two entries are numbered, and answering "2"
        // selects Canary.
        Assert.Equal(0, Starten(PROGRAMM, "2\n", out ausgabe));
        Assert.Contains("  1) Discord\n  2) Discord Canary\n\n", ausgabe);
        Assert.Contains("Gepatcht wird: canary", ausgabe);
        Assert.Contains("/update-config.json\nEngine: Zweige = canary\n", ausgabe);
    }

    [Fact]
    public void NurInstall_FragtNichtsUndGibtKeineZweigeWeiter()
    {
        ZweigAnlegen("Discord");
        string ausgabe;
        // The "1" is piped in but should never be read, because no prompt may appear.
        Assert.Equal(0, Starten(PROGRAMM, "1\n", out ausgabe, "-NurInstall"));
        Assert.DoesNotContain("Auswahl", ausgabe);
        Assert.DoesNotContain("Beliebige Taste", ausgabe);
        Assert.Contains("Engine: Zweige = (alle)", ausgabe);
        Assert.True(Directory.Exists(Path.Combine(Lokal, "Maxcord")));
    }

    [Fact]
    public void Deinstallation_NurNachBestaetigung()
    {
        Directory.CreateDirectory(Path.Combine(Lokal, "Maxcord"));
        Directory.CreateDirectory(Path.Combine(Roaming, "Maxcord"));
        string ausgabe;
        // Answering "n" must stop before the engine runs and leave both data folders in place;
        // answering "j" afterwards removes both.
        Assert.Equal(0, Starten(PROGRAMM, "n\n", out ausgabe, "--uninstall"));
        Assert.Contains("Abgebrochen - es wurde nichts veraendert.", ausgabe);
        Assert.DoesNotContain("Engine:", ausgabe);
        Assert.True(Directory.Exists(Path.Combine(Lokal, "Maxcord")) && Directory.Exists(Path.Combine(Roaming, "Maxcord")));

        Assert.Equal(0, Starten(PROGRAMM, "j\n", out ausgabe, "--uninstall"));
        Assert.Contains("Engine: Deinstallation", ausgabe);
        Assert.False(Directory.Exists(Path.Combine(Lokal, "Maxcord")) || Directory.Exists(Path.Combine(Roaming, "Maxcord")));
    }

    [Fact]
    public void Probelauf_FragtNichtUndLoeschtNichts()
    {
        Directory.CreateDirectory(Path.Combine(Lokal, "Maxcord"));
        string ausgabe;
        // The input is empty, so any confirmation prompt would fail to get an answer. A dry run
        // must report itself and keep the folder.
        Assert.Equal(0, Starten(PROGRAMM, "", out ausgabe, "-Rueckgaengig", "-Probelauf"));
        Assert.DoesNotContain("Wirklich deinstallieren", ausgabe);
        Assert.Contains("Engine: Deinstallation", ausgabe);
        Assert.Contains("Engine: Probelauf = True", ausgabe);
        Assert.True(Directory.Exists(Path.Combine(Lokal, "Maxcord")));
    }

    [Fact]
    public void OhneKonfigurationsdatei_NurAlsEntwicklerlauf()
    {
        string ordner = Path.Combine(wurzel, "entpackt");
        Directory.CreateDirectory(ordner);
        // The executable and its companion files are copied without update-config.json, so that
        // file is missing next to the copy.
        foreach (string name in new string[] { "MaxcordSetupCli", "MaxcordSetupCli.dll", "MaxcordSetupCli.runtimeconfig.json", "install-engine.ps1", "MaxcordLauncher.exe" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(ordner, name));
        }
        string exe = Path.Combine(ordner, "MaxcordSetupCli");
        string ausgabe;
        // Without the file, the program exits with 1; with -DevPfad, it succeeds and reports no
        // config file.
        Assert.Equal(1, Starten(exe, "", out ausgabe, "-NurInstall"));
        Assert.Contains(MaxcordSetupCli.SidecarFehltText("update-config.json"), ausgabe);

        // A space, a double quote and a trailing backslash must reach the engine unchanged.
        string wert = "C:\\Mein Repo\\\"x\\";
        Assert.Equal(0, Starten(exe, "", out ausgabe, "-NurInstall", "-DevPfad", wert));
        Assert.Contains("Engine: ConfigDatei = (keine)", ausgabe);
        Assert.Contains("Engine: DevPfad = " + wert + "\n", ausgabe);
    }

    [Fact]
    public void AuswahlParsen_Regeln()
    {
        string[] drei = new string[] { "stable", "ptb", "canary" };
        // Traced rules: an empty entry or "a" selects all branches. Valid numbers keep the order
        // they were typed in. Duplicates collapse, and spaces and semicolons also separate
        // numbers. Invalid entries are dropped, and if nothing valid remains, all branches are
        // selected.
        Assert.Equal("stable,ptb,canary", MaxcordSetupCli.AuswahlParsen("", drei));
        Assert.Equal("stable,ptb,canary", MaxcordSetupCli.AuswahlParsen(" a ", drei));
        Assert.Equal("canary,stable", MaxcordSetupCli.AuswahlParsen("3,1", drei));
        Assert.Equal("ptb", MaxcordSetupCli.AuswahlParsen("2 2;2", drei));
        Assert.Equal("stable", MaxcordSetupCli.AuswahlParsen("0,1,4,x", drei));
        Assert.Equal("stable,ptb,canary", MaxcordSetupCli.AuswahlParsen("9,x", drei));
        Assert.Equal("", MaxcordSetupCli.AuswahlParsen("1", new string[0]));
    }

    // The clients that run now and did not run before the test.
    static List<Process> NeueClients(List<int> vorher)
    {
        // All Discord processes are listed before all DiscordCanary ones, which the test below
        // relies on.
        List<Process> neu = new List<Process>();
        foreach (string name in new string[] { "Discord", "DiscordCanary" })
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                if (!vorher.Contains(p.Id))
                {
                    neu.Add(p);
                }
            }
        }
        return neu;
    }

    [Fact]
    public void Neustart_NurGewaehlterZweigUndNurNachErfolg()
    {
        // Passing an empty list returns every current client, which records the ids of clients
        // that were already running so they are never counted or killed.
        List<int> vorher = NeueClients(new List<int>()).ConvertAll(p => p.Id);
        try
        {
            Process stable = Process.Start(ZweigAnlegen("Discord"));
            Process canary = Process.Start(ZweigAnlegen("DiscordCanary"));
            string ausgabe;
            Assert.Equal(0, Starten(PROGRAMM, "", out ausgabe, "-NurInstall", "-Zweige", "canary", "-DiscordNeustart"));
            Assert.Contains("Starte DiscordCanary neu ...", ausgabe);
            Assert.DoesNotContain("Starte Discord neu", ausgabe);
            // The installer must end the running Canary and leave stable alone.
            Assert.True(canary.WaitForExit(5000));
            Assert.False(stable.HasExited);
            List<Process> neu = new List<Process>();
            // Polls for up to 50 × 100 ms = 5 s until two new clients exist: stable and the
            // restarted Canary.
            for (int versuch = 0; versuch < 50 && neu.Count < 2; versuch++)
            {
                Thread.Sleep(100);
                neu = NeueClients(vorher);
            }
            Assert.Equal(new string[] { "Discord", "DiscordCanary" }, neu.ConvertAll(p => p.ProcessName));
            // The Discord entry must still be the original process, not a restarted one.
            Assert.Equal(stable.Id, neu[0].Id);

            // A failing engine: its exit code is returned and nothing is restarted.
            Assert.Equal(1, Starten(PROGRAMM, "", out ausgabe, "-NurInstall", "-Zweige", "canary,nix", "-DiscordNeustart"));
            Assert.DoesNotContain("Starte", ausgabe);
            Assert.False(neu[1].HasExited);
        }
        finally
        {
            // Ends what the test started, by process id.
            foreach (Process p in NeueClients(vorher))
            {
                p.Kill();
            }
        }
    }
}
