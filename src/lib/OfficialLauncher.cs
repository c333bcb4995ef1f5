/*
 * Locates the launcher executable, saves a chosen path, opens it, and runs the bundled engine.ps1
 * in a hidden PowerShell as an awaitable task. Find tries the launcherPath that SavePath keeps in
 * settings.json, then two fixed install paths, and otherwise returns an empty string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

// The official Minecraft Launcher: where it is, and the engine actions that prepare its profile.
internal static class OfficialLauncher
{
    public static string Find()
    {
        string settings = Path.Combine(Data.Root, "settings.json");
        string saved = File.Exists(settings) ? Data.Str(Data.Read(settings), "launcherPath") : "";
        if (saved != "" && File.Exists(saved)) return saved;
        foreach (string path in new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Minecraft Launcher", "MinecraftLauncher.exe"),
            @"C:\XboxGames\Minecraft Launcher\Content\Minecraft.exe" })
            if (File.Exists(path)) return path;
        return "";
    }
    public static void SavePath(string path)
    {
        string settings = Path.Combine(Data.Root, "settings.json");
        // Keys already in settings.json are kept; only launcherPath is set or replaced.
        var data = File.Exists(settings) ? Data.Read(settings) : Data.Map(null);
        data["launcherPath"] = path;
        Data.Write(settings, data);
    }
    public static void Open(string path)
    { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    public static Task RunEngine(string action, Action<string> report)
    {
        // The action goes into the command line unquoted, so it must be a single token.
        var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + GameRuntime.WindowsQuote(Path.Combine(Data.Bundle, "engine.ps1")) + " -Action " + action + " -DataRoot " + GameRuntime.WindowsQuote(Data.Root)) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = Data.Bundle };
        return Task.Run(() => {
            using (var p = new Process { StartInfo = psi }) {
                string last = "";
                // The handlers run on other threads, so report is called off the caller's thread;
                // last keeps the latest line for the failure message.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) { last = e.Data; report(e.Data); } };
                // The error text itself is dropped; each non-empty stderr line reports the same
                // generic message.
                p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) report("Le launcher rencontre une erreur."); };
                // WaitForExit without a timeout also waits for the redirected output to drain, so
                // last is final before ExitCode is read.
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(last == "" ? "La préparation du launcher officiel a été interrompue." : last);
            }
        });
    }
}
