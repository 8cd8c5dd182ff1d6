/*
 * Tests the licence client against a running server, partly through LicenseManager.Shared directly
 * and partly through a started app. They check that prices follow the culture. They follow an
 * order through creation, polling, resumption at start and cancellation. The rest covers a refused
 * key, events sent once, signature and token checks, finding a key in text, and an order's storage
 * in the settings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace FartMac.Tests
{
    /// <summary>Against the vendor's server stand-in that run.sh starts (default prices, version 9.9.9).</summary>
    public class ServeurTests : AvecAppli
    {
        /// <summary>
        /// Converts two hex characters per byte; an odd last character is ignored.
        /// </summary>
        static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(2 * i, 2), 16)).ToArray();

        [Fact]
        public void Les_prix_suivent_la_langue_et_la_devise()
        {
            // Both cultures are restored in finally. en-US puts the euro sign first with a dot,
            // while fr-FR puts it after the number with a comma.
            var avant = (Thread.CurrentThread.CurrentCulture, Thread.CurrentThread.CurrentUICulture);
            try
            {
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                var p = LicenseManager.Shared.Prix().Result;
                Assert.Equal("€19", p["lifetime"]);
                Assert.Equal("€2.99", p["monthly"]);
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                p = LicenseManager.Shared.Prix().Result;
                Assert.Equal("19 €", p["lifetime"]);
                Assert.Equal("2,99 €", p["monthly"]);
            }
            finally { (Thread.CurrentThread.CurrentCulture, Thread.CurrentThread.CurrentUICulture) = avant; }
        }

        [Fact]
        public void Une_commande_est_suivie_et_reprise_au_demarrage()
        {
            var lm = LicenseManager.Shared;
            // Checkout stores the new order as lm.Commande. Polling an unpaid order returns null.
            var c = lm.Checkout("monthly").Result;
            Assert.StartsWith("https://", c.Url);
            Assert.Equal(c.License, lm.Commande.License);
            Assert.Null(lm.Suivre(c).Result);
            // An unknown plan faults the task with that message and must leave the stored order as
            // it was.
            var ex = Assert.Throws<AggregateException>(() => lm.Checkout("weekly").Wait());
            Assert.Equal("Unknown plan: weekly.", ex.InnerException.Message);
            Assert.Equal(c.License, lm.Commande.License);

            // A restart within 24 hours resumes on the payment step; Cancel forgets the order.
            Demarrer();
            // The stored order is resumed on the payment step. Cancel forgets it and shows the
            // paywall.
            Assert.Equal(Etape.Paiement, F.Etape);
            Cliquer("Cancel");
            Assert.Null(lm.Commande);
            Assert.Equal(Etape.Paywall, F.Etape);
            Dispose();

            // An order the server doesn't know ends the polling and goes back to the paywall.
            // Its first poll may already be answered when the start returns: the paywall, not the intro, shows it was resumed.
            lm.Commande = new Commande { License = "lic_inconnue", Claim = "x", Url = c.Url, Date = DateTime.UtcNow };
            Demarrer();
            Assert.True(Attendre(() => F.Etape == Etape.Paywall));
            Assert.Null(lm.Commande);
        }

        [Fact]
        public void Une_cle_refusee_est_expliquee()
        {
            Demarrer();
            // A fartmac link carrying a key opens the key step and starts activation. This key is
            // refused, so the error shows once the work ends and no licence becomes active.
            App.OuvrirURL("fartmac://activate?key=" + Cle);
            Assert.Equal(Etape.Cle, F.Etape);
            Assert.True(Attendre(() => F.Erreur == "Key rejected." && !F.Occupe));
            Assert.Contains("Key rejected.", Textes);
            Assert.False(LicenseManager.Shared.IsActive);
        }

        [Fact]
        public void Les_evenements_arrivent_une_fois()
        {
            string journal = Environment.GetEnvironmentVariable("FARTMAC_SERVER_LOG");
            // The install id exists before any event, as AppSlap asks for the prices first.
            string u = LicenseManager.InstallId;
            // Counts log lines for one event name and this install's id.
            int Compte(string e) => File.ReadAllLines(journal).Count(l => l.StartsWith("event " + e + " u=" + u + " "));
            // Clearing ouverture lets app_open be sent again. Each call is made twice to check it
            // is sent only once.
            Reglages.Set("ouverture", null);
            LicenseManager.Ouverture();
            LicenseManager.Ouverture();
            Assert.NotNull(LicenseManager.Shared.Prix().Result);
            LicenseManager.Shared.PaywallVu();
            LicenseManager.Shared.PaywallVu();
            Assert.True(Attendre(() => Compte("app_open") == 1 && Compte("paywall") == 1, 5000));
            // Once both counts reach 1, another 500 ms lets a late duplicate show up.
            Thread.Sleep(500);
            Assert.Equal(1, Compte("app_open"));
            Assert.Equal(1, Compte("paywall"));
        }

        [Fact]
        public void Ed25519_sur_le_vecteur_de_la_RFC_8032()
        {
            var cle = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            var sig = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            // A signature over an empty message must verify. One flipped bit in byte 5 must fail,
            // and so must 63 zero bytes, one short of a signature's 64.
            Assert.True(Ed25519.Verify(cle, new byte[0], sig));
            sig[5] ^= 1;
            Assert.False(Ed25519.Verify(cle, new byte[0], sig));
            Assert.False(Ed25519.Verify(cle, new byte[0], new byte[63]));
        }

        [Fact]
        public void Verifier_refuse_un_jeton_malforme_ou_mal_signe()
        {
            // An unsigned base64url payload, with padding trimmed and + and / replaced, for a
            // lifetime licence on this device.
            string corps = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"lid\":\"l\",\"dev\":\"" + LicenseManager.DeviceID + "\",\"plan\":\"lifetime\",\"iat\":0,\"exp\":9999999999}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Null(LicenseManager.Verifier(null));
            Assert.Null(LicenseManager.Verifier(corps));
            Assert.Null(LicenseManager.Verifier(corps + ".a.b"));
            // 86 base64url characters decode to 64 bytes, so this case fails on the signature
            // itself rather than its shape.
            Assert.Null(LicenseManager.Verifier(corps + "." + new string('A', 86)));
        }

        [Fact]
        public void Une_cle_se_reconnait_dans_un_texte()
        {
            // A key inside other text is returned in upper case. One without dashes is returned as
            // typed, and a 1 in the last group is no key.
            Assert.Equal(Cle, LicenseManager.LooksLikeKey("Votre clé : " + Cle.ToLowerInvariant() + ". Merci !"));
            Assert.Equal(Cle.Replace("-", ""), LicenseManager.LooksLikeKey(Cle.Replace("-", "")));
            Assert.Null(LicenseManager.LooksLikeKey("FTM-ABCD-EFGH-IJKL-MNOP-QRST-UVW1"));
            Assert.Null(LicenseManager.LooksLikeKey(null));
        }

        [Fact]
        public void La_commande_stockee_fait_l_aller_retour()
        {
            var lm = LicenseManager.Shared;
            var c = new Commande { License = "lic_1", Claim = "c", Url = "https://pay.example/x", Date = new DateTime(2026, 12, 13, 8, 30, 15, DateTimeKind.Utc) };
            lm.Commande = c;
            var lu = lm.Commande;
            // Every field and the UTC kind of the date must survive the round trip through the
            // settings.
            Assert.Equal((c.License, c.Claim, c.Url, c.Date, DateTimeKind.Utc), (lu.License, lu.Claim, lu.Url, lu.Date, lu.Date.Kind));
            // Stored JSON that lacks fields reads as no order; setting null removes the setting.
            Reglages.Set("commande", "{\"license\":\"lic_1\"}");
            Assert.Null(lm.Commande);
            lm.Commande = null;
            Assert.Null(Reglages.Get("commande"));
        }
    }
}
