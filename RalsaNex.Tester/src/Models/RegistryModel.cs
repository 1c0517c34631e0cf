/*
 * Builds a list of installed programs from the uninstall subkeys of HKEY_LOCAL_MACHINE and finds
 * one by a regular expression on its display name. LoadSoftwares must run before FindSoftware,
 * because the list starts empty. Each load replaces the list, so loading again does not add to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models.Interfaces;

namespace RalsaNex.Tester.Models
{
    /// <summary>
    /// The installed software, read from the uninstall entries of the registry.
    /// </summary>
    public class RegistryModel : IRegistryModel
    {
        /// <summary>
        /// Both the native root and the WOW6432Node root are read, so one program can appear twice.
        /// A root that cannot be opened is skipped.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        public ICollection<Software> Softwares
        {
            get;
            set;
        } = new List<Software>();

        public void LoadSoftwares()
        {
            Softwares = new List<Software>();
            foreach (string keyName in UninstallKeys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        continue;
                    }
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            // A subkey without a string DisplayName is left out. Publisher and
                            // Version stay null when their values are missing or are not strings.
                            string name = subKey == null ? null : subKey.GetValue("DisplayName") as string;
                            if (name != null)
                            {
                                Softwares.Add(new Software { Name = name, Publisher = subKey.GetValue("Publisher") as string, Version = subKey.GetValue("DisplayVersion") as string });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first software whose name the pattern matches; throws when none does.
        /// </summary>
        public Software FindSoftware(string regexPattern)
        {
            // IsMatch is unanchored and, by default, case-sensitive, so the pattern may match
            // anywhere in the name. Entries from the native root are added first, so they win over
            // matching WOW6432Node entries.
            Software software = Softwares.FirstOrDefault(s => Regex.IsMatch(s.Name, regexPattern));
            if (software == null)
            {
                throw new InvalidOperationException("No installed software matches " + regexPattern);
            }
            return software;
        }
    }
}
