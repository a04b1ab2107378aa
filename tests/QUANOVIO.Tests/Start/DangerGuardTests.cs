using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DangerGuard;
using Xunit;

namespace QUANOVIO.Tests.Start;

/// <summary>DangerGuard (C4): its updater turns deleting or un-pinning a pinned level into an error that rolls the change back.</summary>
[Collection("Revit session")]
public class DangerGuardTests
{
    [Fact]
    public void Deleting_or_unpinning_a_pinned_level_is_rolled_back()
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
            Assert.True(level.Pinned);

            using (GuardService.Bypass())
                Assert.Equal(TransactionStatus.Committed, Change(doc, () => level.Pinned = false));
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
        return t.Commit();
    }
}
