/*
 * Exposes Revit editing tools and two read-only lookup tools to a JSON-driven caller.
 * GetCommandSequence publishes each tool's name, description, input schema and modification hints,
 * and DispatchCommand routes a call by tool name. Lookup tools run at once. Write tools pass the
 * settings gate and a read-only document check, then their handler resolves inputs, gathers
 * per-item errors, asks for confirmation through Confirm, and applies changes through
 * RunInTransaction. Lengths and angles arrive and leave in the model's display units through
 * ProjUnits, which DispatchCommand captures from the active document before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using QUANOVIO;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace RevitBridge
{
    // 쓰기 도구 — 파라미터 갱신, 타입 변경, 이동/복사, 회전, 삭제, 벽·패밀리 인스턴스 생성.
    // 호출당 최대 5000건, 항목별 오류 격리, 트랜잭션 하나(단일 undo).
    // 실행 전 설정 게이트와 확인 대화상자. 미지 도구명은 ArgumentException.
    internal static class CommandHandlers
    {
        /// <summary>
        /// Caps how many rows or ids each write handler reads; Take drops any extra entries without
        /// adding an error entry for them.
        /// </summary>
        private const int MaxItems = 5000;

        /// <summary>
        /// Maps each write tool name to the permission category that CheckAllowed tests: two names
        /// map to Params, three to Transform, one to Delete and two to Create. Its keys are exactly
        /// the names IsEditCommand accepts, and DispatchCommand indexes it directly for every
        /// non-lookup tool.
        /// </summary>
        private static readonly Dictionary<string, EditKind> _writeToolKind =
            new Dictionary<string, EditKind>
            {
                [Strings.OU()] = EditKind.Params,
                [Strings.Ou()] = EditKind.Params,
                [Strings.Ov()] = EditKind.Transform,
                [Strings.OW()] = EditKind.Transform,
                [Strings.Ow()] = EditKind.Transform,
                [Strings.OX()] = EditKind.Delete,
                [Strings.OV()] = EditKind.Create,
                [Strings.Ox()] = EditKind.Create,
            };

        /// <summary>
        /// Used only by Confirm to bring the process's main window forward before the dialog
        /// appears.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Applied to every incoming length before it is placed in an XYZ, so callers pass numbers
        /// in the model's display units rather than Revit's internal feet.
        /// </summary>
        private static double DU(double aa)
        {
            return ProjUnits.DisplayToFt(aa); //현재 모델 표시 단위 → 내부 단위
        }

        /// <summary>
        /// Rounds to four decimal places after conversion so that returned coordinates carry no
        /// long floating-point tails.
        /// </summary>
        private static double UD(double aa)
        {
            return Math.Round(ProjUnits.FtToDisplay(aa), 4); //내부 단위 → 표시 단위
        }

        /// <summary>
        /// Revit's rotation calls take radians, so every incoming angle passes through here first.
        /// </summary>
        private static double RD(double aa)
        {
            return ProjUnits.DisplayToRad(aa);
        }

        /// <summary>
        /// Checks for null first because Dictionary.ContainsKey throws ArgumentNullException on a
        /// null key; a null tool therefore yields false.
        /// </summary>
        public static bool IsEditCommand(string tool)
        {
            return tool != null && _writeToolKind.ContainsKey(tool);
        }

        public static bool IsKnownCommand(string tool)
        {
            // Known tools are the write tools plus the two lookup tools that DispatchCommand
            // handles before the permission gate.
            return IsEditCommand(tool) || tool == Strings.OS() || tool == Strings.Os();
        }

        /// <summary>
        /// Yields descriptors lazily in a fixed order; the trailing arguments of each MakeTool call
        /// are the required property names. The first two tools pass false for modifies and the
        /// remaining eight pass true, matching the eight keys of _writeToolKind.
        /// </summary>
        public static IEnumerable<JObject> GetCommandSequence()
        {
            yield return MakeTool(Strings.OS(), Strings.cBJ(), new JObject { [Strings.Mm()] = ToolCatalog.MakeDescriptionSchema(Strings.cBj()) }, false, Strings.Mm());
            yield return MakeTool(Strings.Os(), Strings.cBK(), new JObject { [Strings.md()] = ToolCatalog.MakeIdListSchema() }, false, Strings.md());

            // The parameter-update tool takes an array of row objects. Each row requires three
            // fields and may carry a fourth, limited to two string values, which UpdateParameters
            // compares to choose the instance or type side.
            yield return MakeTool(Strings.OU(), Strings.cBk(), new JObject
            {
                [Strings.oH()] = new JObject
                {
                    [Strings.La()] = Strings.Mw(),
                    [Strings.LI()] = Strings.cBL(),
                    [Strings.MX()] = new JObject
                    {
                        [Strings.La()] = Strings.mp(),
                        [Strings.mQ()] = new JObject
                        {
                            [Strings.oI()] = new JObject { [Strings.La()] = Strings.mb() },
                            [Strings.MP()] = ToolCatalog.MakeDescriptionSchema(Strings.cBl()),
                            [Strings.Mu()] = ToolCatalog.MakeDescriptionSchema(Strings.cBM()),
                            [Strings.oi()] = new JObject
                            {
                                [Strings.La()] = Strings.Mx(),
                                [Strings.mS()] = new JArray(Strings.ok(), Strings.La()),
                                [Strings.LI()] = Strings.cBm()
                            }
                        },
                        [Strings.mq()] = new JArray(Strings.oI(), Strings.MP(), Strings.Mu())
                    }
                }
            }, true, Strings.oH());

            // The type-change tool requires both the id list and the target type id; ChangeType
            // rejects a target that is not an ElementType.
            yield return MakeTool(Strings.Ou(), Strings.cBN(), new JObject
            {
                [Strings.md()] = ToolCatalog.MakeIdListSchema(),
                [Strings.oX()] = IntegerSchema(Strings.cBn())
            }, true, Strings.md(), Strings.oX());

            // Move and copy share this schema. Only the id list is required; MoveOrCopy treats a
            // missing offset as zero but rejects an all-zero offset.
            yield return MakeTool(Strings.Ov(), Strings.cBO(), new JObject
            {
                [Strings.md()] = ToolCatalog.MakeIdListSchema(),
                [Strings.PB()] = NumberSchema(Strings.cBo()),
                [Strings.Pb()] = NumberSchema(Strings.cBo()),
                [Strings.PC()] = NumberSchema(Strings.cBo())
            }, true, Strings.md());

            yield return MakeTool(Strings.OW(), Strings.cBP(), new JObject
            {
                [Strings.md()] = ToolCatalog.MakeIdListSchema(),
                [Strings.PB()] = NumberSchema(Strings.cBo()),
                [Strings.Pb()] = NumberSchema(Strings.cBo()),
                [Strings.PC()] = NumberSchema(Strings.cBo())
            }, true, Strings.md());

            // Requires ids and an angle. The two center coordinates are optional, and
            // RotateElements uses them only when both are present.
            yield return MakeTool(Strings.Ow(), Strings.cBp(), new JObject
            {
                [Strings.md()] = ToolCatalog.MakeIdListSchema(),
                [Strings.mw()] = NumberSchema(Strings.cBQ()),
                [Strings.Ph()] = NumberSchema(Strings.cBq()),
                [Strings.PI()] = NumberSchema(Strings.cBq())
            }, true, Strings.md(), Strings.mw());

            yield return MakeTool(Strings.OX(), Strings.cBR(), new JObject { [Strings.md()] = ToolCatalog.MakeIdListSchema() }, true, Strings.md());

            // Wall creation requires a level and four endpoint coordinates. Type, height, base
            // offset and the boolean flag fall back to defaults in CreateWall.
            yield return MakeTool(Strings.OV(), Strings.cBr(), new JObject
            {
                [Strings.Ns()] = ToolCatalog.MakeDescriptionSchema(Strings.cBS()),
                [Strings.PM()] = NumberSchema(Strings.cBo()),
                [Strings.Pm()] = NumberSchema(Strings.cBo()),
                [Strings.PN()] = NumberSchema(Strings.cBo()),
                [Strings.Pn()] = NumberSchema(Strings.cBo()),
                [Strings.Po()] = IntegerSchema(Strings.cBs()),
                [Strings.Pp()] = NumberSchema(Strings.cBT()),
                [Strings.PQ()] = NumberSchema(Strings.cBt()),
                [Strings.Pq()] = new JObject { [Strings.La()] = Strings.MZ() }
            }, true, Strings.Ns(), Strings.PM(), Strings.Pm(), Strings.PN(), Strings.Pn());

            // Placement requires a symbol id, a level and two plan coordinates. Sill height,
            // rotation and host are optional.
            yield return MakeTool(Strings.Ox(), Strings.cBU(), new JObject
            {
                [Strings.oX()] = IntegerSchema(Strings.cBu()),
                [Strings.Ns()] = ToolCatalog.MakeDescriptionSchema(Strings.cBS()),
                [Strings.PU()] = NumberSchema(Strings.cBo()),
                [Strings.Pu()] = NumberSchema(Strings.cBo()),
                [Strings.PV()] = NumberSchema(Strings.cBV()),
                [Strings.Pv()] = NumberSchema(Strings.cBv()),
                [Strings.Pw()] = IntegerSchema(Strings.cBW())
            }, true, Strings.oX(), Strings.Ns(), Strings.PU(), Strings.Pu());
        }

        /// <summary>
        /// Builds one tool descriptor: an object schema around the given properties, with the
        /// required array omitted when no names are passed. The first annotation is the inverse of
        /// modifies, and the second flag is added only for modifying tools.
        /// </summary>
        private static JObject MakeTool(string name, string description, JObject properties, bool modifies, params string[] required)
        {
            JObject schema = new JObject { [Strings.La()] = Strings.mp(), [Strings.mQ()] = properties };
            if (required.Length != 0)
            {
                schema[Strings.mq()] = new JArray(required);
            }
            JObject annotations = new JObject { [Strings.mr()] = !modifies };
            if (modifies)
            {
                annotations[Strings.OT()] = true;
            }
            return new JObject { [Strings.Lc()] = name, [Strings.LI()] = description, [Strings.LJ()] = schema, [Strings.mR()] = annotations };
        }

        private static JObject NumberSchema(string description)
        {
            return new JObject { [Strings.La()] = Strings.Nb(), [Strings.LI()] = description };
        }

        private static JObject IntegerSchema(string description)
        {
            return new JObject { [Strings.La()] = Strings.mb(), [Strings.LI()] = description };
        }

        //args=상류에서 파싱한 arguments, deadline=대기 종료 시각
        public static JToken DispatchCommand(UIApplication app, string tool, JObject args, DateTime deadline)
        {
            // Captures units before any branch so that every DU, UD and RD call in this request
            // uses the active document's display units. The two lookup tools return before the
            // permission gate, so they still work when editing is switched off.
            Document doc = app.ActiveUIDocument.Document;
            ProjUnits.Capture(doc);

            if (tool == Strings.OS()) return ListTypes(doc, (string)args[Strings.Mm()]);
            if (tool == Strings.Os()) return DescribeElements(doc, ToolCatalog.ParseElementIds(args[Strings.md()]));

            // The permission and read-only checks run before any argument parsing, dialog or
            // transaction, so a blocked tool never prompts and never touches the model.
            CheckAllowed(_writeToolKind[tool]);
            if (doc.IsReadOnly) throw new InvalidOperationException(Strings.Ot());

            if (tool == Strings.OU()) return UpdateParameters(doc, args, deadline);
            if (tool == Strings.Ou()) return ChangeType(doc, args, deadline);
            if (tool == Strings.Ov() || tool == Strings.OW()) return MoveOrCopy(doc, args, tool == Strings.OW(), deadline);
            if (tool == Strings.Ow()) return RotateElements(doc, args, deadline);
            if (tool == Strings.OX()) return DeleteElements(doc, args, deadline);
            if (tool == Strings.OV()) return CreateWall(doc, args, deadline);
            if (tool == Strings.Ox()) return CreateFamilyInstance(doc, args, deadline);
            throw new ArgumentException(Strings.mv() + tool);
        }

        /// <summary>
        /// AllowEdit acts as a master switch checked first; the per-category flag is checked next.
        /// Any kind other than Delete, Transform or Params falls to the Create flag and label.
        /// </summary>
        private static void CheckAllowed(EditKind kind)
        {
            if (!AppSettings.AllowEdit) throw new InvalidOperationException(Strings.OY());

            bool allowed = kind == EditKind.Delete ? AppSettings.EditDelete : (kind == EditKind.Transform ? AppSettings.EditTransform : (kind == EditKind.Params ? AppSettings.EditParams : AppSettings.EditCreate));
            string label = kind == EditKind.Delete ? Strings.OZ() : (kind == EditKind.Transform ? Strings.Oz() : (kind == EditKind.Params ? Strings.oA() : Strings.Oy()));
            if (!allowed) throw new InvalidOperationException(label + Strings.oa());
        }

        /// <summary>
        /// When confirmation is switched off, this returns at once; no dialog appears and the
        /// deadline is not checked here. Otherwise at most 15 lines are listed, followed by a count
        /// of the rest: with 40 lines, 15 are shown plus a note for the remaining 25.
        /// </summary>
        private static void Confirm(string title, IList<string> lines, DateTime deadline)
        {
            if (!AppSettings.EditConfirm) return;

            StringBuilder text = new StringBuilder();
            text.Append(Lang.T(Strings.oB(), Strings.ob()));
            text.Append(title).Append('\n');
            foreach (string line in lines.Take(15)) { text.Append(Strings.aG()).Append(line).Append('\n'); }
            if (lines.Count > 15)
            {
                text.Append(Lang.T(Strings.oC() + (lines.Count - 15) + Strings.oc(), Strings.oD() + (lines.Count - 15) + Strings.od()));
            }
            text.Append(Lang.T(Strings.oE(), Strings.oe()));

            // Failure to raise the window is ignored so the dialog is still shown.
            try { SetForegroundWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle); } catch { }

            // Every handler calls Confirm before opening its transaction, so the cancel exception
            // leaves the document unchanged.
            if (Msg.Show(text.ToString(), Strings.Iz(), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                throw new OperationCanceledException(Strings.oF());
            }

            //대화상자에서 대기 종료 시각을 넘기면 변경하지 않는다
            if (DateTime.Now > deadline)
            {
                throw new TimeoutException(Strings.of());
            }
        }

        /// <summary>
        /// Wraps the action in one named transaction with WarningSuppressor attached. An exception
        /// escaping the action rolls back and rethrows, while per-item errors caught inside the
        /// action still let the rest commit. A commit that does not end Committed becomes an
        /// exception, so no result is returned for changes that did not persist.
        /// </summary>
        private static JObject RunInTransaction(Document doc, string name, Func<JObject> action)
        {
            using (Transaction tx = new Transaction(doc, Strings.oG() + name))
            {
                tx.Start();
                FailureHandlingOptions options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new WarningSuppressor());
                tx.SetFailureHandlingOptions(options);
                JObject result;
                try
                {
                    result = action();
                }
                catch
                {
                    TxCheck.RollBackIfOpen(tx);
                    throw;
                }
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(Strings.og());
                }
                return result;
            }
        }

        private static JObject UpdateParameters(Document doc, JObject args, DateTime deadline)
        {
            // Non-object entries are skipped by OfType; a missing or non-array field becomes an
            // empty list and is rejected.
            List<JObject> rows = (args[Strings.oH()] as JArray)?.OfType<JObject>().Take(MaxItems).ToList();
            if (rows == null) rows = new List<JObject>();
            if (rows.Count == 0) throw new ArgumentException(Strings.oh());

            List<Tuple<Parameter, string, long>> pending = new List<Tuple<Parameter, string, long>>();
            JArray errors = new JArray();
            List<string> lines = new List<string>();
            foreach (JObject row in rows)
            {
                // Rows are validated before any dialog: unknown elements, missing parameters and
                // read-only parameters become error entries, and only writable parameters that
                // were found are queued. A row without an id uses 0.
                long id = ((long?)row[Strings.oI()]).GetValueOrDefault();
                string name = (string)row[Strings.MP()] ?? Strings.p();
                // ToString lets the value be given as a JSON number or boolean as well as a
                // string; it is passed on as text.
                string value = row[Strings.Mu()]?.ToString() ?? Strings.p();
                bool onType = string.Equals((string)row[Strings.oi()], Strings.La(), StringComparison.OrdinalIgnoreCase);
                Element element = doc.GetElement(ElementIdHelper.Create(id));
                if (element == null)
                {
                    errors.Add(ErrorEntry(id, Strings.oJ()));
                    continue;
                }

                //요청한 쪽(인스턴스/타입)에서 조회, 없으면 반대쪽에 있는지 안내
                Element owner = onType ? doc.GetElement(element.GetTypeId()) : element;
                // The owner is null when the type id does not resolve to an element, and the
                // null-conditional then treats that case as a missing parameter instead of
                // throwing.
                Parameter parameter = owner?.LookupParameter(name);
                if (parameter == null)
                {
                    // The error names the side that was searched and, when the parameter exists on
                    // the other side, adds a hint naming that side.
                    Element other = onType ? element : doc.GetElement(element.GetTypeId());
                    bool onOther = other?.LookupParameter(name) != null;
                    errors.Add(ErrorEntry(id, Strings.oj() + name + Strings.oK() + (onType ? Strings.La() : Strings.ok())
                        + (onOther ? Strings.oL() + (onType ? Strings.ok() : Strings.La()) + Strings.ol() : Strings.p())));
                }
                else if (parameter.IsReadOnly)
                {
                    errors.Add(ErrorEntry(id, Strings.oj() + name + Strings.oM()));
                }
                else
                {
                    pending.Add(Tuple.Create(parameter, value, id));
                    // Each preview line shows the element, the parameter, its current formatted
                    // value and the requested value, for the confirmation dialog.
                    lines.Add(ElementLabel(element) + Strings.om() + name + (onType ? Lang.T(Strings.oN(), Strings.on()) : Strings.p())
                        + Strings.BY() + ToolCatalog.FormatParameterValue(parameter) + Strings.oO() + value + Strings.Bv());
                }
            }

            // When nothing is writable, the errors are returned with a zero count and no dialog or
            // transaction is opened.
            if (pending.Count == 0)
            {
                return new JObject { [Strings.oo()] = 0, [Strings.oP()] = errors };
            }

            string title = Strings.op() + pending.Count + Strings.oQ();
            Confirm(Lang.T(title, Strings.oq() + pending.Count + Strings.oR()), lines, deadline);

            int changed = 0;
            // A failing Set is recorded against its row's id and does not stop the remaining
            // changes; all successful changes commit together.
            return RunInTransaction(doc, Strings.OU(), () =>
            {
                foreach (Tuple<Parameter, string, long> change in pending)
                {
                    try
                    {
                        SetParameterValue(doc, change.Item1, change.Item2);
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ErrorEntry(change.Item3, ex.Message));
                    }
                }
                return new JObject { [Strings.oo()] = changed, [Strings.oP()] = errors };
            });
        }

        /// <summary>
        /// Chooses how to write the text based on the parameter's storage type. A false result from
        /// the Revit setter becomes an ArgumentException, which UpdateParameters records per row.
        /// </summary>
        private static void SetParameterValue(Document doc, Parameter parameter, string value)
        {
            bool ok;
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    ok = parameter.Set(value);
                    break;
                case StorageType.Integer:
                    // Lowercased input that matches either group of four fixed words is replaced
                    // by a fixed string before parsing. Text that still fails integer parsing goes
                    // to SetValueString, so Revit can interpret formatted text.
                    string text = value.Trim().ToLowerInvariant();
                    if (text == Strings.af() || text == Strings.@or() || text == Strings.oS() || text == Strings.Ko())
                    {
                        text = Strings.W();
                    }
                    else if (text == Strings.os() || text == Strings.oT() || text == Strings.ot() || text == Strings.oU())
                    {
                        text = Strings.v();
                    }
                    int number;
                    ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? parameter.Set(number) : parameter.SetValueString(value);
                    break;
                case StorageType.Double:
                    // Doubles always go through SetValueString, so the text is read in the
                    // project's display units rather than as raw internal feet.
                    ok = parameter.SetValueString(value);
                    break;
                case StorageType.ElementId:
                    ElementId id;
                    long raw;
                    // Numeric text is used directly as an element id without checking that the
                    // element exists; a rejected id surfaces as a false Set.
                    if (long.TryParse(value.Trim(), out raw))
                    {
                        id = ElementIdHelper.Create(raw);
                    }
                    else
                    {
                        //이름으로 찾기: 현재 값과 같은 클래스, 없으면 전체 요소
                        Element current = doc.GetElement(parameter.AsElementId());
                        FilteredElementCollector collector = new FilteredElementCollector(doc);
                        // A name is searched only among elements of the current value's runtime
                        // class when the parameter already refers to an element, and among all
                        // instances and types otherwise. The first case-insensitive name match in
                        // collector order wins.
                        Element match = (current != null
                                ? collector.OfClass(current.GetType())
                                : collector.WhereElementIsNotElementType().UnionWith(new FilteredElementCollector(doc).WhereElementIsElementType()))
                            .FirstOrDefault(e => string.Equals(SafeName(e), value.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (match == null)
                        {
                            throw new ArgumentException(Strings.ou() + value + Strings.oV() + parameter.Definition.Name + Strings.Bv());
                        }
                        id = match.Id;
                    }
                    ok = parameter.Set(id);
                    break;
                default:
                    throw new ArgumentException(Strings.ov());
            }
            if (!ok)
            {
                throw new ArgumentException(Strings.oW() + value + Strings.ow() + parameter.Definition.Name + Strings.Bv());
            }
        }

        private static JObject ChangeType(Document doc, JObject args, DateTime deadline)
        {
            // Unlike move, rotate and delete, an empty list of found elements is not rejected
            // here; the dialog and transaction still run and report zero changed.
            List<long> ids = ToolCatalog.ParseElementIds(args[Strings.md()]).Take(MaxItems).ToList();
            // A missing type id defaults to 0. Anything that is not an ElementType fails before
            // the elements are looked up.
            ElementType type = doc.GetElement(ElementIdHelper.Create(((long?)args[Strings.oX()]).GetValueOrDefault())) as ElementType
                ?? throw new ArgumentException(Strings.ox());
            JArray errors;
            List<Element> elements = FindElements(doc, ids, out errors);

            string title = Strings.oY() + elements.Count + Strings.oy() + type.FamilyName + Strings.oZ() + type.Name + Strings.oz();
            string titleEn = Strings.oq() + elements.Count + Strings.PA() + type.FamilyName + Strings.oZ() + type.Name + Strings.Bv();
            Confirm(Lang.T(title, titleEn), elements.Select(ElementLabel).ToList(), deadline);

            int changed = 0;
            return RunInTransaction(doc, Strings.Ou(), () =>
            {
                foreach (Element element in elements)
                {
                    try
                    {
                        // Each ChangeTypeId exception is recorded against that element's id, and
                        // the loop continues with the next element.
                        element.ChangeTypeId(type.Id);
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ErrorEntry(ToolCatalog.GetElementIdValue(element), ex.Message));
                    }
                }
                return new JObject { [Strings.oo()] = changed, [Strings.oP()] = errors };
            });
        }

        private static JObject MoveOrCopy(Document doc, JObject args, bool copy, DateTime deadline)
        {
            JArray errors;
            // Ids that do not resolve go into errors; the call proceeds as long as at least one
            // element is found.
            List<Element> elements = FindElements(doc, ToolCatalog.ParseElementIds(args[Strings.md()]).Take(MaxItems), out errors);
            if (elements.Count == 0) throw new ArgumentException(Strings.Pa());

            double dx = ((double?)args[Strings.PB()]).GetValueOrDefault();
            double dy = ((double?)args[Strings.Pb()]).GetValueOrDefault();
            double dz = ((double?)args[Strings.PC()]).GetValueOrDefault();
            // Missing offsets count as zero. An offset that is zero length after conversion is
            // rejected before the dialog opens.
            XYZ offset = new XYZ(DU(dx), DU(dy), DU(dz));
            if (offset.IsZeroLength()) throw new ArgumentException(Strings.Pc());

            string title = Strings.oY() + elements.Count + Strings.PD() + (copy ? Strings.PE() : Strings.Pd()) + Strings.Pe()
                + ProjUnits.Len(DU(dx), false) + Strings.PF() + ProjUnits.Len(DU(dy), false) + Strings.Pf() + ProjUnits.Len(DU(dz), true) + Strings.bA();
            string titleEn = (copy ? Strings.Fx() : Strings.PG()) + Strings.gI() + elements.Count + Strings.Pg()
                + ProjUnits.Len(DU(dx), false) + Strings.PF() + ProjUnits.Len(DU(dy), false) + Strings.Pf() + ProjUnits.Len(DU(dz), true);
            Confirm(Lang.T(title, titleEn), elements.Select(ElementLabel).ToList(), deadline);

            List<ElementId> elementIds = elements.Select(e => e.Id).ToList();
            // The whole list moves or copies in one API call, so an exception there rolls back the
            // entire transaction rather than being recorded per element. Copy returns the new ids
            // in display-ready values; move returns only a count.
            return RunInTransaction(doc, copy ? Strings.OW() : Strings.Ov(), () =>
            {
                if (copy)
                {
                    ICollection<ElementId> copied = ElementTransformUtils.CopyElements(doc, elementIds, offset);
                    return new JObject
                    {
                        [Strings.cBf()] = copied.Count,
                        [Strings.cBG()] = new JArray(copied.Select(id => ElementIdHelper.GetValue(id))),
                        [Strings.oP()] = errors
                    };
                }
                ElementTransformUtils.MoveElements(doc, elementIds, offset);
                return new JObject { [Strings.cBg()] = elementIds.Count, [Strings.oP()] = errors };
            });
        }

        private static JObject RotateElements(Document doc, JObject args, DateTime deadline)
        {
            JArray errors;
            List<Element> elements = FindElements(doc, ToolCatalog.ParseElementIds(args[Strings.md()]).Take(MaxItems), out errors);
            if (elements.Count == 0) throw new ArgumentException(Strings.Pa());

            // The angle comes from the main key, then an alternate key, then 0. A zero angle is
            // not rejected.
            double angle = RD((double?)args[Strings.mw()] ?? ((double?)args[Strings.PH()]).GetValueOrDefault());

            //중심점 미지정 시 전체 바운딩 박스의 평면 중심
            XYZ center;
            // The given center is used only when both coordinates are present; otherwise the
            // bounding-box center is computed.
            if (args[Strings.Ph()] != null && args[Strings.PI()] != null)
            {
                center = new XYZ(DU((double)args[Strings.Ph()]), DU((double)args[Strings.PI()]), 0d);
            }
            else
            {
                // Elements without a model bounding box are ignored. Example: boxes spanning X 0
                // to 10 and X 20 to 30 give a center X of 15.
                List<BoundingBoxXYZ> boxes = elements.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
                if (boxes.Count == 0) throw new ArgumentException(Strings.Pi());
                center = new XYZ(
                    (boxes.Min(b => b.Min.X) + boxes.Max(b => b.Max.X)) / 2d,
                    (boxes.Min(b => b.Min.Y) + boxes.Max(b => b.Max.Y)) / 2d,
                    0d);
            }

            string title = Strings.oY() + elements.Count + Strings.PD() + ProjUnits.Ang(angle, true) + Strings.PJ();
            string titleEn = Strings.Pj() + elements.Count + Strings.PK() + ProjUnits.Ang(angle, true);
            Confirm(Lang.T(title, titleEn), elements.Select(ElementLabel).ToList(), deadline);

            // The axis is vertical through the center, so the rotation happens in plan and the
            // center's Z value has no effect. The result reports that center back in display
            // units.
            Line axis = Line.CreateBound(center, center + XYZ.BasisZ);
            return RunInTransaction(doc, Strings.Ow(), () =>
            {
                ElementTransformUtils.RotateElements(doc, elements.Select(e => e.Id).ToList(), axis, angle);
                JObject result = new JObject();
                result[Strings.cBH()] = elements.Count;
                result[Strings.cBh()] = new JArray(UD(center.X), UD(center.Y));
                result[Strings.oP()] = errors;
                return result;
            });
        }

        private static JObject DeleteElements(Document doc, JObject args, DateTime deadline)
        {
            JArray errors;
            // Only the elements that were found are deleted; not-found ids are returned as errors
            // alongside the counts.
            List<Element> elements = FindElements(doc, ToolCatalog.ParseElementIds(args[Strings.md()]).Take(MaxItems), out errors);
            if (elements.Count == 0) throw new ArgumentException(Strings.Pa());

            string title = Strings.oY() + elements.Count + Strings.Pk();
            string titleEn = Strings.PL() + elements.Count + Strings.Pl();
            Confirm(Lang.T(title, titleEn), elements.Select(ElementLabel).ToList(), deadline);

            return RunInTransaction(doc, Strings.OX(), () =>
            {
                // Revit's Delete returns the ids of everything it removed, including dependent
                // elements, so the second count can exceed the number requested.
                ICollection<ElementId> deleted = doc.Delete(elements.Select(e => e.Id).ToList());
                return new JObject
                {
                    [Strings.mV()] = elements.Count,
                    [Strings.cBI()] = deleted != null ? deleted.Count : 0,
                    [Strings.oP()] = errors
                };
            });
        }

        private static JObject CreateWall(Document doc, JObject args, DateTime deadline)
        {
            // The level is resolved first because both endpoints take its elevation as their Z
            // value.
            Level level = FindLevel(doc, (string)args[Strings.Ns()]);
            XYZ start = new XYZ(DU((double)args[Strings.PM()]), DU((double)args[Strings.Pm()]), level.Elevation);
            XYZ end = new XYZ(DU((double)args[Strings.PN()]), DU((double)args[Strings.Pn()]), level.Elevation);
            // Endpoints closer than this, in internal feet, are rejected before any dialog or
            // transaction.
            if (start.DistanceTo(end) < 0.0032808398950131233) // 1mm
            {
                throw new ArgumentException(Strings.PO());
            }

            // An explicit type id is used when given; otherwise the document's default wall type
            // is used.
            ElementId typeId = args[Strings.Po()] != null
                ? ElementIdHelper.Create((long)args[Strings.Po()])
                : doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
            // An id that does not resolve to a WallType is rejected, including when no default
            // type is set.
            WallType wallType = doc.GetElement(typeId) as WallType ?? throw new ArgumentException(Strings.PP());
            double height = args[Strings.Pp()] != null ? DU((double)args[Strings.Pp()]) : 9.84251968503937; // 3m
            // The base offset defaults to 0, and the boolean flag defaults to false.
            double baseOffset = DU(((double?)args[Strings.PQ()]).GetValueOrDefault());
            bool structural = ((bool?)args[Strings.Pq()]).GetValueOrDefault();

            string title = Lang.T(Strings.PR(), Strings.Pr());
            List<string> lines = new List<string>();
            // The preview uses the converted coordinates, formatted back for display through
            // ProjUnits.Len.
            lines.Add(wallType.Name + Strings.om() + level.Name + Strings.PS()
                + ProjUnits.Len(start.X, false) + Strings.Bz() + ProjUnits.Len(start.Y, false) + Strings.Ps()
                + ProjUnits.Len(end.X, false) + Strings.Bz() + ProjUnits.Len(end.Y, true) + Strings.PT()
                + ProjUnits.Len(height, true));
            Confirm(title, lines, deadline);

            return RunInTransaction(doc, Strings.OV(), () =>
            {
                // The wall is created with the flip argument fixed to false, and the result
                // carries only the new wall's id.
                Wall wall = Wall.Create(doc, Line.CreateBound(start, end), wallType.Id, level.Id, height, baseOffset, false, structural);
                return new JObject { [Strings.cBi()] = ToolCatalog.GetElementIdValue(wall) };
            });
        }

        private static JObject CreateFamilyInstance(Document doc, JObject args, DateTime deadline)
        {
            // A missing or wrong id fails before the level or coordinates are read.
            FamilySymbol symbol = doc.GetElement(ElementIdHelper.Create(((long?)args[Strings.oX()]).GetValueOrDefault())) as FamilySymbol
                ?? throw new ArgumentException(Strings.Pt());
            Level level = FindLevel(doc, (string)args[Strings.Ns()]);
            double x = DU((double)args[Strings.PU()]);
            double y = DU((double)args[Strings.Pu()]);
            double sillHeight = DU(((double?)args[Strings.PV()]).GetValueOrDefault());
            // The rotation falls back to an alternate key, then to 0, as in RotateElements.
            double rotation = RD((double?)args[Strings.Pv()] ?? ((double?)args[Strings.PW()]).GetValueOrDefault());
            // A host id that is given but does not resolve is an error rather than silently
            // placing the instance without a host.
            Element host = args[Strings.Pw()] != null ? doc.GetElement(ElementIdHelper.Create((long)args[Strings.Pw()])) : null;
            if (args[Strings.Pw()] != null && host == null)
            {
                throw new ArgumentException(Strings.PX());
            }

            string title = Lang.T(Strings.Px(), Strings.PY());
            List<string> lines = new List<string>();
            lines.Add(symbol.FamilyName + Strings.oZ() + symbol.Name + Strings.om() + level.Name + Strings.PS()
                + ProjUnits.Len(x, false) + Strings.Bz() + ProjUnits.Len(y, true) + Strings.bA()
                + (host != null ? Strings.Py() + ElementLabel(host) : Strings.p()));
            Confirm(title, lines, deadline);

            return RunInTransaction(doc, Strings.Ox(), () =>
            {
                // NewFamilyInstance needs an active symbol, so an inactive symbol is activated and
                // the document regenerated inside the same transaction.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    doc.Regenerate();
                }
                XYZ point = new XYZ(x, y, level.Elevation);
                // With a host, the hosted overload is used; otherwise the instance is placed on
                // the level at the point at the level's elevation.
                FamilyInstance instance = host != null
                    ? doc.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural);
                // Sill height is applied only when it is non-zero beyond 1e-06. The elevation
                // parameter is preferred over the sill-height parameter, and the step is skipped
                // when neither exists or is writable.
                if (Math.Abs(sillHeight) > 1e-06)
                {
                    Parameter parameter = instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
                        ?? instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                    if (parameter != null && !parameter.IsReadOnly)
                    {
                        parameter.Set(sillHeight);
                    }
                }
                // The instance turns about a vertical axis through its insertion point.
                if (Math.Abs(rotation) > 1e-06)
                {
                    ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateBound(point, point + XYZ.BasisZ), rotation);
                }
                return new JObject { [Strings.cBi()] = ToolCatalog.GetElementIdValue(instance) };
            });
        }

        private static JObject ListTypes(Document doc, string categoryName)
        {
            // Types of the resolved category are sorted by family name, then type name, and capped
            // at 2000 entries.
            Category category = ToolCatalog.FindCategory(doc, categoryName) ?? throw new ArgumentException(Strings.NJ());
            JArray types = new JArray(new FilteredElementCollector(doc).OfCategoryId(category.Id).WhereElementIsElementType()
                .Cast<ElementType>()
                .OrderBy(t => t.FamilyName)
                .ThenBy(t => t.Name)
                .Take(2000)
                .Select(t => new JObject
                {
                    [Strings.LH()] = ToolCatalog.GetElementIdValue(t),
                    [Strings.NS()] = t.FamilyName,
                    [Strings.Lc()] = t.Name
                }));
            return new JObject { [Strings.Mm()] = category.Name, [Strings.PZ()] = types };
        }

        /// <summary>
        /// Handles up to 2000 ids. A missing element gets an error entry inside the same items
        /// array, in input order.
        /// </summary>
        private static JObject DescribeElements(Document doc, List<long> ids)
        {
            JArray items = new JArray();
            foreach (long id in ids.Take(2000))
            {
                Element element = doc.GetElement(ElementIdHelper.Create(id));
                if (element == null)
                {
                    items.Add(ErrorEntry(id, Strings.NQ()));
                    continue;
                }
                JObject info = ToolCatalog.DescribeElement(doc, element);
                // A point location, or failing that a curve's two endpoints, is added, followed by
                // the model bounding box when one exists. All coordinates are in display units.
                LocationPoint locationPoint = element.Location as LocationPoint;
                if (locationPoint != null)
                {
                    info[Strings.Pz()] = PointJson(locationPoint.Point);
                }
                else
                {
                    LocationCurve locationCurve = element.Location as LocationCurve;
                    if (locationCurve != null)
                    {
                        info[Strings.pA()] = PointJson(locationCurve.Curve.GetEndPoint(0));
                        info[Strings.pa()] = PointJson(locationCurve.Curve.GetEndPoint(1));
                    }
                }
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                {
                    info[Strings.pB()] = PointJson(box.Min);
                    info[Strings.pb()] = PointJson(box.Max);
                }
                items.Add(info);
            }
            // The project units are returned with the items so the caller knows how to read the
            // numbers.
            return new JObject { [Strings.mz()] = ToolCatalog.GetProjectUnits(), [Strings.mU()] = items };
        }

        private static JArray PointJson(XYZ point)
        {
            return new JArray(UD(point.X), UD(point.Y), UD(point.Z));
        }

        /// <summary>
        /// Gives every per-item error in these tools the same two-field shape: id and message.
        /// </summary>
        private static JObject ErrorEntry(long id, string message)
        {
            return new JObject { [Strings.LH()] = id, [Strings.Lf()] = message };
        }

        /// <summary>
        /// Splits ids into found elements and not-found error entries, keeping input order;
        /// duplicate ids are not removed.
        /// </summary>
        private static List<Element> FindElements(Document doc, IEnumerable<long> ids, out JArray errors)
        {
            List<Element> elements = new List<Element>();
            errors = new JArray();
            foreach (long id in ids)
            {
                Element element = doc.GetElement(ElementIdHelper.Create(id));
                if (element == null)
                {
                    errors.Add(ErrorEntry(id, Strings.oJ()));
                }
                else
                {
                    elements.Add(element);
                }
            }
            return elements;
        }

        //레벨은 ID 또는 이름(대소문자 무시)
        private static Level FindLevel(Document doc, string levelName)
        {
            // Numeric text is tried first as an element id. If that element is not a Level, the
            // text is matched against level names, so a level named "3" is still found when
            // element 3 is not a level.
            if (string.IsNullOrWhiteSpace(levelName))
            {
                throw new ArgumentException(Strings.pC());
            }
            levelName = levelName.Trim();
            long id;
            if (long.TryParse(levelName, out id))
            {
                Level byId = doc.GetElement(ElementIdHelper.Create(id)) as Level;
                if (byId != null)
                {
                    return byId;
                }
            }
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException(Strings.pc() + levelName + Strings.pD());
        }

        private static string SafeName(Element element)
        {
            // Reading Name can throw for some elements, so null is returned and labels and name
            // matching carry on.
            try
            {
                return element.Name;
            }
            catch
            {
                return null;
            }
        }

        private static string ElementLabel(Element element)
        {
            // The label is the category name, or the class name when there is no category,
            // followed by the id and then the name when it is non-empty.
            string label = (element.Category?.Name ?? element.GetType().Name) + Strings.pd() + ToolCatalog.GetElementIdValue(element);
            return label + (string.IsNullOrEmpty(SafeName(element)) ? Strings.p() : Strings.gI() + SafeName(element));
        }

        /// <summary>
        /// Deletes only warning-severity failures and lets everything else continue to Revit's
        /// normal handling. A failure that forces a rollback then shows up as a non-Committed
        /// status in RunInTransaction.
        /// </summary>
        private sealed class WarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor message in fa.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(message);
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Each value selects one AppSettings flag and one label in CheckAllowed.
        /// </summary>
        private enum EditKind
        {
            Params,
            Transform,
            Delete,
            Create
        }
    }
}
