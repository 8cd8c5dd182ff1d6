using Microsoft.Win32;

namespace FartMac
{
    /// <summary>
    /// Préférences, équivalent de UserDefaults. HKCU: rien à élever, et l'appli
    /// ne touche aucune ACL du dossier machine et de C:\ puisqu'elle est par utilisateur.
    /// </summary>
    public static class Reglages
    {
        private const string Cle = @"Software\FartMac";

        /// <summary>
        /// Missing key, missing value, a non-string value or a registry error all return defaut.
        /// </summary>
        public static string Get(string nom, string defaut = null)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Cle))
                    return k?.GetValue(nom) as string ?? defaut;
            }
            catch
            {
                return defaut;
            }
        }

        public static void Set(string nom, string valeur)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Cle))
                {
                    // Null deletes the value; a missing value is not an error.
                    if (valeur == null)
                        k.DeleteValue(nom, false);
                    else
                        k.SetValue(nom, valeur);
                }
            }
            catch { }
        }

        public static bool Bool(string nom) => Get(nom) == "1";
        /// <summary>
        /// False is stored as absence, so Bool reads false for both false and never set.
        /// </summary>
        public static void Bool(string nom, bool v) => Set(nom, v ? "1" : null);
    }
}
