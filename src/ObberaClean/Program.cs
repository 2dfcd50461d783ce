using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class Program {
    private static readonly string[] Files = { "PCCleaner.ps1", "CleanerCore.ps1", "MainWindow.xaml", "app.ico", "app-bg.jpg", "Widget.ps1", "Widget.xaml" };
    [STAThread]
    private static int Main(string[] args) {
        bool widget = false;
        foreach (string arg in args) {
            if (string.Equals(arg, "/widget", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "-widget", StringComparison.OrdinalIgnoreCase)) {
                widget = true;
            }
        }
        try {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObberaClean", "app");
            Directory.CreateDirectory(folder);
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string file in Files) {
                byte[] bytes;
                // A name missing from the embedded resources gives a null stream, so CopyTo throws
                // and the error box is shown.
                using (Stream stream = asm.GetManifestResourceStream(file))
                using (MemoryStream ms = new MemoryStream()) {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                string path = Path.Combine(folder, file);
                // Files whose bytes already match are not rewritten.
                if (!File.Exists(path) || !Same(File.ReadAllBytes(path), bytes)) {
                    File.WriteAllBytes(path, bytes);
                }
            }
            string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            string script = Path.Combine(folder, widget ? "Widget.ps1" : "PCCleaner.ps1");
            // The scripts load XAML windows, which need an STA thread.
            ProcessStartInfo info = new ProcessStartInfo(powershell, "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + script + "\"");
            // Setting EnvironmentVariables requires UseShellExecute to be false; otherwise
            // Process.Start throws.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = folder;
            info.EnvironmentVariables["PCCLEANER_EXE"] = Application.ExecutablePath;
            Process.Start(info);
            // Returns right after starting PowerShell without waiting for the script, so 0 only
            // means the process launched.
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Obbera Clean could not start:\n\n" + ex.Message, "Obbera Clean", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    private static bool Same(byte[] a, byte[] b) {
        if (a.Length != b.Length) return false;
        for (int i=0;i<a.Length;i++) if (a[i]!=b[i]) return false;
        return true;
    }
}
