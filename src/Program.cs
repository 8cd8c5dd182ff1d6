using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FartMac
{
    static class Program
    {
        // One pipe per session, like the Local\ mutex, so each logged-on user reaches their own copy.
        private static readonly string NomTube = "FartMac-ui-" + Process.GetCurrentProcess().SessionId;

        [STAThread]
        static void Main(string[] args)
        {
            // Désinstallation depuis Paramètres Windows (démarre le programme en mode "uninstall")
            if (args.Contains("--uninstall"))
            {
                Installation.Desinstaller(args.Contains("--quiet"));
                return;
            }

            // Première exécution hors du dossier d'installation : on s'installe d'abord,
            // puis on relance la copie installée avec les mêmes arguments.
            if (!Installation.EstInstalle)
            {
                // Returns the installed executable path, or null to keep running from here.
                string installe = Installation.Installer();
                if (installe != null)
                {
                    Process.Start(new ProcessStartInfo(installe,
                        string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
                    return;
                }
            }

            // Instance unique : un second lancement transmet son argument (ou "show")
            // à l'instance en cours, et se termine.
            string arg = args.FirstOrDefault(a => a.StartsWith("fartmac:", StringComparison.OrdinalIgnoreCase)) ?? "";
            bool premier;
            // The Local\ namespace makes the instance unique per session, not machine-wide.
            var mutex = new Mutex(true, "Local\\FartMac", out premier);
            try
            {
                if (!premier)
                {
                    Envoyer(arg == "" ? "show" : arg);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var app = new AppSlap();
                Ecouter(app);
                if (arg != "")
                    app.OuvrirURL(arg);
                Application.Run(app);
            }
            finally
            {
                // The mutex is held for the whole run, so a second launch stays secondary until
                // the app exits.
                mutex?.Dispose();
            }
        }

        /// <summary>Lancement secondaire: transmet le message à l'instance qui tourne, puis quitte.</summary>
        private static void Envoyer(string message)
        {
            try
            {
                using (var tube = new NamedPipeClientStream(".", NomTube, PipeDirection.Out))
                {
                    // Waits at most 2 s for the first instance's pipe; if it fails, the message is
                    // dropped silently.
                    tube.Connect(2000);
                    using (var ecrivain = new System.IO.StreamWriter(tube))
                        ecrivain.Write(message);
                }
            }
            catch { }
        }

        /// <summary>Instance unique: tube nommé, un message par connexion.</summary>
        private static void Ecouter(AppSlap app)
        {
            // Must run on the UI thread after the context exists, so messages are posted to the
            // form's thread.
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var fil = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var tube = new NamedPipeServerStream(NomTube, PipeDirection.In))
                        {
                            // One client at a time: a new server stream is created after each
                            // message.
                            tube.WaitForConnection();
                            using (var lecteur = new System.IO.StreamReader(tube))
                            {
                                // ReadToEnd returns when the client closes, so one connection
                                // carries exactly one message.
                                string message = lecteur.ReadToEnd();
                                ui.Post(_ =>
                                {
                                    if (message.StartsWith("fartmac:", StringComparison.OrdinalIgnoreCase))
                                        app.OuvrirURL(message);
                                    else
                                        app.Montrer();
                                }, null);
                            }
                        }
                    }
                    catch
                    {
                        // Pause after an error so a persistent pipe failure does not spin the CPU.
                        Thread.Sleep(500);
                    }
                }
            })
            {
                IsBackground = true,
                Name = "FartMac pipe",
            };
            fil.Start();
        }
    }
}
