/*
 * Manages the app's license against the vendor API. Activation exchanges a key for an
 * Ed25519-signed token bound to this machine's hashed id. The key is kept DPAPI-encrypted in a
 * file and the token in the registry, and Changed fires whenever the token is stored or cleared.
 * The class also starts checkout, polls an order until a key comes back, fetches localized prices
 * and sends anonymous analytics events. Every request goes through Post, which turns transport
 * failures into LicenseException and returns HTTP errors as a status code plus the parsed body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace FartMac
{
    public sealed class LicenseToken
    {
        public string lid, dev, plan;
        /// <summary>
        /// Unix times in seconds; IsActive compares exp with the current time.
        /// </summary>
        public double iat, exp;
    }

    public sealed class LicenseException : Exception
    {
        public LicenseException(string m) : base(m) { }
    }

    public sealed class Commande
    {
        public string License;
        public string Claim;
        public string Url;
        public DateTime Date;
    }

    public sealed class LicenseManager
    {
        public static readonly LicenseManager Shared;

        public LicenseToken Token { get; private set; }

        private static readonly HttpClient http;
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private static readonly string dossier =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FartMac");
        private static readonly string fichierCle = Path.Combine(dossier, "license.dat");
        public static readonly string DeviceID;

        public event Action Changed;

        /// <summary>
        /// DeviceID has to be computed before Shared is built, because the constructor's Verifier
        /// call compares the stored token's dev with it.
        /// </summary>
        static LicenseManager()
        {
            DeviceID = CalculerDeviceID();
            // TLS 1.2 is added to the enabled protocols before any request is made.
            ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("FartMac-Windows/" + Config.Version);
            Shared = new LicenseManager();
        }

        private LicenseManager()
        {
            // A token saved by an earlier run is verified again on load; a bad signature or
            // another machine's token leaves Token null.
            Token = Verifier(Reglages.Get("licenseToken"));
        }

        public bool IsActive
        {
            get
            {
                // Requires a token for this device whose exp is still in the future; no network
                // call is made here.
                if (Token == null || Token.dev != DeviceID)
                    return false;
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < Token.exp;
            }
        }

        /// <summary>Empreinte stable de ce Windows (MachineGuid hashé)</summary>
        private static string CalculerDeviceID()
        {
            string guid = null;
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same MachineGuid.
                using (var cle = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = cle?.GetValue("MachineGuid") as string;
            }
            catch { }
            // Without a MachineGuid, a random GUID is stored once as the seed, so the id stays the
            // same across runs.
            if (string.IsNullOrEmpty(guid))
            {
                guid = Reglages.Get("deviceSeed");
                if (guid == null)
                {
                    guid = Guid.NewGuid().ToString();
                    Reglages.Set("deviceSeed", guid);
                }
            }
            using (var sha = SHA256.Create())
            {
                // The prefixed GUID is hashed with SHA-256 and rendered as 64 lowercase hex
                // characters.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("fartmac:win:" + guid));
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Extrait une clé de forme FTM-XXXX… d'un texte collé</summary>
        public static string LooksLikeKey(string s)
        {
            if (s == null)
                return null;
            // The input is upper-cased first, so a lower-case paste still matches. The pattern
            // takes FTM and six groups of four base32 characters, with dashes optional, and the
            // match keeps whatever dashes were pasted.
            var m = System.Text.RegularExpressions.Regex.Match(
                s.ToUpperInvariant(), @"FTM-?([A-Z2-7]{4}-?){5}[A-Z2-7]{4}");
            return m.Success ? m.Value : null;
        }

        /// <summary>Réponse JSON de l'API, avec code HTTP</summary>
        private static async System.Threading.Tasks.Task<(int code, Dictionary<string, object> json)> Post(
            string chemin, Dictionary<string, string> corps)
        {
            try
            {
                var contenu = new StringContent(json.Serialize(corps), Encoding.UTF8, "application/json");
                // ConfigureAwait(true) keeps continuations on the caller's context, so callers on
                // the UI thread resume there.
                var reponse = await http.PostAsync(Config.Site + "/" + chemin, contenu)
                    .ConfigureAwait(true);
                string texte = await reponse.Content.ReadAsStringAsync().ConfigureAwait(true);
                Dictionary<string, object> dico;
                try
                {
                    // A body that isn't a JSON object, such as an HTML error page, becomes an
                    // empty dictionary, so callers still get the status code.
                    dico = json.Deserialize<Dictionary<string, object>>(texte)
                           ?? new Dictionary<string, object>();
                }
                catch
                {
                    dico = new Dictionary<string, object>();
                }
                return ((int)reponse.StatusCode, dico);
            }
            catch
            {
                // Only transport failures land here, such as no connection or the 20-second
                // timeout; HTTP error statuses return normally.
                throw new LicenseException(Txt.T("Can't reach the server. Check your connection."));
            }
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            // Non-string values, such as numbers, read as null.
            return d.TryGetValue(k, out var v) ? v as string : null;
        }

        public async System.Threading.Tasks.Task Activate(string key)
        {
            var (code, dico) = await Post("api/v1/activate", new Dictionary<string, string>
            {
                ["key"] = key,
                ["device"] = DeviceID,
                ["name"] = Environment.MachineName,
            });
            string t = S(dico, "token");
            // A token is accepted only from a 200 answer, and only if it verifies and names this
            // device.
            LicenseToken verifie = code == 200 ? Verifier(t) : null;
            if (verifie != null)
            {
                // The key is stored before the token, and Changed fires last so listeners see the
                // new Token.
                EcrireCle(key);
                Reglages.Set("licenseToken", t);
                Token = verifie;
                Changed?.Invoke();
                return;
            }
            // Server errors and rate limiting are reported as a connection problem and leave the
            // saved token untouched.
            if (code >= 500 || code == 429)
                throw new LicenseException(S(dico, "message") ??
                    Txt.T("Can't reach the server. Check your connection."));
            string erreur = S(dico, "error");
            // The saved token is cleared only when the rejected key is the one stored on disk and
            // the server says the license expired, was refunded, or the key was not found; a
            // different pasted key that fails leaves the current license alone.
            if (key == LireCle() &&
                ((code == 402 && (erreur == "expired" || erreur == "refunded")) ||
                 (code == 404 && erreur != null)))
                EffacerJeton();
            throw new LicenseException(S(dico, "message") ?? Txt.T("Key rejected."));
        }

        // ── Paiement ─────────────────────────────────────────────────────────

        public string Key => LireCle();

        /// <summary>Commande en cours, persistée (jeton de récupération). Null = aucune.</summary>
        public Commande Commande
        {
            get
            {
                // The order is stored as a JSON object of strings; the date uses round-trip
                // format, so parsing restores its UTC kind.
                string brut = Reglages.Get("commande");
                if (brut == null)
                    return null;
                try
                {
                    // A missing field or an unparsable date makes the stored order read as none.
                    var d = json.Deserialize<Dictionary<string, string>>(brut);
                    return new Commande
                    {
                        License = d["license"],
                        Claim = d["claim"],
                        Url = d["url"],
                        Date = DateTime.Parse(d["date"], CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind),
                    };
                }
                catch { return null; }
            }
            set
            {
                // Assigning null deletes the registry value.
                Reglages.Set("commande", value == null ? null : json.Serialize(new Dictionary<string, string>
                {
                    ["license"] = value.License,
                    ["claim"] = value.Claim,
                    ["url"] = value.Url,
                    ["date"] = value.Date.ToString("o"),
                }));
            }
        }

        public async System.Threading.Tasks.Task<Commande> Checkout(string plan)
        {
            var (code, dico) = await Post("api/v1/checkout", new Dictionary<string, string>
            {
                ["plan"] = plan,
                ["lang"] = Langue.Code,
                ["u"] = InstallId,
                ["src"] = "win",
            });
            string url = S(dico, "url");
            // The payment URL must use https, and the answer must carry both license and claim;
            // otherwise no order is saved.
            if (code != 200 || url == null || !url.StartsWith("https://") ||
                S(dico, "license") == null || S(dico, "claim") == null)
                throw new LicenseException(S(dico, "message") ??
                    Txt.T("Payment couldn't start. Check your connection and try again."));
            var c = new Commande { License = S(dico, "license"), Claim = S(dico, "claim"), Url = url, Date = DateTime.UtcNow };
            // Persisted before returning, so polling with Suivre can resume after a restart.
            Commande = c;
            return c;
        }

        /// <summary>
        /// Interroge la récupération : la clé si la licence est active, vide sur une erreur 404,
        /// null sinon (hors-ligne compris).
        /// </summary>
        public async System.Threading.Tasks.Task<string> Suivre(Commande c)
        {
            try
            {
                var (code, dico) = await Post("api/claim", new Dictionary<string, string>
                {
                    ["license"] = c.License,
                    ["claim"] = c.Claim,
                });
                // A 404 carrying an error code means the order is unknown; the empty string lets
                // callers tell that apart from "not yet" (null).
                if (code == 404 && S(dico, "error") != null)
                    return "";
                // Until the server reports the license as active with a key, the result stays null
                // and callers poll again.
                if (code == 200 && S(dico, "status") == "active" && S(dico, "key") != null)
                    return S(dico, "key");
            }
            catch { }
            return null;
        }

        // ── Analytics (anonyme, src=win) ─────────────────────────────────────

        /// <summary>Identifiant d'install, partagé dans le sondage de prix</summary>
        public static string InstallId
        {
            get
            {
                string id = Reglages.Get("abId");
                // Created once on first use and reused for prices, checkout and events.
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("N");
                    Reglages.Set("abId", id);
                }
                return id;
            }
        }

        /// <summary>Expérience de prix attribuée à cet install (depuis /api/prices)</summary>
        public string Experience { get; private set; }

        /// <summary>Événement anonyme, jamais bloquant, un échec n'impacte rien</summary>
        public static void Evenement(string e)
        {
            // Read here, not on the pool thread: under Mono a registry read that runs beside the
            // UI thread's own reads and writes can miss a value, and a missed id is replaced.
            string u = InstallId;
            // The post runs on the thread pool and every failure is swallowed, so callers never
            // wait for it or see errors.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await Post("api/e", new Dictionary<string, string>
                    {
                        ["e"] = e,
                        ["src"] = "win",
                        ["u"] = u,
                        ["lang"] = Langue.Code,
                    });
                }
                catch { }
            });
        }

        /// <summary>Voile affiché : paywall compté une fois par expérience</summary>
        public void PaywallVu()
        {
            // The registry flag is per experience, so a new pricing experience counts its paywall
            // again; without an experience nothing is sent.
            if (Experience == null || Reglages.Bool("paywallVu-" + Experience))
                return;
            Reglages.Bool("paywallVu-" + Experience, true);
            Evenement("paywall");
        }

        /// <summary>Ouverture quotidienne de l'appli</summary>
        public static void Ouverture()
        {
            // Uses the UTC day, so at most one app_open is sent per UTC day whatever the local
            // time zone.
            string jour = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (Reglages.Get("ouverture") == jour)
                return;
            Reglages.Set("ouverture", jour);
            Evenement("app_open");
        }

        /// <summary>Prix localisés par l'API, null si hors-ligne</summary>
        public async System.Threading.Tasks.Task<Dictionary<string, string>> Prix()
        {
            try
            {
                string brut = await http.GetStringAsync(Config.Site + "/api/prices?src=win&u=" + InstallId);
                var d = json.Deserialize<Dictionary<string, object>>(brut);
                // Remembered for PaywallVu, which counts paywall views per experience.
                Experience = d.ContainsKey("exp") ? d["exp"] as string : null;
                var res = new Dictionary<string, string>();
                foreach (string plan in new[] { "lifetime", "monthly" })
                {
                    // A missing plan or field throws, and the whole result becomes null.
                    var p = (Dictionary<string, object>)d[plan];
                    int amount = Convert.ToInt32(p["amount"]);
                    string devise = ((string)p["currency"]).ToUpperInvariant();
                    // Amounts come in minor units. With a language other than en and a French
                    // culture, 999 EUR shows as "9,99 €". 2000 USD has no cents and shows as
                    // "$20".
                    decimal montant = amount / 100m;
                    string sigle = devise == "EUR" ? "€" : devise == "USD" ? "$" : devise == "GBP" ? "£" : devise + " ";
                    string num = montant.ToString(amount % 100 == 0 ? "0" : "0.00", CultureInfo.CurrentCulture);
                    res[plan] = Langue.Code == "en" ? (sigle + num)
                                : devise == "EUR" ? num + " €" : sigle + num;
                }
                return res;
            }
            catch
            {
                return null;
            }
        }

        public async System.Threading.Tasks.Task Refresh()
        {
            string key = LireCle();
            if (key == null)
                return;
            // Errors are swallowed, but Activate has already cleared the token if the server
            // rejected this stored key as expired, refunded or unknown.
            try { await Activate(key); } catch { /* grâce : on garde le jeton */ }
        }

        public async System.Threading.Tasks.Task Deactivate()
        {
            string key = LireCle();
            if (key != null)
            {
                try
                {
                    // The server call is best effort; the local key file and the token are removed
                    // even when offline.
                    await Post("api/v1/deactivate", new Dictionary<string, string>
                    {
                        ["key"] = key,
                        ["device"] = DeviceID,
                    });
                }
                catch { }
            }
            try { File.Delete(fichierCle); } catch { }
            EffacerJeton();
        }

        private void EffacerJeton()
        {
            // Null deletes the stored value; listeners are told only after Token is cleared.
            Reglages.Set("licenseToken", null);
            Token = null;
            Changed?.Invoke();
        }

        // ── Vérification du jeton (Ed25519 pur, sans dépendance) ─────────────

        private static byte[] B64Url(string s)
        {
            // Base64url drops padding, so "=" is appended up to a multiple of four; a 22-character
            // segment gets two.
            string b = s.Replace('-', '+').Replace('_', '/');
            while (b.Length % 4 != 0) b += "=";
            return Convert.FromBase64String(b);
        }

        public static LicenseToken Verifier(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                // A token is two base64url segments joined by a dot: the signed JSON payload and
                // its signature.
                string[] parties = raw.Split('.');
                if (parties.Length != 2) return null;
                byte[] corps = B64Url(parties[0]);
                byte[] cle = Convert.FromBase64String(Config.LicensePublicKey);
                // The signature is checked over the raw payload bytes before any JSON is parsed.
                if (!Ed25519.Verify(cle, corps, B64Url(parties[1]))) return null;
                string texte = Encoding.UTF8.GetString(corps);
                var d = json.Deserialize<Dictionary<string, object>>(texte);
                // A missing iat or exp throws and rejects the token.
                var t = new LicenseToken
                {
                    lid = S(d, "lid"),
                    dev = S(d, "dev"),
                    plan = S(d, "plan"),
                    iat = Convert.ToDouble(d["iat"], CultureInfo.InvariantCulture),
                    exp = Convert.ToDouble(d["exp"], CultureInfo.InvariantCulture),
                };
                // A genuine token issued for another device is rejected too.
                return t.dev == DeviceID ? t : null;
            }
            catch
            {
                return null;
            }
        }

        // ── Clé stockée chiffrée (DPAPI, liée à l'utilisateur) ───────────────

        private static string LireCle()
        {
            try
            {
                if (!File.Exists(fichierCle))
                    return null;
                // CurrentUser scope means the file decrypts only for the same Windows user;
                // otherwise the key reads as absent.
                byte[] clair = ProtectedData.Unprotect(
                    File.ReadAllBytes(fichierCle), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clair);
            }
            catch
            {
                return null;
            }
        }

        private static void EcrireCle(string k)
        {
            try
            {
                Directory.CreateDirectory(dossier);
                byte[] chiffre = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(k), null, DataProtectionScope.CurrentUser);
                // Write failures are ignored; Activate still saves the token, but Refresh and
                // Deactivate then find no key.
                File.WriteAllBytes(fichierCle, chiffre);
            }
            catch { }
        }
    }
}
