/*
 * Tests RevitQueue, which runs delegates against a UIApplication, and ElementActions, which
 * selects elements through that session. Each test builds a UIApplication around a fresh Document
 * and then a queue. Invoke blocks the calling thread until the delegate has run, then returns its
 * result or throws its exception, and Post queues work without waiting. The tests run one at a
 * time because each one makes its own session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Shared;

/// <summary>Tests that make a UIApplication (the session ExternalEvent.Raise hands its handler) run one at a time.</summary>
[CollectionDefinition("Revit session", DisableParallelization = true)]
public class RevitSessionCollection { }

[Collection("Revit session")]
public class RevitQueueTests
{
    [Fact]
    public async Task Invoke_from_a_worker_thread_gives_back_what_ran_in_revit()
    {
        // The instance is not kept, but the assertion below shows that the queue's delegates
        // receive an application whose active document is this one.
        new UIApplication(new Document { Title = "Tower" });
        using var queue = new RevitQueue("test");
        // The timeout is 5000. Invoke is called on a pool thread to show that a call from off the
        // queue's thread still gets its value back.
        string title = await Task.Run(() => queue.Invoke(app => app.ActiveUIDocument.Document.Title, 5000));
        Assert.Equal("Tower", title);
    }

    [Fact]
    public async Task A_failing_request_reaches_its_caller_and_the_queue_goes_on()
    {
        new UIApplication(new Document());
        using var queue = new RevitQueue("test");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Task.Run(() => queue.Invoke<int>(app => throw new InvalidOperationException("boom"), 5000)));
        Assert.Equal("boom", ex.Message);

        bool ran = false;
        // A posted delegate that throws is dropped without stopping the queue.
        queue.Post(app => throw new Exception("dropped"));
        queue.Post(app => ran = true);
        // Once Invoke has returned, the earlier posts have run, so ran is true here.
        Assert.Equal(2, queue.Invoke(app => 2, 5000));
        Assert.True(ran);
    }

    [Fact]
    public void A_disposed_queue_runs_nothing()
    {
        new UIApplication(new Document());
        var queue = new RevitQueue("test");
        queue.Dispose();
        bool ran = false;
        // After Dispose, Post quietly does nothing, while Invoke throws ObjectDisposedException
        // even with a short timeout.
        queue.Post(app => ran = true);
        Assert.False(ran);
        Assert.Throws<ObjectDisposedException>(() => queue.Invoke(app => 1, 100));
    }

    [Fact]
    public void Element_actions_act_on_the_ids_that_still_name_an_element()
    {
        var doc = new Document();
        var ui = new UIApplication(doc);
        ElementId a = ViewSheet.Create(doc, ElementId.InvalidElementId).Id;
        ElementId b = ViewSheet.Create(doc, ElementId.InvalidElementId).Id;
        // The test takes this value to name no element in the document.
        long gone = b.Value + 100;
        using var queue = new RevitQueue("test");

        // The duplicate of a and the missing id are not counted, so Show returns 1 and selects
        // only a.
        int shown = queue.Invoke(app => ElementActions.Show(app, new[] { a.Value, a.Value, gone }.ToList()), 5000);
        Assert.Equal(1, shown);
        Assert.Equal(new[] { a }, ui.ActiveUIDocument.Selection.GetElementIds());
        Assert.Equal(2, ElementActions.Select(ui, new[] { a.Value, b.Value }));
        // When no id matches, Select returns 0 and clears the current selection, as the next
        // assertion shows.
        Assert.Equal(0, ElementActions.Select(ui, new[] { gone }));
        Assert.Empty(ui.ActiveUIDocument.Selection.GetElementIds());
    }
}
