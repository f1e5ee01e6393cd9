using System;
using Microsoft.Win32;

namespace Infusion.CommonUtilities.Helpers
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Reads a value under root\subKey. A missing key or value throws.
        /// </summary>
        public static object ReadRegistryKeyValue(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                if (key == null)
                    throw new ArgumentException(string.Format("The registry key '{0}' does not exist.", subKey));

                object value = key.GetValue(valueName);
                if (value == null)
                    throw new ArgumentException(string.Format("The registry value '{0}' does not exist under '{1}'.", valueName, subKey));
                return value;
            }
        }

        /// <summary>
        /// Writes a value under root\subKey, creating the key if it is missing.
        /// </summary>
        public static void SaveRegistryKeyValue(RegistryKey root, string subKey, string valueName, object value)
        {
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value);
            }
        }
    }
}
