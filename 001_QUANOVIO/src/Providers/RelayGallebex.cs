/*
 * Three CliProvider subclasses, each describing how to launch one external command-line agent:
 * which executable names to look for, which files to write into the per-provider work folder
 * before a run, how to build the quoted argument line, and how to turn the process output into a
 * CliResult with text, session id and token counts. The base class RunProcess calls
 * PrepareWorkspace, then BuildArguments, starts the process and hands stdout to ParseOutput. A
 * null result or empty text from ParseOutput makes RunProcess throw. GallebexCodeProvider receives
 * the question on standard input, while the other two put it in the argument list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using QUANOVIO.Shared;
using RevitBridge;
using Strings = Resources.Strings;

namespace Providers
{
    /// <summary>
    /// Writes a JSON config file into the work folder and passes that file's full path as an
    /// argument. Because QuestionOnStdin is true, BuildArguments does not use the question at all.
    /// </summary>
    internal sealed class GallebexCodeProvider : CliProvider
    {
        public override string Id => Strings.ly();
        public override string Label => Strings.lY();
        protected override string[] ExeNames => new[] { Strings.cAZ(), Strings.cAz() };
        public override string InstallHint => Lang.T(Strings.caA(), Strings.caa());
        protected override bool QuestionOnStdin => true;

        protected override void PrepareWorkspace(string dir) { WriteTextFile(Path.Combine(dir, Strings.caB()), McpConfigJson()); }
        protected override string BuildArguments(string workDir, string sessionId, string question)
        {
            StringBuilder arguments = new StringBuilder();
            // Each piece is quoted on its own and joined with single spaces; the first piece gets
            // no leading space because the builder is still empty.
            Action<string> append = s =>
            {
                if (arguments.Length > 0) arguments.Append(' ');
                arguments.Append(QuoteArgument(s));
            };
            append(Strings.cab());
            append(Strings.caC());
            append(Strings.cac());
            append(Strings.caD());
            append(AppSettings.Model);
            append(Strings.cad());
            // This is the same path PrepareWorkspace wrote the config to, built from the same
            // workDir and file name, so the two must stay in step.
            append(Path.Combine(workDir, Strings.caB()));
            append(Strings.caE());
            append(Strings.cae());
            append(Strings.caF());
            append(Strings.caf());
            append(Strings.caG());
            append(Strings.cag());
            append(Strings.caH());
            append(Strings.cah());
            // Guidance, the fixed text plus AppSettings.LengthRule, travels as one argument
            // however many spaces or quotes it holds, because QuoteArgument escapes it.
            append(Guidance);
            // The session option and id are added only when an earlier turn returned an id; a null
            // or empty id starts a fresh session.
            if (!string.IsNullOrEmpty(sessionId))
            {
                append(Strings.caI());
                append(sessionId);
            }
            return arguments.ToString();
        }
        protected override CliResult ParseOutput(string output, string workDir)
        {
            // TryParseJsonObject skips anything before the first '{'. Unparseable output returns
            // null, which RunProcess turns into an error built from stderr or stdout.
            JObject o = TryParseJsonObject(output); if (o == null) return null;
            // An error flag set to true throws with the message field, trimmed and cut to 400
            // characters by FormatError; a missing flag counts as false.
            if ((bool?)o[Strings.Lh()] ?? false) throw new InvalidOperationException(FormatError((string)o[Strings.MF()]));
            // Missing text falls back to Strings.p() and missing cost to 0. A missing session id
            // leaves SessionId null, which ChatSession stores, so the next turn starts a new
            // session.
            CliResult t = new CliResult
            {
                Text = (string)o[Strings.MF()] ?? Strings.p(),
                SessionId = (string)o[Strings.cai()],
                CostUsd = (double?)o[Strings.caJ()] ?? 0
            };
            // Counters are copied only when the usage object is present; each counter missing
            // inside it is set to 0.
            JObject raw = o[Strings.LP()] as JObject;
            if (raw != null)
            {
                t.Usage.InputTokens = (int?)raw[Strings.Lp()] ?? 0;
                t.Usage.OutputTokens = (int?)raw[Strings.LQ()] ?? 0;
                t.Usage.CacheWriteTokens = (int?)raw[Strings.Lq()] ?? 0;
                t.Usage.CacheReadTokens = (int?)raw[Strings.LR()] ?? 0;
            }
            return t;
        }
    }

    /// <summary>
    /// Writes a nested settings JSON holding AppSettings.Url into a subfolder, and the guidance
    /// into a separate file, instead of passing the guidance as an argument.
    /// </summary>
    internal sealed class GeminiCliProvider : CliProvider
    {
        public override string Id => Strings.lz();
        public override string Label => Strings.MA();
        protected override string[] ExeNames => new[] { Strings.caj(), Strings.caK() };
        public override string InstallHint => Lang.T(Strings.cak(), Strings.caL());

        protected override void PrepareWorkspace(string dir)
        {
            // WriteTextFile creates the subfolder first, so this two-level path works on a fresh
            // work folder.
            WriteTextFile(Path.Combine(dir, Strings.cal(), Strings.caM()),
                new JObject { [Strings.kf()] = new JObject { [Strings.kB()] = new JObject { [Strings.cam()] = AppSettings.Url } } }.ToString());
            WriteTextFile(Path.Combine(dir, Strings.caN()), Guidance);
        }
        protected override string BuildArguments(string workDir, string sessionId, string question)
        {
            StringBuilder arguments = new StringBuilder();
            Action<string> append = s =>
            {
                if (arguments.Length > 0) arguments.Append(' ');
                arguments.Append(QuoteArgument(s));
            };
            append(Strings.can());
            // The question follows the first option directly, so it goes on the command line and
            // not on stdin.
            append(question);
            append(Strings.caO());
            append(Strings.cac());
            append(Strings.cao());
            append(Strings.caP());
            append(Strings.cap());
            // Strings.kB() is also the key of the inner object written by PrepareWorkspace, so the
            // argument and the settings file use the same name.
            append(Strings.kB());
            // With a stored session id, two fixed arguments are added; the id value itself is not
            // passed.
            if (!string.IsNullOrEmpty(sessionId))
            {
                append(Strings.caQ());
                append(Strings.caq());
            }
            return arguments.ToString();
        }
        protected override CliResult ParseOutput(string output, string workDir)
        {
            JObject o = TryParseJsonObject(output); if (o == null) return null;
            CliResult u = new CliResult { Text = (string)o[Strings.caR()] ?? Strings.p(), SessionId = (string)o[Strings.cai()] };
            // Token counts are summed over every property of the nested object, so several entries
            // add up; for example, entries with 100 and 50 input tokens give InputTokens 150.
            JObject mc = o[Strings.car()]?[Strings.caS()] as JObject;
            if (mc != null)
            {
                foreach (JProperty s in mc.Properties())
                {
                    JObject v = s.Value?[Strings.cas()] as JObject;
                    if (v != null)
                    {
                        // Input takes the first field if present, else the second, else 0. Output
                        // adds two separate fields, so 30 and 12 give 42. Cache write tokens are
                        // not set here.
                        u.Usage.InputTokens += (int?)v[Strings.caT()] ?? (int?)v[Strings.LF()] ?? 0;
                        u.Usage.OutputTokens += ((int?)v[Strings.cat()] ?? 0) + ((int?)v[Strings.caU()] ?? 0);
                        u.Usage.CacheReadTokens += (int?)v[Strings.cau()] ?? 0;
                    }
                }
            }
            return u;
        }
    }

    /// <summary>
    /// Reads the answer from a file that the process is told to write, rather than from stdout;
    /// stdout is used only for token counts.
    /// </summary>
    internal sealed class CodexCliProvider : CliProvider
    {
        public override string Id => Strings.Ma();
        public override string Label => Strings.caV();
        protected override string[] ExeNames => new[] { Strings.cav(), Strings.caW() };
        public override string InstallHint => Lang.T(Strings.caw(), Strings.caX());

        private static string LastMessageFile(string dir) => Path.Combine(dir, Strings.cax());
        /// <summary>
        /// Deleting the old last-message file before each run keeps ParseOutput from reading an
        /// answer left over from an earlier turn. A failed delete is ignored.
        /// </summary>
        protected override void PrepareWorkspace(string dir) { WriteTextFile(Path.Combine(dir, Strings.caY()), Guidance); try { File.Delete(LastMessageFile(dir)); } catch { } }
        protected override string BuildArguments(string workDir, string sessionId, string question)
        {
            StringBuilder arguments = new StringBuilder();
            Action<string> append = s =>
            {
                if (arguments.Length > 0) arguments.Append(' ');
                arguments.Append(QuoteArgument(s));
            };
            append(Strings.cay());
            // A stored session id adds two fixed arguments right after the first one; the id
            // itself is not passed.
            if (!string.IsNullOrEmpty(sessionId))
            {
                append(Strings.caZ());
                append(Strings.caz());
            }
            append(Strings.cBA());
            append(Strings.cBa());
            append(Strings.cBB());
            append(Strings.cBb());
            append(Strings.Cdd());
            append(Strings.cBC());
            append(workDir);
            append(Strings.cBc());
            // The URL is wrapped between two fixed strings and then quoted as a single argument.
            append(Strings.cBD() + AppSettings.Url + Strings.aF());
            append(Strings.caO());
            // The process is given this path for its final message, and ParseOutput reads the same
            // path.
            append(LastMessageFile(workDir));
            append(question);
            return arguments.ToString();
        }
        // 답은 마지막 메시지 파일에서, 토큰 수는 출력 JSON 줄들에서 읽는다.
        protected override CliResult ParseOutput(string output, string workDir)
        {
            CliResult u = new CliResult();
            // A missing or unreadable file leaves Text null, and the check below then returns
            // null, so RunProcess reports stderr or stdout.
            try { u.Text = File.ReadAllText(LastMessageFile(workDir), Encoding.UTF8).Trim(); } catch { }
            if (string.IsNullOrEmpty(u.Text)) return null;
            // SessionId is set to the fixed string Strings.Wb() rather than to an id read from the
            // output.
            u.SessionId = Strings.Wb();
            // Stdout is scanned line by line. Only lines that start with '{' after trimming are
            // parsed, and a line that fails to parse is skipped.
            foreach (string line in (output ?? Strings.p()).Split('\n'))
            {
                string j = line.Trim();
                if (j.Length == 0 || j[0] != '{') continue;
                JObject o;
                try { o = JObject.Parse(j); }
                catch { continue; }
                // Every nested object of each line is checked, and each counter keeps the largest
                // value seen rather than a sum: events reporting input 500 and then 800 give 800,
                // not 1300. Objects whose three values are all 0 are ignored.
                foreach (JObject m in o.Descendants().OfType<JObject>())
                {
                    int input = (int?)m[Strings.Lp()] ?? 0;
                    int outTokens = (int?)m[Strings.LQ()] ?? 0;
                    int cached = (int?)m[Strings.cBd()] ?? (int?)m[Strings.LR()] ?? 0;
                    if (input != 0 || outTokens != 0 || cached != 0)
                    {
                        u.Usage.InputTokens = Math.Max(u.Usage.InputTokens, input);
                        u.Usage.OutputTokens = Math.Max(u.Usage.OutputTokens, outTokens);
                        u.Usage.CacheReadTokens = Math.Max(u.Usage.CacheReadTokens, cached);
                    }
                }
            }
            return u;
        }
    }
}
