/*
 * Derives short hex machine identifiers from a registry install ID, WMI hardware serials, or the
 * machine and user names. GetStableId tries the registry first, then WMI, then the name-based
 * fallback, and logs which source it used. GetHostKey and GetMachineGuidHash also start from the
 * registry value but combine or prefix it differently, so the three methods give different IDs for
 * the same machine. Every result is a SHA-256 digest cut to 8 bytes, which gives 16 uppercase hex
 * characters.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Diagnostics;

namespace App.Geometry
{

    internal static partial class MachineIdentity
    {
        public static string GetStableId()
        {
            try
            {
                var reg = ReadInstallId();
                if (!string.IsNullOrWhiteSpace(reg))
                {
                    // Trimming and lowercasing make this ID ignore case and surrounding whitespace
                    // in the stored value. No prefix is added, so it differs from
                    // GetMachineGuidHash for the same install ID.
                    var v = HashShort(reg.Trim().ToLowerInvariant());
                    DiagnosticLog.WriteLog("[HWID] Using registry installid: " + v);
                    return v;
                }
                else
                {
                    DiagnosticLog.WriteLog("[HWID] Registry installid empty or missing, fallback to WMI/MachineName.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog("[HWID] Registry read error: " + ex.GetType().Name + " - " + ex.Message);
            }

            try
            {
                var bios = QueryWmi("Win32_BIOS", "SerialNumber");
                var cpu = QueryWmi("Win32_Processor", "ProcessorId");
                var mb = QueryWmi("Win32_BaseBoard", "SerialNumber");

                // The separators stay even for empty parts. If all three values are empty strings
                // the result is "--", which the check below strips so it can detect that WMI gave
                // nothing.
                var raw = string.Join("-", bios, cpu, mb);

                DiagnosticLog.WriteLog(
                    $"[HWID] WMI values -> BIOS={bios}, CPU={cpu}, MB={mb}");

                if (string.IsNullOrWhiteSpace(raw.Replace("-", "")))
                {
                    DiagnosticLog.WriteLog("[HWID] WMI values all empty, fallback to MachineName+UserName.");
                    var fb = GetFallbackId();
                    DiagnosticLog.WriteLog("[HWID] Fallback HWID = " + fb);
                    return fb;
                }

                // The WMI values are hashed as they are, without trimming or lowercasing.
                var hashed = HashShort(raw);
                DiagnosticLog.WriteLog("[HWID] Using WMI HWID = " + hashed);
                return hashed;
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog("[HWID] WMI error: " + ex.GetType().Name + " - " + ex.Message);
                var fb = GetFallbackId();
                DiagnosticLog.WriteLog("[HWID] Fallback HWID = " + fb);
                return fb;
            }
        }

        public static string GetHostKey()
        {

            string reg = null;
            // Registry errors are swallowed here, and the machine name takes the install ID's
            // place.
            try { reg = ReadInstallId(); } catch { }

            if (string.IsNullOrWhiteSpace(reg))
                reg = Environment.MachineName;

            // With no install ID, reg equals the machine name, so a machine named PC01 hashes
            // "pc01-pc01".
            var v = HashShort((reg ?? "").Trim().ToLowerInvariant() + "-" + (Environment.MachineName ?? "").Trim().ToLowerInvariant());
            DiagnosticLog.WriteLog("[HWID_LIC] For listing = " + v);
            return v;
        }

        public static string GetMachineGuidHash()
        {
            string reg = null;
            try { reg = ReadInstallId(); } catch { }
            // An empty string, not null, means no install ID is bound. Unlike GetStableId, this
            // method has no hardware or name fallback.
            if (string.IsNullOrWhiteSpace(reg))
                return "";

            var v = HashShort("installid:" + reg.Trim().ToLowerInvariant());
            DiagnosticLog.WriteLog("[HWID_LIC] Bound = " + v);
            return v;
        }

        public static string GetMachineName()
        {
            try { return Environment.MachineName ?? ""; }
            catch { return ""; }
        }

        private static string ReadInstallId()
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same key instead
            // of the redirected one. The method returns null when the key or value is missing or
            // is not a string.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var sub = baseKey.OpenSubKey(@"Software\CassledBlocksLicense"))
            {
                return sub?.GetValue("InstallId") as string;
            }
        }

        private static string HashShort(string s)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                // Only 8 of the 32 digest bytes are kept. BitConverter writes "AB-CD-…", so
                // removing the dashes leaves 16 uppercase hex characters.
                return BitConverter.ToString(bytes, 0, 8).Replace("-", "");
            }
        }

        private static string GetFallbackId()
        {
            // Same truncation as HashShort, but the names are not trimmed or lowercased, so a
            // change in their case changes the ID.
            var raw = Environment.MachineName + "-" + Environment.UserName;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                return BitConverter.ToString(bytes, 0, 8).Replace("-", "");
            }
        }

    }
}
