/*
 * Translates between registry hive names and the numeric hive strings used for registry queries,
 * and turns a value-type code into the name of a registry getter. Three static dictionaries hold
 * related lookups: numbers to hive names, number strings to "HiveKey" plus the RegistryHive member
 * name, and RegistryValueKind numbers to kind names. GethDefKey and GetAction are fixed switches
 * that read none of these dictionaries, so replacing a dictionary does not change their answers.
 * ObrotroVirtualMachine.GetProgramFiles passes GethDefKey's number string for HKEY_LOCAL_MACHINE
 * to a remote registry read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation;

namespace Scout
{
    /// <summary>
    ///     Class EnumMethods.
    /// </summary>
    public static class EnumMethods
    {
        // dictionary to map hkey values
        /// <summary>
        ///     The dict key number map
        /// </summary>
        private static readonly Dictionary<long, string> DictKeyNumMap = new Dictionary<long, string>
            {
                { 2147483648L, "HKEY_CLASSES_ROOT" },
                { 2147483649L, "HKEY_CURRENT_USER" },
                { 2147483650L, "HKEY_LOCAL_MACHINE" },
                { 2147483651L, "HKEY_USERS" },
                { 2147483653L, "HKEY_CURRENT_CONFIG" },
                { 2147483654L, "HKEY_DYN_DATA" }
            };

        /// <summary>
        ///     The dict key hive
        /// </summary>
        private static Dictionary<string, string> dictKeyHive = new Dictionary<string, string>
            {
                {
                    "2147483648",
                    "HiveKey" + Microsoft.Win32.RegistryHive.ClassesRoot
                },
                {
                    "2147483649",
                    "HiveKey" + Microsoft.Win32.RegistryHive.CurrentUser
                },
                {
                    "2147483650",
                    "HiveKey" + Microsoft.Win32.RegistryHive.LocalMachine
                },
                {
                    "2147483651",
                    "HiveKey" + Microsoft.Win32.RegistryHive.Users
                },
                {
                    "2147483653",
                    "HiveKey" + Microsoft.Win32.RegistryHive.CurrentConfig
                },
                {
                    "2147483654",
                    "HiveKey" + Microsoft.Win32.RegistryHive.DynData
                }
            };

        /// <summary>
        ///     The dict val type
        /// </summary>
        private static Dictionary<string, string> dictValType = new Dictionary<string, string>
            {
                {
                    ((int)Microsoft.Win32.RegistryValueKind.Unknown).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.Unknown.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.String).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.String.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.ExpandString).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.ExpandString.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.Binary).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.Binary.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.DWord).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.DWord.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.MultiString).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.MultiString.ToString()
                },
                {
                    ((int)Microsoft.Win32.RegistryValueKind.QWord).ToString(CultureInfo.InvariantCulture),
                    Microsoft.Win32.RegistryValueKind.QWord.ToString()
                }
            };

        /// <summary>
        /// Gets the dict key hive.
        /// </summary>
        /// <value>The dict key hive.</value>
        public static Dictionary<string, string> DictKeyHive
        {
            // Returns the shared instance itself, so a caller that adds or removes entries changes
            // the table for every other caller.
            get { return dictKeyHive; }

            // Assigning replaces the table for all later readers; GethDefKey keeps its own switch
            // and is not affected.
            set { dictKeyHive = value; }
        }

        /// <summary>
        /// Gets the dict val type.
        /// </summary>
        /// <value>The dict val type.</value>
        public static Dictionary<string, string> DictValType
        {
            // Keys are RegistryValueKind numbers formatted with the invariant culture, and values
            // are the enum member names; GetAction matches its own fixed codes and does not use
            // this table.
            get { return dictValType; }

            set { dictValType = value; }
        }

        /// <summary>
        /// Gets the deh key.
        /// </summary>
        /// <param name="hkey">The hkey.</param>
        /// <returns>System.String.</returns>
        public static string GethDefKey(string hkey)
        {
            // Name-to-number direction: the prefix test ignores case and the name is upper-cased
            // with the invariant culture before matching, so "hkey_local_machine" becomes
            // "HKEY_LOCAL_MACHINE" and returns "2147483650". A null hkey throws a
            // NullReferenceException here, because StartsWith is called on it.
            if (hkey.StartsWith("HKEY", StringComparison.OrdinalIgnoreCase))
            {
                switch (hkey.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "HKEY_CLASSES_ROOT":
                        return "2147483648";
                    case "HKEY_CURRENT_USER":
                        return "2147483649";
                    case "HKEY_LOCAL_MACHINE":
                        return "2147483650";
                    case "HKEY_USERS":
                        return "2147483651";
                    case "HKEY_CURRENT_CONFIG":
                        return "2147483653";
                    case "HKEY_DYN_DATA":
                        return "2147483654";
                    // Any other name that has the HKEY prefix gives null; it is never tried
                    // against the numeric branch.
                    default:
                        return null;
                }
            }
            else if (hkey.StartsWith("214", StringComparison.Ordinal))
            {
                // Number-to-name direction: matching is exact and ordinal with no trimming, so
                // "2147483650" returns "HKEY_LOCAL_MACHINE" while "2147483652" returns null.
                switch (hkey)
                {
                    case "2147483648":
                        return "HKEY_CLASSES_ROOT";
                    case "2147483649":
                        return "HKEY_CURRENT_USER";
                    case "2147483650":
                        return "HKEY_LOCAL_MACHINE";
                    case "2147483651":
                        return "HKEY_USERS";
                    case "2147483653":
                        return "HKEY_CURRENT_CONFIG";
                    case "2147483654":
                        return "HKEY_DYN_DATA";
                    default:
                        return null;
                }
            }

            // Input that starts with neither prefix ends here, so callers must check the result
            // for null before using it.
            return null;
        }

        /// <summary>
        ///     Registries the API return value check to know what API to call
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns>System.String.</returns>
        public static string GetAction(string t)
        {
            // Picks the getter by an exact match on the code string, so "4" returns
            // "GetDWORDValue" and "7" returns "GetMultiStringValue".
            switch (t)
            {
                case "1":
                    return "GetStringValue";
                case "2":
                    return "GetExpandedStringValue";
                case "3":
                    return "GetBinaryValue";
                case "4":
                    return "GetDWORDValue";
                case "7":
                    return "GetMultiStringValue";
            }

            // Codes without a case, such as "0", "11" or "04", give the literal "Unknown" rather
            // than null, so callers have to compare against that text to detect an unmapped code.
            return "Unknown";
        }
    }
}
