/*
 * Drives LicenseManager's startup check and its activation against temporary app-data folders
 * while the licence service refuses. Each test starts and ends with both QUANOVIO folders deleted,
 * so a check sees a first start unless the test first writes encrypted trial-start records to
 * cache.dat (roaming) or uset.dat (local). The tests cover a new trial, expiry counted from the
 * older of the two records, a corrupt record, and a forged activation key.
 */
using System;
using System.IO;
using System.Text;
using App.Geometry;
using QUANOVIO.License;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>The licence check at startup, with the licence service refusing (see OfflineLicenceService).</summary>
public class LicenceTests : IDisposable
{
    private static string RoamingDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO");
    private static string LocalDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUANOVIO");

    /// <summary>
    /// Both the constructor and Dispose clean the folders, because xUnit builds a new instance for
    /// each test and a leftover record would change the next check.
    /// </summary>
    public LicenceTests() => Clean();
    public void Dispose() => Clean();

    private static void Clean()
    {
        foreach (var dir in new[] { RoamingDir, LocalDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static void WriteTrialStart(DateTime start)
    {
        Directory.CreateDirectory(RoamingDir);
        // The start is written as round-trip ISO text encrypted with AesCrypto, in the same form
        // the tests use for the local uset.dat record.
        File.WriteAllText(Path.Combine(RoamingDir, "cache.dat"), AesCrypto.EncryptText(start.ToString("o")));
    }

    [Fact]
    public void A_first_start_begins_a_twenty_day_trial_and_keeps_its_start()
    {
        var info = LicenseManager.Check();

        Assert.Equal(LicenseStatus.Trial, info.Status);
        Assert.Equal(20, info.TrialDaysLeft);
        Assert.True(File.Exists(Path.Combine(RoamingDir, "cache.dat")));
        Assert.True(File.Exists(Path.Combine(LocalDir, "uset.dat")));
    }

    [Fact]
    public void The_trial_counts_from_the_earliest_kept_start_and_ends_after_twenty_days()
    {
        // The roaming start is 21 days old and the local one is now, so an Expired result shows
        // that the older start wins.
        WriteTrialStart(DateTime.UtcNow.AddDays(-21));
        Directory.CreateDirectory(LocalDir);
        File.WriteAllText(Path.Combine(LocalDir, "uset.dat"), AesCrypto.EncryptText(DateTime.UtcNow.ToString("o")));

        Assert.Equal(LicenseStatus.Expired, LicenseManager.Check().Status);

        Clean();
        // Five days and one hour elapsed leave about 14.96 of the 20 days, which the check reports
        // as 15.
        WriteTrialStart(DateTime.UtcNow.AddDays(-5).AddHours(-1));
        var info = LicenseManager.Check();
        Assert.Equal(LicenseStatus.Trial, info.Status);
        Assert.Equal(15, info.TrialDaysLeft);
    }

    [Fact]
    public void An_unreadable_trial_record_is_reported_as_tampering()
    {
        WriteTrialStart(DateTime.UtcNow.AddDays(-1));
        Directory.CreateDirectory(LocalDir);
        File.WriteAllText(Path.Combine(LocalDir, "uset.dat"), "not a record");

        Assert.Equal(LicenseStatus.Tampered, LicenseManager.Check().Status);
    }

    [Fact]
    public void Activation_refuses_a_key_with_a_forged_signature_and_stores_nothing()
    {
        // The key is base64 of three bar-separated fields whose last field is not a valid
        // signature.
        string key = Convert.ToBase64String(Encoding.UTF8.GetBytes("user|D365|forged"));

        Assert.Equal(ActivateResult.InvalidKey, LicenseManager.Activate("user@example.com", key));
        Assert.False(File.Exists(Path.Combine(RoamingDir, "license.dat")));
        Assert.Null(LicenseManager.ActivatedKey());
    }
}
