using System;
using System.IO;
using System.Linq;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Shared;

public class SplitPlanTests
{
    private readonly string feature = "test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void A_file_counts_as_done_only_for_the_same_work_on_the_same_host()
    {
        string sig = ResumeLedger.Sig(new[] { "1=a", "2=b", "P=Mark" });
        Assert.Equal(sig, ResumeLedger.Sig(new[] { "P=Mark", "2=b", "1=a" }));
        Assert.NotEqual(sig, ResumeLedger.Sig(new[] { "1=a", "2=c", "P=Mark" }));
        Assert.NotEqual(sig, ResumeLedger.Sig(new[] { "1=a", "2=b" }));
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO", "Resume");
        try
        {
            ResumeLedger.Load(feature, @"c:\jobs\host.rvt").Mark(@"c:\jobs\link.rvt", sig);

            ResumeLedger led = ResumeLedger.Load(feature, @"c:\jobs\host.rvt");
            Assert.True(led.IsDone(@"C:\JOBS\LINK.RVT", sig));
            Assert.False(led.IsDone(@"c:\jobs\link.rvt", ResumeLedger.Sig(new[] { "1=a" })));
            Assert.False(led.IsDone(@"c:\jobs\other.rvt", sig));
            Assert.False(ResumeLedger.Load(feature, @"c:\jobs\host2.rvt").IsDone(@"c:\jobs\link.rvt", sig));
        }
        finally
        {
            foreach (string f in Directory.GetFiles(dir, feature + "*")) File.Delete(f);
        }
    }
}
