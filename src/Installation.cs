/*
 * Installs the running executable into a per-user folder under local application data, and undoes
 * that on uninstall. Installer ends other copies running from the target path and copies the
 * executable. It creates a Start menu shortcut through the WScript.Shell COM object and writes
 * HKEY_CURRENT_USER keys for the fartmac URL scheme and the uninstall entry. Demarrage reads and
 * writes a value under the user's Run key. Desinstaller removes those keys and the shortcut, then
 * leaves folder deletion to a delayed cmd.exe, since the running executable may still lock the
 * folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FartMac
{
    /// <summary>
    /// Installs the app into the user profile, adds a Start menu shortcut, registers in
    /// "Add or remove programs" (so Windows can uninstall it cleanly), registers the
    /// fartmac:// protocol, and handles start-with-Windows.
    /// </summary>
    public static class Installation
    {
        /// <summary>
        /// Every write goes to the user profile or HKEY_CURRENT_USER, so no administrator rights
        /// are involved.
        /// </summary>
        static readonly string Dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FartMac");

        public static readonly string Exe = Path.Combine(Dossier, "FartMac.exe");

        static readonly string Raccourci = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FartMac.lnk");

        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Desinst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FartMac";

        static string Actuel => Application.ExecutablePath;
        /// <summary>
        /// Paths are normalized with GetFullPath and compared case-insensitively, matching how
        /// Windows treats file paths.
        /// </summary>
        public static bool EstInstalle =>
            string.Equals(Path.GetFullPath(Actuel), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

        /// <summary>Copies the app into place and wires up Start menu / protocol / uninstaller.</summary>
        public static string Installer()
        {
            try
            {
                Directory.CreateDirectory(Dossier);
                // Other copies running from the install path are ended first, because File.Copy
                // cannot overwrite a running executable. This process and copies started from
                // elsewhere are left alone.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("FartMac"))
                {
                    // Any failure reading or killing one process is ignored, so it does not abort
                    // the install.
                    try
                    {
                        if (p.Id != System.Diagnostics.Process.GetCurrentProcess().Id &&
                            string.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase))
                        { p.Kill(); p.WaitForExit(3000); }
                    }
                    catch { }
                }
                File.Copy(Actuel, Exe, true);
                CreerRaccourci();

                using (var rk = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fartmac"))
                {
                    rk.SetValue("", "URL:FartMac");
                    rk.SetValue("URL Protocol", "");
                    using (var cmd = rk.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", $"\"{Exe}\" \"%1\"");
                    using (var ic = rk.CreateSubKey(@"DefaultIcon"))
                        ic.SetValue("", $"{Exe},0");
                }

                using (var un = Registry.CurrentUser.CreateSubKey(Desinst))
                {
                    un.SetValue("DisplayName", "FartMac");
                    un.SetValue("DisplayVersion", Config.Version);
                    un.SetValue("Publisher", "Norvano");
                    un.SetValue("DisplayIcon", $"{Exe},0");
                    un.SetValue("InstallLocation", Dossier);
                    un.SetValue("URLInfoAbout", "https://vendor.example");
                    un.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
                    un.SetValue("QuietUninstallString", $"\"{Exe}\" --uninstall --quiet");
                    un.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is read in kilobytes, so the byte length is integer-divided by
                    // 1024; a 2,500,000-byte file gives 2441.
                    un.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
                }

                // Start with Windows: on by default on first run.
                if (Reglages.Get("demarrageChoisi", null) == null) { Demarrage = true; }
                else if (Demarrage) { Demarrage = true; }
                // If startup was already enabled, the line above rewrites the Run value through
                // the setter. Any exception in this method returns null instead of a path, and
                // earlier steps stay done.
                return Exe;
            }
            catch { return null; }
        }

        static void CreerRaccourci()
        {
            try
            {
                // Late-bound COM through dynamic avoids an interop reference. If the ProgID or any
                // call fails, the shortcut is silently skipped.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic lnk = shell.CreateShortcut(Raccourci);
                lnk.TargetPath = Exe;
                lnk.WorkingDirectory = Dossier;
                lnk.Description = "FartMac";
                lnk.IconLocation = $"{Exe},0";
                lnk.Save();
            }
            catch { }
        }

        public static bool Demarrage
        {
            get
            {
                try
                {
                    // A missing Run key gives null through ?., so the getter reports false; only
                    // the value's presence counts, not its path.
                    using (var rk = Registry.CurrentUser.OpenSubKey(Run))
                        return rk?.GetValue("FartMac") != null;
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var rk = Registry.CurrentUser.CreateSubKey(Run))
                    {
                        // The path is quoted so spaces survive command-line parsing. DeleteValue
                        // with false does nothing when the value is absent.
                        if (value) rk.SetValue("FartMac", $"\"{(EstInstalle ? Actuel : Exe)}\"");
                        else rk.DeleteValue("FartMac", false);
                    }
                }
                catch { }
            }
        }

        /// <summary>Removes everything FartMac installed on this PC.</summary>
        public static void Desinstaller(bool silencieux)
        {
            if (!silencieux)
            {
                if (MessageBox.Show(Txt.T("Remove FartMac from this PC?"), "FartMac",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            }
            // Unlike Installer, this ends every other FartMac process wherever it runs from.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("FartMac"))
            {
                try { if (p.Id != System.Diagnostics.Process.GetCurrentProcess().Id) { p.Kill(); p.WaitForExit(3000); } } catch { }
            }
            // Deactivation runs on a pool thread and is awaited for at most 8 seconds, after which
            // uninstall continues.
            try { Task.Run(() => LicenseManager.Shared.Deactivate()).Wait(8000); } catch { }
            // Each removal has its own try so one failure doesn't stop the rest; false makes a
            // missing key no error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\fartmac", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(Desinst, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\FartMac", false); } catch { }
            Demarrage = false;
            try { File.Delete(Raccourci); } catch { }
            // Delete the folder once this process has exited.
            try
            {
                // The two-second wait lets this process exit and release its executable before
                // rmdir removes the folder tree.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    // Not the inherited folder: the Start-menu shortcut starts the app inside the
                    // folder to remove, and a shell standing in it can't remove it.
                    WorkingDirectory = Path.GetTempPath(),
                    Arguments = $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{Dossier}\"",
                    CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                });
            }
            catch { }
        }
    }
}
