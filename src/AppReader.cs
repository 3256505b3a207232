using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

// Читатель одного приложения: находит его окна, обходит их (UIA, а где UIA не видит — MSAA)
// и раз в 250 мс перечитывает найденное; строка уходит в stdout, только когда её текст изменился.
internal sealed class AppReader
{
    const int ReadingMs = 250;
    // A walk older than this is redone, so new windows and controls are found.
    const long WalkMaxAgeMs = 2000;
    const string GeckoClass = "MozillaWindowClass";
    const string ChromiumClass = "Chrome_WidgetWin";

    static readonly Stopwatch Clock = Stopwatch.StartNew();

    // Guards app, the changed flags and stopped; everything else belongs to the reading thread.
    private readonly object gate = new object();
    private AppSpec app;
    private bool micChanged = true;
    private bool speakerChanged = true;
    private bool stopped;
    private readonly string exe;

    private WalkResult micWalk;
    private long micWalkAt;
    private SpeakerWalk speakerWalk;
    private string lastMic;
    private string lastSpeakers;
    private readonly HashSet<IntPtr> nudged = new HashSet<IntPtr>();
    private readonly HashSet<string> reasons = new HashSet<string>();

    public AppReader(AppSpec app)
    {
        this.app = app;
        exe = app.Exe;
    }

    public void Start()
    {
        new Thread(() =>
        {
            while (!Stopped)
            {
                Read();
                Thread.Sleep(ReadingMs);
            }
        }) {IsBackground = true, Name = "MicMuteReader " + exe}.Start();
    }

    // The next reading takes the new spec; the kind that changed is walked and reported anew.
    public void Update(AppSpec next, bool micChangedNow)
    {
        lock (gate)
        {
            app = next;
            if (micChangedNow) micChanged = true;
            else speakerChanged = true;
        }
    }

    public void Stop()
    {
        lock (gate) stopped = true;
    }

    public void ScanOnce()
    {
        Read();
    }

    private bool Stopped
    {
        get { lock (gate) return stopped; }
    }

    private void Read()
    {
        AppSpec spec;
        lock (gate)
        {
            spec = app;
            if (micChanged) { micWalk = null; lastMic = null; }
            if (speakerChanged) { speakerWalk = null; lastSpeakers = null; }
            micChanged = speakerChanged = false;
        }
        long now = Clock.ElapsedMilliseconds;
        bool walkMic = spec.Mic && (micWalk == null || !micWalk.Complete || !micWalk.Any || now - micWalkAt >= WalkMaxAgeMs);
        bool walkSpeakers = spec.Speaker != null && (speakerWalk == null || !speakerWalk.Complete
                                                     || speakerWalk.Hits.Count == 0 || now - speakerWalk.At >= WalkMaxAgeMs);
        if (walkMic || walkSpeakers)
        {
            var mic = walkMic ? new WalkResult {Complete = true} : null;
            var speakers = walkSpeakers ? new SpeakerWalk {Complete = true, At = now} : null;
            Walk(spec, mic, speakers);
            if (mic != null) { micWalk = mic; micWalkAt = now; }
            if (speakers != null) speakerWalk = speakers;
        }
        if (spec.Mic) Report(ref lastMic, ReadMic(spec, micWalk));
        if (spec.Speaker != null) Report(ref lastSpeakers, ReadSpeakers(spec, speakerWalk, walkSpeakers));
    }

    private void Report(ref string last, string line)
    {
        if (line == last) return;
        lock (gate)
        {
            // Checked under the lock, so nothing is written once Stop has returned.
            if (stopped) return;
            Program.Emit(line);
        }
        last = line;
    }

    // Discovery, window by window: pages first, so the seen sets keep an element's host, then the
    // window itself with no host.
    private void Walk(AppSpec spec, WalkResult mic, SpeakerWalk speakers)
    {
        var seen = new HashSet<string>();
        var hitSeen = new HashSet<string>();
        var geckoTexts = new List<string>();
        var candidates = new List<Candidate>();
        var hits = new List<SpeakerHit>();
        SpeakerApp speaker = speakers != null ? spec.Speaker : null;
        foreach (AutomationElement window in Windows())
        {
            int candidatesBefore = candidates.Count, hitsBefore = hits.Count;
            int geckoBefore = mic != null ? mic.Gecko.Count : 0;
            try
            {
                AutomationElement.AutomationElementInformation info = window.Current;
                var hwnd = new IntPtr(info.NativeWindowHandle);
                string className = info.ClassName ?? "";
                bool gecko = className == GeckoClass;
                bool chromium = className.StartsWith(ChromiumClass, StringComparison.Ordinal);
                if (mic != null && gecko && !Msaa.Collect(hwnd, spec, geckoTexts, mic.Hosts, mic.Gecko))
                    mic.Complete = false;
                // Asked before a Chromium window's first UIA scan; marked first, so a window whose
                // nudge fails is not nudged again.
                if (chromium && nudged.Add(hwnd)) Msaa.Nudge(hwnd);
                AppSpec micSpec = mic != null && !gecko ? spec : null;
                foreach (var page in Pages(window, micSpec, speaker))
                {
                    bool micPage = micSpec != null && micSpec.HostPatterns.Exists(p => Hosts.Matches(p, page.Value));
                    bool speakerPage = speaker != null && speaker.HostPatterns.Exists(p => Hosts.Matches(p, page.Value));
                    if (micPage && !mic.Hosts.Contains(page.Value)) mic.Hosts.Add(page.Value);
                    if (speakerPage && !speakers.Hosts.Contains(page.Value)) speakers.Hosts.Add(page.Value);
                    if (micPage || speakerPage)
                        Uia.Scan(page.Key, micPage ? micSpec : null, speakerPage ? speaker : null, page.Value,
                                 candidates, seen, hits, hitSeen);
                }
                Uia.Scan(window, micSpec != null && !micSpec.OnlyPages ? micSpec : null,
                         speaker != null && !speaker.OnlyPages ? speaker : null, null, candidates, seen, hits, hitSeen);
                for (int i = candidatesBefore; i < candidates.Count; i++)
                    if (spec.Anchored) candidates[i].Ancestors = Uia.Ancestors(candidates[i].Element);
                for (int i = hitsBefore; i < hits.Count; i++)
                {
                    hits[i].Window = hwnd;
                    if (hits[i].Source.Ancestors) hits[i].Ancestors = Uia.Ancestors(hits[i].Element);
                }
                if (micSpec != null && chromium && candidates.Count == candidatesBefore) mic.MsaaWindows.Add(hwnd);
            }
            catch (Exception ex) when (Fails(ex))
            {
                // The window is left out of this walk, which is then redone at the next reading.
                candidates.RemoveRange(candidatesBefore, candidates.Count - candidatesBefore);
                hits.RemoveRange(hitsBefore, hits.Count - hitsBefore);
                if (mic != null)
                {
                    mic.Gecko.RemoveRange(geckoBefore, mic.Gecko.Count - geckoBefore);
                    mic.Complete = false;
                }
                if (speakers != null) speakers.Complete = false;
                Fail(ex);
            }
        }
        if (mic != null) mic.Uia = candidates;
        if (speakers != null)
        {
            speakers.Hits = hits;
            speakers.Fast = hits.Exists(hit => hit.Source.Fast);
        }
    }

    // Top-level windows of the app's processes: the processes named like the exe without ".exe".
    private List<AutomationElement> Windows()
    {
        var windows = new List<AutomationElement>();
        string name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
        foreach (Process process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    foreach (AutomationElement window in AutomationElement.RootElement.FindAll(
                                 TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id)))
                        windows.Add(window);
                }
                catch (Exception ex) when (Fails(ex))
                {
                    Fail(ex);
                }
            }
        }
        return windows;
    }

    // The window's pages with their hosts. A window with no page may be a picture-in-picture
    // window, whose whole tree is then the page of the host it names.
    private static List<KeyValuePair<AutomationElement, string>> Pages(AutomationElement window, AppSpec mic, SpeakerApp speaker)
    {
        var pages = new List<KeyValuePair<AutomationElement, string>>();
        if ((mic == null || mic.HostPatterns.Count == 0) && (speaker == null || speaker.HostPatterns.Count == 0))
            return pages;
        foreach (AutomationElement document in window.FindAll(TreeScope.Descendants, Uia.DocumentCondition))
        {
            string address = Uia.ValueOf(document);
            if (string.IsNullOrEmpty(address) || address == Uia.BlankDocument) continue;
            string host = Hosts.Of(address);
            pages.Add(new KeyValuePair<AutomationElement, string>(document, host));
        }
        if (pages.Count == 0)
        {
            string host = Uia.PictureInPictureHost(window);
            if (host != null) pages.Add(new KeyValuePair<AutomationElement, string>(window, host));
        }
        pages.RemoveAll(page => page.Value == null);
        return pages;
    }

    // Mic elements: the UIA candidates, the Gecko candidates, then the MSAA windows, each text
    // once. A candidate that no longer answers has the walk redone at the next reading.
    private string ReadMic(AppSpec spec, WalkResult walk)
    {
        var elements = new List<string>();
        var hosts = new List<string>(walk.Hosts);
        foreach (Candidate candidate in walk.Uia)
            Add(elements, walk, () => Uia.Describe(candidate.Element, spec, candidate.Host, true, candidate.Ancestors));
        foreach (MsaaCandidate candidate in walk.Gecko)
            Add(elements, walk, () => Msaa.Reread(candidate, spec));
        foreach (IntPtr hwnd in walk.MsaaWindows)
        {
            try { Msaa.Collect(hwnd, spec, elements, hosts, null); }
            catch (Exception ex) when (Fails(ex)) { Fail(ex); }
        }
        return Line("elements", elements, spec.ReportsHosts ? hosts : null);
    }

    private void Add(List<string> elements, WalkResult walk, Func<string> describe)
    {
        string text = null;
        try { text = describe(); }
        catch (Exception ex) when (Fails(ex)) { Fail(ex); }
        if (text == null) walk.Complete = false;
        else if (!elements.Contains(text)) elements.Add(text);
    }

    // Speaker records in hit order: hits of a Fast source at every reading, the others only at
    // the reading right after their walk.
    private string ReadSpeakers(AppSpec spec, SpeakerWalk walk, bool walked)
    {
        walk.Parts = new List<string>();
        foreach (SpeakerHit hit in walk.Hits)
        {
            if (walked || hit.Source.Fast)
            {
                try { hit.Described = Uia.DescribeSpeaker(hit); }
                catch (Exception ex) when (Fails(ex)) { hit.Described = null; Fail(ex); }
                if (hit.Described == null) walk.Complete = false;
            }
            if (hit.Described != null) walk.Parts.Add(hit.Described);
        }
        return Line("speakers", walk.Parts, spec.Speaker.ReportsHosts ? walk.Hosts : null);
    }

    // One output line: {"exe":…,"<kind>":[records…],"hosts":[…]}, "hosts" only where given.
    private string Line(string kind, List<string> records, List<string> hosts)
    {
        var line = new StringBuilder("{\"exe\":");
        Json.Write(line, exe);
        line.Append(",\"").Append(kind).Append("\":[").Append(string.Join(",", records)).Append(']');
        if (hosts != null)
        {
            line.Append(",\"hosts\":[");
            for (int i = 0; i < hosts.Count; i++)
            {
                if (i > 0) line.Append(',');
                Json.Write(line, hosts[i]);
            }
            line.Append(']');
        }
        return line.Append('}').ToString();
    }

    // What a window that closes or fails while it is read throws; MSAA may be missing altogether.
    private static bool Fails(Exception ex)
    {
        return ex is ElementNotAvailableException || ex is COMException || ex is InvalidOperationException || ex is DllNotFoundException;
    }

    private void Fail(Exception ex)
    {
        string reason = exe + ": " + ex.GetType().Name + ": " + ex.Message;
        if (reasons.Add(reason)) Program.Diag(reason);
    }
}
