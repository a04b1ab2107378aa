/*
 * Decides at startup whether the application runs as licensed, trial, expired or tampered, and
 * activates license keys. Check first tries a stored encrypted activation file and re-validates it
 * with the server, then honors the free-version opt-in flag, then asks the server for trial status
 * and falls back to a local count built from the earliest of three encrypted start timestamps kept
 * in the user registry and two hidden files. Keys are Base64 text of three pipe-separated fields
 * whose last field is an HMAC of the first two. All network calls are JSON POSTs, and most
 * failures are swallowed and turned into null or an error result. The static _clockTampered flag
 * is reset by Check and set only when a stored timestamp fails to decrypt or parse during the
 * local trial count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using App.Geometry;
using Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace QUANOVIO.License
{
    public static class LicenseManager
    {
        // ── KONFIGURACE ──────────────────────────────────────────
        private static bool _clockTampered = false;
        /// <summary>
        /// Used only by the offline fallback in CheckTrial; when the server answers, its daysLeft
        /// is used instead.
        /// </summary>
        private const int    kTrialDays    = 20;
        /// <summary>
        /// In minutes: 1440 is 24 hours, the longest time since the LV timestamp that CheckOffline
        /// still lets a licensed start through when the server cannot be reached.
        /// </summary>
        private const double kReactivateMin         = 1440.0; // 24 hodin tolerance bez spojení se serverem
        private const string kWorkerUrl    = "https://license-service.example";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding the values named below: IT holds the trial start,
        /// LR is written on every Check, LV after each successful activation or validation, and FV
        /// is "1" when the free version was chosen.
        /// </summary>
        private const string kRegistryKey  = @"SOFTWARE\QUANOVIO";
        private const string kRegIT        = "IT";
        private const string kRegLR        = "LR";
        private const string kRegLV        = "LV";
        private const string kRegFV        = "FV";

        private static readonly string kAppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO");
        private static string CacheFile1 => Path.Combine(kAppDataDir, "cache.dat");
        /// <summary>
        /// The same encrypted trial start is mirrored into the registry and into hidden files under
        /// both the roaming and the local folder, so GetEffectiveStartDate can take the earliest
        /// surviving copy.
        /// </summary>
        private static readonly string kAppDataDir2 = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANOVIO");
        private static string CacheFile2 => Path.Combine(kAppDataDir2, "uset.dat");
        /// <summary>
        /// Encrypted JSON of LicenseData, written by Activate and read by CheckOffline and
        /// ActivatedKey; it is kept hidden.
        /// </summary>
        private static string LicenseFile => Path.Combine(kAppDataDir, "license.dat");


        // ════════════════════════════════════════════════════════
        //  MAIN CHECK — volat při startu aplikace
        // ════════════════════════════════════════════════════════
        public static LicenseInfo Check()
        {
            // Reset on each call so a tamper result from an earlier call does not carry into this
            // one.
            _clockTampered = false;
            // Writes the current UTC time, encrypted, under LR on every start before any check
            // runs.
            SyncRegistryTimestamp(); // aktualizuj timestamp v registry
            var offline = CheckOffline();
            // Non-null means the activation file gave a decisive answer; null (no file, another
            // machine, bad signature or any exception) falls through to the free and trial logic.
            if (offline != null) return offline;

            if (IsFreeVersionOptIn())
            {
                // Registration runs fire-and-forget on a worker thread and its reply is ignored;
                // the caller gets Expired at once, so the free version runs under that status.
                try { Task.Run(() => RegisterFreeVersion()); } catch { }
                return new LicenseInfo { Status = LicenseStatus.Expired };
            }

            var result = CheckTrial();
            // The flag can only have been set inside CheckTrial's offline fallback, and when set
            // it overrides whatever trial result was computed.
            if (_clockTampered) return ReturnTampered();
            return result;
        }

        /// <summary>
        /// The HMAC key for key signatures is the concatenation of three string parts, shared by
        /// every ValidateKeyLocally call.
        /// </summary>
        private static string SigningSecret()
        {
            string part1 = "<SIGNING_SECRET_PART_1>";
            string part2 = "<SIGNING_SECRET_PART_2>";
            string part3 = "<SIGNING_SECRET_PART_3>";
            return part1 + part2 + part3;
        }

        // ════════════════════════════════════════════════════════
        //  ACTIVATE — volat z dialogu při aktivaci
        //  Vrací AktivaceResult pro zobrazení odpovídající hlášky
        // ════════════════════════════════════════════════════════
        public static ActivateResult Activate(string email, string rawKey)
        {
            // Only the masked e-mail and the key length are logged, never the key text.
            DiagnosticLog.WriteLog($"ACTIVATE email={DiagnosticLog.MaskEmail(email)} keyLen={rawKey?.Length.ToString() ?? "null"}");

            // Krok 1: dekóduj expiry + durationDays z klíče
            if (!ValidateKeyLocally(rawKey, out DateTime keyExpiry, out int keyDurationDays))
            {
                DiagnosticLog.WriteLog("ValidateKeyLocally FAILED");
                return ActivateResult.InvalidKey;
            }
            DiagnosticLog.WriteLog($"ValidateKeyLocally OK expiry={keyExpiry} durationDays={keyDurationDays}");


            // Krok 2: pokud jde o absolutní klíč (durationDays < 0), zkontroluj expiry klienta HNED
            if (keyDurationDays < 0 && DateTime.UtcNow > keyExpiry)
            {
                // An absolute key (durationDays -1) whose date has already passed is rejected
                // before any network call; a duration key has no date yet, so it is never rejected
                // here.
                DiagnosticLog.WriteLog($"Absolute key expired client-side: now={DateTime.UtcNow}");
                return ActivateResult.KeyExpired;
            }

            // Krok 3: ptej se serveru
            string machineId = MachineIdentity.GetStableId();
            // ServerError (no reply, unreadable reply, unknown reason or exception) is not a
            // rejection, so activation then proceeds offline. The stored expiry prefers the
            // server's date; without one, an absolute key keeps its own date and a duration key
            // counts from now, e.g. D30 gives UtcNow plus 30 days.
            var serverResult = ValidateWithServer(rawKey, machineId, email, out DateTime? serverExpiry);
            DiagnosticLog.WriteLog($"ValidateWithServer => {serverResult} serverExpiry={serverExpiry?.ToString("o") ?? "null"}");

            if (serverResult == ValidationResult.InvalidKey)    return ActivateResult.InvalidKey;
            if (serverResult == ValidationResult.KeyExpired)    return ActivateResult.KeyExpired;
            if (serverResult == ValidationResult.MachineMismatch) return ActivateResult.MachineMismatch;
            if (serverResult == ValidationResult.EmailMismatch)   return ActivateResult.EmailMismatch;

            // Krok 4: expiry pro uložení
            DateTime expiry = serverExpiry ?? (keyDurationDays < 0 ? keyExpiry : DateTime.UtcNow.AddDays(keyDurationDays));

            // Krok 5: ulož lokálně
            var data = new LicenseData
            {
                Key         = rawKey,
                Email       = email,
                MachineId   = machineId,
                ActivatedAt = DateTime.UtcNow,
                ExpiryDate  = expiry
            };

            try
            {
                string json = JsonConvert.SerializeObject(data);
                // Encrypted with the same AesCrypto that CheckOffline and ActivatedKey use to
                // decrypt.
                string encrypted = AesCrypto.EncryptText(json);
                Directory.CreateDirectory(kAppDataDir);
                // The Hidden attribute is cleared first because WriteAllText throws
                // UnauthorizedAccessException when overwriting a hidden file; it is set again
                // after the write.
                if (File.Exists(LicenseFile)) File.SetAttributes(LicenseFile, FileAttributes.Normal);
                File.WriteAllText(LicenseFile, encrypted);
                File.SetAttributes(LicenseFile, FileAttributes.Hidden);
                // Stores the time under LV, which starts the 24-hour window CheckOffline allows
                // when the server later cannot be reached.
                SaveFreshTimestamp();
                DiagnosticLog.WriteLog("Activate OK, license saved");
                return ActivateResult.Success;
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog($"Activate save file exception: {ex.GetType().Name}: {ex.Message}");
                // Any failure in serialization, encryption or file I/O maps to SaveFailed, even
                // though the server step has already run.
                return ActivateResult.SaveFailed;
            }
        }

        // Dekóduje platnost a trvání z klíče bez serveru
        // Formáty: "yyyyMMdd"=absolutní expiry | "D{n}"=n dní od aktivace
        public static bool ValidateKeyLocally(string rawKey, out DateTime expiry)
            => ValidateKeyLocally(rawKey, out expiry, out _);

        /// <summary>
        /// After Base64 decoding the key must split into exactly three '|' fields, and the third
        /// must equal the HMAC of "field0|field1". Field1 is either 'D' or 'd' followed by a day
        /// count, giving durationDays and leaving expiry at MinValue, or exactly eight yyyyMMdd
        /// digits, giving that date at midnight with durationDays -1.
        /// </summary>
        public static bool ValidateKeyLocally(string rawKey, out DateTime expiry, out int durationDays)
        {
            expiry       = DateTime.MinValue;
            durationDays = -1; // -1 = absolutní klíč
            try
            {
                // Trim drops whitespace around pasted keys; a null key or invalid Base64 throws
                // here and the catch returns false.
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(rawKey.Trim()));
                var parts = decoded.Split('|');
                if (parts.Length != 3) return false;

                string secret = AesCrypto.ComputeHmac(parts[0] + "|" + parts[1], SigningSecret());
                // SecureCompare examines every character whatever the first mismatch, so the time
                // taken does not show how many leading characters matched.
                if (!SecureCompare(parts[2], secret)) return false;

                // Dekóduj expiry: pokud je formát D{n}, vrací se přímo počet dní
                string expiryStr = parts[1];
                // A lone "D" has no count, skips this branch and then fails ParseExact, so false
                // is returned.
                if (expiryStr.Length > 1)
                {
                    char first = expiryStr[0];
                    if (first == 'D' || first == 'd')
                    {
                        // A negative count such as "D-5" also parses, giving a negative
                        // durationDays with expiry MinValue, which Activate treats as an absolute
                        // key and reports as KeyExpired.
                        if (int.TryParse(expiryStr.Substring(1), out int days))
                        {
                            durationDays = days;
                            return true; // expiry = default, server vypočítá datum od svého UTC času
                        }
                    }
                }

                // Absolutní datum — durationDays = -1 (už nastaveno výše)
                expiry = DateTime.ParseExact(expiryStr, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        // ════════════════════════════════════════════════════════
        //  VALIDATE WITH SERVER — vrací ValidationResult enum
        // ════════════════════════════════════════════════════════
        private enum ValidationResult { Valid, InvalidKey, KeyExpired, MachineMismatch, EmailMismatch, ServerError }

        private static ValidationResult ValidateWithServer(string rawKey, string machineId, string email, out DateTime? serverExpiry)
        {
            // Stays null unless the reply holds a parseable expiry; it is filled even when ok is
            // false.
            serverExpiry = null;
            try
            {
                // Besides key, machine id and e-mail, the request sends
                // MachineIdentity.GetHostKey() as trialId, the same value the trial and report-use
                // calls send.
                var body = JsonConvert.SerializeObject(new ValidateRequest
                {
                    Key       = rawKey,
                    MachineId = machineId,
                    Email     = email,
                    TrialId   = MachineIdentity.GetHostKey()
                });
                DiagnosticLog.WriteLog($"[LM] ValidateWithServer: key={DiagnosticLog.MaskKey(rawKey)} email={DiagnosticLog.MaskEmail(email)} machineIdLen={machineId?.Length.ToString() ?? "null"}");

                // PostJson returns null on any failure, including a timeout or an HTTP error
                // status, so every transport problem becomes ServerError.
                string json = PostJson(kWorkerUrl + "/validate", body);
                if (json == null)
                {
                    DiagnosticLog.WriteLog("validate: no response");
                    return ValidationResult.ServerError;
                }
                DiagnosticLog.WriteLog($"validate raw={json}");

                var response = JsonConvert.DeserializeObject<ServerResponse>(json);
                if (response == null)
                {
                    DiagnosticLog.WriteLog("validate: empty response");
                    return ValidationResult.ServerError;
                }
                DiagnosticLog.WriteLog($"validate ok={response.ok} reason={response.reason} expiry={response.expiry}");

                // AssumeUniversal reads text without a zone as UTC and AdjustToUniversal converts
                // any offset, so the result compares directly with UtcNow.
                if (!string.IsNullOrEmpty(response.expiry) &&
                    DateTime.TryParse(response.expiry, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedExpiry))
                    serverExpiry = parsedExpiry;

                if (response.ok) return ValidationResult.Valid;
                // Only these four reason strings map to specific rejections; any other reason,
                // including a missing one, is ServerError, which callers treat as temporary.
                switch (response.reason)
                {
                    case "invalid_key":      return ValidationResult.InvalidKey;
                    case "key_expired":      return ValidationResult.KeyExpired;
                    case "machine_mismatch": return ValidationResult.MachineMismatch;
                    case "email_mismatch":   return ValidationResult.EmailMismatch;
                    default:              return ValidationResult.ServerError;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog($"ValidateWithServer exception: {ex.GetType().Name}: {ex.Message}");
                return ValidationResult.ServerError;
            }
        }

        private static string PostJson(string url, string body)
        {
            try
            {
                // Each call builds its own client, passing 4000 to TimeoutWebClient; UploadString
                // throws on an error status, which the catch turns into null.
                using (var wc = new TimeoutWebClient(4000))
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Encoding = Encoding.UTF8;
                    return wc.UploadString(url, body);
                }
            }
            catch { return null; }
        }

        // ════════════════════════════════════════════════════════
        //  CHECK TRIAL / LICENCE
        // ════════════════════════════════════════════════════════
        private static LicenseInfo CheckTrial()
        {
            // ── (1) Server = pravda o trial ──────────────────────
            var trial = GetTrialFromServer();
            // A reachable server decides the trial outright; its start date, when present,
            // overwrites all three local copies, so a later offline fallback counts from the
            // server's start.
            if (trial != null)
            {
                if (trial.startDate2.HasValue)
                    SaveAllDates(trial.startDate2.Value);

                DiagnosticLog.WriteLog($"Trial OK serverDaysLeft={trial.daysLeft2}");
                // Zero or fewer days left is Expired; daysLeft 3 gives Trial with 3 days.
                if (trial.daysLeft2 <= 0)
                    return new LicenseInfo { Status = LicenseStatus.Expired };

                return new LicenseInfo { Status = LicenseStatus.Trial, TrialDaysLeft = trial.daysLeft2 };
            }

            // ── (2) Offline fallback — lokální výpočet ───────────
            DiagnosticLog.WriteLog("Trial server unavailable, offline fallback");
            DateTime effectiveStart = GetEffectiveStartDate();
            // The cast truncates: a start 21.5 days ago gives daysUsed 21 and localDaysLeft -1,
            // and 21 > 20 yields Expired; exactly 20 days used is still Trial with 0 days left.
            int daysUsed = (int)(DateTime.UtcNow - effectiveStart).TotalDays;
            int localDaysLeft = kTrialDays - daysUsed;

            if (daysUsed <= kTrialDays)
                return new LicenseInfo { Status = LicenseStatus.Trial, TrialDaysLeft = localDaysLeft };

            return new LicenseInfo { Status = LicenseStatus.Expired };
        }

        private static TrialInfo GetTrialFromServer()
        {
            try
            {
                // The earliest stored start goes out as installDate in round-trip "o" format, or
                // null when none exists; unreadable copies here do not set the tamper flag.
                DateTime? installDetected = GetInstallDetected();
                var trialReq = new TrialRequest
                {
                    TrialId     = MachineIdentity.GetHostKey(),
                    MachineName = MachineIdentity.GetMachineName(),
                    MachineKey  = MachineIdentity.GetMachineGuidHash(),
                    InstallDate = installDetected.HasValue
                        ? installDetected.Value.ToString("o")
                        : null
                };
                var body = JsonConvert.SerializeObject(trialReq);
                DiagnosticLog.WriteLog($"TrialRequest trialId_len={trialReq.TrialId?.Length.ToString() ?? "null"} machineName_len={trialReq.MachineName?.Length.ToString() ?? "null"}");

                string json = PostJson(kWorkerUrl + "/trial", body);
                if (json == null) { DiagnosticLog.WriteLog("trial: no response"); return null; }
                DiagnosticLog.WriteLog($"trial raw={json}");

                var response = JsonConvert.DeserializeObject<ServerResponse>(json);
                // A reply with ok false is handled like no reply, so CheckTrial falls back to the
                // local count.
                if (response == null || !response.ok)
                {
                    DiagnosticLog.WriteLog("trial: response not ok");
                    return null;
                }

                DateTime? startDate = null;
                if (!string.IsNullOrEmpty(response.startDate) &&
                    DateTime.TryParse(response.startDate, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out DateTime parsedStart))
                    startDate = parsedStart;

                // daysLeft is 0 when the reply omits it, which CheckTrial reads as expired.
                return new TrialInfo { startDate2 = startDate, daysLeft2 = response.daysLeft };
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLog($"GetTrialFromServer exception: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Posts the free-version marker to the same trial endpoint; the reply and any failure are
        /// ignored.
        /// </summary>
        private static void RegisterFreeVersion()
        {
            try
            {
                var req = new TrialRequest
                {
                    TrialId     = MachineIdentity.GetHostKey(),
                    MachineName = MachineIdentity.GetMachineName(),
                    FreeVersion = true
                };
                PostJson(kWorkerUrl + "/trial", JsonConvert.SerializeObject(req));
            }
            catch { }
        }

        /// <summary>
        /// Returns immediately and posts usage from a background task; the stored activation key is
        /// included, or null when none exists, and every error is discarded.
        /// </summary>
        public static void ReportAppUse(string app, string version)
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        var body = new Dictionary<string, string>
                        {
                            ["app"]       = app,
                            ["trialId"]   = MachineIdentity.GetHostKey(),
                            ["cpuId"]     = MachineIdentity.GetMachineGuidHash(),
                            ["pcName"]    = MachineIdentity.GetMachineName(),
                            ["licenseKey"]= ActivatedKey(),
                            ["version"]   = version
                        };
                        PostJson(kWorkerUrl + "/report-use", JsonConvert.SerializeObject(body));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns the trimmed key from the activation file, or null when the file is missing,
        /// cannot be decrypted or parsed, or holds a blank key; signature and expiry are not
        /// checked.
        /// </summary>
        public static string ActivatedKey()
        {
            try
            {
                if (!File.Exists(LicenseFile)) return null;
                string encrypted = File.ReadAllText(LicenseFile);
                string json = AesCrypto.DecryptText(encrypted);
                var data = JsonConvert.DeserializeObject<LicenseData>(json);
                if (data == null || string.IsNullOrWhiteSpace(data.Key)) return null;
                return data.Key.Trim();
            }
            catch { return null; }
        }

        private static LicenseInfo CheckOffline()
        {
            // Checks run in this order: machine match, local signature, cached expiry, then the
            // server, which is contacted only after every local check passes.
            if (!File.Exists(LicenseFile)) return null;
            try
            {
                string encrypted = File.ReadAllText(LicenseFile);
                string json      = AesCrypto.DecryptText(encrypted);
                var data         = JsonConvert.DeserializeObject<LicenseData>(json);
                if (data == null) { DiagnosticLog.WriteLog("Offline license data empty"); return null; }

                string machineId = MachineIdentity.GetStableId();
                // A file from another machine yields null without being deleted, so the free and
                // trial path runs instead.
                if (data.MachineId != machineId)
                {
                    DiagnosticLog.WriteLog($"Offline MACHINE MISMATCH saved={data.MachineId} current={machineId}");
                    return null;
                }

                DiagnosticLog.WriteLog("Offline machine OK");
                // A key whose signature fails also yields null and leaves the file in place.
                if (!ValidateKeyLocally(data.Key, out var _)) return null;

                var cachedExpiry = data.ExpiryDate;
                // A cached expiry already passed returns Expired without contacting the server.
                if (DateTime.UtcNow > cachedExpiry)
                    return new LicenseInfo { Status = LicenseStatus.Expired };

                var serverResult = ValidateWithServer(data.Key, data.MachineId, data.Email, out DateTime? serverExpiry);

                if (serverResult == ValidationResult.Valid)
                {
                    SaveFreshTimestamp();

                    // The file is rewritten only when server and cached expiry differ by more than
                    // a minute, so a server date 30 seconds later leaves it untouched; a failed
                    // rewrite is logged and the server date is still returned.
                    if (serverExpiry.HasValue && Math.Abs((serverExpiry.Value - cachedExpiry).TotalMinutes) > 1.0)
                    {
                        cachedExpiry = serverExpiry.Value;
                        data.ExpiryDate = cachedExpiry;
                        try
                        {
                            string updatedJson   = JsonConvert.SerializeObject(data);
                            string updatedEncrypt = AesCrypto.EncryptText(updatedJson);
                            if (File.Exists(LicenseFile)) File.SetAttributes(LicenseFile, FileAttributes.Normal);
                            File.WriteAllText(LicenseFile, updatedEncrypt);
                            File.SetAttributes(LicenseFile, FileAttributes.Hidden);
                            DiagnosticLog.WriteLog($"Offline expiry synced={cachedExpiry:o}");
                        }
                        catch (Exception ex) { DiagnosticLog.WriteLog("Offline expiry sync failed: " + ex.Message); }
                    }
                }
                else if (serverResult == ValidationResult.ServerError)
                {
                    // server nedostupný → start povolen jen do 24 h od posledního úspěšného ověření
                    StoredDate lastAttempt = GetDateFromRegistry(kRegLV);
                    // LV is refreshed only on success, so the window counts from the last success:
                    // 23 hours ago still starts, 25 hours ago returns Expired, and a missing or
                    // unreadable LV also returns Expired.
                    if (!lastAttempt.HasValue || (DateTime.UtcNow - lastAttempt.Value).TotalMinutes > kReactivateMin)
                        return new LicenseInfo { Status = LicenseStatus.Expired };
                    // jinak limit nedosažen — necháváme startovat, zkusíme to příště
                }
                else
                {
                    // Trvalý fail (neplatný klíč / prošlá expirace / jiný stroj nebo e-mail)
                    File.Delete(LicenseFile);
                    // The activation file was deleted just above, so the next Check goes straight
                    // to the free-version or trial path.
                    return new LicenseInfo { Status = LicenseStatus.Expired };
                }

                // Reached on Valid or on ServerError within the window; after a sync the expiry is
                // the server's date.
                return new LicenseInfo { Status = LicenseStatus.Licensed, ExpiryDate = cachedExpiry };
            }
            catch { return null; }
        }

        private static void SaveFreshTimestamp()
        {
            // LV and LR hold the same encrypted round-trip UTC text that GetDateFromRegistry
            // decrypts and parses.
            string dt = AesCrypto.EncryptText(DateTime.UtcNow.ToString("o"));
            WriteTimestampToRegistry(kRegLV, dt);
        }

        private static void SyncRegistryTimestamp()
        {
            string dt = AesCrypto.EncryptText(DateTime.UtcNow.ToString("o"));
            WriteTimestampToRegistry(kRegLR, dt);
        }

        private static DateTime? GetInstallDetected()
        {
            // Missing or unreadable copies are skipped: registry 10 days ago, first file 12 days
            // ago and no second file give 12 days ago.
            var reg  = GetDateFromRegistry(kRegIT);
            var file1= GetDateFromFile(CacheFile1);
            var file2= GetDateFromFile(CacheFile2);

            DateTime? earliest = null;
            if (reg.HasValue)   earliest = reg.Value;
            if (file1.HasValue && (earliest == null || file1.Value < earliest.Value)) earliest = file1.Value;
            if (file2.HasValue && (earliest == null || file2.Value < earliest.Value)) earliest = file2.Value;

            return earliest;
        }

        private static DateTime GetEffectiveStartDate()
        {
            // Unlike GetInstallDetected, this pass sets the tamper flag for any copy that exists
            // but cannot be decrypted or parsed.
            var reg    = GetDateFromRegistry(kRegIT, trueTamperUp: true);
            var file1  = GetDateFromFile(CacheFile1, trueTamperUp: true);
            var file2  = GetDateFromFile(CacheFile2, trueTamperUp: true);

            var found = new List<DateTime>();
            if (reg.HasValue)   found.Add(reg.Value);
            if (file1.HasValue) found.Add(file1.Value);
            if (file2.HasValue) found.Add(file2.Value);

            // With no copies at all the trial starts now and that time is written to all three
            // places.
            if (found.Count == 0)
            {
                var now = DateTime.UtcNow;
                SaveAllDates(now);
                return now;
            }

            DateTime earliest = found[0];
            foreach (var d in found) if (d < earliest) earliest = d;

            // Writing the earliest back restores deleted or later copies, so removing one store
            // does not restart the trial.
            SaveAllDates(earliest);
            return earliest;
        }

        private static void SaveAllDates(DateTime dt)
        {
            string enc = AesCrypto.EncryptText(dt.ToString("o"));
            WriteTimestampToRegistry(kRegIT, enc);
            WriteTimestampToFile(CacheFile1, enc);
            WriteTimestampToFile(CacheFile2, enc);
        }

        private static LicenseInfo ReturnTampered() => new LicenseInfo { Status = LicenseStatus.Tampered };

        private static bool SecureCompare(string a, string b)
        {
            // Unequal lengths return early; for equal lengths every character is OR-accumulated
            // before deciding.
            if (a.Length != b.Length) return false;
            int result = 0;
            for (int i = 0; i < a.Length; i++) result |= a[i] ^ b[i];
            return result == 0;
        }

        private static StoredDate GetDateFromRegistry(string name, bool trueTamperUp = false)
        {
            string val;
            try
            {
                // A missing subkey gives a null key and so a value with HasValue false.
                using (var key = Registry.CurrentUser.OpenSubKey(kRegistryKey))
                    val = key?.GetValue(name) as string;
            }
            catch { return default(StoredDate); }

            if (string.IsNullOrEmpty(val)) return default(StoredDate);
            try
            {
                string dt = AesCrypto.DecryptText(val);
                return new StoredDate(DateTime.Parse(dt));
            }
            catch
            {
                // Only callers passing trueTamperUp turn a decrypt or parse failure into the
                // tamper flag; a missing value never sets it.
                if (trueTamperUp) _clockTampered = true;
                return default(StoredDate);
            }
        }

        private static void WriteTimestampToRegistry(string name, string value)
        {
            try
            {
                // Opens the subkey writable or creates it; any registry error is swallowed and the
                // earlier value stays.
                using (var key = Registry.CurrentUser.OpenSubKey(kRegistryKey, true)
                                 ?? Registry.CurrentUser.CreateSubKey(kRegistryKey))
                    key.SetValue(name, value);
            }
            catch { }
        }

        public static bool IsFreeVersionOptIn()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(kRegistryKey))
                    return key?.GetValue(kRegFV) as string == "1";
            }
            catch { return false; }
        }

        public static void SetFreeVersionOptIn()
        {
            try
            {
                // After this, Check still tries an activation file first but skips the trial path
                // in favor of free-version registration.
                using (var key = Registry.CurrentUser.OpenSubKey(kRegistryKey, true)
                                 ?? Registry.CurrentUser.CreateSubKey(kRegistryKey))
                    key.SetValue(kRegFV, "1");
            }
            catch { }
        }

        private static StoredDate GetDateFromFile(string path, bool trueTamperUp = false)
        {
            string val;
            // A missing or unreadable file counts as no value and never sets the tamper flag.
            try { if (!File.Exists(path)) return default(StoredDate); val = File.ReadAllText(path); }
            catch { return default(StoredDate); }

            if (string.IsNullOrEmpty(val)) return default(StoredDate);
            try
            {
                string dt = AesCrypto.DecryptText(val);
                return new StoredDate(DateTime.Parse(dt));
            }
            catch
            {
                if (trueTamperUp) _clockTampered = true;
                return default(StoredDate);
            }
        }

        private static void WriteTimestampToFile(string path, string value)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Cleared first for the same reason as the license file: WriteAllText cannot
                // overwrite a hidden file.
                if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                File.WriteAllText(path, value);
                File.SetAttributes(path, FileAttributes.Hidden);
            }
            catch { }
        }

        // ── Datové struktury ─────────────────────────────────────
        private struct StoredDate
        {
            /// <summary>
            /// default(StoredDate) has HasValue false and stands for every missing or unreadable
            /// value.
            /// </summary>
            public bool HasValue { get; private set; }
            public DateTime Value { get; private set; }
            public StoredDate(DateTime value) { HasValue = true; Value = value; }
        }

        private class TrialInfo
        {
            /// <summary>
            /// Null when the trial reply had no parseable startDate, in which case CheckTrial
            /// leaves the local copies unchanged.
            /// </summary>
            public DateTime? startDate2;
            public int daysLeft2;
        }

        /// <summary>
        /// One shape serves both the validate and trial replies; each reader takes only the fields
        /// it needs.
        /// </summary>
        private class ServerResponse
        {
            [JsonProperty("ok")]         public bool   ok       { get; set; }
            [JsonProperty("reason")]     public string reason   { get; set; }
            [JsonProperty("expiry")]     public string expiry   { get; set; }
            [JsonProperty("userId")]     public string userId   { get; set; }
            [JsonProperty("startDate")]  public string startDate { get; set; }
            [JsonProperty("daysLeft")]   public int    daysLeft  { get; set; }
        }

        /// <summary>
        /// Unset fields are serialized with their defaults, null or false, because no null-handling
        /// setting is given.
        /// </summary>
        private class TrialRequest
        {
            [JsonProperty("trialId")]      public string TrialId     { get; set; }
            [JsonProperty("machineName")]  public string MachineName { get; set; }
            [JsonProperty("machineKey")]   public string MachineKey  { get; set; }
            [JsonProperty("freeVersion")]  public bool   FreeVersion { get; set; }
            [JsonProperty("installDate")]  public string InstallDate { get; set; }
        }
        private class ValidateRequest
        {
            [JsonProperty("key")]        public string Key        { get; set; }
            [JsonProperty("machineId")]  public string MachineId  { get; set; }
            [JsonProperty("email")]      public string Email      { get; set; }
            [JsonProperty("trialId")]    public string TrialId    { get; set; }
        }
    }
}
