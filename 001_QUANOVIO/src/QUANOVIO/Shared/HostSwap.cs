/*
 * Temporarily swaps an open Revit host document for a blank project so the host file can be worked
 * on while it is closed, then reopens it. Begin saves or synchronises the host and records its
 * units and open user worksets. It then opens and activates a cached blank .rvt made by
 * CreateBlankDocument, copies the units onto it and closes the host, returning null with an error
 * on failure. End takes the instance Begin returned, reopens the host through Restore with the
 * recorded worksets and closes the blank. The volatile static Swapping flag is true from just
 * before the host closes until End finishes or the close fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using DB = Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    public sealed class HostSwap
    {
        public static volatile bool Swapping;

        /// <summary>
        /// This is fixed at false, so Available is always true and the LinksStayLoaded test in
        /// Begin never causes an early return.
        /// </summary>
        public static bool LinksStayLoaded { get { return false; } }
        public static bool Available { get { return !LinksStayLoaded; } }

        public string HostPath { get; private set; }
        public string HostName { get; private set; }
        public DB.Units HostUnits { get; private set; }
        public DB.Document Blank { get; private set; }
        /// <summary>
        /// wasShared and openSets are captured before the host closes. A null openSets means the
        /// workset query failed, and Restore then opens all worksets.
        /// </summary>
        private bool wasShared;
        private List<DB.WorksetId> openSets;

        public static HostSwap Begin(UIApplication app, DB.Document host, HostCloseMode mode, out string error)
        {
            error = null;
            // Returning null with error still null means no swap was attempted, as opposed to a
            // failure.
            if (mode == HostCloseMode.Ignore || LinksStayLoaded || app == null || host == null) return null;

            string path = null;
            // A never-saved document has no usable path, so the existence check below rejects it.
            try { path = host.PathName; } catch { }
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                error = Lang.T("Хост открыт как новый файл и не найден на диске. Обработайте его отдельно (MODEL).",
                               "The host is a new file and not found on disk. Run it on its own (MODEL).");
                return null;
            }

            HostSwap sw = new HostSwap();
            sw.HostPath = path;
            sw.HostName = Path.GetFileName(path);
            // If reading units fails, HostUnits stays null and the unit-matching step is skipped.
            try { sw.HostUnits = host.GetUnits(); } catch { }
            try
            {
                sw.wasShared = host.IsWorkshared;
                if (sw.wasShared)
                    sw.openSets = new DB.FilteredWorksetCollector(host).OfKind(DB.WorksetKind.UserWorkset)
                                      .Where(w => w.IsOpen).Select(w => w.Id).ToList();
            }
            catch { sw.openSets = null; }

            ProgressWindow prog = ProgressWindow.Current;
            try
            {
                // Only a workshared host in Sync mode is synchronised, relinquishing everything
                // and saving the local copy before and after. Every other case takes the plain
                // Save branch.
                if (host.IsWorkshared && mode == HostCloseMode.Sync)
                {
                    prog?.ReportDetail(Lang.T(sw.HostName + " — синхронизация с центральным файлом…",
                                              sw.HostName + " — synchronising with central…"));
                    DB.SynchronizeWithCentralOptions so = new DB.SynchronizeWithCentralOptions();
                    so.SetRelinquishOptions(new DB.RelinquishOptions(true));
                    so.SaveLocalBefore = true; so.SaveLocalAfter = true;
                    so.Comment = "QUANOVIO";
                    host.SynchronizeWithCentral(new DB.TransactWithCentralOptions(), so);
                }
                else
                {
                    prog?.ReportDetail(Lang.T(sw.HostName + " — сохраняется…", sw.HostName + " — saving…"));
                    host.Save();
                }
            }
            catch (Exception e) { error = Lang.T("не удалось подготовить хост: ", "could not prepare the host: ") + e.Message; return null; }
            finally { prog?.ReportDetail(null); }

            string tempPath;
            try { tempPath = CreateBlankDocument(app); }
            catch (Exception e) { error = Lang.T("не удалось создать пустой шаблон: ", "could not create the blank template: ") + e.Message; return null; }

            try
            {
                // The blank must become the active document, because Revit's Document.Close
                // refuses to close the active document.
                using (OpenQuiet.Scope())
                    sw.Blank = app.OpenAndActivateDocument(tempPath)?.Document;
            }
            catch (Exception e) { error = Lang.T("не удалось открыть пустой шаблон: ", "could not open the blank template: ") + e.Message; return null; }
            if (sw.Blank == null) { error = Lang.T("пустой шаблон не стал активным документом", "the blank template did not become the active document"); return null; }

            if (sw.HostUnits != null)
            {
                try
                {
                    using (DB.Transaction st = new DB.Transaction(sw.Blank, "Match host units"))
                    {
                        st.Start();
                        // Any failure here is swallowed, and the blank keeps the imperial defaults
                        // it was created with.
                        sw.Blank.SetUnits(sw.HostUnits);
                        TxCheck.CommitOrThrow(st);
                    }
                }
                catch { }
            }

            bool closed = false;
            // The flag is raised before Close. It is lowered below if the host stays open;
            // otherwise only End's finally clears it.
            Swapping = true;
            try { closed = host.Close(false); }
            catch (Exception e) { error = e.Message; }
            if (!closed)
            {
                Swapping = false;
                // If Close threw, its message is appended after the fixed text.
                error = Lang.T("хост не закрывается (диалог, блокировка или открыта транзакция): ", "the host will not close (a dialog, a lock, or an open transaction): ") + (error != null ? ": " + error : "");
                // Restore activates the host path again so the blank is no longer active and can
                // be closed. Both cleanup steps ignore their own failures.
                try { sw.Restore(app); } catch { }
                try { sw.Blank.Close(false); } catch { }
                return null;
            }
            return sw;
        }

        public static string End(UIApplication app, ref HostSwap swap)
        {
            // The caller's reference is cleared before any work, so calling End a second time
            // returns null and does nothing.
            HostSwap s = swap; swap = null;
            if (s == null || app == null) return null;
            ProgressWindow prog = ProgressWindow.Current;
            try
            {
                prog?.ReportProgress(Lang.T(s.HostName + " — возврат хоста…", "Reopening the host: " + s.HostName), -1, -1, null);
                OpenQuiet.ReportFileWarnings(app.Application, s.HostPath);
                prog?.SetPendingMessage(s.HostName);
                using (OpenQuiet.Scope())
                using (OpenQuiet.HandsOff())
                    s.Restore(app);
            }
            catch (Exception e)
            {
                // On failure the blank is left open, because the close below is never reached.
                // Swapping is still cleared in finally.
                return Lang.T("не удалось вернуть хост: " + s.HostPath + "\n" + e.Message, "could not reopen the host: " + s.HostPath + "\n" + e.Message);
            }
            finally
            {
                prog?.SetPendingMessage(null);
                prog?.ReportDetail(null);
                Swapping = false;
            }
            // The blank is closed only after the host is active again.
            try { if (s.Blank != null && s.Blank.IsValidObject) s.Blank.Close(false); } catch { }
            // A null return means success.
            return null;
        }

        private void Restore(UIApplication app)
        {
            DB.OpenOptions oo = new DB.OpenOptions();
            if (wasShared)
            {
                DB.WorksetConfiguration cfg;
                if (openSets != null)
                {
                    // Starting with everything closed and opening only the recorded ids reproduces
                    // the earlier state. An empty list leaves all user worksets closed.
                    cfg = new DB.WorksetConfiguration(DB.WorksetConfigurationOption.CloseAllWorksets);
                    cfg.Open(openSets);
                }
                else cfg = new DB.WorksetConfiguration(DB.WorksetConfigurationOption.OpenAllWorksets);
                oo.SetOpenWorksetsConfiguration(cfg);
            }
            app.OpenAndActivateDocument(DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(HostPath), oo, false);
        }

        internal static string CreateBlankDocument(UIApplication app)
        {
            string dir = Path.Combine(Path.GetTempPath(), "QUANOVIO");
            string ver = "";
            try { ver = app.Application.VersionNumber; } catch { }
            // One blank is cached per Revit version, for example "2024" gives Blank_2024.rvt. An
            // existing file is reused as is, and a failed version read yields "Blank_.rvt".
            string target = Path.Combine(dir, "Blank_" + ver + ".rvt");
            if (File.Exists(target)) return target;

            Directory.CreateDirectory(dir);
            DB.Document doc = app.Application.NewProjectDocument(DB.UnitSystem.Imperial);
            // The new document is closed even if SaveAs throws. The exception then reaches Begin,
            // which reports it as a template error.
            try { doc.SaveAs(target, new DB.SaveAsOptions { OverwriteExistingFile = true }); }
            finally { try { doc.Close(false); } catch { } }
            return target;
        }
    }
}
