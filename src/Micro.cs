/*
 * Listens to the default microphone through WinMM on a background thread and reports sudden loud
 * peaks. Eight buffers of 512 16-bit samples are queued to the driver, and each buffer the driver
 * marks done is copied, analysed and queued again. Demarrer blocks until the thread reports
 * whether the device opened, while Arreter only raises a flag that the loop checks. Peaks are
 * posted to the synchronization context captured when the object was created, so it should be
 * created on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FartMac
{
    /// <summary>
    /// Faut-il entendre un passage d'air ! Capture audio via WinMM : tampons circulaires
    /// rendus au fil, analyse sur le pic des échantillons. WinMM est dispo sur toute version
    /// de Windows, aucun composant à embarquer.
    /// </summary>
    public sealed class Micro
    {
        private const int Freq = 44100;
        private const int Taille = 512;
        private const int NbTampons = 8;

        public Action<float> OnCrete;
        private readonly SynchronizationContext ui = SynchronizationContext.Current;

        private Thread fil;
        /// <summary>
        /// Written by the caller's thread and read by the capture loop, hence volatile.
        /// </summary>
        private volatile bool arret;
        private float moyenne;

        public bool EnMarche { get; private set; }

        /// <summary>Vrai si un micro est disponible (wavein)</summary>
        public static bool Present => WinMM.waveInGetNumDevs() > 0;

        public bool Demarrer()
        {
            if (EnMarche)
                return true;
            if (!Present)
                return false;
            var pret = new ManualResetEvent(false);
            bool ok = false;
            arret = false;
            fil = new Thread(() => Boucle(r => { ok = r; pret.Set(); }))
            {
                IsBackground = true,
                Name = "FartMac micro",
            };
            fil.Start();
            // If the thread hasn't answered within 3 seconds, ok is still false and the start is
            // reported as failed.
            pret.WaitOne(3000);
            EnMarche = ok;
            return ok;
        }

        public void Arreter()
        {
            // The loop sees the flag within about 200 ms and releases the device in its finally
            // block; this call does not wait for that.
            arret = true;
            EnMarche = false;
        }

        private void Boucle(Action<bool> demarre)
        {
            IntPtr handle = IntPtr.Zero;
            var evenement = new AutoResetEvent(false);
            var hdrs = new IntPtr[NbTampons];
            var data = new IntPtr[NbTampons];
            // The driver updates dwFlags and dwBytesRecorded in unmanaged memory, so these fields
            // are read at their offsets instead of marshalling the whole struct back.
            int tailleHdr = Marshal.SizeOf(typeof(WinMM.WAVEHDR));
            int offFlags = (int)Marshal.OffsetOf(typeof(WinMM.WAVEHDR), "dwFlags");
            int offLus = (int)Marshal.OffsetOf(typeof(WinMM.WAVEHDR), "dwBytesRecorded");
            // Tracks whether demarre was already called, so the catch block reports a failed start
            // only once.
            bool annonce = false;

            try
            {
                var format = WinMM.Format(Freq);
                if (WinMM.waveInOpen(out handle, WinMM.WAVE_MAPPER, ref format,
                        evenement.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, WinMM.CALLBACK_EVENT) != 0)
                {
                    // Cleared so the finally block does not reset or close a device that never
                    // opened.
                    handle = IntPtr.Zero;
                    demarre(false);
                    annonce = true;
                    return;
                }
                for (int i = 0; i < NbTampons; i++)
                {
                    // 512 samples of 2 bytes each.
                    data[i] = Marshal.AllocHGlobal(Taille * 2);
                    hdrs[i] = Marshal.AllocHGlobal(tailleHdr);
                    var hdr = new WinMM.WAVEHDR { lpData = data[i], dwBufferLength = Taille * 2 };
                    Marshal.StructureToPtr(hdr, hdrs[i], false);
                    WinMM.waveInPrepareHeader(handle, hdrs[i], tailleHdr);
                    WinMM.waveInAddBuffer(handle, hdrs[i], tailleHdr);
                }
                if (WinMM.waveInStart(handle) != 0)
                {
                    demarre(false);
                    annonce = true;
                    return;
                }
                demarre(true);
                annonce = true;

                var tampon = new short[Taille];
                // A later Demarrer clears the flag and replaces fil, so a thread that was stopped
                // leaves once it is no longer the current capture thread.
                while (!arret && fil == Thread.CurrentThread)
                {
                    // Waits for the driver's event, or at most 200 ms, so a stop is noticed even
                    // when no audio arrives.
                    evenement.WaitOne(200);
                    for (int i = 0; i < NbTampons && !arret; i++)
                    {
                        int flags = Marshal.ReadInt32(hdrs[i], offFlags);
                        if ((flags & WinMM.WHDR_DONE) == 0)
                            continue;
                        // Recorded bytes are halved into samples and capped at the buffer size; a
                        // full 1024-byte buffer gives 512.
                        int nb = Math.Min(Taille, Marshal.ReadInt32(hdrs[i], offLus) / 2);
                        Marshal.Copy(data[i], tampon, 0, nb);
                        Analyser(tampon, nb);
                        WinMM.waveInAddBuffer(handle, hdrs[i], tailleHdr);
                    }
                }
            }
            catch
            {
                if (!annonce)
                    demarre(false);
                else
                    EnMarche = false;
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    // Resetting returns the queued buffers; that has to happen before they are
                    // unprepared, the device is closed and their memory is freed.
                    WinMM.waveInReset(handle);
                    for (int i = 0; i < NbTampons; i++)
                        if (hdrs[i] != IntPtr.Zero)
                            WinMM.waveInUnprepareHeader(handle, hdrs[i], tailleHdr);
                    WinMM.waveInClose(handle);
                }
                for (int i = 0; i < NbTampons; i++)
                {
                    if (hdrs[i] != IntPtr.Zero)
                        Marshal.FreeHGlobal(hdrs[i]);
                    if (data[i] != IntPtr.Zero)
                        Marshal.FreeHGlobal(data[i]);
                }
            }
        }

        private void Analyser(short[] e, int n)
        {
            if (n <= 0)
                return;
            float pic = 0, somme = 0;
            for (int i = 0; i < n; i++)
            {
                float v = Math.Abs(e[i] / 32768f);
                if (v > pic) pic = v;
                somme += v * v;
            }
            float rms = (float)Math.Sqrt(somme / n);
            // A peak counts when it is both five times the running average of past peaks and 3.2
            // times this buffer's RMS. With an average of 0.02, a peak of 0.15 over an RMS of 0.03
            // passes (0.15 > 0.10 and 0.15 > 0.096).
            bool crete = pic > moyenne * 5 && pic > rms * 3.2f;
            // The average moves 5% toward each new peak after the test, so a peak doesn't raise
            // its own threshold: 0.02 becomes 0.0265.
            moyenne = moyenne * 0.95f + pic * 0.05f;
            if (crete && OnCrete != null)
            {
                // Handed to the UI context; OnCrete is read again there in case it was cleared in
                // the meantime.
                ui.Post(_ => OnCrete?.Invoke(pic), null);
            }
        }
    }
}
