/*
 * Base class for running an external command-line agent as a child process for one question.
 * RunProcess finds the executable, creates the per-provider folder under ApplicationData and lets
 * the subclass write its files there. It then starts the process with the arguments from
 * BuildArguments, optionally writes the question to stdin, reads stdout and stderr, and passes
 * stdout to the subclass's ParseOutput. Static helpers cover argument quoting, tolerant JSON
 * parsing and trimming error text. AllProviders is the fixed list that FindById and InstalledOnes
 * search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QUANOVIO.Shared;
using Providers;
using Strings = Resources.Strings;

namespace RevitBridge
{
    /// <summary>외부 CLI 에이전트 브리지.</summary>
    internal abstract class CliProvider
    {
        public static readonly CliProvider[] AllProviders = { new GallebexCodeProvider(), new GeminiCliProvider(), new CodexCliProvider() };

        public abstract string Id { get; }
        /// <summary>UI 표시 이름.</summary>
        public abstract string Label { get; }
        /// <summary>찾을 실행 파일명(우선순위 순).</summary>
        protected abstract string[] ExeNames { get; }
        /// <summary>설치 방법 한 줄.</summary>
        public abstract string InstallHint { get; }

        /// <summary>백엔드가 읽는 설정 파일을 작업 폴더에 쓴다.</summary>
        protected abstract void PrepareWorkspace(string dir);
        /// <summary>
        /// Must return one string of already quoted arguments; sessionId may be null or empty.
        /// </summary>
        protected abstract string BuildArguments(string workDir, string sessionId, string question);
        /// <summary>출력을 결과로 바꾼다. 응답이 없으면 null.</summary>
        protected abstract CliResult ParseOutput(string output, string workDir);
        /// <summary>
        /// When true, RunProcess writes the question to stdin before closing it.
        /// </summary>
        protected virtual bool QuestionOnStdin => false;

        /// <summary>
        /// Matches without regard to case. An unknown or null id returns null, which sends
        /// ChatSession to the direct API path.
        /// </summary>
        public static CliProvider FindById(string id) { return AllProviders.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>설치된 백엔드만.</summary>
        public static IEnumerable<CliProvider> InstalledOnes => AllProviders.Where(b => b.Installed);

        /// <summary>백엔드 실행 파일 경로. 없으면 null.</summary>
        public string FindExecutable()
        {
            // Looks first in a fixed folder under ApplicationData, then in each directory listed
            // in the environment variable Strings.Lz(), split on ';' with quotes trimmed. ExeNames
            // is tried in order and the first existing file wins.
            string ownDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.LZ());
            foreach (string exe in ExeNames)
                try { string p = Path.Combine(ownDir, exe); if (File.Exists(p)) return p; } catch { }
            try
            {
                foreach (string dir in (Environment.GetEnvironmentVariable(Strings.Lz()) ?? Strings.p()).Split(';'))
                {
                    if (dir.Length == 0) continue;
                    // A malformed entry only skips that one path.
                    foreach (string exe in ExeNames) try { string p = Path.Combine(dir.Trim('\"'), exe); if (File.Exists(p)) return p; } catch { }
                }
            } catch { }
            return null;
        }
        /// <summary>
        /// Searches the disk again every time it is read.
        /// </summary>
        public bool Installed => FindExecutable() != null;

        protected string GetWorkDir()
        {
            // There is one folder per provider Id, reused across runs, so files from earlier runs
            // stay unless a provider removes them.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.cg(), Strings.lA(), Id);
            Directory.CreateDirectory(dir);
            return dir;
        }
        /// <summary>
        /// Creates the parent folder first and writes UTF-8 without a BOM.
        /// </summary>
        protected static void WriteTextFile(string path, string content)
        { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, content, new UTF8Encoding(false)); }
        protected static string McpConfigJson() => new JObject { [Strings.kf()] = new JObject { [Strings.kB()] = new JObject { [Strings.La()] = Strings.la(), [Strings.kG()] = AppSettings.Url } } }.ToString();
        protected static string Guidance => Strings.lB() + AppSettings.LengthRule;

        /// <summary>설치된 실행 파일을 한 번 돌리고 결과를 돌려준다.</summary>
        public CliResult RunProcess(string question, string sessionId, int timeoutMs)
        {
            string install = FindExecutable();
            if (install == null) throw new InvalidOperationException(Lang.T(Label + Strings.lb(), Label + Strings.lC()) + InstallHint);
            string work = GetWorkDir();
            PrepareWorkspace(work);
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = install,
                Arguments = BuildArguments(work, sessionId, question),
                WorkingDirectory = work,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
            };
            string output, error;
            Process p = Process.Start(psi);
            using (p)
            {
                if (QuestionOnStdin) p.StandardInput.Write(question);
                // Stdin is closed even when nothing was written, so a process reading input sees
                // its end.
                p.StandardInput.Close();
                // Both streams are read at the same time before waiting, so a full output pipe
                // cannot stall the process until the timeout.
                Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
                // On timeout the process is killed and an exception is thrown; a failing Kill is
                // ignored.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new InvalidOperationException(Lang.T(Strings.lc(), Strings.lD())); }
                output = o.Result ?? Strings.p();
                error = e.Result ?? Strings.p();
            }
            CliResult result = ParseOutput(output, work);
            // Null or blank text counts as an error. The message uses stderr when it has any text,
            // else stdout.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
                throw new InvalidOperationException(FormatError(error.Length > 0 ? error : output));
            return result;
        }

        protected static JObject TryParseJsonObject(string text)
        {
            // Parsing starts at the first '{', so leading log lines are skipped; text that still
            // fails to parse gives null.
            int i = (text ?? Strings.p()).IndexOf('{');
            if (i < 0) return null;
            try { return JObject.Parse(text.Substring(i)); }
            catch { return null; }
        }
        /// <summary>인수로 쓰는 문자열을 명령줄 규칙대로 따옴표로 감싼다.</summary>
        protected static string QuoteArgument(string s)
        {
            // Backslashes are counted and written only once the next character is known. Before a
            // quote they are doubled, plus one more to escape the quote; before other characters
            // they stay as they are; at the end they are doubled before the closing quote, so
            // input ending in x\ ends as x\\ inside it.
            s = s ?? Strings.p();
            StringBuilder b = new StringBuilder(Strings.aF());
            int pend = 0;
            foreach (char ch in s)
                if (ch == '\\') pend++;
                else
                {
                    if (ch == '"') b.Append('\\', pend * 2 + 1).Append('"');
                    else b.Append('\\', pend).Append(ch);
                    pend = 0;
                }
            b.Append('\\', pend * 2).Append('"');
            return b.ToString();
        }
        protected static string FormatError(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return Lang.T(Strings.ld(), Strings.lE());
            // Trims the text and cuts it at 400 characters, adding Strings.le() after the cut;
            // blank input gives a fixed message instead.
            s = s.Trim(); if (s.Length > 400) s = s.Substring(0, 400) + Strings.le();
            return s;
        }

        /// <summary>
        /// Each ParseOutput fills this one field at a time; fields it leaves unset keep their
        /// defaults.
        /// </summary>
        internal sealed class CliResult
        {
            public string Text;
            public string SessionId;
            public TokenUsage Usage;
            public double CostUsd;
        }
    }
}
