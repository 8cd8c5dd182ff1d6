using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The program keeps one registry, one licence and one UI thread per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FartMac.Tests
{
    /// <summary>
    /// Posts to a control of the thread that makes it. Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that used it first, and xunit may run a later test on another thread, which never pumps it.
    /// </summary>
    sealed class ContexteUI : SynchronizationContext
    {
        readonly Control cible = new Control();
        public ContexteUI() => cible.CreateControl();
        public override void Post(SendOrPostCallback d, object etat) => cible.BeginInvoke(d, etat);
    }

    /// <summary>
    /// Starts AppSlap as Program does, on a fresh settings key, and drives it through its window and
    /// tray menu; the microphone is the audio stand-in reading the file named in WINMM_IN.
    /// </summary>
    public abstract class AvecAppli : IDisposable
    {
        protected const string Cle = "FTM-ABCD-EFGH-IJKL-MNOP-QRST-UVWX";
        protected AppSlap App;
        protected Fenetre F;

        protected AvecAppli() => Reinitialiser();

        /// <summary>A first start: no settings, no order, no microphone.</summary>
        protected static void Reinitialiser()
        {
            // Values rather than the key: the registry writes a key back to disk a moment after it changes.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\FartMac"))
                foreach (var n in k.GetValueNames()) k.DeleteValue(n);
            Environment.SetEnvironmentVariable("WINMM_IN", null);
        }

        protected void Demarrer(string micro = null)
        {
            Environment.SetEnvironmentVariable("WINMM_IN", micro);
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new ContexteUI());
            App = new AppSlap();
            F = Application.OpenForms.OfType<Fenetre>().Last();
        }

        /// <summary>Pumps the UI thread's messages until the condition holds.</summary>
        public static bool Attendre(Func<bool> condition, int ms = 15000)
        {
            var fin = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > fin) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        protected IEnumerable<string> Textes => F.Controls[0].Controls.Cast<Control>().Select(c => c.Text);

        protected void Cliquer(string texte)
        {
            F.Controls[0].Controls.OfType<Button>().First(b => b.Text == texte).PerformClick();
            Application.DoEvents();
        }

        protected ToolStripItemCollection Menu => Champ<NotifyIcon>("icone").ContextMenuStrip.Items;

        protected T Champ<T>(string nom) => (T)typeof(AppSlap).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);

        /// <summary>Raw 16-bit mono 44.1 kHz PCM, silent but for a sharp knock at each given second.</summary>
        protected static string Coups(params double[] secondes)
        {
            var pcm = new byte[2 * 44100 * (int)Math.Ceiling(secondes.DefaultIfEmpty(0).Max() + 1)];
            foreach (var t in secondes)
                for (int k = 0; k < 60; k++)
                {
                    short v = (short)((k % 2 == 0 ? 1 : -1) * 30000 * (60 - k) / 60);
                    int i = 2 * ((int)(t * 44100) + k);
                    pcm[i] = (byte)v; pcm[i + 1] = (byte)(v >> 8);
                }
            var f = Path.GetTempFileName();
            File.WriteAllBytes(f, pcm);
            return f;
        }

        public void Dispose()
        {
            if (App != null) typeof(AppSlap).GetMethod("Quitter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App, null);
            foreach (var f in Application.OpenForms.OfType<Form>().ToList()) f.Dispose();
            // The licence is one object for the process: drop what this AppSlap hooked onto it.
            typeof(LicenseManager).GetField("Changed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(LicenseManager.Shared, null);
        }
    }
}
