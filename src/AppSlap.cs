/*
 * Runs a tray-icon application that turns detected slaps into sounds and changing tray faces,
 * while guiding unlicensed users through intro, trial, paywall, payment and key-entry steps in one
 * shared window. The constructor routes microphone peaks into the detector and the detector's taps
 * into Tape, and sends license changes to Configurer and ConstruireMenu. It then picks the
 * window's first step from saved flags, a pending order or a key found on the clipboard. Payer
 * opens a checkout and starts Suivre polling, and any key it returns goes to Activer, which also
 * handles typed and link-based keys. A 12-hour timer refreshes the license and checks for updates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace FartMac
{
    public sealed class AppSlap : ApplicationContext
    {
        readonly NotifyIcon icone;
        readonly Fenetre f;
        readonly Detecteur detecteur;
        readonly Micro micro;
        readonly Gemisseur gemisseur;
        readonly LicenseManager licence;
        readonly Timer minuteur12h;
        /// <summary>
        /// Cancellation source of the running Suivre loop; each new Suivre replaces it, and
        /// activation or abandoning payment cancels it.
        /// </summary>
        CancellationTokenSource suiviPaiement;
        /// <summary>
        /// Time the paywall was last shown, which Tape uses to limit it to once per 4 seconds;
        /// MinValue makes the first check pass.
        /// </summary>
        DateTime dernierPaywall = DateTime.MinValue;
        /// <summary>
        /// Newer version string found by VerifierMiseAJour, or null; when it is set, the menu gains
        /// an update entry.
        /// </summary>
        string majDisponible;
        int compteur;
        /// <summary>
        /// Tray faces indexed from 0, the idle face, to 3, the strongest reaction.
        /// </summary>
        readonly Icon[] visages;
        /// <summary>
        /// "off" when not configured, "micro" once the microphone has started, and "aucun" when
        /// configured but the microphone could not start.
        /// </summary>
        string mode = "off";
        Timer retour;
        /// <summary>
        /// Set only after prices load, so PaywallAffiche keeps retrying the fetch until one
        /// succeeds.
        /// </summary>
        bool prixCharges;

        bool Configure
        {
            // An active license counts as configured even if the saved flag was never written.
            get { return Reglages.Bool("configure") || licence.IsActive; }
            set { Reglages.Bool("configure", value); }
        }

        /// <summary>
        /// Persisted once the single trial slap or the offers button has been used; from then on
        /// the paywall takes the place of the trial step.
        /// </summary>
        bool EssaiFait
        {
            get { return Reglages.Bool("essaiFait"); }
            set { Reglages.Bool("essaiFait", value); }
        }

        public AppSlap()
        {
            gemisseur = new Gemisseur();
            licence = LicenseManager.Shared;
            // 12 * 3600 * 1000 = 43,200,000 ms, which is 12 hours.
            minuteur12h = new Timer { Interval = 12 * 3600 * 1000 };
            int valeur;
            // A missing or unparseable saved counter falls back to 0.
            compteur = int.TryParse(Reglages.Get("compteur", "0"), out valeur) ? valeur : 0;

            // Without a WinForms synchronization context, the continuations of the async methods
            // below would not return to the UI thread that owns the tray icon and the window.
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            detecteur = new Detecteur();
            micro = new Micro();
            f = new Fenetre { AMicro = Micro.Present };

            string[] emojis = { "😌", "😳", "😫", "💨" };
            visages = new Icon[emojis.Length];
            for (int i = 0; i < emojis.Length; i++) visages[i] = Visage(emojis[i]);

            icone = new NotifyIcon { Icon = visages[0], Text = "FartMac", Visible = true };
            // A left click opens the window only while unlicensed; licensed users work from the
            // right-click menu.
            icone.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && !licence.IsActive) Montrer();
            };

            // Microphone peak goes to the detector, and a detected tap goes to Tape; SonEnCours
            // lets the detector ask whether a sound is playing.
            detecteur.OnTape = Tape;
            detecteur.SonEnCours = () => gemisseur.Joue;
            micro.OnCrete = (float c) => detecteur.Micro(c);

            licence.Changed += () =>
            {
                Configurer();
                ConstruireMenu();
            };

            // The window callbacks are wired before any step is chosen or shown.
            Brancher();
            Configurer();

            var en_cours = licence.Commande;
            // An order younger than 24 hours resumes at the payment step and polling restarts;
            // older orders are ignored.
            if (en_cours != null && !licence.IsActive && (DateTime.UtcNow - en_cours.Date).TotalHours < 24)
            {
                f.Etape = Etape.Paiement;
                Montrer();
                Suivre(en_cours);
            }
            else if (!licence.IsActive)
            {
                // Not configured gives Intro; configured with the trial used gives Paywall;
                // otherwise Essai.
                f.Etape = !Configure ? Etape.Intro : EssaiFait ? Etape.Paywall : Etape.Essai;
                string cleCopiee = null;
                // Reading the clipboard can throw, and the failure only means no key is offered.
                try { cleCopiee = LicenseManager.LooksLikeKey(Clipboard.GetText()); } catch { }
                // A key-like clipboard skips the intro: detection starts, the key is prefilled and
                // the window opens on key entry.
                if (cleCopiee != null) { Configure = true; Configurer(); f.CleSaisie = cleCopiee; f.InfoPressePapiers = true; f.MontrerCle(); }
                Montrer();
            }
            else if (Reglages.Get("bulleVue", null) == null)
            {
                icone.ShowBalloonTip(4000, "FartMac", Txt.T("FartMac is running. It lives next to the clock."), ToolTipIcon.None);
                Reglages.Set("bulleVue", "1");
            }

            // Not awaited, so prices fill in whenever they arrive.
            ChargerPrix();
            LicenseManager.Ouverture();
            licence.Refresh();
            minuteur12h.Tick += (s, e) => { licence.Refresh(); VerifierMiseAJour(); };
            minuteur12h.Start();
            VerifierMiseAJour();
            ConstruireMenu();
        }

        /// <summary>
        /// Draws a 32x32 yellow disc with an ink outline and the emoji centred on it, then converts
        /// the bitmap to an icon.
        /// </summary>
        static Icon Visage(string emoji)
        {
            int t = 32;
            var bmp = new System.Drawing.Bitmap(t, t);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(System.Drawing.Color.Transparent);
                using (var b = new System.Drawing.SolidBrush(Fenetre.Yellow)) g.FillEllipse(b, 1, 1, t - 2, t - 2);
                using (var p = new System.Drawing.Pen(Fenetre.Ink, 2f)) g.DrawEllipse(p, 1, 1, t - 2, t - 2);
                using (var font = new System.Drawing.Font("Segoe UI Emoji", 14, System.Drawing.GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, emoji, font, new System.Drawing.Rectangle(0, 1, t, t), Fenetre.Ink,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        void Brancher()
        {
            f.Suivant = () =>
            {
                Configure = true;
                Configurer();
                // After the intro, an active license goes to Pret, a used trial goes to Paywall,
                // and otherwise Essai offers one trial slap.
                f.Etape = licence.IsActive ? Etape.Pret : EssaiFait ? Etape.Paywall : Etape.Essai;
                f.Afficher();
            };
            f.VoirOffres = () =>
            {
                EssaiFait = true;
                MontrerPaywall();
            };
            f.Payer = Payer;
            f.RouvrirPaiement = () => { var c = licence.Commande; if (c != null) Ouvrir(c.Url); };
            // Abandoning stops polling and forgets the stored order, so the next launch will not
            // resume it.
            f.AnnulerPaiement = () =>
            {
                suiviPaiement?.Cancel();
                licence.Commande = null;
                f.Erreur = "";
                f.Etape = Etape.Paywall;
                f.Afficher();
            };
            f.Activer = (cle) => Activer(cle);
            f.Demarrage = () => Installation.Demarrage;
            // Records an explicit startup choice, so Activer will not turn startup on by default
            // afterwards.
            f.BasculerDemarrage = (on) => { Installation.Demarrage = on; Reglages.Set("demarrageChoisi", "1"); ConstruireMenu(); };
            f.OuvrirReglagesMicro = () => Ouvrir("ms-settings:privacy-microphone");
        }

        public void Montrer() => f.Montrer();

        /// <summary>
        /// Opens a URL, URI scheme or folder through the shell and ignores any failure.
        /// </summary>
        static void Ouvrir(string url)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Stops the microphone when not configured; otherwise it tries to start it unless it is
        /// already running.
        /// </summary>
        void Configurer()
        {
            if (!Configure) { micro.Arreter(); mode = "off"; ConstruireMenu(); return; }
            if (mode != "micro")
            {
                if (micro.Demarrer()) { mode = "micro"; f.MicroBloque = false; }
                else { mode = "aucun"; f.MicroBloque = Micro.Present; }
                if (f.Visible) f.Afficher();
            }
            ConstruireMenu();
        }

        /// <summary>
        /// Licensed slaps are counted, saved, played with their force and shown as a reaction.
        /// Unlicensed slaps are ignored during payment or key entry; the first one uses up the
        /// trial, and later ones reopen the paywall only after 4 seconds. With the trial used,
        /// slaps at 0, 2 and 5 s show it at 0 and 5 s.
        /// </summary>
        void Tape(double force)
        {
            if (licence.IsActive == true)
            {
                compteur++;
                Reglages.Set("compteur", compteur.ToString());
                gemisseur.Gifle(force);
                Reagir(gemisseur.Excitation);
                return;
            }
            if (f.Etape == Etape.Paiement || f.Etape == Etape.Cle) return;
            // Une claque à l'essai compte pour la première fois ; ensuite, le paywall revient
            // à chaque claque, mais pas plusieurs fois en rafale (un tapotement = une invite).
            if (!EssaiFait || (DateTime.UtcNow - dernierPaywall).TotalSeconds > 4)
            {
                EssaiFait = true;
                // A fixed mid level: face 1 for 1400 ms.
                Reagir(0.5);
                MontrerPaywall();
            }
        }

        /// <summary>
        /// Above 0.95 shows face 3 for 3000 ms, above 0.6 face 2, otherwise face 1, each for 1400
        /// ms; 0.7 gives face 2 and returns to calm after 1.4 s. Stopping the previous timer keeps
        /// an older reaction from resetting the face early.
        /// </summary>
        void Reagir(double niveau)
        {
            icone.Icon = visages[niveau > 0.95 ? 3 : niveau > 0.6 ? 2 : 1];
            retour?.Stop();
            retour = new Timer { Interval = niveau > 0.95 ? 3000 : 1400 };
            retour.Tick += (s, e) => { icone.Icon = visages[0]; retour.Stop(); };
            retour.Start();
        }

        void MontrerPaywall()
        {
            if (licence.IsActive == true) return;
            dernierPaywall = DateTime.UtcNow;
            // Payment and key-entry steps are kept so that showing the paywall does not interrupt
            // them.
            if (f.Etape != Etape.Paiement && f.Etape != Etape.Cle) { f.Erreur = ""; f.Etape = Etape.Paywall; }
            Montrer();
            PaywallAffiche();
        }

        async Task ChargerPrix()
        {
            var p = await licence.Prix();
            // A null result leaves prixCharges false, so the next paywall display fetches again.
            if (p != null) { f.Prix = p; prixCharges = true; if (f.Visible) f.Afficher(); }
        }

        async Task PaywallAffiche()
        {
            if (!prixCharges) await ChargerPrix();
            licence.PaywallVu();
        }

        /// <summary>
        /// f.Occupe blocks double submits. A LicenseException message is shown as-is, and any other
        /// failure gets a generic connection message.
        /// </summary>
        async void Payer()
        {
            if (f.Occupe) return;
            f.Occupe = true; f.Erreur = ""; f.Afficher();
            try
            {
                var c = await licence.Checkout(f.Plan);
                f.Occupe = false;
                Ouvrir(c.Url);
                f.Etape = Etape.Paiement;
                f.Afficher();
                Suivre(c);
            }
            catch (Exception e)
            {
                f.Occupe = false;
                f.Erreur = e is LicenseException ? e.Message : Txt.T("Payment couldn't start. Check your connection and try again.");
                f.Afficher();
            }
        }

        /// <summary>
        /// Polls until cancelled or until the order is 24 hours old. "" means the order is gone, a
        /// non-null status is a key to activate, and null means still pending. The wait is 2 s for
        /// polls 1–59, 5 s up to 199, then 30 s.
        /// </summary>
        async void Suivre(Commande c)
        {
            suiviPaiement?.Cancel();
            // The loop checks its own local source, so a loop replaced by a newer Suivre call
            // stops at its next check.
            var jeton = new CancellationTokenSource();
            suiviPaiement = jeton;
            int tours = 0;
            while (!jeton.IsCancellationRequested && (DateTime.UtcNow - c.Date).TotalHours < 24)
            {
                string status = await licence.Suivre(c);
                // Checked again because the user may have cancelled during the request.
                if (jeton.IsCancellationRequested) return;
                if (status == "") { licence.Commande = null; if (f.Etape == Etape.Paiement) { f.Etape = Etape.Paywall; f.Afficher(); } return; }
                if (status != null) { licence.Commande = null; Activer(status, true); return; }
                tours++;
                // Cancelling the delay throws, which ends the loop.
                try { await Task.Delay((tours < 60 ? 2 : tours < 200 ? 5 : 30) * 1000, jeton.Token); } catch { return; }
            }
        }

        /// <summary>
        /// Trims the key and ignores it when empty or busy. On success it stops polling, clears the
        /// order, marks the app configured, shows Pret with a sound and a full reaction, and
        /// Configurer starts detection.
        /// </summary>
        async void Activer(string cle, bool depuisPaiement = false)
        {
            string k = (cle ?? "").Trim();
            if (k == "" || f.Occupe) return;
            f.Occupe = true; f.Erreur = ""; f.Afficher();
            try
            {
                await licence.Activate(k);
                f.Occupe = false;
                suiviPaiement?.Cancel();
                licence.Commande = null;
                Configure = true;
                // Startup is turned on by default only if the user never toggled it.
                if (Reglages.Get("demarrageChoisi", null) == null) Installation.Demarrage = true;
                f.Etape = Etape.Pret;
                Montrer();
                gemisseur.Gemir(0.8);
                Reagir(1.0);
                Configurer();
            }
            catch (Exception e)
            {
                f.Occupe = false;
                f.Erreur = e is LicenseException ? e.Message : Txt.T("Can't reach the server. Check your connection.");
                // A key that came from payment but failed to activate opens key entry, prefilled,
                // with the raw exception text so the user can retry.
                if (depuisPaiement) { f.CleSaisie = k; f.MontrerCle(); f.Erreur = e.Message; }
                f.Afficher();
            }
        }

        void MontrerSaisieCle()
        {
            // Le presse-papiers contient souvent une clé d'achat ; la proposer est plus juste qu'un champ vide.
            if (string.IsNullOrEmpty(f.CleSaisie))
            {
                try
                {
                    var c = LicenseManager.LooksLikeKey(Clipboard.GetText());
                    if (c != null) { f.CleSaisie = c; f.InfoPressePapiers = true; }
                }
                catch { }
            }
            f.MontrerCle();
            Montrer();
        }

        /// <summary>
        /// Reads the first "key" query parameter, decoding percent-escapes; the host must be
        /// "activate" and the value must look like a key. Any other link or any parse error shows
        /// the paywall or the window instead.
        /// </summary>
        public void OuvrirURL(string s)
        {
            // Lien de retour après paiement : fartmac://activate?key=VOTRE_CLÉ
            try
            {
                var u = new Uri(s);
                string cle = null;
                foreach (var part in u.Query.TrimStart('?').Split('&'))
                {
                    // Parts without exactly one '=' are skipped.
                    var kv = part.Split('=');
                    if (cle == null && kv.Length == 2 && kv[0] == "key") cle = Uri.UnescapeDataString(kv[1]);
                }
                if (u.Host == "activate" && LicenseManager.LooksLikeKey(cle) != null)
                {
                    f.CleSaisie = cle;
                    f.InfoPressePapiers = false;
                    f.MontrerCle();
                    Montrer();
                    Activer(cle);
                    return;
                }
            }
            catch { }
            if (licence.IsActive == false) MontrerPaywall(); else Montrer();
        }

        /// <summary>
        /// Reads windows.version from the JSON and compares it as a Version, so 1.10.0 counts as
        /// newer than 1.9.2 even though a plain string comparison would say otherwise. Any failure,
        /// including a missing key or a malformed version, keeps the previous value.
        /// </summary>
        async Task VerifierMiseAJour()
        {
            try
            {
                using (var http = new HttpClient())
                {
                    var ser = new JavaScriptSerializer();
                    string json = await http.GetStringAsync(Config.Site + "/api/v1/version");
                    var racine = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    object o;
                    var win = racine.TryGetValue("windows", out o) ? o as System.Collections.Generic.Dictionary<string, object> : null;
                    string dernier = (win == null ? null : win["version"]) as string;
                    majDisponible = dernier != null && new Version(dernier) > new Version(Config.Version) ? dernier : null;
                    ConstruireMenu();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a new strip on every call. In Item, entries without an action are disabled
        /// labels, coche sets the check mark and dans targets a submenu.
        /// </summary>
        void ConstruireMenu()
        {
            var m = new ContextMenuStrip();

            ToolStripMenuItem Item(string t, Action a = null, bool? coche = null, ToolStripItemCollection dans = null)
            {
                var item = new ToolStripMenuItem(t) { Enabled = a != null };
                if (a != null) item.Click += (o, e) => a();
                if (coche.HasValue) item.Checked = coche.Value;
                (dans ?? m.Items).Add(item);
                return item;
            }

            if (!licence.IsActive)
            {
                Item(Txt.T("Unlock FartMac…"), MontrerPaywall).Font = new Font(m.Font, FontStyle.Bold);
                Item(Txt.T("I have a license key…"), MontrerSaisieCle);
            }
            else
            {
                Item(mode == "micro" ? Txt.T("Detection: microphone 🎙️") : Txt.T("Detection: no microphone 😢"));
                Item(Txt.T("Slaps received: {0}", compteur));
                m.Items.Add(new ToolStripSeparator());
                Item(Txt.T("Enabled"), () => { detecteur.Actif = !detecteur.Actif; ConstruireMenu(); }, detecteur.Actif);
                var sens = Item(Txt.T("Sensitivity"));
                // The header has no action, so it is re-enabled to let its submenu open.
                sens.Enabled = true;
                foreach (Sensibilite s in System.Enum.GetValues(typeof(Sensibilite)))
                {
                    Item(Txt.T(s == Sensibilite.Basse ? "Low" : s == Sensibilite.Moyenne ? "Medium" : "High"),
                        () => { detecteur.Sensibilite = s; ConstruireMenu(); }, detecteur.Sensibilite == s, sens.DropDownItems);
                }
                // NextDouble is in [0, 1), so test levels fall between 0.2 and 1.0.
                Item(Txt.T("Test a fart"), () => gemisseur.Gemir(new Random().NextDouble() * 0.8 + 0.2));
                int perso = gemisseur.NombrePerso;
                if (perso > 0)
                {
                    Item(Txt.T("Custom sounds: {0} (reload)", perso), () => { gemisseur.Recharger(); ConstruireMenu(); });
                    Item(Txt.T("Open sounds folder…"), OuvrirSons);
                }
                else Item(Txt.T("Add my own sounds (.wav)…"), OuvrirSons);
                m.Items.Add(new ToolStripSeparator());
                // Any plan other than "lifetime", including a null token, is labelled monthly.
                Item(licence.Token?.plan == "lifetime" ? Txt.T("Lifetime license ✓") : Txt.T("Monthly license ✓"));
                Item(Txt.T("My account…"), () =>
                {
                    // The key, when present, is passed in the URL fragment.
                    string k = licence.Key; Ouvrir(Config.Account + (k != null ? "#key=" + k : ""));
                });
                Item(Txt.T("Deactivate this PC"), Desactiver);
            }
            m.Items.Add(new ToolStripSeparator());
            Item(Txt.T("Launch at startup"), () => { Installation.Demarrage = !Installation.Demarrage; Reglages.Set("demarrageChoisi", "1"); ConstruireMenu(); }, Installation.Demarrage);
            if (majDisponible != null)
                Item(Txt.T("⬆️ Update {0} available…", majDisponible),
                    () => Ouvrir(Config.Telechargement));
            Item(Txt.T("About FartMac"), APropos);
            if (Installation.EstInstalle) Item(Txt.T("Uninstall FartMac…"), () => Installation.Desinstaller(false));
            Item(Txt.T("Quit"), Quitter);
            // The old strip is disposed only after the new one is attached.
            var old = icone.ContextMenuStrip;
            icone.ContextMenuStrip = m;
            old?.Dispose();
        }

        void OuvrirSons()
        {
            try { Directory.CreateDirectory(gemisseur.DossierPerso); } catch { }
            Ouvrir(gemisseur.DossierPerso);
        }

        /// <summary>
        /// Deactivates only after the user confirms, then clears the key field and returns to the
        /// paywall.
        /// </summary>
        async void Desactiver()
        {
            if (MessageBox.Show(Txt.T("This frees a slot for another computer. You can reactivate with your key."),
                Txt.T("Deactivate FartMac on this PC?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            await licence.Deactivate();
            f.CleSaisie = "";
            MontrerPaywall();
        }

        void APropos()
        {
            MessageBox.Show("FartMac " + Config.Version + " — Norvano\n\n" +
                Txt.T("Sounds:") + " Freesound.org — Freesound contributors (CC0, public domain). Trimmed and leveled.\n\nhttps://fartmac.example/credits",
                Txt.T("About FartMac"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The tray icon is hidden and disposed before the message loop ends, so it does not linger
        /// in the notification area.
        /// </summary>
        void Quitter()
        {
            micro.Arreter();
            icone.Visible = false;
            icone.Dispose();
            ExitThread();
        }
    }
}
