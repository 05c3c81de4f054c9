/*
 * Reads, writes and deletes registry values under a hive chosen by RegistryType, each call opening
 * the subkey and disposing it before returning. CheckRegValue logs and then rethrows failures.
 * SetRegValue and DeleteRegValue log failures and return false, so callers must check the result.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Runtime.InteropServices;

namespace GuardianUpdater
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Bound to the user32 export of that name. If the export is missing, the
        /// EntryPointNotFoundException appears only when FlushOrApply calls it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void UpdatePerUserSystemParameters();

        /// <summary>
        /// Function used to convert enum type to a registry instance
        /// </summary>
        /// <param name="rType">registry type enum</param>
        /// <returns>returns root registry</returns>
        private static RegistryKey GetRootRegistry(RegistryType rType)
        {
            switch (rType)
            {
                case RegistryType.LocalMachine:
                    return Registry.LocalMachine;
                case RegistryType.CurrentUser:
                    return Registry.CurrentUser;
                case RegistryType.ClassesRoot:
                    return Registry.ClassesRoot;
                case RegistryType.Users:
                    return Registry.Users;
                case RegistryType.CurrentConfig:
                    return Registry.CurrentConfig;
                // An integer cast to RegistryType outside the five names yields null, and every
                // caller then throws NullReferenceException on OpenSubKey.
                default:
                    return null;
            }
        }

        /// <summary>
        /// function to check for a registry key value 
        /// </summary>
        /// <param name="rType">type of registry</param>
        /// <param name="location">the location of the key</param>
        /// <param name="valueName">Name of the value to be </param>
        /// <returns>returns the value of the key, null if not found</returns>
        public static object CheckRegValue(RegistryType rType, string location, string valueName)
        {
            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                // OpenSubKey opens read-only and returns null for a missing subkey. With ?., both
                // a missing subkey and a missing value return null rather than throw.
                using (RegistryKey key = GetRootRegistry(rType).OpenSubKey(location))
                {
                    return key?.GetValue(valueName);
                }
            } catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                throw;
            }
        }

        public static bool SetRegValue(RegistryType rType, string location, string valueAttribute, string val, RegistryValueKind rKind)
        {
            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                // Opened writable. A missing subkey makes key null, and the resulting
                // NullReferenceException becomes a false return rather than creating the key.
                using (RegistryKey key = GetRootRegistry(rType).OpenSubKey(location, true))
                {
                    // val is always passed as a string; if it can't be stored as rKind, SetValue
                    // throws and the method returns false.
                    key.SetValue(valueAttribute, val, rKind);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                return false;
            }
        }

        public static bool DeleteRegValue(RegistryType rType, string location, string valueAttribute)
        {
            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                using (RegistryKey key = GetRootRegistry(rType).OpenSubKey(location, true))
                {
                    // DeleteValue throws when the value doesn't exist, so deleting an absent value
                    // also returns false.
                    key.DeleteValue(valueAttribute);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                return false;
            }
        }
        public static void FlushOrApply()
        {
            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                UpdatePerUserSystemParameters();
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                throw;
            }
        }
    }
}
