/*
 * Mixes sounds into one mono 16-bit 44.1 kHz stream on a background thread through winmm waveOut.
 * Jouer adds a voice, starts a 90 ms fade on voices already playing, and starts the thread if none
 * runs. The thread keeps four buffers of 1024 samples queued. It refills each finished buffer
 * through Remplir, which sums the voices under the same lock Jouer uses. The thread exits on the
 * stop flag or after 14 consecutive silent refills. It restarts itself if voices arrived
 * meanwhile. WinMM holds the P/Invoke declarations and the output format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace FartMac
{
    // Mixeur audio en fil dedie : plusieurs sons se melangent. WaveOut brut
    // (winmm).
    public sealed class Mixeur
    {
        private const int Freq = 44100, Taille = 1024, NbTampons = 4;
        private Thread fil;
        private volatile bool arret;
        private readonly List<Voie> voies = new List<Voie>();
        private readonly object verrou = new object();

        /// <summary>
        /// Pos is a fractional read index into the source samples, and Pas is the step per output
        /// sample. Fin counts remaining fade samples: -1 means no fade, above 0 means fading, and 0
        /// means done.
        /// </summary>
        private sealed class Voie
        {
            public Son Son;
            public double Pos;
            public double Pas;
            public float Gain;
            public float Fin = -1f;
        }

        public void Jouer(Son son, double vitesse, float volume)
        {
            lock (verrou)
            {
                foreach (var v in voies)
                    if (v.Fin < 0) v.Fin = 0.090f * Freq;
                // A 22050 Hz sound at speed 1 gets a step of 0.5, so each source sample spans two
                // output samples.
                voies.Add(new Voie { Son = son, Pas = vitesse * son.Frequence / Freq, Gain = volume });
                if (fil == null)
                {
                    arret = false;
                    fil = new Thread(Boucle) { IsBackground = true, Name = "FartMac audio", Priority = ThreadPriority.AboveNormal };
                    fil.Start();
                }
            }
        }

        private bool Remplir(short[] sortie)
        {
            lock (verrou)
            {
                Array.Clear(sortie, 0, sortie.Length);
                if (voies.Count == 0) return false;
                float[] mix = new float[sortie.Length];
                foreach (var v in voies)
                {
                    float[] e = v.Son.Echantillons;
                    for (int i = 0; i < mix.Length; i++)
                    {
                        int k = (int)v.Pos;
                        // Moving Pos to the end marks the voice so RemoveAll drops it below.
                        if (k + 1 >= e.Length || v.Fin == 0) { v.Pos = e.Length; break; }
                        double frac = v.Pos - k;
                        // Linear interpolation: Pos 10.25 gives 0.75 × e[10] + 0.25 × e[11].
                        float echantillon = (float)(e[k] * (1 - frac) + e[k + 1] * frac);
                        float gain = v.Gain;
                        // Gain falls linearly to zero. With 1984 of 3969 samples left, it is about
                        // half.
                        if (v.Fin > 0) { gain *= v.Fin / (0.090f * Freq); v.Fin = Math.Max(0, v.Fin - 1); }
                        mix[i] += echantillon * gain;
                        v.Pos += v.Pas;
                    }
                }
                voies.RemoveAll(v => v.Pos >= v.Son.Echantillons.Length - 1 || v.Fin == 0);
                for (int i = 0; i < mix.Length; i++)
                {
                    float x = mix[i];
                    // Clipping keeps summed voices within ±1, so scaling to 16 bits cannot wrap.
                    if (x > 1.0f) x = 1.0f; else if (x < -1.0f) x = -1.0f;
                    sortie[i] = (short)(x * 32767);
                }
                return true;
            }
        }

        private void Boucle()
        {
            IntPtr waveOut = IntPtr.Zero;
            var evenement = new AutoResetEvent(false);
            IntPtr[] hdrs = new IntPtr[NbTampons], tamps = new IntPtr[NbTampons];
            // Header size and the dwFlags offset let the loop read the done flag straight from the
            // unmanaged header the driver updates.
            int tailleHdr = Marshal.SizeOf(typeof(WinMM.WAVEHDR));
            int offsetFlags = (int)Marshal.OffsetOf(typeof(WinMM.WAVEHDR), "dwFlags");
            try
            {
                var fmt = WinMM.Format(Freq);
                // CALLBACK_EVENT makes the driver signal the event as buffers finish. If opening
                // fails, voices are cleared so the finally block does not restart the thread.
                if (WinMM.waveOutOpen(out waveOut, WinMM.WAVE_MAPPER, ref fmt,
                    evenement.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WinMM.CALLBACK_EVENT) != 0)
                { lock (verrou) voies.Clear(); return; }

                short[] buf = new short[Taille];
                int vides = 0;
                // Queues all four buffers before waiting, so playback starts with a full queue.
                for (int i = 0; i < NbTampons; i++)
                {
                    tamps[i] = Marshal.AllocHGlobal(Taille * 2);
                    hdrs[i] = Marshal.AllocHGlobal(tailleHdr);
                    Remplir(buf);
                    Marshal.Copy(buf, 0, tamps[i], Taille);
                    var hdr = new WinMM.WAVEHDR { lpData = tamps[i], dwBufferLength = Taille * 2 };
                    Marshal.StructureToPtr(hdr, hdrs[i], false);
                    WinMM.waveOutPrepareHeader(waveOut, hdrs[i], tailleHdr);
                    WinMM.waveOutWrite(waveOut, hdrs[i], tailleHdr);
                }
                // Each buffer lasts about 23 ms, so 14 silent refills are roughly 0.33 s of
                // silence. The 100 ms timeout keeps the flags polled even without a signal.
                while (!arret && vides < 14)
                {
                    evenement.WaitOne(100);
                    for (int i = 0; i < NbTampons; i++)
                    {
                        int flags = Marshal.ReadInt32(hdrs[i], offsetFlags);
                        if ((flags & WinMM.WHDR_DONE) != 0)
                        {
                            // Silent buffers are still written as zeros, keeping the queue fed
                            // until the loop exits.
                            vides = Remplir(buf) ? 0 : vides + 1;
                            Marshal.Copy(buf, 0, tamps[i], Taille);
                            WinMM.waveOutWrite(waveOut, hdrs[i], tailleHdr);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (waveOut != IntPtr.Zero)
                {
                    // Reset returns the queued buffers from the driver before their headers are
                    // unprepared and the memory is freed.
                    WinMM.waveOutReset(waveOut);
                    for (int i = 0; i < NbTampons; i++)
                        if (hdrs[i] != IntPtr.Zero) WinMM.waveOutUnprepareHeader(waveOut, hdrs[i], tailleHdr);
                    WinMM.waveOutClose(waveOut);
                }
                for (int i = 0; i < NbTampons; i++)
                {
                    if (hdrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(hdrs[i]);
                    if (tamps[i] != IntPtr.Zero) Marshal.FreeHGlobal(tamps[i]);
                }
                // Jouer skips starting a thread while fil is set. A voice added after the last
                // refill is picked up by this restart under the lock.
                lock (verrou)
                {
                    fil = null;
                    if (voies.Count > 0) { fil = new Thread(Boucle) { IsBackground = true }; fil.Start(); }
                }
            }
        }
    }

    internal static class WinMM
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEFORMATEX { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }

        public const int WAVE_MAPPER = -1, CALLBACK_EVENT = 0x50000, WHDR_DONE = 1;
        [DllImport("winmm.dll")] public static extern int waveOutOpen(out IntPtr h, int dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] public static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveOutClose(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveInGetNumDevs();
        [DllImport("winmm.dll")] public static extern int waveInOpen(out IntPtr h, int dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] public static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] public static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] public static extern int waveInClose(IntPtr h);

        /// <summary>
        /// PCM (tag 1), mono, 16-bit samples: 2 bytes per frame and freq × 2 bytes per second.
        /// </summary>
        public static WAVEFORMATEX Format(int freq) => new WAVEFORMATEX
        {
            wFormatTag = 1, nChannels = 1, nSamplesPerSec = freq, nAvgBytesPerSec = freq * 2, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0
        };
    }
}
