using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

// Tiny launcher for Audio Normalizer GUI.
//
// * The app runs Windows PowerShell. PowerShell can't open its .ps1 file
//   directly (Windows' security settings block scripts from being run by
//   double-clicking), so this program starts powershell.exe on it instead.
// * If the script sits next to this exe, it runs from there. Otherwise the
//   copy embedded in this exe is unpacked to a temp folder and run from there.
// * The script window is hidden so that only the app's own window is shown.
[assembly: AssemblyVersion("1.0.0")]

internal static class Launcher
{
    private const string ScriptName = "AudioNormalizerGUI.ps1";

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    private static void Say(string text, bool error)
    {
        // 0x10 shows the error icon, 0x40 the information icon.
        MessageBox(IntPtr.Zero, text, "Audio Normalizer", (uint)(error ? 0x00000010 : 0x00000040));
    }

    // Prefer the Windows PowerShell in the system folder; fall back to
    // whatever "powershell.exe" resolves to on the PATH.
    private static string FindPowerShell()
    {
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string candidate = Path.Combine(system, @"WindowsPowerShell\v1.0\powershell.exe");
        return File.Exists(candidate) ? candidate : "powershell.exe";
    }

    // The script normally sits next to this exe. As a fallback the exe can carry
    // its own copy (embedded at build time) and unpack it into a fixed temp
    // folder when the original is missing.
    private static string GetScript(string baseDir)
    {
        string beside = Path.Combine(baseDir, ScriptName);
        if (File.Exists(beside)) { return beside; }

        string dir = Path.Combine(Path.GetTempPath(), "AudioNormalizer");
        string temp = Path.Combine(dir, ScriptName);

        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ScriptName))
        {
            // No embedded copy: Main reports the script as missing.
            if (s == null) { return null; }
            byte[] bytes = new byte[s.Length];
            int offset = 0;
            while (offset < bytes.Length)
            {
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                int n = s.Read(bytes, offset, bytes.Length - offset);
                if (n <= 0) { break; }
                offset += n;
            }
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(temp, bytes);
            }
            catch (IOException)
            {
                // If the write fails but a copy is already there, that copy is run, which may be
                // left from an earlier unpack. Without any copy the error reaches Main.
                if (!File.Exists(temp)) { throw; }
            }
        }

        return temp;
    }

    /// <summary>
    /// Exit codes are 2 when the script can't be had, 3 when PowerShell won't start, otherwise the
    /// script's own code.
    /// </summary>
    private static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        string script;
        try
        {
            script = GetScript(baseDir);
        }
        catch (Exception e)
        {
            Say("Couldn't unpack the Audio Normalizer script:\n\n" + e.Message, true);
            return 2;
        }

        if (script == null)
        {
            Say("The Audio Normalizer script is missing from this program.\n\nPut AudioNormalizerGUI.ps1 in the same folder as this .exe.", true);
            return 2;
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = FindPowerShell();
        // -STA gives the script the single-threaded apartment its window needs.
        info.Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -STA -File \"" + script + "\"";
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;    // leave it empty, so the hidden script can never wait on a prompt
        info.RedirectStandardOutput = true;   // stdout and stderr are read asynchronously so a full pipe
        info.RedirectStandardError = true;    // can't block the script while it runs
        info.WorkingDirectory = baseDir;
        // Passes this exe's path to the script.
        info.EnvironmentVariables["AUDIONORM_ICON"] = Assembly.GetExecutingAssembly().Location;

        StringBuilder log = new StringBuilder();
        // The two handlers can run at once on different threads, so every use of log takes this
        // lock.
        object gate = new object();
        DataReceivedEventHandler collect = delegate(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) { return; }
            lock (gate)
            {
                log.AppendLine(e.Data);
                // Output and error lines share one log. Past 6000 chars only the newest 4000 are
                // kept, e.g. at 6100 the oldest 2100 go, so a chatty script can't grow it without
                // bound.
                if (log.Length > 6000) { log.Remove(0, log.Length - 4000); }
            }
        };

        using (Process proc = new Process())
        {
            proc.StartInfo = info;
            proc.OutputDataReceived += collect;
            proc.ErrorDataReceived += collect;
            try
            {
                proc.Start();
            }
            catch (Exception e)
            {
                Say("Couldn't start Windows PowerShell:\n\n" + e.Message, true);
                return 3;
            }
            proc.StandardInput.Close();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // With redirected output, this also waits for both readers to drain, so the log is
            // complete afterwards.
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                string details;
                lock (gate) { details = log.ToString().Trim(); }
                // Only the last 1500 chars are shown, marked by a leading "...".
                if (details.Length > 1500) { details = "..." + details.Substring(details.Length - 1500); }
                Say("The Audio Normalizer stopped unexpectedly (exit code " + proc.ExitCode + ")." + (details.Length > 0 ? "\n\n" + details : string.Empty), true);
                return proc.ExitCode;
            }
        }
        return 0;
    }
}
