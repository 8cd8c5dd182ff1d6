using System;
using System.Reflection;

namespace FartMac
{
    public static class Config
    {
        /// <summary>The vendor's server, read once at start; FARTMAC_SITE points a run at another one.</summary>
        public static readonly string Site = Environment.GetEnvironmentVariable("FARTMAC_SITE") ?? "https://site.example";
        /// <summary>Clé publique de vérification du jeton de licence.</summary>
        public const string LicensePublicKey = "q7YBXG1fMXcOcohVHy6rus7f86WPfvzAwzOrpP38Meo=";
        /// <summary>Installeur Windows.</summary>
        public const string Telechargement =
            "https://site.example/download/FartMac-Setup.exe";

        /// <summary>
        /// Major.minor.build from the assembly version, sent in the User-Agent.
        /// </summary>
        public static string Version =>
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>Page compte, préfixée par la langue du site.</summary>
        public static string Account => Site + Langue.SitePrefix + "/account";
    }
}
