/*
 * Tests SplitPlan and SplitRun, which keep track of a batch of files across rounds, and
 * ResumeLedger, which records per host which files are done for a given piece of work. Plans and
 * ledgers are saved to disk under a feature name, so each instance uses its own random feature
 * name and deletes what it wrote in finally blocks. AfterBatch decides whether a plan is saved for
 * later or finished and removed.
 */
using System;
using System.IO;
using System.Linq;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Shared;

public class SplitPlanTests
{
    /// <summary>
    /// A fresh Guid gives each test instance a feature name that no other run's files share.
    /// </summary>
    private readonly string feature = "test-" + Guid.NewGuid().ToString("N");

    private SplitPlan NewPlan(params string[] paths)
    {
        var plan = new SplitPlan { Feature = feature, Title = "Batch", HostKey = @"c:\jobs\host.rvt" };
        foreach (string p in paths) plan.Items.Add(new SplitItem { Path = p, Name = Path.GetFileName(p) });
        return plan;
    }

    [Fact]
    public void An_interrupted_round_keeps_its_plan_for_later_and_a_finished_one_removes_it()
    {
        Assert.Equal(SplitNext.Finished, SplitRun.AfterBatch(null));
        SplitPlan plan = NewPlan(@"c:\jobs\a.rvt", @"c:\jobs\b.rvt");
        try
        {
            // Passing true marks the round as interrupted: the result is Later and the plan is
            // written to its FilePath.
            Assert.Equal(SplitNext.Later, SplitRun.AfterBatch(plan, true));
            Assert.True(File.Exists(plan.FilePath));

            // Paths are matched without regard to case, and the unknown path changes nothing, so
            // one of the two items remains.
            plan.MarkDone(@"C:\JOBS\A.RVT");
            plan.MarkDone(@"c:\jobs\unknown.rvt");
            Assert.Equal(1, plan.Remaining);
            plan.MarkDone(@"c:\jobs\b.rvt");
            Assert.Equal(SplitNext.Finished, SplitRun.AfterBatch(plan));
            Assert.False(File.Exists(plan.FilePath));
        }
        finally { plan.Delete(); }
    }

    [Fact]
    public void The_next_round_is_what_is_not_done_and_with_nothing_left_to_pick_the_plan_ends()
    {
        SplitPlan plan = NewPlan(@"c:\jobs\a.rvt", @"c:\jobs\b.rvt", @"c:\jobs\c.rvt");
        try
        {
            plan.MarkDone(@"c:\jobs\b.rvt");
            // The set has no fixed order, so it is sorted before the comparison.
            Assert.Equal(new[] { @"c:\jobs\a.rvt", @"c:\jobs\c.rvt" }, SplitRun.RemainingSet(plan).OrderBy(p => p));
            Assert.Equal(0, plan.Unpicked);
            // Two items are still not done, but none is left to pick, so the plan ends and its
            // file is removed.
            Assert.Equal(SplitNext.Finished, SplitRun.AfterBatch(plan));
            Assert.False(File.Exists(plan.FilePath));
        }
        finally { plan.Delete(); }
    }

    [Fact]
    public void A_file_counts_as_done_only_for_the_same_work_on_the_same_host()
    {
        string sig = ResumeLedger.Sig(new[] { "1=a", "2=b", "P=Mark" });
        // The signature does not depend on the order of its entries, but it changes when any entry
        // changes or one is missing.
        Assert.Equal(sig, ResumeLedger.Sig(new[] { "P=Mark", "2=b", "1=a" }));
        Assert.NotEqual(sig, ResumeLedger.Sig(new[] { "1=a", "2=c", "P=Mark" }));
        Assert.NotEqual(sig, ResumeLedger.Sig(new[] { "1=a", "2=b" }));
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUANOVIO", "Resume");
        try
        {
            // Marking saves the entry, since a separate Load below sees it.
            ResumeLedger.Load(feature, @"c:\jobs\host.rvt").Mark(@"c:\jobs\link.rvt", sig);

            ResumeLedger led = ResumeLedger.Load(feature, @"c:\jobs\host.rvt");
            // The link path matches without regard to case, but only with the same signature and
            // only for the host the ledger was loaded for.
            Assert.True(led.IsDone(@"C:\JOBS\LINK.RVT", sig));
            Assert.False(led.IsDone(@"c:\jobs\link.rvt", ResumeLedger.Sig(new[] { "1=a" })));
            Assert.False(led.IsDone(@"c:\jobs\other.rvt", sig));
            Assert.False(ResumeLedger.Load(feature, @"c:\jobs\host2.rvt").IsDone(@"c:\jobs\link.rvt", sig));
        }
        finally
        {
            // Ledger files are named beginning with the feature, so this deletes only what the
            // test wrote.
            foreach (string f in Directory.GetFiles(dir, feature + "*")) File.Delete(f);
        }
    }
}
