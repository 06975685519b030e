/*
 * Reports whether a product is registered for uninstall under a given key name with a matching
 * DisplayVersion, accepting either one version or several. Both overloads search the 32-bit view
 * under WOW6432Node first, then the native Uninstall path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DORTELOR
{
    public class Install
    {
        public static bool Has(String uid, String DisplayVersion)
        {
            RegistryKey Local_Machine = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey RegistryKey = Local_Machine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uid);
            // Falls back to the non-WOW6432Node path only when the first key is absent; using on a
            // null key is allowed.
            if (RegistryKey == null) RegistryKey = Local_Machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uid);
            using (RegistryKey)
            if (RegistryKey != null)
            {
                // A missing DisplayVersion becomes "*", so Has(uid, "*") matches a key without
                // that value.
                if (DisplayVersion == (RegistryKey.GetValue("DisplayVersion") ?? "*").ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A call with exactly one version string binds to the single-string overload above
        /// instead.
        /// </summary>
        public static bool Has(String uid, params String[] DisplayVersions)
        {
            List<String> list = new List<String>(DisplayVersions);
            RegistryKey Local_Machine = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey RegistryKey = Local_Machine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uid);
            if (RegistryKey == null) RegistryKey = Local_Machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + uid);
            using (RegistryKey)
            if (RegistryKey != null)
            {
                if (list.Contains((RegistryKey.GetValue("DisplayVersion") ?? "*").ToString()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
