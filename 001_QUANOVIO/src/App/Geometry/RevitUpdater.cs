/*
 * Registers a Revit dynamic updater that reacts to geometry changes and additions of family
 * instances. SetAddInId must run first, because Register needs the add-in id to build the single
 * instance and add both triggers. Unregister removes that instance and clears it, so Register can
 * run again later. Execute does nothing while suspended or during a quiet export. When drift
 * tracking is off, it clears tags from newly added elements that already carry them. When
 * trackDrift is on, it instead collects drift for modified tagged family instances and writes the
 * drift logs.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace App.Geometry
{
    internal class RevitUpdater : IUpdater
    {
        /// <summary>
        /// Checked first in Execute; while set, each trigger is only logged and skipped. It is
        /// volatile so a write from another thread is seen by the next Execute.
        /// </summary>
        internal static volatile bool suspended;

        /// <summary>
        /// False: added tagged copies are stripped and Execute stops there. True: added elements
        /// keep their tags and modified tagged instances are checked for drift.
        /// </summary>
        internal static bool trackDrift;

        private static AddInId addInId;

        private static RevitUpdater instance;

        private readonly UpdaterId updaterId;

        /// <summary>
        /// The updater id pairs the add-in id with a fixed GUID read from resources, and
        /// GetUpdaterId returns this same value to every trigger call.
        /// </summary>
        private RevitUpdater(AddInId id)
        {
            updaterId = new UpdaterId(
                id,
                new Guid(
                    Resources.Strings.Ckp()
                )
            );
        }

        internal static void SetAddInId(AddInId id)
        {
            addInId = id;
        }

        internal static void Register()
        {
            // Registering twice is a no-op, and so is a call before SetAddInId has supplied the
            // id.
            if (instance is not null || addInId is null)
            {
                return;
            }

            try
            {
                var updater = new RevitUpdater(addInId);
                // The second argument marks the updater optional, so a document saved with it can
                // open without this add-in loaded.
                UpdaterRegistry.RegisterUpdater(updater, true);
                ElementClassFilter filter = new(typeof(FamilyInstance));
                // Both triggers share one filter, so only FamilyInstance elements fire the
                // updater, on geometry change or on addition.
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());
                // Stored only after every registry call succeeded, so a failed attempt leaves
                // instance null and the next Register tries again.
                instance = updater;
                global::CheckBoxSelection.FileLog.Write(Resources.Strings.CkQ());
            }
            catch (Exception exception)
            {
                global::CheckBoxSelection.FileLog.Write(Resources.Strings.Ckq() + exception.Message);
            }
        }

        internal static void Unregister()
        {
            try
            {
                if (instance is not null)
                {
                    UpdaterRegistry.UnregisterUpdater(instance.GetUpdaterId());
                }
            }
            catch
            {
            }

            // Cleared even when unregistering throws, so a later Register always builds a fresh
            // updater.
            instance = null;
        }

        public void Execute(UpdaterData data)
        {
            if (suspended)
            {
                global::CheckBoxSelection.FileLog.Write(Resources.Strings.CkR());
                return;
            }

            if (QUANOVIO.Shared.ExportQuiet.Active)
            {
                return;
            }

            try
            {
                Document document = data.GetDocument();
                global::CheckBoxSelection.FileLog.Write(Resources.Strings.Ckr() + data.GetModifiedElementIds().Count + Resources.Strings.CjQ() + data.GetAddedElementIds().Count);

                // An added element that already carries tags (a copy) has them cleared, except
                // during Block Link's own transactions, which track drift and tag what they place.
                foreach (ElementId addedId in data.GetAddedElementIds())
                {
                    Element e = document.GetElement(addedId);
                    if (!trackDrift && e is not null
                            && global::CheckBoxSelection.TagStorage.HasTags(e))
                    {
                        global::CheckBoxSelection.TagStorage.ClearTags(e);
                    }
                }

                // With tracking off, the tag-clearing pass above is all that happens.
                if (!trackDrift)
                {
                    return;
                }

                // Keys are compared case-insensitively; CollectDrift fills this dictionary and
                // WriteDriftLogs consumes it once the loop ends.
                var drift = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
                global::CheckBoxSelection.BlockLinkMap map = null;
                foreach (ElementId modifiedId in data.GetModifiedElementIds())
                {
                    if (document.GetElement(modifiedId) is FamilyInstance familyInstance
                            && global::CheckBoxSelection.TagStorage.HasTags(familyInstance))
                    {
                        // The map is loaded at most once per Execute, and only when some modified
                        // instance carries tags.
                        map = map ?? global::CheckBoxSelection.BlockLinkStorage.LoadMap(document);
                        global::CheckBoxSelection.CadLinkMatcher.CollectDrift(document, familyInstance, null, map, drift);
                    }
                }

                global::CheckBoxSelection.CadLinkMatcher.WriteDriftLogs(drift);
            }
            catch (Exception error)
            {
                // Any failure is logged with its full text and not passed back to Revit.
                global::CheckBoxSelection.FileLog.Write(Resources.Strings.CkS() + error.ToString());
            }
        }

        public UpdaterId GetUpdaterId()
        {
            return updaterId;
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Connections;
        }

        public string GetUpdaterName()
        {
            return Resources.Strings.CkC();
        }

        public string GetAdditionalInformation()
        {
            return Resources.Strings.Cks();
        }
    }
}
