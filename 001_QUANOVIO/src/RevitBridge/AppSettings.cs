/*
 * Reads and writes per-user AI Connect settings in the current user's registry, and prepares the
 * files that let external AI tools reach the Revit server. Flags, port, token, model, Way and the
 * encrypted API key all go through four registry helpers. These helpers fall back to defaults when
 * a value is missing, mistyped or unreadable. Url joins Port and Token, and the launch commands,
 * UrlJson and MCP entries are built from it. WriteMcpConfigs writes the bridge script to
 * BridgePath, then merges an entry pointing at it and at Url into each file FindConfigFiles
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Geometry;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QUANOVIO.Shared;

namespace RevitBridge
{
    /// <summary>
    /// Bridge settings (per-user, HKCU) shared between the Revit side and the stdio bridge.
    /// </summary>
    internal static class AppSettings
    {
        private const string RegistryPath = "Software\\QUANOVIO\\AiConnect";

        public const string RevitHostId = "quanovio-revit";
        public const int DefaultPort = 48884;
        public const string ApiKeyValueName = "apikey";
        /// <summary>
        /// PowerShell loop that reads stdin lines, trims byte-order-mark characters and whitespace,
        /// and skips blank lines. It POSTs each line to -Url with a 180-second timeout and prints
        /// any non-empty reply on one line. If the POST throws, it takes the request id from the
        /// line with a regex and answers with a JSON-RPC -32000 error; a line without an id gets no
        /// reply.
        /// </summary>
        private const string BridgeScript = "param([string]$Url)\r\n$ErrorActionPreference = 'Stop'\r\n$utf8 = New-Object System.Text.UTF8Encoding($false)\r\n[Console]::InputEncoding = $utf8\r\n[Console]::OutputEncoding = $utf8\r\nAdd-Type -AssemblyName System.Net.Http\r\n$client = New-Object System.Net.Http.HttpClient\r\n$client.Timeout = [TimeSpan]::FromSeconds(180)\r\n$stdin = [Console]::In\r\nwhile ($true) {\r\n  $line = $stdin.ReadLine()\r\n  if ($line -eq $null) { break }\r\n  $line = $line.Trim([char]0xFEFF).Trim()\r\n  if ($line.Length -eq 0) { continue }\r\n  try {\r\n    $content = New-Object System.Net.Http.StringContent($line, $utf8, 'application/json')\r\n    $resp = $client.PostAsync($Url, $content).GetAwaiter().GetResult()\r\n    $body = $resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()\r\n    if ($body.Trim().Length -gt 0) {\r\n      [Console]::Out.WriteLine($body.Replace(\"`r\", '').Replace(\"`n\", ''))\r\n      [Console]::Out.Flush()\r\n    }\r\n  } catch {\r\n    $m = [regex]::Match($line, '\"id\"\\s*:\\s*(\"[^\"]*\"|-?\\d+)')\r\n    if ($m.Success) {\r\n      [Console]::Out.WriteLine('{\"jsonrpc\":\"2.0\",\"id\":' + $m.Groups[1].Value + ',\"error\":{\"code\":-32000,\"message\":\"QUANOVIO: Revit is not running, or AI Connect is turned off in Revit.\"}}')\r\n      [Console]::Out.Flush()\r\n    }\r\n  }\r\n}\r\n";

        /// <summary>
        /// Each flag is true only when the stored DWORD is exactly 1; other numbers read as false,
        /// and a missing or non-integer value uses the default given to GetInt.
        /// </summary>
        public static bool AutoStart
        {
            get { return GetInt(Resources.Strings.Kp(), 0) == 1; }
            set { SetInt(Resources.Strings.Kp(), value ? 1 : 0); }
        }

        public static bool AllowEdit
        {
            get { return GetInt(Resources.Strings.KQ(), 0) == 1; }
            set { SetInt(Resources.Strings.KQ(), value ? 1 : 0); }
        }

        /// <summary>
        /// Unlike most flags here, this one defaults to on.
        /// </summary>
        public static bool EditParams
        {
            get { return GetInt(Resources.Strings.Kq(), 1) == 1; }
            set { SetInt(Resources.Strings.Kq(), value ? 1 : 0); }
        }

        public static bool EditTransform
        {
            get { return GetInt(Resources.Strings.KR(), 0) == 1; }
            set { SetInt(Resources.Strings.KR(), value ? 1 : 0); }
        }

        public static bool EditDelete
        {
            get { return GetInt(Resources.Strings.Kr(), 0) == 1; }
            set { SetInt(Resources.Strings.Kr(), value ? 1 : 0); }
        }

        public static bool EditCreate
        {
            get { return GetInt(Resources.Strings.KS(), 0) == 1; }
            set { SetInt(Resources.Strings.KS(), value ? 1 : 0); }
        }

        public static bool EditConfirm
        {
            // ON by default.
            get { return GetInt(Resources.Strings.Ks(), 1) == 1; }
            set { SetInt(Resources.Strings.Ks(), value ? 1 : 0); }
        }

        public static int Port
        {
            get
            {
                int p = GetInt(Resources.Strings.KT(), DefaultPort);
                // Only 1025 to 65534 is accepted, so a stored 80 or 65535, or no value, yields
                // 48884.
                return (p > 1024 && p < 65535) ? p : DefaultPort;
            }
        }

        /// <summary>
        /// Shared secret between the Revit server and the stdio bridge, kept in the registry and
        /// created on first use.
        /// </summary>
        public static string Token
        {
            get
            {
                string t = GetStr(Resources.Strings.Kt());
                // GenerateToken stores what it makes, so later reads return the same token once
                // that write has succeeded.
                return string.IsNullOrEmpty(t) ? GenerateToken() : t;
            }
        }

        public static string GenerateToken()
        {
            // Twelve random bytes from the platform cryptographic generator, each formatted with
            // KU() and appended in order.
            byte[] bytes = new byte[12];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes) sb.Append(b.ToString(Resources.Strings.KU()));
            string t = sb.ToString();
            // Registry errors are swallowed, so the caller still gets the token even when it was
            // not saved.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Resources.Strings.Ku())) k?.SetValue(Resources.Strings.Kt(), t); } catch { }
            return t;
        }

        public static string Url {
            // Port and Token are read again on every access, so the URL follows changes to either.
            get { return Resources.Strings.KV() + Port + Resources.Strings.Kv() + Token; }
        }

        // ---- API key -----------------------------------------------------------------------------
        // The key cannot ship inside the plugin - it is entered once per user and kept encrypted
        // in the registry.

        public static string ApiKey {
            get {
                string enc = GetStr(Resources.Strings.KW());
                // A missing value, or a decryption that throws or returns null, all read as no key
                // instead of raising an error.
                if (string.IsNullOrEmpty(enc)) return Resources.Strings.p();
                try { return AesCrypto.DecryptText(enc) ?? Resources.Strings.p(); }
                catch { return Resources.Strings.p(); }
            }
            set {
                // Null counts as the fallback string and whitespace is trimmed. An empty result is
                // stored unencrypted as the fallback, and any encryption error leaves the old
                // value.
                string trimmed = (value ?? Resources.Strings.p()).Trim();
                try { SetStr(Resources.Strings.KW(), trimmed.Length == 0 ? Resources.Strings.p() : AesCrypto.EncryptText(trimmed)); }
                catch { }
            }
        }

        public static bool HasApiKey { get { return ApiKey.Length > 0; } }

        /// <summary>The key masked for display: the first 10 and the last 4 characters in clear, the middle hidden.</summary>
        public static string MaskedApiKey {
            get {
                string key = ApiKey;
                if (key.Length == 0) return Resources.Strings.p();
                // Keys of 14 characters or fewer are fully hidden, since 10 plus 4 would show them
                // all. Longer keys always get exactly 8 bullets, so a 40-character key displays as
                // 22 characters.
                if (key.Length <= 14) return new string('•', key.Length);
                return key.Substring(0, 10) + new string('•', 8) + key.Substring(key.Length - 4);
            }
        }

        public static string ApiKeyPage { get { return Resources.Strings.Kw(); } }

        /// <summary>
        /// "Verbose" answers - the AI may write longer answers (more tokens, so more cost).
        /// OFF keeps answers short.
        /// </summary>
        public static bool Verbose
        {
            get { return GetInt(Resources.Strings.KX(), 0) == 1; }
            set { SetInt(Resources.Strings.KX(), value ? 1 : 0); }
        }

        /// <summary>Output-token ceiling handed to the model on every turn (longer answers = more tokens).</summary>
        public static int MaxAnswerTokens { get { return Verbose ? 8192 : 4096; } }

        /// <summary>The answer-length rule for the active mode.</summary>
        public static string LengthRule { get { return Verbose ? Resources.Strings.KY() : Resources.Strings.Kx(); } }

        public static string Via {
            get {
                // A stored choice wins; otherwise the first installed provider's Id is returned
                // without being stored, with KZ() as the last resort.
                string v = GetStr(Resources.Strings.Ky());
                if (!string.IsNullOrEmpty(v)) return v;
                foreach (CliProvider h in CliProvider.InstalledOnes) return h.Id; // first one actually installed
                return Resources.Strings.KZ();
            }
            // Storing any value, even the one Via had detected, makes ViaUnset false from then on.
            set { SetStr(Resources.Strings.Ky(), value); }
        }

        // True until a Way has been stored explicitly.
        public static bool ViaUnset { get { return string.IsNullOrEmpty(GetStr(Resources.Strings.Ky())); } }

        public static string Model {
            get {
                string v = GetStr(Resources.Strings.Kz());
                return string.IsNullOrEmpty(v) ? Resources.Strings.kA() : v;
            }
            set { SetStr(Resources.Strings.Kz(), value); }
        }

        // ---- Agent launch commands (for the "copy & paste" fallback) ---------------------------

        public static string GallebexCodeCommand {
            get {
                // Every launch command ends with Url and so carries the current port and token;
                // CodexCommand reaches Url through BridgeCommand.
                return Resources.Strings.ka() + Resources.Strings.kB() + Resources.Strings.kb() + Resources.Strings.kB() + Resources.Strings.gI() + Url;
            }
        }

        public static string BridgeCommand {
            get { return Resources.Strings.kC() + BridgePath + Resources.Strings.kc() + Url; }
        }

        public static string GeminiCommand {
            get {
                return Resources.Strings.kD() + Resources.Strings.kB() + Resources.Strings.kd() + Resources.Strings.kB() + Resources.Strings.gI() + Url;
            }
        }

        public static string CodexCommand {
            get {
                return Resources.Strings.kE() + Resources.Strings.kB() + Resources.Strings.ke() + Resources.Strings.kB() + Resources.Strings.kF() + BridgeCommand;
            }
        }

        /// <summary>JSON snippet holding the server URL.</summary>
        public static string UrlJson {
            get {
                // Url sits three objects deep under kf() and kB(), the same keys WriteMcpConfigs
                // uses for the server section and the QUANOVIO entry.
                JObject j = new JObject {
                    [Resources.Strings.kf()] = new JObject {
                        [Resources.Strings.kB()] = new JObject {
                            [Resources.Strings.kG()] = Url
                        }
                    }
                };
                return j.ToString(Formatting.Indented);
            }
        }

        public static string BridgePath {
            get {
                // Roaming application-data folder, subfolder cg(), file name kg().
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.kg());
            }
        }

        // ---- One-click setup: make every supported Way know about QUANOVIO ---------------------

        public static void WriteBridgeScript() {
            // File.WriteAllText does not create folders, so the folder comes first; the script is
            // overwritten each time as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(BridgePath));
            File.WriteAllText(BridgePath, Resources.Strings.kH(), new UTF8Encoding(false));
        }

        # region configurators

        public static List<string> FindConfigFiles()
        {
            List<string> found = new List<string>();

            string gallebex = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.kh());
            // The Gallebex config is listed only when its folder already exists.
            if (Directory.Exists(gallebex)) found.Add(Path.Combine(gallebex, Resources.Strings.kI()));

            // An I/O or permission error while scanning ends the scan silently and keeps the paths
            // already found.
            try {
                // Subfolders matching kJ() are probed for a kh() folder nested under kj() and
                // kK(), and a path is added only where that folder exists.
                string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Strings.ki());
                if (Directory.Exists(packages)) {
                    foreach (string pkg in Directory.GetDirectories(packages, Resources.Strings.kJ())) {
                        string cfg = Path.Combine(pkg, Resources.Strings.kj(), Resources.Strings.kK(), Resources.Strings.kh());
                        if (Directory.Exists(cfg)) found.Add(Path.Combine(cfg, Resources.Strings.kI()));
                    }
                }
            } catch { }

            // With no match, the roaming path is returned even though its folder is absent;
            // WriteMcpConfigs creates it.
            if (found.Count == 0) found.Add(Path.Combine(gallebex, Resources.Strings.kI())); // always offer a target
            return found;
        }

        /// <summary>Adds/replaces the QUANOVIO entry in every known supported-harness config, keeping all other servers.</summary>
        public static List<string> WriteMcpConfigs() {
            // The script is written first so each config points at a file that already exists.
            WriteBridgeScript();
            List<string> done = new List<string>();
            foreach (string path in FindConfigFiles()) {
                JObject root;
                if (File.Exists(path)) {
                    string txt = File.ReadAllText(path, Encoding.UTF8);
                    // A whitespace-only file starts as an empty object. Invalid JSON makes Parse
                    // throw, which leaves that file untouched with no new backup, ends the loop
                    // and skips the remaining paths.
                    root = string.IsNullOrWhiteSpace(txt) ? new JObject() : JObject.Parse(txt);
                    // The backup is overwritten on every run, so it holds the state before the
                    // latest write.
                    File.Copy(path, path + Resources.Strings.kk(), true); // keep one backup before touching it
                } else {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    root = new JObject();
                }

                JObject servers = root[Resources.Strings.kf()] as JObject;
                // A missing server section, or one that is not a JSON object, is replaced by an
                // empty object.
                if (servers == null) root[Resources.Strings.kf()] = servers = new JObject();
                // Only the kB() entry is replaced whole, and other servers stay as they were; its
                // arguments embed BridgePath and Url, token included.
                servers[Resources.Strings.kB()] = new JObject {
                    [Resources.Strings.kL()] = Resources.Strings.kl(),
                    [Resources.Strings.kM()] = new JArray { Resources.Strings.km(), Resources.Strings.kN(), Resources.Strings.kn(), Resources.Strings.kO(), BridgePath, Resources.Strings.ko(), Url }
                };

                QUANOVIO.Shared.SafeFile.WriteAllText(path, root.ToString(Formatting.Indented), new UTF8Encoding(false));
                done.Add(path);
            }
            return done;
        }

        # endregion

        # region registry helpers

        private static int GetInt(string name, int dflt) {
            // Only a value stored as DWORD matches int. A missing key or value, a string or QWORD
            // value, or any exception gives dflt.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Resources.Strings.Ku())) return k?.GetValue(name) is int v ? v : dflt; }
            catch { return dflt; }
        }
        private static string GetStr(string name) {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Resources.Strings.Ku())) return k?.GetValue(name) as string; }
            catch { return null; }
        }
        private static void SetInt(string name, int v) {
            // CreateSubKey creates the key when it is absent, so writes work on first run;
            // failures are swallowed and the old value stays.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Resources.Strings.Ku())) k?.SetValue(name, v); }
            catch { }
        }
        private static void SetStr(string name, string v) {
            // Null is written as the fallback string because a registry value cannot be null.
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Resources.Strings.Ku())) k?.SetValue(name, v ?? Resources.Strings.p()); }
            catch { }
        }

        # endregion
    }
}
