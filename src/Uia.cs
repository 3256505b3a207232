/*
 * Reads UI Automation trees for candidate controls and speaker sources. Scan runs one cached
 * FindAll under a root and sorts each result two ways: by AppSpec.IsCandidate into Candidates, and
 * by the speaker sources into SpeakerHits. Both are deduplicated through caller-owned sets keyed
 * on runtime ids. Later reads go through Describe, which can refresh the cache, and
 * DescribeSpeaker, which re-caches a hit's subtree before writing it out as JSON. Ancestors builds
 * a candidate's chain once at discovery. PictureInPictureHost does a bounded breadth-first search
 * for a host label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Automation;

// UI Automation element matching and reading.
internal static class Uia
{
    public const string BlankDocument = "about:blank";

    // Everything the readers hand around is cached: one cross-process round trip per element
    // instead of one per property.
    static CacheRequest Request()
    {
        // Full mode keeps the element usable for live calls as well. ToggleState is cached next to
        // IsTogglePatternAvailable so that Describe reads the state only when the pattern exists.
        var request = new CacheRequest();
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.HelpTextProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.BoundingRectangleProperty);
        request.Add(AutomationElement.RuntimeIdProperty);
        request.Add(AutomationElement.IsTogglePatternAvailableProperty);
        request.Add(TogglePattern.ToggleStateProperty);
        request.AutomationElementMode = AutomationElementMode.Full;
        return request;
    }

    static Dictionary<string, ControlType> LoadControlTypes()
    {
        // Each public static ControlType field is keyed by its RoleOf name; for example,
        // ControlType.SplitButton is stored under "SplitButton". This is the form Scan compares
        // with, so role names from the specs can be turned back into ControlTypes.
        var types = new Dictionary<string, ControlType>(StringComparer.Ordinal);
        foreach (FieldInfo field in typeof(ControlType).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var type = field.GetValue(null) as ControlType;
            if (type != null) types[RoleOf(type)] = type;
        }
        return types;
    }

    static Condition RolesCondition(IEnumerable<string> roles)
    {
        // Role names with no matching ControlType are dropped without notice. A single match is
        // returned bare instead of being wrapped in an OrCondition, and null means none resolved,
        // which callers treat as nothing to search.
        var conditions = new List<Condition>();
        foreach (string role in roles)
        {
            ControlType type;
            if (ControlTypes.TryGetValue(role, out type))
                conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, type));
        }
        if (conditions.Count == 0) return null;
        return conditions.Count == 1 ? conditions[0] : new OrCondition(conditions.ToArray());
    }

    // Bulk scans walk the raw view inside one cached FindAll: one cross-process call per scan
    // instead of one per element. Speaker scans cache the class; plain candidate scans skip it.
    static CacheRequest ScanRequest()
    {
        // The raw view makes FindAll see elements that the control view hides. ClassName is added
        // because MatchSpeaker compares it.
        var request = Request();
        request.Add(AutomationElement.ClassNameProperty);
        request.TreeFilter = Automation.RawViewCondition;
        return request;
    }

    static CacheRequest SpeakerRequest(bool subtree)
    {
        // With subtree set, the element and its whole raw-view subtree are cached in one call, so
        // AppendNode can read CachedChildren without further round trips. Without subtree, only
        // the element itself is cached.
        var request = new CacheRequest();
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.HelpTextProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.ClassNameProperty);
        request.Add(AutomationElement.RuntimeIdProperty);
        request.TreeFilter = Automation.RawViewCondition;
        request.TreeScope = subtree
            ? TreeScope.Element | TreeScope.Children | TreeScope.Descendants
            : TreeScope.Element;
        request.AutomationElementMode = AutomationElementMode.Full;
        return request;
    }

    public static string RuntimeIdOf(AutomationElement element)
    {
        // The runtime id ints are joined with dots; for example, {42, 1234, 5} becomes
        // "42.1234.5". This string is the dedup key in Scan and AddHit.
        return String.Join(".", Array.ConvertAll(element.GetRuntimeId(), x => x.ToString(CultureInfo.InvariantCulture)));
    }

    // Microphone candidates plus speaker queries whose predicate classes were resolved by the
    // supervisor.
    public static void Scan(AutomationElement root, AppSpec mic, SpeakerApp speaker, string host, List<Candidate> found, HashSet<string> seen, List<SpeakerHit> hits, HashSet<string> hitSeen)
    {
        // When both inputs are present the conditions are ORed. When mic is null and the speaker
        // roles resolve to nothing, the method adds nothing and returns.
        Condition speakerRoles = speaker == null ? null : RolesCondition(speaker.TopRoles);
        Condition condition;
        if (mic != null && speakerRoles != null)
            condition = new OrCondition(CandidateCondition, speakerRoles);
        else if (mic != null)
            condition = CandidateCondition;
        else if (speakerRoles != null)
            condition = speakerRoles;
        else
            return;

        AutomationElementCollection all;
        // The cache request is active only around FindAll, so every returned element carries its
        // properties already. ScanRequest is used only when a speaker is present, because only
        // speaker matching needs ClassName.
        using ((speaker != null ? ScanRequest() : Request()).Activate())
        {
            all = root.FindAll(TreeScope.Descendants, condition);
        }
        foreach (AutomationElement current in all)
        {
            AutomationElement.AutomationElementInformation cached = current.Cached;
            string role = RoleOf(cached.ControlType);
            // Results of the combined condition can include speaker-only roles, so CandidateRoles
            // filters them again. seen.Add comes last, so an element is marked seen only after it
            // qualifies.
            if (mic != null && CandidateRoles.Contains(role) &&
                mic.IsCandidate(role, cached.AutomationId, cached.Name, cached.HelpText) && seen.Add(RuntimeIdOf(current)))
                found.Add(new Candidate { Element = current, Host = host });
            if (speaker != null) MatchSpeaker(current, role, speaker, host, hits, hitSeen);
        }
    }

    static void MatchSpeaker(AutomationElement element, string role, SpeakerApp speaker, string host, List<SpeakerHit> hits, HashSet<string> hitSeen)
    {
        AutomationElement.AutomationElementInformation cached = element.Cached;
        string className = cached.ClassName;
        // A source without Within is tested against the element itself. A source with Within
        // treats the element as a scope and searches its descendants for source.Roles, optionally
        // requiring a matching direct child first.
        foreach (SpeakerSourceSpec source in speaker.Sources)
        {
            if (!source.Rule.AppliesTo(host))
                continue;
            if (source.Within == null)
            {
                if (source.Matches(role, className, cached.AutomationId, cached.Name, cached.HelpText))
                    AddHit(element, source, host, hits, hitSeen);
                continue;
            }
            if (!source.Within.Matches(role, className, cached.AutomationId, cached.Name, cached.HelpText))
                continue;
            Condition nested = RolesCondition(source.Roles);
            if (nested == null)
                continue;
            AutomationElementCollection descendants;
            // Leaving through continue still disposes the activation. The cache therefore covers
            // both the children search in HasRequiredScopeChild and the descendant search.
            using (ScanRequest().Activate())
            {
                if (source.WithinRequires != null && !HasRequiredScopeChild(element, source.WithinRequires))
                    continue;
                descendants = element.FindAll(TreeScope.Descendants, nested);
            }
            foreach (AutomationElement candidate in descendants)
            {
                AutomationElement.AutomationElementInformation node = candidate.Cached;
                if (!source.Matches(RoleOf(node.ControlType), node.ClassName, node.AutomationId, node.Name, node.HelpText))
                    continue;
                AddHit(candidate, source, host, hits, hitSeen);
            }
        }
    }

    /// <summary>
    /// Only direct children are checked. Required roles that resolve to no ControlType make this
    /// false.
    /// </summary>
    static bool HasRequiredScopeChild(AutomationElement element, SpeakerNodeSpec required)
    {
        Condition roles = RolesCondition(required.Roles);
        if (roles == null) return false;
        foreach (AutomationElement child in element.FindAll(TreeScope.Children, roles))
        {
            AutomationElement.AutomationElementInformation node = child.Cached;
            if (required.Matches(RoleOf(node.ControlType), node.ClassName, node.AutomationId, node.Name, node.HelpText))
                return true;
        }
        return false;
    }

    static void AddHit(AutomationElement element, SpeakerSourceSpec source, string host, List<SpeakerHit> hits, HashSet<string> hitSeen)
    {
        // The key combines rule, source and element. One element can therefore hit several
        // sources, but each pair is recorded once for as long as hitSeen is shared.
        if (!hitSeen.Add(source.Rule.Name + "/" + source.Id + "/" + RuntimeIdOf(element))) return;
        hits.Add(new SpeakerHit { Source = source, Element = element, Host = host });
    }

    // A speaker record with its declared relationship nodes.
    public static string DescribeSpeaker(SpeakerHit hit)
    {
        SpeakerSourceSpec source = hit.Source;
        // The refresh caches a subtree only when the source asks for depth. The element is then
        // matched again, because it may have changed since the scan; a mismatch returns null.
        AutomationElement element = hit.Element.GetUpdatedCache(SpeakerRequest(source.Depth > 0));
        AutomationElement.AutomationElementInformation cached = element.Cached;
        if (!source.Matches(RoleOf(cached.ControlType), cached.ClassName, cached.AutomationId, cached.Name, cached.HelpText))
            return null;
        var builder = new StringBuilder();
        builder.Append("{\"rule\":");
        Json.Write(builder, source.Rule.Name);
        builder.Append(",\"source\":");
        Json.Write(builder, source.Id);
        if (hit.Host != null)
        {
            builder.Append(",\"host\":");
            Json.Write(builder, hit.Host);
        }
        if (hit.Ancestors != null)
            builder.Append(",\"anc\":").Append(hit.Ancestors);
        // A minimized window is flagged "min" and not also "occ", so at most one of the two flags
        // appears.
        if (Hwnds.Minimized(hit.Window)) builder.Append(",\"min\":true");
        else if (Hwnds.Unseen(hit.Window)) builder.Append(",\"occ\":true");
        builder.Append(",\"nodes\":[");
        int count = 0;
        AppendNode(builder, element, 0, source, ref count);
        builder.Append("]}");
        return builder.ToString();
    }

    /// <summary>
    /// Nodes are written depth-first in preorder, with count shared across the recursion. Because
    /// the cap is checked before each child, the total is exact. For example, with Nodes 3 the
    /// output is the root, its first child and that child's first child, and then every loop stops.
    /// The root is always written even when Nodes is zero or negative.
    /// </summary>
    static void AppendNode(StringBuilder builder, AutomationElement node, int depth, SpeakerSourceSpec source, ref int count)
    {
        AutomationElement.AutomationElementInformation cached = node.Cached;
        if (count > 0) builder.Append(',');
        count++;
        builder.Append("{\"d\":").Append(depth.ToString(CultureInfo.InvariantCulture)).Append(",\"role\":");
        Json.Write(builder, RoleOf(cached.ControlType));
        NodeField(builder, "title", cached.Name);
        NodeField(builder, "help", cached.HelpText);
        NodeField(builder, "cls", cached.ClassName);
        NodeField(builder, "id", cached.AutomationId);
        builder.Append('}');
        if (depth >= source.Depth)
            return;
        AutomationElementCollection children;
        // If the subtree was not cached, reading CachedChildren throws, and this branch just ends.
        try { children = node.CachedChildren; } catch (InvalidOperationException) { return; }
        if (children == null)
            return;
        foreach (AutomationElement child in children)
        {
            if (count >= Math.Max(1, source.Nodes))
                return;
            AppendNode(builder, child, depth + 1, source, ref count);
        }
    }

    static void NodeField(StringBuilder builder, string key, string value)
    {
        // Null or empty values leave the key out instead of writing an empty string.
        if (String.IsNullOrEmpty(value)) return;
        builder.Append(",\"").Append(key).Append("\":");
        Json.Write(builder, value);
    }

    // One candidate element as a pinned-schema element line, or null when it stopped being
    // one (moved or renamed between discovery and this read). The cached property bag carries
    // every field the candidate schema has. `host` is non-null only for an element inside an
    // Electron page. `ancestors` is this element's chain as ALREADY-ENCODED Json text (see
    // Element.WithAncestors): the walk that produces it runs once per candidate, not once per
    // reading tick.
    public static string Describe(AutomationElement element, AppSpec app, string host, bool fresh, string ancestors)
    {
        // When fresh is false, the cache from the scan is used as it stands. When true, all fields
        // are re-read in one round trip.
        AutomationElement source = element;
        if (fresh) source = element.GetUpdatedCache(Request());
        AutomationElement.AutomationElementInformation info = source.Cached;
        string role = RoleOf(info.ControlType);
        if (!app.IsCandidate(role, info.AutomationId, info.Name, info.HelpText)) return null;
        int? state = null;
        // ToggleState.Indeterminate leaves state null, as does a missing toggle pattern.
        if ((bool)source.GetCachedPropertyValue(AutomationElement.IsTogglePatternAvailableProperty))
        {
            var toggle = (ToggleState)source.GetCachedPropertyValue(TogglePattern.ToggleStateProperty);
            if (toggle == ToggleState.On) state = 1;
            else if (toggle == ToggleState.Off) state = 0;
        }
        // An empty rectangle gives null width and height instead of the sizes of Rect.Empty.
        Rect box = info.BoundingRectangle;
        return Element.WithAncestors(
            Element.Json(role, info.Name, info.HelpText, info.AutomationId, state,
                box.IsEmpty ? (double?)null : box.Width, box.IsEmpty ? (double?)null : box.Height, host),
            ancestors);
    }

    // The raw-view chain above an element as RuntimeIds, nearest first, up to and including
    // the enclosing Document and at most 64 entries long.
    public static string Ancestors(AutomationElement element)
    {
        // Only role and runtime id are cached per parent. The walk stops at the tree root, at 64
        // entries, at a parent with no runtime id, or right after adding a Document, which is kept
        // in the chain.
        var request = new CacheRequest();
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.RuntimeIdProperty);
        TreeWalker walker = TreeWalker.RawViewWalker;
        var chain = new List<string>();
        for (AutomationElement parent = walker.GetParent(element, request);
             parent != null && chain.Count < 64;
             parent = walker.GetParent(parent, request))
        {
            var id = parent.GetCachedPropertyValue(AutomationElement.RuntimeIdProperty) as int[];
            if (id == null)
                break;
            chain.Add(String.Join(".", Array.ConvertAll(id, x => x.ToString(CultureInfo.InvariantCulture))));
            if (parent.Cached.ControlType == ControlType.Document)
                break;
        }
        return Element.Ancestors(chain);
    }

    /// <summary>
    /// A queue entry for the breadth-first search. It holds the depth below the window and whether
    /// some ancestor is the frame view.
    /// </summary>
    sealed class HeaderNode
    {
        public AutomationElement Element;
        public int Depth;
        public bool InFrame;
    }

    // A picture-in-picture window shows its page's host as a text label inside its frame view;
    // a bounded breadth-first walk outside any Document finds it.
    const string PictureInPictureFrame = "PictureInPictureBrowserFrameView";
    const int PictureInPictureMaxDepth = 7;
    const int PictureInPictureMaxNodes = 120;

    public static string PictureInPictureHost(AutomationElement window)
    {
        // Every dequeued node counts toward the 120 limit, including skipped Documents, whose
        // subtrees are never entered. Properties are read live per node. The first Text inside the
        // frame for which Hosts.Bare gives a host wins. Nodes at depth 7 are examined but not
        // expanded.
        TreeWalker walker = TreeWalker.RawViewWalker;
        var pending = new Queue<HeaderNode>();
        pending.Enqueue(new HeaderNode { Element = window });
        int visited = 0;
        while (pending.Count > 0 && visited < PictureInPictureMaxNodes)
        {
            HeaderNode node = pending.Dequeue();
            visited++;
            AutomationElement.AutomationElementInformation info = node.Element.Current;
            if (info.ControlType == ControlType.Document)
                continue;
            if (node.InFrame && info.ControlType == ControlType.Text)
            {
                string host = Hosts.Bare(info.Name);
                if (host != null) return host;
            }
            if (node.Depth >= PictureInPictureMaxDepth)
                continue;
            bool inFrame = node.InFrame || info.ClassName == PictureInPictureFrame;
            for (AutomationElement child = walker.GetFirstChild(node.Element);
                 child != null;
                 child = walker.GetNextSibling(child))
            {
                pending.Enqueue(new HeaderNode { Element = child, Depth = node.Depth + 1, InFrame = inFrame });
            }
        }
        return null;
    }

    /// <summary>
    /// This must list the same five types as CandidateRoles, which Scan uses to filter the results
    /// of the combined condition again.
    /// </summary>
    static readonly Condition CandidateCondition =
        new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.CheckBox),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.SplitButton),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.RadioButton));

    static readonly HashSet<string> CandidateRoles = new HashSet<string>(StringComparer.Ordinal)
    {
        "Button", "CheckBox", "MenuItem", "SplitButton", "RadioButton"
    };

    /// <summary>
    /// Built once, through RoleOf. RolesCondition uses it to turn role names back into
    /// ControlTypes.
    /// </summary>
    static readonly Dictionary<string, ControlType> ControlTypes = LoadControlTypes();

    public static readonly Condition DocumentCondition =
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document);

    public static string ValueOf(AutomationElement element)
    {
        object raw;
        // Null when the element has no ValuePattern; otherwise the value is read live, not from a
        // cache.
        if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out raw)) return null;
        return ((ValuePattern)raw).Current.Value;
    }

    public static string RoleOf(ControlType type)
    {
        // The "ControlType." prefix is stripped, so "ControlType.Button" becomes "Button". These
        // names are what AppSpec, the speaker specs and ControlTypes compare against.
        return type.ProgrammaticName.Replace("ControlType.", "");
    }
}
