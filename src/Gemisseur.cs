/*
 * Chooses and plays a sound for each slap or moan. Built-in sounds come from embedded WAV
 * resources, tagged by an embedded JSON manifest. Custom WAV files come from the user's folder.
 * While no custom sound is loaded, ModePets is true, and the built-in sounds are picked at random
 * by ChoisirPet. Otherwise the custom sounds go through the scored pick in Choisir. Gifle keeps a
 * decaying excitation and a streak count, then maps force and excitation to a level 1 to 3 for
 * Jouer. Jouer sets pitch and volume, hands the sound to Mixeur and records when it will end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace FartMac
{
    public sealed class Gemisseur
    {
        private readonly List<Son> integres = new List<Son>();
        private List<Son> perso = new List<Son>();
        private int dernierNiveau;
        public readonly string DossierPerso = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FartMac", "Sons");
        private readonly Mixeur mixeur = new Mixeur();
        private readonly Random hasard = new Random();
        private int serie;
        private double rythme = 1;
        private DateTime derniere = DateTime.MinValue, repos = DateTime.MinValue, finFinal = DateTime.MinValue, finSon = DateTime.MinValue;
        /// <summary>
        /// Names of recent picks. Choisir penalises them, and ChoisirPet skips them. Both methods
        /// share this list.
        /// </summary>
        private readonly List<string> recents = new List<string>();
        private readonly List<string> phrasesRecentes = new List<string>();
        private bool dernierEtaitPhrase;
        private readonly List<string> derniers30 = new List<string>();
        private bool ModePets => perso.Count == 0;
        public double Excitation { get; private set; }
        /// <summary>
        /// Lowercases the text, keeps only letters and spaces, and collapses runs of spaces. "Oh,
        /// LÀ!" becomes "oh là".
        /// </summary>
        private static string Normaliser(string t) =>
            string.Join(" ", new string(t.ToLowerInvariant().Where(ch => char.IsLetter(ch) || ch == ' ').ToArray()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        public bool Joue => DateTime.UtcNow < finSon;
        public int NombrePerso => perso.Count;

        public Gemisseur()
        {
            var a = typeof(Gemisseur).Assembly;
            Dictionary<string, object> manifeste;
            using (var s = a.GetManifestResourceStream("sons/sons.json"))
            using (var lecteur = new StreamReader(s))
                manifeste = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lecteur.ReadToEnd());
            foreach (var n in a.GetManifestResourceNames().Where(n => n.StartsWith("sons/") && n.EndsWith(".wav")).OrderBy(n => n))
            {
                var fichier = n.Substring(5);
                using (var s = a.GetManifestResourceStream(n))
                {
                    var son = Wav.Lire(s, fichier);
                    if (son == null) continue;
                    // Manifest keys use the .m4a name, so "a1.wav" looks up "a1.m4a". Without an
                    // entry, the file name itself supplies the tags.
                    Dictionary<string, object> m = manifeste.TryGetValue(Path.ChangeExtension(fichier, ".m4a"), out var mm)
                        ? mm as Dictionary<string, object> : null;
                    son.Genre = fichier[0];
                    // Fallback level is the file name's second character as a digit: "x2.wav"
                    // gives 2.
                    son.Niveau = m != null ? Convert.ToInt32(m["niveau"]) : fichier[1] - '0';
                    son.Voix = m != null ? (string)m["voix"] : fichier[0] + ":" + fichier;
                    son.Court = m != null && m.TryGetValue("court", out var ct) && ct is bool && (bool)ct;
                    son.Phrase = m != null && m.TryGetValue("phrase", out var ph) ? ph as string : null;
                    son.Texte = m != null && m.TryGetValue("texte", out var tx) && tx is string ts ? Normaliser(ts) : null;
                    integres.Add(son);
                }
            }
            Recharger();
        }

        /// <summary>
        /// Builds a new list and swaps it in at the end. Any exception while reading leaves perso
        /// empty, which switches back to ModePets.
        /// </summary>
        public void Recharger()
        {
            var nouveau = new List<Son>();
            try
            {
                if (Directory.Exists(DossierPerso))
                {
                    foreach (var f in Directory.GetFiles(DossierPerso, "*.wav").OrderBy(f => f))
                    {
                        using (var s = File.OpenRead(f))
                        {
                            var son = Wav.Lire(s, Path.GetFileName(f));
                            if (son != null)
                            {
                                son.Genre = 'P';
                                son.Niveau = 2;
                                son.Voix = "perso";
                                nouveau.Add(son);
                            }
                        }
                    }
                }
            }
            catch { nouveau.Clear(); }
            perso = nouveau;
        }

        public void Gifle(double force)
        {
            var maintenant = DateTime.UtcNow;
            // The first slap gets a huge gap. Excitation then decays to zero and the streak
            // resets.
            var ecart = derniere == DateTime.MinValue ? 1e9 : (maintenant - derniere).TotalSeconds;
            derniere = maintenant;
            // Excitation halves in about 2.5 s (3.6 × ln 2). A 1 s gap multiplies it by about
            // 0.76.
            Excitation *= Math.Exp(-ecart / 3.6);
            if (ecart < 2.2)
            {
                serie++;
                // The first gap in a streak sets rythme. Later gaps blend in at 40%: gaps of 1.0 s
                // and then 0.5 s give 0.8.
                rythme = serie == 1 ? ecart : rythme * 0.6 + ecart * 0.4;
            }
            else
            {
                serie = 0;
                rythme = 1.5;
            }
            // While the final sound plays, slaps only add a little excitation and trigger nothing.
            if (maintenant < finFinal)
            {
                Excitation = Math.Min(1.25, Excitation + 0.05);
                return;
            }
            // repos is 2 s past the end of the final sound. Until then, gains shrink to 0.04 and
            // the level is fixed low.
            bool epuise = maintenant < repos;
            // A force of 0.5 adds 0.15 + 0.15 = 0.30, capped at a total of 1.25.
            Excitation = Math.Min(1.25, Excitation + (epuise ? 0.04 : 0.15 + 0.3 * force));
            bool rapide = serie > 0 && ecart < (ModePets ? 0.6 : 1.2);
            // With custom sounds, a quick follow-up slap is dropped while a sound is still
            // playing.
            if (rapide && Joue && !ModePets) return;
            if (ModePets && Joue && force < 0.35 && dernierNiveau == 3) return;
            // The final sound needs excitation of at least 1.15 and a streak of at least 7.
            // Afterwards excitation restarts at 0.3.
            if (!epuise && Excitation >= 1.15 && serie >= 7)
            {
                Jouer(3, 1, 1, false, true);
                Excitation = 0.3;
                serie = 0;
                repos = finFinal.AddSeconds(2);
                return;
            }
            if (ModePets)
            {
                // Force 0.5 and excitation 0.8 give 0.4 + 0.2 = 0.6, which is level 2.
                double mont = Math.Min(1.0, 0.8 * force + 0.25 * Excitation);
                Jouer(mont < 0.38 ? 1 : mont < 0.68 ? 2 : 3, force, Math.Min(1.0, serie / 6.0), rapide, false);
                return;
            }
            // Force 0.6 and excitation 1.0 give 0.3 + 0.6 = 0.9, which is level 3.
            double intens = epuise ? 0.15 : 0.5 * force + 0.6 * Math.Min(1.0, Excitation);
            int niveau = intens < 0.36 ? 1 : intens < 0.7 ? 2 : 3;
            Jouer(niveau, force, Math.Min(1.0, serie / 6.0), rapide, false);
        }

        /// <summary>
        /// Plays directly from an intensity without touching streak or excitation.
        /// </summary>
        public void Gemir(double intensite) => Jouer(intensite < 0.4 ? 1 : intensite < 0.75 ? 2 : 3, intensite, 0, false, false);
        private List<Son> Candidats() => perso.Count > 0 ? perso : integres;
        private Son Choisir(int niveau, bool serieRapide, bool final)
        {
            var candidats = Candidats();
            if (candidats.Count == 0) return null;
            if (ModePets) return ChoisirPet(candidats, niveau, serieRapide, final);
            // "proche" phrases are eligible only once the streak reaches 4 and excitation reaches
            // 0.85.
            var phrases = candidats.Where(s => s.Phrase != null && (s.Phrase != "proche" || serie >= 4 && Excitation >= 0.85)).ToList();
            var sansPhrase = candidats.Where(s => s.Phrase == null).ToList();
            // Phrases are chosen 70% of the time, but only 25% right after a phrase, which makes
            // phrases and plain sounds tend to alternate.
            bool alt = phrases.Count > 0 && hasard.NextDouble() < (dernierEtaitPhrase ? 0.25 : 0.7);
            var reserve = final ? candidats : alt ? phrases : (sansPhrase.Count > 0 ? sansPhrase : candidats);
            var choix = reserve.Select(s =>
            {
                // Highest score wins. The random part spans only 1.2, and each level step costs
                // 2.5, so a matching level beats an otherwise equal neighbour. A -30 effectively
                // excludes a phrase kind in that context.
                double p = hasard.NextDouble() * 1.2;
                p -= 2.5 * Math.Abs(s.Niveau - niveau);
                if (s.Court && !final) p -= 1.5;
                if (serieRapide && s.Duree > 2.2) p -= (s.Duree - 2.2) * 2;
                if (final)
                {
                    p += s.Duree * 2 + (s.Court ? -4 : 0);
                }
                if (s.Phrase != null)
                {
                    p = s.Phrase == "final" ? p + (final ? 0 : -30)
                      : s.Phrase == "proche" ? p + (!final && serie >= 4 && Excitation >= 0.85 ? 3.5 : -30)
                      : s.Phrase == "suite" ? p + (final ? -30 : serie >= 2 ? (serieRapide ? 1.8 : 1) : serie == 1 ? -0.5 : -2.5)
                      : p + (final ? -30 : serie == 0 ? 0.6 : -0.3);
                    // A phrase text among the last 8 spoken loses 5, and so does a name among the
                    // last 30 picks.
                    if (s.Texte != null && phrasesRecentes.Skip(Math.Max(0, phrasesRecentes.Count - 8)).Contains(s.Texte)) p -= 5;
                    if (derniers30.Contains(s.Nom)) p -= 5;
                }
                int rang = recents.LastIndexOf(s.Nom);
                // A name among the last 3 picks loses 8; an older recent name loses 4.
                if (rang >= 0) p -= recents.Count - rang <= 3 ? 8 : 4;
                return (s, p);
            })
            .OrderByDescending(t => t.Item2).First().s;
            recents.Add(choix.Nom);
            // Caps the list at candidates − 1, between 1 and 10. With 4 candidates it holds 3
            // names, so at least one sound is never penalised.
            if (recents.Count > Math.Min(10, Math.Max(1, candidats.Count - 1))) recents.RemoveAt(0);
            dernierEtaitPhrase = choix.Phrase != null;
            if (choix.Phrase != null && choix.Texte != null)
            {
                phrasesRecentes.Add(choix.Texte);
                if (phrasesRecentes.Count > 8) phrasesRecentes.RemoveAt(0);
            }
            derniers30.Add(choix.Nom);
            if (derniers30.Count > 30) derniers30.RemoveAt(0);
            return choix;
        }
        private Son ChoisirPet(List<Son> tous, int niveau, bool serieRapide, bool final)
        {
            // Filters by final, short or exact level. If nothing matches, the whole list is used.
            var p = tous.Where(s => final ? s.Phrase == "final" : serieRapide ? s.Court : !s.Court && s.Phrase == null && s.Niveau == niveau).ToList();
            if (p.Count == 0) p = tous;
            // Skips names among the last two thirds of the pool size: with 6 matches, the last 4
            // picks are avoided.
            int fenetre = p.Count * 2 / 3;
            var libres = p.Where(s => !recents.Skip(Math.Max(0, recents.Count - fenetre)).Contains(s.Nom)).ToList();
            if (libres.Count == 0) libres = p;
            var choix = libres[hasard.Next(libres.Count)];
            recents.Add(choix.Nom);
            if (recents.Count > 30) recents.RemoveAt(0);
            return choix;
        }

        private void Jouer(int niveau, double force, double montee, bool serieRapide, bool final)
        {
            var son = Choisir(niveau, serieRapide, final);
            if (son == null) return;
            dernierNiveau = son.Niveau;
            // Adds ±35 random cents, up to 150 cents as the streak grows, and 60 for the final. At
            // 150 cents, speed is 2^(150/1200) ≈ 1.09.
            double cents = hasard.NextDouble() * 70 - 35 + montee * 150 + (final ? 60 : 0);
            double vitesse = Math.Pow(2, cents / 1200);
            // Volume ranges from 0.45 to 1.0; the final always plays at full volume.
            float volume = (float)(final ? 1.0 : 0.45 + 0.35 * force + 0.2 * Math.Min(1.0, Excitation));
            mixeur.Jouer(son, vitesse, volume);
            // Faster playback ends sooner, so the duration is divided by the speed.
            finSon = DateTime.UtcNow.AddSeconds(son.Duree / vitesse);
            if (final) finFinal = finSon;
        }
    }
}
