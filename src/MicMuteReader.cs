/*
 * Reads JSON rule commands from standard input line by line and keeps one AppReader running for
 * each executable the current rules name. Program parses a line into a list of RuleSpec or
 * SpeakerRuleSpec and keeps the latest list of each kind. AppSpec.FromRules merges both lists by
 * lower-cased exe name, and ApplyRules then starts, updates or stops readers under the Readers
 * lock. Label texts pass through UiText.Normalize both when rules load and when elements are
 * compared, and Hosts matches host masks. Emit writes result lines under OutLock, while Diag
 * writes to stderr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Accessibility;
using System.Windows.Automation;

// Программа живёт, пока жива её stdin-труба: Smelter завершается — EOF или закрытый канал, и читатель
// выходит сам, останавливая все обходчики. Читает правила команд из stdin: {"cmd":"mic-mute-rules",
// "rules":[{"app":{"bundleIds":[...,"*.exe"],"hosts":[...]?},"sources":[{"area":"window","roles":[...],
// "textPrefix":true?,"texts":[...]}]}]} или {"cmd":"speaker-rules","rules":[...]} — правила микрофона
// и говорящих сводятся по исполняемым модулям приложений.
internal static class Program
{
    /// <summary>
    /// Guards Out, so that concurrent Emit calls each write a whole line.
    /// </summary>
    private static readonly object OutLock = new object();
    /// <summary>
    /// Keyed by exe name, ignoring case. In the shown code it is touched only inside lock(Readers),
    /// in Main and in ApplyRules.
    /// </summary>
    private static readonly Dictionary<string, AppReader> Readers = new Dictionary<string, AppReader>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A command replaces only the list of its own kind, so ApplyRules always merges the newest
    /// microphone list with the newest speaker list.
    /// </summary>
    private static List<RuleSpec> micRules = new List<RuleSpec>();
    private static List<SpeakerRuleSpec> speakerRules = new List<SpeakerRuleSpec>();

    /// <summary>
    /// ParseCommand sets exactly one of the two fields and leaves the other null, which is how Main
    /// tells which kind of rules arrived.
    /// </summary>
    private sealed class Command { public List<RuleSpec> Mic; public List<SpeakerRuleSpec> Speakers; }

    // CP866 Windows-консоли рвал кириллицу: хэндл Smelter принадлежит консоли, байты
    // идут через неё — UTF-8 явно.
    private static TextWriter Out;

    private static int Main(string[] args)
    {
        // AutoFlush sends each emitted line to the parent at once, and NewLine "\n" keeps line
        // endings LF instead of the Windows default CRLF.
        Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) {AutoFlush = true, NewLine = "\n"};
        Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) {AutoFlush = true});
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // With --once, the first command that parses is scanned a single time and the process
        // exits.
        bool once = Array.IndexOf(args, "--once") >= 0;

        // Host-match mode never reads rule commands and starts no readers.
        if (Array.IndexOf(args, "--host-match") >= 0) return HostMatchMode(input);

        string line;
        // ReadLine returns null once the parent closes stdin, which ends the loop and leads to the
        // shutdown below.
        while ((line = input.ReadLine()) != null)
        {
            Command command;
            // A line that fails to parse is reported by exception type name only and skipped. An
            // unknown "cmd" gives null and is skipped without a message.
            try { command = ParseCommand(line); }
            catch (Exception ex) { Diag("команда не разобрана: " + ex.GetType().Name); continue; }
            if (command == null) continue;
            if (once)
            {
                // Only one kind is scanned here: the microphone rules if the command carried them,
                // otherwise the speaker rules, with an empty list for the other kind.
                foreach (var app in command.Mic != null
                             ? AppSpec.FromRules(command.Mic, new List<SpeakerRuleSpec>())
                             : AppSpec.FromRules(new List<RuleSpec>(), command.Speakers))
                    new AppReader(app).ScanOnce();
                // Returns after the first command, so any later lines are never read.
                return 0;
            }
            if (command.Mic != null) micRules = command.Mic;
            if (command.Speakers != null) speakerRules = command.Speakers;
            // micChanged is true only for a microphone command, which tells each running reader
            // which kind of rules changed.
            ApplyRules(command.Mic != null);
        }

        // Stops every remaining reader under the lock before exit.
        lock (Readers)
        {
            foreach (var reader in Readers.Values)
                reader.Stop();
        }
        return 0;
    }

    private static void ApplyRules(bool micChanged)
    {
        // Builds the merged app list before taking the lock.
        var apps = AppSpec.FromRules(micRules, speakerRules);
        lock (Readers)
        {
            // keep collects every exe the new rules still name. Any reader whose exe is missing
            // from it is stopped and removed in the second loop.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var app in apps)
            {
                keep.Add(app.Exe);
                // An existing reader is updated in place rather than restarted.
                if (Readers.TryGetValue(app.Exe, out var running))
                {
                    running.Update(app, micChanged);
                }
                else
                {
                    var reader = new AppReader(app);
                    Readers[app.Exe] = reader;
                    reader.Start();
                }
            }
            // Iterates over a copy of the keys, because removing from a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (var exe in new List<string>(Readers.Keys))
            {
                if (keep.Contains(exe)) continue;
                Readers[exe].Stop();
                Readers.Remove(exe);
            }
            Diag("правила: приложений " + apps.Count + " (микрофон " + micRules.Count + ", говорящие " + speakerRules.Count + ")");
        }
    }

    // Проба масок хоста без обхода окон: пары в stdin построчно —
    // "<маска>\t<хост>"; ответ "1"/"0" тоже строкой.
    private static int HostMatchMode(TextReader input)
    {
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // For example, "*.example.com\tmeet.example.com" answers "1". A line without exactly
            // one tab gets no answer line at all.
            var parts = line.Split('\t');
            if (parts.Length != 2) continue;
            Emit(Hosts.Matches(parts[0], parts[1]) ? "1" : "0");
        }
        return 0;
    }

    internal static void Emit(string line)
    {
        lock (OutLock) Out.WriteLine(line);
    }

    internal static void Diag(string message)
    {
        // Only IOException is swallowed, so a closed stderr never stops the bridge.
        try { Console.Error.WriteLine("MicMuteReader: " + message); }
        catch (IOException) { /* труба диагностики могла закрыться; мост продолжает работать */ }
    }

    private static Command ParseCommand(string line)
    {
        // A line whose JSON is not an object yields null and is ignored by Main.
        var raw = Json.Parse(line) as Dictionary<string, object>;
        if (raw == null) return null;
        var cmd = raw.ContainsKey("cmd") ? raw["cmd"] as string : null;
        var rules = raw.ContainsKey("rules") ? raw["rules"] as List<object> : null;
        if ("mic-mute-rules".Equals(cmd))
        {
            var list = new List<RuleSpec>();
            // A microphone command with no "rules" list still yields an empty list, and this
            // replaces the previous microphone rules.
            if (rules == null) return new Command {Mic = list};
            foreach (var item in rules)
            {
                // Entries that RuleSpec.From rejects are dropped without notice.
                var rule = RuleSpec.From(item as Dictionary<string, object>);
                if (rule != null) list.Add(rule);
            }
            return new Command {Mic = list};
        }
        if ("speaker-rules".Equals(cmd))
        {
            var list = new List<SpeakerRuleSpec>();
            if (rules == null) return new Command {Speakers = list};
            foreach (var item in rules)
            {
                var rule = SpeakerRuleSpec.From(item as Dictionary<string, object>);
                if (rule != null) list.Add(rule);
            }
            return new Command {Speakers = list};
        }
        return null;
    }
}

// Одно приложение из правил команды: exe и источники, по которым проверяется состояние.
internal sealed class AppSpec
{
    public string Exe;
    /// <summary>
    /// True only when every microphone rule for this exe is limited to hosts. It is set at the end
    /// of FromRules.
    /// </summary>
    public bool OnlyPages;
    public bool ReportsHosts;     // хотя бы одно правило микрофона ограничено хостами вкладок
    public bool Anchored;         // хотя бы у одного источника есть якорные тексты
    public bool Mic;              // у приложения есть правила микрофона
    public List<SourceSpec> Sources = new List<SourceSpec>();
    public List<string> HostPatterns = new List<string>();
    public SpeakerApp Speaker;

    // Правила микрофона и говорящих сводятся по exe; только страницы — если у всех правил
    // микрофона этого приложения заданы хосты.
    public static List<AppSpec> FromRules(List<RuleSpec> rules, List<SpeakerRuleSpec> speakerRules)
    {
        var byExe = new Dictionary<string, AppSpec>(StringComparer.OrdinalIgnoreCase);
        var unrestricted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Speaker rules go first. Each exe gets one SpeakerApp that collects every speaker rule
        // naming it.
        foreach (var speaker in speakerRules)
        {
            foreach (var exe in speaker.Exes)
            {
                if (!byExe.TryGetValue(exe, out var app))
                {
                    app = new AppSpec {Exe = exe};
                    byExe[exe] = app;
                }
                if (app.Speaker == null) app.Speaker = new SpeakerApp();
                app.Speaker.Add(speaker);
            }
        }
        // Microphone sources from every rule for the same exe are appended to one Sources list.
        foreach (var rule in rules)
        {
            foreach (var exe in rule.Exes)
            {
                if (!byExe.TryGetValue(exe, out var app))
                {
                    app = new AppSpec {Exe = exe};
                    byExe[exe] = app;
                }
                app.Mic = true;
                app.Sources.AddRange(rule.Sources);
                if (rule.Sources.Exists(source => source.AnchorTexts.Count > 0)) app.Anchored = true;
                // A single rule without hosts marks the exe unrestricted. For example, rule A with
                // hosts ["*.example.com"] and rule B without hosts for the same exe give
                // ReportsHosts true but OnlyPages false.
                if (rule.Hosts == null)
                {
                    unrestricted.Add(exe);
                }
                else
                {
                    app.ReportsHosts = true;
                    app.HostPatterns.AddRange(rule.Hosts);
                }
            }
        }
        // An exe that has only speaker rules has ReportsHosts false, so its OnlyPages here is
        // false.
        foreach (var app in byExe.Values)
            app.OnlyPages = app.ReportsHosts && !unrestricted.Contains(app.Exe);
        return new List<AppSpec>(byExe.Values);
    }

    /// <summary>
    /// Returns true at the first source whose roles admit the element and that matches it by exact
    /// identifier, identifier suffix, label text or anchor text. Name and help text are both tried.
    /// </summary>
    public bool IsCandidate(string role, string automationId, string name, string help)
    {
        foreach (var source in Sources)
        {
            // Null Roles means the rule had no "roles" key, and any role passes. A "roles" value
            // that is present but empty gives an empty set, which rejects every role.
            if (source.Roles != null && !source.Roles.Contains(role)) continue;
            if (!string.IsNullOrEmpty(automationId))
            {
                if (source.Identifiers.Contains(automationId)) return true;
                foreach (var suffix in source.IdentifierSuffixes)
                    if (automationId.EndsWith(suffix, StringComparison.Ordinal)) return true;
            }
            if (LabelIn(source, name) || LabelIn(source, help)) return true;
            if (AnchorIn(source, name) || AnchorIn(source, help)) return true;
        }
        return false;
    }

    private static bool AnchorIn(SourceSpec source, string label)
    {
        // Anchor texts are always compared whole, even when TextPrefix is set.
        return !string.IsNullOrEmpty(label) && source.AnchorTexts.Count > 0
               && source.AnchorTexts.Contains(UiText.Normalize(label));
    }

    private static bool LabelIn(SourceSpec source, string label)
    {
        if (string.IsNullOrEmpty(label)) return false;
        var normalized = UiText.Normalize(label);
        // Without TextPrefix the normalized label must equal a rule text. For example, "Mute
        // Microphone" normalizes to "mute microphone".
        if (!source.TextPrefix) return source.Texts.Contains(normalized);
        // With TextPrefix, a prefix "mute" accepts "mute microphone" and also "muted".
        foreach (var prefix in source.Prefixes)
            if (normalized.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }
}

// Один источник правила: роли элемента; идентификаторы — точные и по суффиксу; тексты — целиком
// или как префиксы; якорь — дополнительные тексты, по которым элемент тоже считается кандидатом.
internal sealed class SourceSpec
{
    /// <summary>
    /// Null means no role filter. See IsCandidate.
    /// </summary>
    public HashSet<string> Roles;
    public HashSet<string> Identifiers = new HashSet<string>(StringComparer.Ordinal);
    public List<string> IdentifierSuffixes = new List<string>();
    public bool TextPrefix;
    /// <summary>
    /// Holds normalized texts. For each source only one of Texts and Prefixes is filled, chosen by
    /// TextPrefix.
    /// </summary>
    public HashSet<string> Texts = new HashSet<string>(StringComparer.Ordinal);
    public List<string> Prefixes = new List<string>();
    public HashSet<string> AnchorTexts = new HashSet<string>(StringComparer.Ordinal);
}

// Правило микрофона одного приложения: имена исполняемых модулей процесса; необязательный
// набор масок хоста вкладки; источники в окне.
internal sealed class RuleSpec
{
    public List<string> Exes = new List<string>();
    public List<string> Hosts;
    public List<SourceSpec> Sources = new List<SourceSpec>();

    /// <summary>
    /// Returns null when there is no "app" object, no bundle id ending in ".exe", no "sources"
    /// list, or no source with area "window".
    /// </summary>
    public static RuleSpec From(Dictionary<string, object> raw)
    {
        if (raw == null) return null;
        var app = Get(raw, "app") as Dictionary<string, object>;
        if (app == null) return null;
        var rule = new RuleSpec();
        // Keeps only ".exe" bundle ids, in lower case. For example, "Teams.EXE" becomes
        // "teams.exe", while "com.example.app" is dropped.
        foreach (var bundle in Strings(Get(app, "bundleIds")))
            if (bundle.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                rule.Exes.Add(bundle.ToLowerInvariant());
        if (rule.Exes.Count == 0) return null;
        var hosts = Get(app, "hosts");
        // Hosts stays null when the key is absent, meaning no host limit. A key that is present
        // always gives a list, and an empty list still counts as host-limited in FromRules.
        if (hosts != null) rule.Hosts = Strings(hosts);

        var sources = Get(raw, "sources") as List<object>;
        if (sources == null) return null;
        foreach (var item in sources)
        {
            var rawSource = item as Dictionary<string, object>;
            // Sources with any area other than "window" are skipped.
            if (rawSource == null || !"window".Equals(Get(rawSource, "area"))) continue;
            var source = new SourceSpec();
            var roles = Get(rawSource, "roles");
            if (roles != null) source.Roles = new HashSet<string>(Strings(roles), StringComparer.Ordinal);
            foreach (var text in Strings(Get(rawSource, "identifiers")))
                source.Identifiers.Add(text);
            source.IdentifierSuffixes.AddRange(Strings(Get(rawSource, "identifierSuffixes")));
            // Only a boxed bool true turns prefix mode on. The string "true" or a missing key
            // leaves it off.
            source.TextPrefix = true.Equals(Get(rawSource, "textPrefix"));
            var texts = Strings(Get(rawSource, "texts"));
            var state = Get(rawSource, "state") as Dictionary<string, object>;
            // When the state is read from text, the muted and unmuted labels also become candidate
            // texts.
            if (state != null && "text".Equals(Get(state, "from")))
            {
                texts.AddRange(Strings(Get(state, "muted")));
                texts.AddRange(Strings(Get(state, "unmuted")));
            }
            foreach (var text in texts)
            {
                // Normalized here so the texts compare equal to labels normalized in LabelIn.
                if (source.TextPrefix) source.Prefixes.Add(UiText.Normalize(text));
                else source.Texts.Add(UiText.Normalize(text));
            }
            var anchor = Get(rawSource, "anchor") as Dictionary<string, object>;
            if (anchor != null)
                foreach (var text in Strings(Get(anchor, "texts")))
                    source.AnchorTexts.Add(UiText.Normalize(text));
            rule.Sources.Add(source);
        }
        return rule.Sources.Count == 0 ? null : rule;
    }

    internal static object Get(Dictionary<string, object> raw, string key)
    {
        // Returns null both for a missing key and for a key whose value is null.
        return raw.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Never returns null. A value that is not a list gives an empty list, and items that are not
    /// strings or are empty are skipped.
    /// </summary>
    internal static List<string> Strings(object raw)
    {
        var result = new List<string>();
        var list = raw as List<object>;
        if (list == null) return result;
        foreach (var item in list)
        {
            var text = item as string;
            if (!string.IsNullOrEmpty(text)) result.Add(text);
        }
        return result;
    }
}

// Узел правила о говорящих: роли, классы, префиксы идентификаторов; тексты — нормализованные
// точные равенства и пары префикс∧суффикс.
internal class SpeakerNodeSpec
{
    public HashSet<string> Roles = new HashSet<string>(StringComparer.Ordinal);
    public List<string> ClassTokens = new List<string>();
    public List<string> IdentifierPrefixes = new List<string>();
    public HashSet<string> Texts = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Pattern texts are stored as given, not normalized, while the labels they are tested against
    /// are normalized.
    /// </summary>
    public List<string[]> Patterns = new List<string[]>();   // пары {prefix, suffix}

    protected void Read(Dictionary<string, object> raw)
    {
        foreach (var role in RuleSpec.Strings(RuleSpec.Get(raw, "roles"))) Roles.Add(role);
        ClassTokens.AddRange(RuleSpec.Strings(RuleSpec.Get(raw, "classTokens")));
        IdentifierPrefixes.AddRange(RuleSpec.Strings(RuleSpec.Get(raw, "identifierPrefixes")));
        foreach (var text in RuleSpec.Strings(RuleSpec.Get(raw, "texts")))
            Texts.Add(UiText.Normalize(text));
        var patterns = RuleSpec.Get(raw, "textPatterns") as List<object>;
        if (patterns == null) return;
        foreach (var item in patterns)
        {
            var pair = item as Dictionary<string, object>;
            if (pair == null) continue;
            // A missing prefix or suffix becomes "", so a pair that has only a suffix matches by
            // the ending alone.
            var prefix = RuleSpec.Get(pair, "prefix") as string ?? "";
            var suffix = RuleSpec.Get(pair, "suffix") as string ?? "";
            Patterns.Add(new[] {prefix, suffix});
        }
    }

    public static SpeakerNodeSpec From(Dictionary<string, object> raw)
    {
        if (raw == null) return null;
        var node = new SpeakerNodeSpec();
        node.Read(raw);
        // A node without roles is rejected, because Matches requires the element's role to be in
        // Roles.
        return node.Roles.Count == 0 ? null : node;
    }

    /// <summary>
    /// Every filter that is set must pass. For example, className "btn speaker active" with tokens
    /// ["speaker","active"] passes, while a node with no texts and no patterns matches on role,
    /// class and identifier alone.
    /// </summary>
    public bool Matches(string role, string className, string automationId, string name, string help)
    {
        if (!Roles.Contains(role)) return false;
        if (ClassTokens.Count > 0)
        {
            if (string.IsNullOrEmpty(className)) return false;
            // A null separator array splits on whitespace.
            var classes = className.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in ClassTokens)
                if (Array.IndexOf(classes, token) < 0) return false;
        }
        if (IdentifierPrefixes.Count > 0)
        {
            if (string.IsNullOrEmpty(automationId)) return false;
            if (!IdentifierPrefixes.Exists(prefix => automationId.StartsWith(prefix, StringComparison.Ordinal))) return false;
        }
        if (Texts.Count == 0 && Patterns.Count == 0) return true;
        return LabelMatches(name) || LabelMatches(help);
    }

    private bool LabelMatches(string label)
    {
        if (string.IsNullOrEmpty(label)) return false;
        var normalized = UiText.Normalize(label);
        if (Texts.Contains(normalized)) return true;
        foreach (var pair in Patterns)
            if (normalized.Length > pair[0].Length + pair[1].Length
                && normalized.StartsWith(pair[0], StringComparison.Ordinal)
                && normalized.EndsWith(pair[1], StringComparison.Ordinal)) return true;
        return false;
    }
}

// Один источник в правиле о говорящих: сам узел, необязательный родитель (within) со своим
// требованием, ограничения глубины и числа узлов обхода.
internal sealed class SpeakerSourceSpec : SpeakerNodeSpec
{
    public string Id;
    public SpeakerRuleSpec Rule;
    public SpeakerNodeSpec Within;
    public SpeakerNodeSpec WithinRequires;
    public int Depth;
    public int Nodes;
    public bool Ancestors;
    public bool Fast;

    /// <summary>
    /// Returns null when the source has no id or no roles. Within stays null if the "within" object
    /// is absent or has no roles, and WithinRequires is read only when "within" exists.
    /// </summary>
    public static SpeakerSourceSpec From(Dictionary<string, object> raw, SpeakerRuleSpec rule)
    {
        if (raw == null) return null;
        var source = new SpeakerSourceSpec {Rule = rule, Id = RuleSpec.Get(raw, "id") as string};
        source.Read(raw);
        if (string.IsNullOrEmpty(source.Id) || source.Roles.Count == 0) return null;
        var within = RuleSpec.Get(raw, "within") as Dictionary<string, object>;
        source.Within = SpeakerNodeSpec.From(within);
        if (within != null)
            source.WithinRequires = SpeakerNodeSpec.From(RuleSpec.Get(within, "requires") as Dictionary<string, object>);
        // The second argument is an upper bound, not a default. Depth 30 becomes 12, 5.7 becomes
        // 5, -3 becomes 0, and a missing value becomes 0.
        source.Depth = Count(RuleSpec.Get(raw, "depth"), 12);
        source.Nodes = Count(RuleSpec.Get(raw, "nodes"), 200);
        source.Ancestors = true.Equals(RuleSpec.Get(raw, "ancestors"));
        // Fast is on unless the rule says exactly false. Ancestors is off unless the rule says
        // exactly true.
        source.Fast = !false.Equals(RuleSpec.Get(raw, "fast"));
        return source;
    }

    private static int Count(object raw, int max)
    {
        // Only a double counts as a number here. The cast truncates toward zero after clamping
        // into the range 0 to max.
        return raw is double d ? (int)Math.Max(0.0, Math.Min(max, d)) : 0;
    }
}

// Правило одного клиента о говорящих: имя, исполняемые модули, необязательные маски хоста
// и источники.
internal sealed class SpeakerRuleSpec
{
    public string Name;
    public List<string> Exes = new List<string>();
    public List<string> Hosts;
    public List<SpeakerSourceSpec> Sources = new List<SpeakerSourceSpec>();

    public static SpeakerRuleSpec From(Dictionary<string, object> raw)
    {
        if (raw == null) return null;
        // Name, at least one ".exe" entry and at least one valid source are all required.
        var rule = new SpeakerRuleSpec {Name = RuleSpec.Get(raw, "name") as string};
        if (string.IsNullOrEmpty(rule.Name)) return null;
        foreach (var exe in RuleSpec.Strings(RuleSpec.Get(raw, "exes")))
            if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                rule.Exes.Add(exe.ToLowerInvariant());
        if (rule.Exes.Count == 0) return null;
        // A "hosts" value that is not a list leaves Hosts null, so the rule applies only where
        // there is no host.
        if (RuleSpec.Get(raw, "hosts") is List<object>)
            rule.Hosts = RuleSpec.Strings(RuleSpec.Get(raw, "hosts"));
        var sources = RuleSpec.Get(raw, "sources") as List<object>;
        if (sources == null) return null;
        foreach (var item in sources)
        {
            var source = SpeakerSourceSpec.From(item as Dictionary<string, object>, rule);
            if (source != null) rule.Sources.Add(source);
        }
        return rule.Sources.Count == 0 ? null : rule;
    }

    /// <summary>
    /// A rule without hosts applies only when host is null. A rule with hosts needs a non-null host
    /// that matches one pattern. global:: is needed because the field Hosts hides the class name.
    /// </summary>
    public bool AppliesTo(string host)
    {
        return Hosts == null ? host == null : host != null && Hosts.Exists(pattern => global::Hosts.Matches(pattern, host));
    }
}

// Один клиент для правил о говорящих: exe несёт все правила, которые к нему относятся.
// Правило без хостов снимает ограничение «только страницы».
internal sealed class SpeakerApp
{
    public List<SpeakerSourceSpec> Sources = new List<SpeakerSourceSpec>();
    public bool ReportsHosts;
    private bool unrestricted;
    /// <summary>
    /// True only if at least one rule had hosts and none was unlimited.
    /// </summary>
    public bool OnlyPages { get { return ReportsHosts && !unrestricted; } }
    public List<string> HostPatterns = new List<string>();
    /// <summary>
    /// Collects the Within roles when a source has a parent node, and the source's own roles
    /// otherwise.
    /// </summary>
    public HashSet<string> TopRoles = new HashSet<string>(StringComparer.Ordinal);

    public void Add(SpeakerRuleSpec rule)
    {
        Sources.AddRange(rule.Sources);
        if (rule.Hosts == null) unrestricted = true;
        else
        {
            ReportsHosts = true;
            HostPatterns.AddRange(rule.Hosts);
        }
        foreach (var source in rule.Sources)
            TopRoles.UnionWith(source.Within != null ? source.Within.Roles : source.Roles);
    }
}

internal static class UiText
{
    // Нормализация текста UI: Unicode NFC, пробелы как разделитель, схлопывание, нижний регистр.
    public static string Normalize(string text)
    {
        // NFC composition comes first, so composed and decomposed forms of the same letter compare
        // equal.
        var composed = text.Normalize(NormalizationForm.FormC);
        var builder = new StringBuilder(composed.Length);
        bool pendingSpace = false;
        foreach (var ch in composed)
        {
            if (char.IsWhiteSpace(ch) || ch == '\u00A0' || ch == '\u2007' || ch == '\u202F')
            {
                pendingSpace = true;
                continue;
            }
            if (pendingSpace && builder.Length > 0) builder.Append(' ');
            pendingSpace = false;
            builder.Append(ch);
        }
        return builder.ToString().ToLowerInvariant();
    }
}

// Масочное сопоставление хоста: точное равенство или «*.домен» (поддомен на любую глубину).
internal static class Hosts
{
    public static bool Matches(string pattern, string host)
    {
        // Only the host is trimmed and lower-cased. The pattern is compared exactly as given, so
        // "*.example.com" matches "Meet.Example.com." but an upper-case pattern matches nothing.
        var normal = host.Trim().ToLowerInvariant().TrimEnd('.');
        if (pattern.StartsWith("*.", StringComparison.Ordinal))
        {
            var suffix = pattern.Substring(1);
            // The suffix keeps the leading dot, so "example.com" already fails EndsWith; the length
            // check rejects a host that is only ".example.com", which TrimEnd cannot remove.
            return normal.EndsWith(suffix, StringComparison.Ordinal) && normal.Length > suffix.Length;
        }
        return normal == pattern;
    }

    /// <summary>
    /// Returns the lower-cased host of an absolute http or https URL, and null for anything else.
    /// </summary>
    public static string Of(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
        return uri.Host.ToLowerInvariant();
    }

    public static string Bare(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var trimmed = text.Trim();
        // Rejects text that contains a path, port, user part or space, so only a bare name such as
        // "meet.example.com" goes on.
        if (trimmed.Length == 0 || trimmed.IndexOfAny(new[] {'/', ':', '@', ' ', '\t'}) >= 0) return null;
        var host = Of("https://" + trimmed);
        // The parsed host must equal the input apart from case and surrounding dots, so any text
        // that Uri reinterprets gives null.
        return host != null && host.TrimEnd('.') == trimmed.ToLowerInvariant().Trim('.') ? host : null;
    }
}

internal sealed class Candidate
{
    public AutomationElement Element;
    public string Host;
    public string Ancestors;
}

/// <summary>
/// ChildId follows the MSAA convention: 0 (CHILDID_SELF) means Node itself, and other values name a
/// simple child of Node.
/// </summary>
internal sealed class MsaaCandidate
{
    public IAccessible Node;
    public int ChildId;
    public string Host;
    public string Ancestors;
}

internal sealed class WalkResult
{
    public List<Candidate> Uia = new List<Candidate>();
    public List<IntPtr> MsaaWindows = new List<IntPtr>();
    public List<MsaaCandidate> Gecko = new List<MsaaCandidate>();
    public List<string> Hosts = new List<string>();
    public bool Complete;
    /// <summary>
    /// Only the three candidate lists count here. Hosts and Complete do not affect Any.
    /// </summary>
    public bool Any { get { return Uia.Count > 0 || MsaaWindows.Count > 0 || Gecko.Count > 0; } }
}

// Попадание одного источника о говорящих.
internal sealed class SpeakerHit
{
    /// <summary>
    /// Source links back to its SpeakerRuleSpec through Source.Rule.
    /// </summary>
    public SpeakerSourceSpec Source;
    public AutomationElement Element;
    public string Host;
    public string Ancestors;
    public IntPtr Window;
    public string Described;
}

// Результат обхода клиента о говорящих: попадания, части, хосты и время обхода.
internal sealed class SpeakerWalk
{
    public List<SpeakerHit> Hits = new List<SpeakerHit>();
    public List<string> Parts = new List<string>();
    public List<string> Hosts = new List<string>();
    public bool Complete;
    public bool Fast;
    public long At;
}
