/*
 * Decodes 16-bit PCM WAVE data into mono float samples. Lire walks the RIFF chunks, takes the
 * format from "fmt ", and on the first "data" chunk averages the channels into a Son. It returns
 * null for a non-RIFF or non-WAVE header, an unsupported format, or when no data chunk is found.
 */
using System;
using System.IO;

namespace FartMac
{
    /// <summary>
    /// Lire fills only Nom, Echantillons and Frequence; Duree is in seconds, so 22050 samples at
    /// 44100 Hz gives 0.5.
    /// </summary>
    public sealed class Son
    {
        public string Nom;
        public char Genre;
        public int Niveau;
        public string Voix;
        public bool Court;
        public string Phrase;
        public string Texte;
        public float[] Echantillons;
        public int Frequence;
        public double Duree { get { return (double)Echantillons.Length / Frequence; } }
    }

    public static class Wav
    {
        // Lecteur minimal PCM 16 bits, canaux moyennés.
        public static Son Lire(Stream s, string nom)
        {
            // The reader disposes the stream when it is done.
            using (var r = new BinaryReader(s))
            {
                if (new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                // These defaults apply if no "fmt " chunk comes before "data".
                int canaux = 1, frequence = 44100, bits = 16, format = 1;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int taille = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16();
                        canaux = r.ReadInt16();
                        frequence = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        // Extra bytes in longer fmt chunks are skipped.
                        if (taille > 16) r.ReadBytes(taille - 16);
                    }
                    else if (id == "data")
                    {
                        if ((format != 1 && format != -2) || bits != 16 || canaux < 1) return null;
                        var brut = r.ReadBytes(taille);
                        // Frames per channel: 4000 bytes of stereo data give 4000 / 2 / 2 = 1000.
                        int n = brut.Length / 2 / canaux;
                        var les = new float[n];
                        for (int i = 0; i < n; i++)
                        {
                            float somme = 0;
                            for (int c = 0; c < canaux; c++) somme += BitConverter.ToInt16(brut, (i * canaux + c) * 2);
                            // Dividing by 32768 maps -32768 to exactly -1.0.
                            les[i] = somme / canaux / 32768f;
                        }
                        return new Son { Nom = nom, Echantillons = les, Frequence = frequence };
                    }
                    else r.ReadBytes(taille + (taille & 1));
                }
                return null;
            }
        }
    }
}
