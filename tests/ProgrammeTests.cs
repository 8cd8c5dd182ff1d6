/*
 * Drives the whole application through AvecAppli. Each test starts a fresh AppSlap on a reset
 * settings key, sometimes feeding its microphone a generated knock file. It then clicks window
 * buttons or tray items and checks the step, the visible texts and the stored settings.
 * Installation and removal, the setup steps with and without a usable microphone, key entry, the
 * tray menu and the language are covered, and SonTests checks the player and the tap detector on
 * their own. Tests that start the app more than once call Dispose between runs, and Reinitialiser
 * when the next start must be a first start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FartMac.Tests
{
    public class ProgrammeTests : AvecAppli
    {
        /// <summary>
        /// Returns null when the key or value is missing or is not a string; the empty name reads
        /// the key's default value.
        /// </summary>
        static string Valeur(string cle, string nom) { using (var k = Registry.CurrentUser.OpenSubKey(cle)) return k?.GetValue(nom) as string; }

        [Fact]
        public void Installation_puis_desinstallation_sans_demander()
        {
            // Installer must return Installation.Exe. The protocol handler then passes the link as
            // %1, and the uninstall entry's quiet command carries the flags used below.
            Assert.Equal(Installation.Exe, Installation.Installer());
            Assert.True(File.Exists(Installation.Exe));
            Assert.Equal($"\"{Installation.Exe}\" \"%1\"", Valeur(@"Software\Classes\fartmac\shell\open\command", ""));
            Assert.Equal($"\"{Installation.Exe}\" --uninstall --quiet", Valeur(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FartMac", "QuietUninstallString"));
            Assert.True(Installation.Demarrage);

            // Runs the program's entry point in this process with the quiet uninstall flags.
            // Afterwards the link handler, the uninstall entry and startup launch must all be
            // gone.
            typeof(AppSlap).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--uninstall", "--quiet" } });
            Assert.Null(Valeur(@"Software\Classes\fartmac\shell\open\command", ""));
            Assert.Null(Valeur(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FartMac", "DisplayName"));
            Assert.False(Installation.Demarrage);
        }

        [Fact]
        public void Intro_demarre_le_micro_puis_l_essai()
        {
            // Coups() with no times gives one silent second, 2 × 44100 × 1 = 88200 bytes: a
            // microphone exists but hears no tap.
            Demarrer(Coups());
            Assert.Equal(Etape.Intro, F.Etape);
            Assert.Contains("I'll hear your slaps with the microphone. Nothing is recorded or sent.", Textes);
            Cliquer("Let's go →");
            Assert.Equal(Etape.Essai, F.Etape);
            Assert.False(F.MicroBloque);
            Assert.Contains("Now slap your PC!", Textes);
            // No Settings button is shown once the microphone has opened.
            Assert.DoesNotContain("Open Settings", Textes);
        }

        [Fact]
        public void Intro_sans_micro_ou_micro_bloque()
        {
            // With no argument WINMM_IN stays unset, which shows the no-microphone text.
            Demarrer();
            Assert.Contains("No microphone found. Plug one in (or a headset) so I can hear your slaps.", Textes);
            Dispose();

            // A missing file makes starting the microphone fail. After Let's go, MicroBloque is
            // set and the test step shows the blocked text and its Settings button.
            Demarrer("/nonexistent/micro.raw");
            Cliquer("Let's go →");
            Assert.True(F.MicroBloque);
            Assert.Equal(Etape.Essai, F.Etape);
            Assert.Contains("The microphone is blocked. Allow it in Settings → Privacy → Microphone.", Textes);
            Assert.Contains("Open Settings", Textes);
            Dispose();
            // Settings are cleared so that the Japanese run is a first start too.
            Reinitialiser();

            // The culture is restored in finally, so later tests keep their language even if the
            // assertion fails.
            var langue = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            try { Demarrer(); Assert.Contains("PC を平手打ちするとおならします。設定は 10 秒で終わります。", Textes); }
            finally { CultureInfo.CurrentUICulture = langue; }
        }

        [Fact]
        public void Le_micro_arrete_puis_relance_entend_chaque_coup_une_fois()
        {
            // One knock at 0.3 s, sample 13230, in a file of 2 × 44100 × 2 = 176400 bytes. The
            // separate Micro below reads the same WINMM_IN file.
            Demarrer(Coups(0.3));
            var micro = new Micro();
            int cretes = 0;
            micro.OnCrete = _ => cretes++;
            Assert.True(micro.Demarrer());
            // Restarted before the stopped thread wakes: it would hear the knock from its own device too.
            micro.Arreter();
            Assert.True(micro.Demarrer());
            // The first peak may take up to 15 s; a second one is then given 1 s more, and exactly
            // one must have been counted.
            Assert.True(Attendre(() => cretes > 0));
            Attendre(() => cretes > 1, 1000);
            micro.Arreter();
            Assert.Equal(1, cretes);
        }

        [Fact]
        public void Une_tape_sans_licence_ouvre_le_paywall()
        {
            // With a knock and no licence, Let's go must lead to the paywall. The tray icon must
            // switch to the second face and the trial must be recorded.
            Demarrer(Coups(0.3));
            Cliquer("Let's go →");
            Assert.True(Attendre(() => F.Etape == Etape.Paywall));
            Assert.Same(Champ<Icon[]>("visages")[1], Champ<NotifyIcon>("icone").Icon);
            Assert.Equal("1", Reglages.Get("essaiFait"));
        }

        [Fact]
        public void La_cle_s_ouvre_de_la_fenetre_du_menu_et_du_presse_papiers()
        {
            // A lower-case key inside other text: at start the app must switch to the key step and
            // fill the field with the key in upper case.
            Clipboard.SetText("Merci ! Votre clé : " + Cle.ToLowerInvariant());
            Demarrer();
            Assert.Equal(Etape.Cle, F.Etape);
            Assert.Equal(Cle, F.CleSaisie);
            Assert.Contains("✨ Key found in your clipboard", Textes);
            Dispose();
            Reinitialiser();

            // Clipboard text with no key: the app starts on the intro, and Back returns there from
            // the key step. The tray item must then open the key step without the clipboard note.
            Clipboard.SetText("rien");
            Demarrer();
            Cliquer("I already have a key");
            Assert.Equal(Etape.Cle, F.Etape);
            Cliquer("← Back");
            Assert.Equal(Etape.Intro, F.Etape);
            Menu.Cast<ToolStripItem>().First(i => i.Text == "I have a license key…").PerformClick();
            Assert.Equal(Etape.Cle, F.Etape);
            Assert.DoesNotContain("✨ Key found in your clipboard", Textes);
        }

        [Fact]
        public void Menu_sans_licence()
        {
            Demarrer();
            // The stand-in offers 9.9.9, newer than this build: the update item comes once it answers.
            Assert.True(Attendre(() => Menu.Count == 7));
            // A separator has an empty text, hence the empty third entry.
            Assert.Equal(new[] { "Unlock FartMac…", "I have a license key…", "", "Launch at startup", "⬆️ Update 9.9.9 available…", "About FartMac", "Quit" },
                Menu.Cast<ToolStripItem>().Select(i => i.Text));

            // Startup launch is switched off first, so the click must turn it on and tick Menu[3],
            // the same item.
            Installation.Demarrage = false;
            Menu.Cast<ToolStripItem>().First(i => i.Text == "Launch at startup").PerformClick();
            Assert.True(Installation.Demarrage);
            Assert.True(((ToolStripMenuItem)Menu[3]).Checked);

            // The close box only hides the one window; the tray brings it back.
            F.Close();
            // Not visible and not disposed: the form was hidden, not closed.
            Assert.False(F.Visible || F.IsDisposed);
            // Menu[0] is the unlock item; it must show the window again on the paywall step.
            Menu[0].PerformClick();
            Assert.True(F.Visible);
            Assert.Equal(Etape.Paywall, F.Etape);
        }

        [Fact]
        public void Langue_du_systeme()
        {
            var avant = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Only the current thread's UI culture changes, and it is restored in finally. As
                // asserted, fr-FR gives fr, de-CH gives de, and nl-NL falls back to en.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal("fr", Langue.Code);
                Assert.EndsWith("/fr/account", Config.Account);
                // A window built with no app and AMicro true draws the normal intro, whose Let's
                // go button must be translated.
                var f = new Fenetre { AMicro = true };
                f.Afficher();
                Assert.Contains("C'est parti →", f.Controls[0].Controls.Cast<Control>().Select(c => c.Text));
                f.Dispose();

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-CH");
                Assert.Equal("de", Langue.Code);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("nl-NL");
                Assert.Equal("en", Langue.Code);
                // For English the account address has no language segment.
                Assert.Equal(Config.Site + "/account", Config.Account);
            }
            finally { Thread.CurrentThread.CurrentUICulture = avant; }
        }
    }

    public class SonTests : AvecAppli
    {
        static short[] Ecoute(string sortie, Action jouer)
        {
            // The device keeps its file while it plays: only what this sound adds is read.
            Environment.SetEnvironmentVariable("WINMM_OUT", sortie);
            // debut is the file's byte length before playing.
            long debut = File.Exists(sortie) ? new FileInfo(sortie).Length : 0;
            jouer();
            // At least 8192 new bytes, which is 4096 samples, must arrive within 15 s; 200 ms more
            // lets the rest of the sound be written.
            Assert.True(Attendre(() => File.Exists(sortie) && new FileInfo(sortie).Length >= debut + 8192));
            Thread.Sleep(200);
            var b = File.ReadAllBytes(sortie);
            // Halving the new bytes drops an odd trailing byte.
            var pcm = new short[(b.Length - debut) / 2];
            Buffer.BlockCopy(b, (int)debut, pcm, 0, pcm.Length * 2);
            return pcm;
        }

        [Fact]
        public void Gifle_et_Gemir_jouent_un_son_integre()
        {
            var g = new Gemisseur();
            string sortie = Path.Combine(Path.GetTempPath(), "fartmac-sortie.raw");
            // Each sound must exceed 5000 in absolute value somewhere, so silence fails. The cast
            // to int stops Math.Abs throwing on -32768. Gemir must leave Joue set, and Gifle must
            // raise Excitation above zero.
            Assert.Contains(Ecoute(sortie, () => g.Gemir(0.8)), s => Math.Abs((int)s) > 5000);
            Assert.True(g.Joue);
            Assert.Contains(Ecoute(sortie, () => g.Gifle(0.9)), s => Math.Abs((int)s) > 5000);
            Assert.True(g.Excitation > 0);
        }

        [Fact]
        public void Les_sons_perso_remplacent_les_integres()
        {
            var g = new Gemisseur();
            Directory.CreateDirectory(g.DossierPerso);
            // Emptying the folder means only the two files written here count.
            foreach (var f in Directory.GetFiles(g.DossierPerso)) File.Delete(f);
            string perso = Path.Combine(g.DossierPerso, "moi.wav");
            using (var w = new BinaryWriter(File.Create(perso)))
            {
                // A constant level, which no built-in sound has: heard as such at the output.
                w.Write("RIFF".ToCharArray()); w.Write(36 + 8820); w.Write("WAVEfmt ".ToCharArray());
                // A mono 16-bit PCM header: 44100 Hz, byte rate 88200 = 44100 × 2, block align 2.
                // Its 8820 data bytes are the 4410 samples below, 0.1 s, and the RIFF size is 36
                // plus the data size.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(8820);
                for (int i = 0; i < 4410; i++) w.Write((short)16000);
            }
            // A .wav holding only text must be skipped.
            File.WriteAllText(Path.Combine(g.DossierPerso, "pas-un-son.wav"), "texte");
            // New files count only after Recharger: 0 before it, 1 after it, not 2.
            Assert.Equal(0, g.NombrePerso);
            g.Recharger();
            Assert.Equal(1, g.NombrePerso);
            var pcm = Ecoute(Path.Combine(Path.GetTempPath(), "fartmac-perso.raw"), () => g.Gifle(0.5));
            // The first sample above 4000 is taken as the level; more than 1000 samples at exactly
            // that value show the custom sound was played.
            Assert.True(pcm.Count(s => s > 4000 && s == pcm.First(x => x > 4000)) > 1000);
            File.Delete(perso);
            g.Recharger();
            Assert.Equal(0, g.NombrePerso);
        }

        [Fact]
        public void Detecteur_suit_la_sensibilite_et_garde_le_plus_fort()
        {
            // Installs a Windows Forms context on this thread. Attendre with a false condition
            // just pumps messages for the given time.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var tapes = new List<double>();
            var d = new Detecteur { OnTape = tapes.Add, Sensibilite = Sensibilite.Basse };
            // 0.45 stays under the low-sensitivity threshold, so no tap arrives within 150 ms.
            d.Micro(0.45f);
            Attendre(() => false, 150);
            Assert.Empty(tapes);

            d.Sensibilite = Sensibilite.Haute;
            // Setting Sensibilite stores its name in the settings.
            Assert.Equal("Haute", Reglages.Get("sensibilite"));
            // Of three levels in a row only the loudest is reported: 0.9 gives log(9)/log(10) ≈
            // 0.954.
            d.Micro(0.2f);
            d.Micro(0.9f);
            d.Micro(0.3f);
            Assert.True(Attendre(() => tapes.Count == 1));
            Assert.Equal(Math.Log(9) / Math.Log(10), tapes[0], 5);
            // An echo within 0.28 s of the tap is not a new one.
            d.Micro(0.9f);
            Attendre(() => false, 150);
            Assert.Single(tapes);

            // While a sound plays the threshold is 2.2 times higher: 0.25 becomes 0.55 at Moyenne.
            Thread.Sleep(300);
            // The 300 ms sleep puts the next levels beyond the 0.28 s echo window.
            d.Sensibilite = Sensibilite.Moyenne;
            d.SonEnCours = () => true;
            d.Micro(0.5f);
            Attendre(() => false, 150);
            Assert.Single(tapes);
            // 0.5 was ignored as below 0.55; 0.6 is above it and must give the second tap.
            d.Micro(0.6f);
            Assert.True(Attendre(() => tapes.Count == 2));
        }
    }
}
