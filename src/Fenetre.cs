/*
 * Shows a single setup window whose content is rebuilt from scratch by Afficher, using the public
 * fields its owner sets: the step, the microphone flags, the prices, the typed key and the error
 * text. The owner also fills the Action and Func fields. Buttons run those callbacks later on the
 * message loop, so a callback can change the fields and call Afficher again. MontrerCle remembers
 * the step it leaves so that Back can return to it. The plan radio buttons write Plan and schedule
 * a redraw, so the Continue button shows the chosen price.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FartMac
{
    /// <summary>
    /// The app's one window: AppSlap sets the public state and callbacks, and Afficher redraws the
    /// current step from them. It lives for the whole run, so its close box only hides it.
    /// </summary>
    public sealed class Fenetre : Form
    {
        /// <summary>
        /// The palette, applied in the constructor: Yellow as the form background and Ink as its
        /// text colour.
        /// </summary>
        public static Color Yellow = Color.FromArgb(255, 213, 64), Ink = Color.FromArgb(38, 30, 20);

        /// <summary>
        /// These are read only while drawing: AMicro and MicroBloque choose the intro's microphone
        /// text, InfoPressePapiers adds the clipboard note on the key step, and Occupe relabels and
        /// disables the pay and activate buttons. Changing any of them shows nothing until Afficher
        /// runs again.
        /// </summary>
        public bool AMicro, MicroBloque, InfoPressePapiers, Occupe;
        public Etape Etape;
        /// <summary>
        /// CleSaisie fills the key field. Erreur, when not empty, is drawn in red under any step.
        /// Plan names the selected plan and must match a Prix key for a price to appear.
        /// </summary>
        public string CleSaisie = "", Erreur = "", Plan = "lifetime";
        /// <summary>
        /// Maps a plan to its display price. It may be null or lack a plan, and then names and
        /// buttons are drawn without a price.
        /// </summary>
        public Dictionary<string, string> Prix;
        /// <summary>
        /// Each one is run by a button; a null callback makes its button do nothing.
        /// </summary>
        public Action Suivant, VoirOffres, Payer, RouvrirPaiement, AnnulerPaiement, OuvrirReglagesMicro;
        public Action<string> Activer;
        /// <summary>
        /// Queried each time the ready step is drawn, to tick the startup box; a null Func leaves
        /// the box unticked. BasculerDemarrage receives each later change of that box.
        /// </summary>
        public Func<bool> Demarrage;
        public Action<bool> BasculerDemarrage;

        /// <summary>
        /// The one container every step is drawn into, top to bottom without wrapping, scrolling
        /// when the content is taller than the window.
        /// </summary>
        readonly FlowLayoutPanel pile = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20)
        };
        /// <summary>
        /// Set only when MontrerCle leaves another step, so a repeat call on the key step keeps the
        /// earlier value. Before any such call it holds Intro, the enum's first value.
        /// </summary>
        Etape avantCle;

        public Fenetre()
        {
            Text = "FartMac";
            ClientSize = new Size(440, 480);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Yellow;
            ForeColor = Ink;
            Controls.Add(pile);
        }

        /// <summary>
        /// Redraws before showing, so the window never appears with old content. It also restores
        /// the window from minimized and brings it to the front with focus.
        /// </summary>
        public void Montrer()
        {
            Afficher();
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Without the guard, a second call would store Cle as the step to go back to, and Back
        /// would stay on the key step.
        /// </summary>
        public void MontrerCle()
        {
            if (Etape != Etape.Cle) avantCle = Etape;
            Etape = Etape.Cle;
            Afficher();
        }

        public void Afficher()
        {
            pile.SuspendLayout();
            // ToList copies the controls first, because disposing a control removes it from
            // pile.Controls while the loop would still be walking it.
            foreach (var c in pile.Controls.Cast<Control>().ToList()) c.Dispose();
            switch (Etape)
            {
                case Etape.Intro:
                    Titre(Txt.T("Hi! I'm FartMac."));
                    Texte(Txt.T("Slap your PC and it farts. Let's set it up, it takes 10 seconds."));
                    // Blocked wins over missing: with MicroBloque true the blocked text shows
                    // whatever AMicro holds.
                    Texte(MicroBloque ? Txt.T("The microphone is blocked. Allow it in Settings → Privacy → Microphone.")
                        : !AMicro ? Txt.T("No microphone found. Plug one in (or a headset) so I can hear your slaps.")
                        : Txt.T("I'll hear your slaps with the microphone. Nothing is recorded or sent."));
                    if (MicroBloque) Bouton(Txt.T("Open Settings"), OuvrirReglagesMicro);
                    Bouton(Txt.T("Let's go →"), Suivant);
                    Bouton(Txt.T("I already have a key"), MontrerCle);
                    break;
                case Etape.Essai:
                    Titre(Txt.T("Now slap your PC!"));
                    Texte(Txt.T("Knock on the case or the desk, close to the mic."));
                    if (MicroBloque) { Texte(Txt.T("The microphone is blocked. Allow it in Settings → Privacy → Microphone.")); Bouton(Txt.T("Open Settings"), OuvrirReglagesMicro); }
                    Texte(Txt.T("Waiting for a slap…"));
                    Bouton(Txt.T("See the plans"), VoirOffres);
                    break;
                case Etape.Paywall:
                    Titre(Txt.T("Your PC felt that!"));
                    Texte(Txt.T("Unlock the farts. They follow your hand: a tap gets a little toot, a smack gets a big one, and the faster you go, the more it lets rip."));
                    Choix("lifetime", Txt.T("Lifetime"), Txt.T("once, yours forever") + " · " + Txt.T("Best deal"));
                    Choix("monthly", Txt.T("Monthly"), Txt.T("per month, cancel anytime"));
                    string prix = PrixDe(Plan);
                    // This shows the selected plan's price. While Occupe is set the button reads
                    // "One moment…" and is disabled, so a second click cannot start another
                    // payment.
                    Bouton(Occupe ? Txt.T("One moment…") : prix != null ? Txt.T("Continue · {0}", prix) : Txt.T("Continue"), Payer, !Occupe);
                    Texte(Txt.T("🔒 Secure payment by Stripe · 1 computer"));
                    Bouton(Txt.T("I already have a key"), MontrerCle);
                    break;
                case Etape.Paiement:
                    Titre(Txt.T("Finish in your browser"));
                    Texte(Txt.T("Your payment page is open. This window updates by itself as soon as it's done."));
                    Texte(Txt.T("Waiting for the payment…"));
                    Bouton(Txt.T("Reopen the payment page"), RouvrirPaiement);
                    Bouton(Txt.T("Cancel"), AnnulerPaiement);
                    break;
                case Etape.Cle:
                    Titre(Txt.T("Enter your key"));
                    Texte(Txt.T("Paste the key you got after your purchase (FTM-…)."));
                    // A null CleSaisie gives an empty field.
                    var champ = new TextBox { Text = CleSaisie ?? "", Width = 390 };
                    // The typed text is kept in CleSaisie so that any redraw shows it again.
                    champ.TextChanged += (s, e) => CleSaisie = champ.Text;
                    pile.Controls.Add(champ);
                    if (InfoPressePapiers) Texte(Txt.T("✨ Key found in your clipboard"));
                    // The field's text is read when the deferred click runs, not when the button
                    // is built.
                    Bouton(Occupe ? Txt.T("Activating…") : Txt.T("Activate"), () => Activer?.Invoke(champ.Text), !Occupe);
                    // The error is cleared here because Erreur is drawn under every step and would
                    // otherwise follow the user back.
                    Bouton(Txt.T("← Back"), () => { Etape = avantCle; Erreur = ""; Afficher(); });
                    break;
                case Etape.Pret:
                    Titre(Txt.T("It's yours!"));
                    Texte(Txt.T("Slap away. The icon next to the clock has all the settings."));
                    // Checked is set before the handler is attached, so drawing the box never
                    // calls BasculerDemarrage.
                    var demarrage = new CheckBox { Text = Txt.T("Launch at startup"), AutoSize = true, Checked = Demarrage?.Invoke() == true };
                    demarrage.CheckedChanged += (s, e) => BasculerDemarrage?.Invoke(demarrage.Checked);
                    pile.Controls.Add(demarrage);
                    Bouton(Txt.T("Close"), Hide);
                    break;
            }
            // Added last, so the error sits under the step's own controls.
            if (!string.IsNullOrEmpty(Erreur)) Texte(Erreur).ForeColor = Color.Firebrick;
            pile.ResumeLayout();
        }

        /// <summary>
        /// Returns null when no prices are loaded or the plan has none.
        /// </summary>
        string PrixDe(string plan) => Prix != null && Prix.TryGetValue(plan, out var p) ? p : null;

        void Titre(string t) => Texte(t).Font = new Font(Font.FontFamily, 16, FontStyle.Bold);

        /// <summary>
        /// Width is capped at 390 with unlimited height, so long text wraps. 440 client width minus
        /// 2 × 20 padding leaves 400 pixels.
        /// </summary>
        Label Texte(string t)
        {
            var l = new Label { Text = t, AutoSize = true, MaximumSize = new Size(390, 0), Margin = new Padding(0, 4, 0, 8) };
            pile.Controls.Add(l);
            return l;
        }

        void Bouton(string t, Action a, bool actif = true)
        {
            // An inactive button is greyed out, but its Click handler is still attached.
            var b = new Button { Text = t, AutoSize = true, Enabled = actif, BackColor = Color.White, Margin = new Padding(0, 4, 0, 4) };
            // Deferred, so a redraw started by the click never disposes the button inside its own
            // click handler.
            b.Click += (s, e) => { if (a != null) BeginInvoke(a); };
            pile.Controls.Add(b);
        }

        void Choix(string plan, string nom, string detail)
        {
            string prix = PrixDe(plan);
            var r = new RadioButton { Text = prix != null ? nom + " · " + prix : nom, AutoSize = true, Checked = Plan == plan, Font = new Font(Font, FontStyle.Bold) };
            // Unchecking the other button also raises CheckedChanged, and the r.Checked test
            // ignores it. The redraw is deferred because it disposes this radio button.
            r.CheckedChanged += (s, e) => { if (r.Checked && Plan != plan) { Plan = plan; BeginInvoke((Action)Afficher); } };
            pile.Controls.Add(r);
            Texte(detail).Margin = new Padding(18, 0, 0, 8);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // AppSlap keeps this one window for the whole run; only the tray's Quit ends the program.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            // Base still raises FormClosing, with Cancel already set for a user close. Closes for
            // other reasons go through.
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Afficher has one case for each value; Intro, the first, is the default.
    /// </summary>
    public enum Etape { Intro, Essai, Paywall, Paiement, Cle, Pret }
}
