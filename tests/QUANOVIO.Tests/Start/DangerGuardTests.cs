/*
 * Installs the guard on a fresh in-memory document and drives it through small transactions,
 * checking each commit status and whether the element survives. A pinned level's delete and un-pin
 * both roll back, and a Bypass scope lets the un-pin commit. Two grids created in the same session
 * show that only the pinned one is protected. The Change helper gives each edit its own
 * transaction, so each outcome is reported on its own. The finally block undoes Install and the
 * static UIApp, so later tests in the shared Revit session start clean.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DangerGuard;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>DangerGuard: its updater turns deleting or un-pinning a pinned level or grid into an error that rolls the change back.</summary>
[Collection("Revit session")]
public class DangerGuardTests
{
    [Fact]
    public void Deleting_or_unpinning_a_pinned_level_is_rolled_back_and_an_unpinned_new_grid_can_be_deleted()
    {
        var app = new Application();
        var doc = new Document(app);
        QUANOVIO.App.UIApp = new UIApplication(doc);
        GuardService.Install(new UIControlledApplication(app));
        try
        {
            Level level = Level.Create(doc, 0);
            Assert.Equal(TransactionStatus.Committed, Change(doc, () => level.Pinned = true));

            Assert.Equal(TransactionStatus.RolledBack, Change(doc, () => doc.Delete(level.Id)));
            Assert.NotNull(doc.GetElement(level.Id));
            Assert.Equal(TransactionStatus.RolledBack, Change(doc, () => level.Pinned = false));
            // The rolled-back un-pin leaves Pinned true, so the value read afterwards is the one
            // from before that transaction.
            Assert.True(level.Pinned);

            // Bypass returns a disposable scope; inside it the same un-pin commits, and the scope
            // ends before the grids are tested.
            using (GuardService.Bypass())
                Assert.Equal(TransactionStatus.Committed, Change(doc, () => level.Pinned = false));

            // Grids added in this session get a recorded state too; only the pinned one is kept.
            Grid loose = null, pinned = null;
            Change(doc, () =>
            {
                loose = Grid.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
                pinned = Grid.Create(doc, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)));
            });
            Assert.Equal(TransactionStatus.Committed, Change(doc, () => pinned.Pinned = true));
            Assert.Equal(TransactionStatus.Committed, Change(doc, () => doc.Delete(loose.Id)));
            Assert.Null(doc.GetElement(loose.Id));
            Assert.Equal(TransactionStatus.RolledBack, Change(doc, () => doc.Delete(pinned.Id)));
            Assert.NotNull(doc.GetElement(pinned.Id));
        }
        finally
        {
            GuardService.Uninstall();
            QUANOVIO.App.UIApp = null;
        }
    }

    private static TransactionStatus Change(Document doc, System.Action change)
    {
        using var t = new Transaction(doc, "change");
        t.Start();
        change();
        // The commit status is returned instead of asserted, so callers can expect either
        // Committed or RolledBack.
        return t.Commit();
    }
}
