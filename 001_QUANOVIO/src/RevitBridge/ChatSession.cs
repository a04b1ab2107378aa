/*
 * Runs one chat turn in one of two ways. When AppSettings.Via names a known CLI provider, the turn
 * goes through that provider; otherwise it goes straight to a messages HTTP API with a tool loop.
 * On the direct path, the history JArray holds the whole conversation and is sent with every
 * request. Ask appends the user message, calls RequestFromModel, records the assistant blocks,
 * runs each requested tool in Revit through RunTool and appends the results, repeating up to
 * MaxAgentSteps times. Token usage from every request is summed into the out parameter. The
 * provider path keeps only sessionId between turns, and Reset clears both the id and the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using App.Geometry;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace RevitBridge
{
    internal sealed class ChatSession
    {
        private const string ApiUrl = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// 120000 ms is 2 minutes per HTTP request, separate from the tool timeouts in RunTool and
        /// the 300000 ms provider timeout.
        /// </summary>
        private const int TimeoutMs = 120000;
        // 최대 단계 수 — 무한 루프 방지.
        private const int MaxAgentSteps = 12;

        private readonly RevitQueue client;
        private string sessionId;
        /// <summary>
        /// Holds role/content objects that build up across turns. Each tool step adds one assistant
        /// entry and one tool-result entry.
        /// </summary>
        private readonly JArray history = new JArray();

        public ChatSession(RevitQueue runInRevit) { client = runInRevit; }

        // 대화를 비우고 외부 에이전트 세션도 잊는다.
        public void Reset()
        {
            history.Clear();
            sessionId = null;
        }

        /// <summary>
        /// Counts history entries, including assistant and tool-result messages, not only user
        /// questions. Provider turns add nothing to it.
        /// </summary>
        public int TurnCount => history.Count;

        /// <summary>
        /// True only when an RpcServer instance exists and reports Running.
        /// </summary>
        public static bool McpServerRunning => RpcServer.Instance != null && RpcServer.Instance.Running;

        // 외부 CLI 에이전트에 질문을 넘기고 세션 식별자·사용량·비용을 보관한다.
        private string AskViaProvider(CliProvider provider, string userMessage, Action<string> ontool, out TokenUsage usage)
        {
            if (ontool != null) ontool(Lang.T(Strings.ks(), Strings.kT()));
            // Passes the stored sessionId and allows 300000 ms, which is five minutes.
            CliProvider.CliResult result = provider.RunProcess(userMessage, sessionId, 300000);
            // The stored id is replaced with whatever the provider returns, so a null id makes the
            // next turn start a fresh session.
            sessionId = result.SessionId;
            usage = result.Usage;
            // Cost is handed over through a static on UsageTracker rather than returned to the
            // caller.
            UsageTracker.PendingCost = result.CostUsd;
            return result.Text;
        }

        /// <summary>
        /// The prompt is rebuilt from AppSettings.LengthRule on each access, so a changed setting
        /// applies to the next request.
        /// </summary>
        private static string System => Strings.kt() + AppSettings.LengthRule + Strings.kU();

        // 에이전트 대화 한 턴. 실패 시 예외. 돌려주는 텍스트 옆 out 에 사용 토큰.
        public string Ask(string userMessage, Action<string> ontool, out TokenUsage usage)
        {
            // usage starts at default so that RequestFromModel can add the totals of every step
            // onto it.
            usage = default;

            // A provider match, made without regard to case, handles the whole turn and skips both
            // the history and the API key check.
            CliProvider relay = CliProvider.FindById(AppSettings.Via);
            if (relay != null)
            {
                // The provider path requires the local RpcServer to be running, and this is
                // checked before any process starts.
                if (!McpServerRunning) throw new InvalidOperationException(Lang.T(Strings.ku(), Strings.kV()));
                return AskViaProvider(relay, userMessage, ontool, out usage);
            }

            if (!AppSettings.HasApiKey) throw new InvalidOperationException(Lang.T(Strings.kv(), Strings.kW()));

            // 사용자 메시지를 히스토리에 추가
            history.Add(new JObject { [Strings.kw()] = Strings.kX(), [Strings.kx()] = userMessage });

            // The tool list is rebuilt each turn from ToolCatalog and sent unchanged on every
            // step.
            JArray tools = BuildTools();

            StringBuilder txt = new StringBuilder();
            // Each step is one model request. Text from every step collects in txt, so the reply
            // also includes text written before tool calls.
            for (int step = 0; step < MaxAgentSteps; step++)
            {
                if (ontool != null) ontool(step == 0 ? Lang.T(Strings.kZ(), Strings.kz()) : Lang.T(Strings.kY(), Strings.ky()));

                JObject resp = RequestFromModel(tools, ref usage);

                JArray respBlocks = (resp[Strings.kx()] as JArray) ?? new JArray();
                // The assistant blocks are stored before any tool runs, so history keeps the
                // order: user, assistant, tool results.
                history.Add(new JObject { [Strings.kw()] = Strings.LA(), [Strings.kx()] = respBlocks });

                // text 블록 수집, tool_use 블록 수집
                List<JObject> collectedToolUses = new List<JObject>();
                foreach (JToken block in respBlocks)
                {
                    string bt = (string)block[Strings.La()];
                    if (bt == Strings.LB())
                    {
                        string t = (string)block[Strings.LB()];
                        if (!String.IsNullOrWhiteSpace(t))
                        {
                            // Text pieces are trimmed and joined with Strings.gz(); blank pieces
                            // are skipped.
                            if (txt.Length > 0) txt.Append(Strings.gz());
                            txt.Append(t.Trim());
                        }
                    }
                    else if (bt == Strings.Lb()) collectedToolUses.Add(block as JObject);
                }

                string stopReason = (string)resp[Strings.LC()];
                // The loop ends when the stop reason is not the tool-use value, or when it is but
                // no tool blocks came back.
                if (stopReason != Strings.Lb() || collectedToolUses.Count == 0)
                {
                    if (collectedToolUses.Count > 0)
                    {
                        // Tool calls that will not run must not stay in history without results.
                        JArray kept = (JArray)history[history.Count - 1][Strings.kx()];
                        // Walking backward keeps RemoveAt from shifting items not yet checked. If
                        // the message held only tool blocks, the whole assistant entry is dropped.
                        for (int i = kept.Count - 1; i >= 0; i--)
                            if ((string)kept[i][Strings.La()] == Strings.Lb()) kept.RemoveAt(i);
                        if (kept.Count == 0) history.RemoveAt(history.Count - 1);
                    }
                    return txt.ToString();
                }

                // tool_use 블록마다 실행 후 tool_result 를 모은다.
                JArray resultBlocks = new JArray();
                // Tools run one after another in response order. A failing tool becomes an error
                // result and does not stop the rest.
                foreach (JObject tu in collectedToolUses)
                {
                    string toolName = (string)tu[Strings.Lc()];
                    if (ontool != null) ontool(Lang.T(Strings.LD(), Strings.Ld()) + toolName);
                    resultBlocks.Add(RunTool(tu, toolName));
                }

                // All results go back in a single user message, which the next request sees.
                history.Add(new JObject { [Strings.kw()] = Strings.kX(), [Strings.kx()] = resultBlocks });
            }

            // 단계 상한 도달 → 중단 안내.
            if (txt.Length > 0) txt.Append(Strings.gz());
            // This is reached after 12 steps that all ended in tool calls. The partial text is
            // returned with a notice instead of throwing, and history keeps the last tool results.
            txt.Append(Lang.T(Strings.LE(), Strings.Le()));
            return txt.ToString();
        }

        // 도구 하나를 Revit 에서 실행하고 tool_result 블록을 만든다.
        private JObject RunTool(JObject toolUse, string toolName)
        {
            JObject input = (toolUse[Strings.LF()] as JObject) ?? new JObject();
            string content;
            bool isError = false;
            try
            {
                // Edit commands get 170000 ms and others 90000 ms. The tool's deadline is set 5 s
                // earlier, so a 90 s call gives the tool 85 s.
                int timeoutMs = CommandHandlers.IsEditCommand(toolName) ? 170000 : 90000;
                DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs - 5000);
                JToken done = client.Invoke<JToken>(ui => ToolCatalog.ExecuteTool(ui, toolName, input, deadline), timeoutMs);
                content = done.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // Any exception becomes a compact JSON object holding its message, and the result
                // is flagged as an error.
                content = new JObject { [Strings.Lf()] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
                isError = true;
            }
            // Copies one field of the tool call block into the result and sends the content as a
            // compact JSON string.
            return new JObject { [Strings.La()] = Strings.LG(), [Strings.Lg()] = toolUse[Strings.LH()], [Strings.kx()] = content, [Strings.Lh()] = isError };
        }

        private static JArray BuildTools()
        {
            JArray tools = new JArray();
            foreach (JToken tool in ToolCatalog.BuildToolList())
            {
                // Keeps two fields of each tool and copies a third under a different key (LJ
                // becomes Li); everything else ToolCatalog returns is dropped.
                tools.Add(new JObject { [Strings.Lc()] = tool[Strings.Lc()], [Strings.LI()] = tool[Strings.LI()], [Strings.Li()] = tool[Strings.LJ()] });
            }
            return tools;
        }

        // 요청 본문을 구성해 보내고 응답 JSON 을 돌려준다. 실패 시 안내 문장으로 던진다.
        private JObject RequestFromModel(JArray tools, ref TokenUsage usage)
        {
            JObject reqBody = new JObject
            {
                [Strings.Lj()] = AppSettings.Model,
                [Strings.LK()] = AppSettings.MaxAnswerTokens,
                [Strings.Lk()] = System,
                [Strings.LL()] = history,
                [Strings.Ll()] = tools
            };
            string raw;
            using (TimeoutWebClient wc = new TimeoutWebClient(TimeoutMs))
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = Strings.LM();
                wc.Headers[Strings.Lm()] = AppSettings.ApiKey;
                wc.Headers[Strings.LN()] = Strings.Ln();
                // Only a WebException is turned into a readable message. Other exceptions, and a
                // non-JSON body failing in JObject.Parse, pass up unchanged.
                try { raw = wc.UploadString(Strings.LO(), Strings.Lo(), reqBody.ToString(Newtonsoft.Json.Formatting.None)); }
                catch (WebException ex) { throw new InvalidOperationException(DescribeFailure(ex)); }
            }
            JObject resp = JObject.Parse(raw);
            // Usage is added before the caller reads the content, so a step that ends the turn
            // still counts.
            AddUsage(resp, ref usage);
            return resp;
        }

        // resp.usage 의 토큰 수를 호출자 usage 에 누적 합산.
        private static void AddUsage(JObject resp, ref TokenUsage usage)
        {
            // A missing usage object adds nothing, and each missing counter adds 0. Steps with
            // 1000 and 1200 input tokens give 2200.
            JObject u = resp[Strings.LP()] as JObject;
            if (u != null)
            {
                usage.InputTokens += (int?)u[Strings.Lp()] ?? 0;
                usage.OutputTokens += (int?)u[Strings.LQ()] ?? 0;
                usage.CacheWriteTokens += (int?)u[Strings.Lq()] ?? 0;
                usage.CacheReadTokens += (int?)u[Strings.LR()] ?? 0;
            }
        }

        // API/네트워크 오류 → 사용자 안내 문장. HTTP 상태별 + 기타 fallback.
        private static string DescribeFailure(WebException ex)
        {
            // Timeout is checked first, before any response body is read.
            if (ex.Status == WebExceptionStatus.Timeout) return Lang.T(Strings.Lr(), Strings.LS());
            // With no HTTP response the status is 0, which matches no case below.
            HttpStatusCode status = (ex.Response as HttpWebResponse)?.StatusCode ?? 0;
            string apiMsg = Strings.p();
            // Tries to read a nested message from the error body; any read or parse failure leaves
            // apiMsg empty.
            try { using (Stream s = ex.Response?.GetResponseStream()) if (s != null) using (StreamReader r = new StreamReader(s, Encoding.UTF8)) apiMsg = (string)JObject.Parse(r.ReadToEnd())[Strings.Lf()]?[Strings.Ls()] ?? Strings.p(); }
            catch { }
            switch ((int)status)
            {
                case 401: return Lang.T(Strings.LT(), Strings.Lt());
                // The 400 case is the only one that appends the API text.
                case 400: return Lang.T(Strings.LU(), Strings.Lu()) + apiMsg;
                case 429: return Lang.T(Strings.LV(), Strings.Lv());
                case 402: return Lang.T(Strings.LW(), Strings.Lw());
                case 503: case 529: return Lang.T(Strings.LX(), Strings.Lx());
            }
            // Statuses not listed show the API text, or a generic notice when there is none.
            return apiMsg.Length > 0 ? apiMsg : Lang.T(Strings.LY(), Strings.Ly());
        }

    }
}
