using System;
using System.IO;
using QUANOVIO.License;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>The remote policy as it stands in its last-known-good copy, with the service refusing.</summary>
public class RemotePolicyTests
{
    [Fact]
    public void A_kept_policy_disables_its_listed_features_whatever_their_case_and_shows_its_notice_once()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO.License");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "RemotePolicy"),
            "{\"Ok\":true,\"notice\":\"Maintenance tonight\",\"noticeId\":\"n1\",\"disable\":[\"AutoPeel\"]}");
        // The policy is read once per process; another test may have read it before this copy was kept.
        typeof(RemotePolicy).GetField("Cur", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);

        Assert.True(RemotePolicy.IsDisabled("autopeel"));
        Assert.False(RemotePolicy.IsDisabled("IdPlus"));
        Assert.Equal("Maintenance tonight", RemotePolicy.PendingNotice());
        Assert.Null(RemotePolicy.PendingNotice());
    }
}
