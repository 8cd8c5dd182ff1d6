/*
 * Turns microphone peak readings into taps. A peak above a threshold counts; the threshold is
 * higher while a sound plays. Each counted peak becomes a strength from 0 to 1. The first peak
 * opens a 50 ms timer window, and later peaks in that window only raise the kept strength. When
 * the timer fires, OnTape receives that strength, and peaks within the next 0.28 s are ignored.
 * Sensitivity is read from and written to Reglages.
 */
using System;
using Timer = System.Windows.Forms.Timer;

namespace FartMac
{
    // Decide des tapes a partir des coups dans le micro.
    // Un tap est retarde de ~50 ms ; les pics recus pendant l'attente
    // ne gardent que la force la plus grande.
    public sealed class Detecteur
    {
        private Sensibilite _s;
        public Sensibilite Sensibilite { get => _s; set { _s = value; Reglages.Set("sensibilite", value.ToString()); } }
        public bool Actif = true;
        public Func<bool> SonEnCours = () => false;
        public Action<double> OnTape;

        private DateTime dernier = DateTime.MinValue;
        private double? attente;

        public Detecteur()
        {
            Enum.TryParse(Reglages.Get("sensibilite", "Moyenne"), out _s);
        }

        private float SeuilMicro => _s == Sensibilite.Basse ? 0.50f : (_s == Sensibilite.Moyenne ? 0.25f : 0.10f);

        public void Micro(float crete)
        {
            double seuil = SeuilMicro * (SonEnCours() ? 2.2 : 1.0);
            // With Basse the threshold is 0.5 × 2.2 = 1.1 while a sound plays, so no peak can pass
            // it.
            if (crete <= seuil || seuil >= 1 || !Actif) return;
            // Scales the peak on a log curve between the threshold and threshold × divisor. With
            // Moyenne and no sound playing, the threshold is 0.25 and the divisor is 4. A peak of
            // 0.5 gives log 2 / log 4 = 0.5, and a peak of 1.0 gives 1.
            double force = Math.Log(crete / seuil) / Math.Log(Math.Max(1.5, Math.Min(10.0, 1.0 / seuil)));
            force = Math.Max(0, Math.Min(1, force));
            if (attente != null) { attente = Math.Max(attente.Value, force); return; }
            if ((DateTime.UtcNow - dernier).TotalSeconds < 0.28) return;
            attente = force;
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                t.Stop(); t.Dispose();
                // Clearing the pending value before OnTape runs means the next accepted peak opens
                // a fresh window.
                double f = attente.GetValueOrDefault(); attente = null;
                dernier = DateTime.UtcNow;
                OnTape?.Invoke(f);
            };
            t.Start();
        }
    }

    public enum Sensibilite { Basse, Moyenne, Haute }
}
