using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Accessibility;

// MSAA reading: walks a window's accessible tree and describes the candidate controls in it.
internal static class Msaa
{
    private static Guid IID_IAccessible = new Guid("618736e0-3c3d-11cf-810c-00aa00389b71");
    const uint OBJID_CLIENT = 0xFFFFFFFC;
    const int STATE_CHECKED = 0x10;
    const int ROLE_DOCUMENT = 0xF;
    /// <summary>
    /// Depth limit for window chrome; below a recognized page MaxPageDepth applies instead.
    /// </summary>
    const int MaxDepth = 14;
    /// <summary>
    /// Sentinel distinct from -1, which RoleOf returns when reading the role fails.
    /// </summary>
    const int RoleNotRead = -2;

    [DllImport("oleacc.dll")]
    static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint id, ref Guid iid,
                                                 [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);
    [DllImport("oleacc.dll")]
    static extern int AccessibleChildren(IAccessible parent, int start, int count,
                                         [Out] object[] children, out int obtained);

    /// <summary>
    /// Shared across walks and threads, hence Interlocked; labels stay unique for the whole process
    /// lifetime.
    /// </summary>
    static long nextLabel;

    static string RoleName(int role)
    {
        switch (role)
        {
            case 0x2B: return "Button";        // ROLE_SYSTEM_PUSHBUTTON
            case 0x2C: return "CheckBox";      // ROLE_SYSTEM_CHECKBUTTON
            case 0x2D: return "RadioButton";   // ROLE_SYSTEM_RADIOBUTTON
            case 0x0C: return "MenuItem";      // ROLE_SYSTEM_MENUITEM
            case 0x38: return "Button";        // ROLE_SYSTEM_BUTTONDROPDOWN
            case 0x39: return "SplitButton";   // ROLE_SYSTEM_BUTTONMENU
            case 0x3E: return "SplitButton";   // ROLE_SYSTEM_SPLITBUTTON
            default: return null;
        }
    }

    // Node ceiling for one walk: a giant tree is skipped instead of walked to the end.
    const int MaxNodes = 3000;
    // Depth limit below a recognized page; pages nest deeper than window chrome.
    const int MaxPageDepth = 40;

    // Asking a window for its accessible and walking it, without describing anything, makes
    // the tree behind it available.
    public static void Nudge(IntPtr hwnd)
    {
        int nodes = 0;
        // A null app makes Visit return right after reading the name, so nothing is collected.
        Walk(Root(hwnd), 0, ref nodes, null, null, null, null, null, null, false);
    }

    static IAccessible Root(IntPtr hwnd)
    {
        IAccessible root;
        if (AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, ref IID_IAccessible, out root) != 0) return null;
        return root;
    }

    // Returns false when the walk hit its node ceiling while still finding things - callers
    // retry discovery on a later tick instead of trusting a partial sweep.
    public static bool Collect(IntPtr hwnd, AppSpec app, List<string> elements, List<string> hosts, List<MsaaCandidate> found)
    {
        int nodes = 0;
        Walk(Root(hwnd), 0, ref nodes, app, elements, hosts, null, found, app != null && app.Anchored ? new List<string>() : null, false);
        // The limit checks run before each node is counted, so nodes can end a little above
        // MaxNodes; any value above it means the walk was cut short.
        return nodes <= MaxNodes;
    }

    // path is the ancestor chain: each frame is "m<counter>", numbered at entry, and a
    // document node starts a fresh chain.
    static void Walk(IAccessible node, int depth, ref int nodes, AppSpec app, List<string> elements, List<string> hosts, string host, List<MsaaCandidate> found, List<string> path, bool document)
    {
        // Depth resets to 0 at a page, so a page may sit up to 40 levels below its document on top
        // of the chrome depth.
        if (node == null || depth > (host != null ? MaxPageDepth : MaxDepth) || nodes > MaxNodes)
            return;
        int count;
        try { count = node.accChildCount; }
        catch (Exception) { return; }
        // Leaves return before pushing a path frame, so only nodes with children show up in
        // chains.
        if (count <= 0) return;
        var children = new object[count];
        int obtained;
        // S_FALSE (1) means fewer children came back than asked; those that did are still walked.
        if (AccessibleChildren(node, 0, count, children, out obtained) < 0) return;
        bool pagesOnly = app != null && app.OnlyPages;
        // A document starts its own chain, so page elements list only ancestors inside the page.
        List<string> walked = path != null && document ? new List<string>() : path;
        if (walked != null) walked.Add("m" + Interlocked.Increment(ref nextLabel).ToString(CultureInfo.InvariantCulture));
        try
        {
            WalkChildren(node, children, obtained, depth, ref nodes, app, elements, hosts, host, found, walked, pagesOnly);
        }
        finally
        {
            // The frame is popped even when the walk throws, keeping the shared path balanced for
            // siblings.
            if (walked != null) walked.RemoveAt(walked.Count - 1);
        }
    }

    static void WalkChildren(IAccessible node, object[] children, int obtained, int depth,
                             ref int nodes, AppSpec app, List<string> elements, List<string> hosts,
                             string host, List<MsaaCandidate> found, List<string> path, bool pagesOnly)
    {
        for (int i = 0; i < obtained; i++)
        {
            nodes++;
            var child = children[i] as IAccessible;
            if (child != null)
            {
                string page = host;
                int childDepth = depth + 1;
                // Roles are not read when app is null, which saves a cross-process call per node
                // during a nudge.
                int role = app != null ? RoleOf(child, 0) : RoleNotRead;
                if (host == null && app != null && app.ReportsHosts && role == ROLE_DOCUMENT)
                {
                    // A document is a page only when its reported host matches one of the
                    // app's host patterns.
                    string reported = Hosts.Of(Read(() => child.get_accValue(0)));
                    if (reported != null && app.HostPatterns.Exists(p => Hosts.Matches(p, reported)))
                    {
                        page = reported;
                        childDepth = 0;
                        // Each host is listed once however many documents report it.
                        if (hosts != null && !hosts.Contains(reported)) hosts.Add(reported);
                    }
                    else if (pagesOnly)
                    {
                        // With pagesOnly set, a document that is not a matching page is skipped
                        // together with its whole subtree.
                        continue;
                    }
                }
                if (!pagesOnly || page != null)
                    Visit(child, 0, role, app, elements, page, found, path);
                Walk(child, childDepth, ref nodes, app, elements, hosts, page, found, path, role == ROLE_DOCUMENT);
            }
            else if (children[i] is int && (!pagesOnly || host != null))
            {
                // An integer child is a simple element with no IAccessible of its own; it is read
                // through its parent by child id.
                Visit(node, (int)children[i], RoleNotRead, app, elements, host, found, path);
            }
        }
    }

    static int RoleOf(IAccessible node, int childId)
    {
        try { return Convert.ToInt32(node.get_accRole(childId), CultureInfo.InvariantCulture); }
        catch (Exception) { return -1; }
    }

    // host is non-null only for an element inside an Electron page (see Msaa.Collect).
    // role is already computed by the caller; RoleNotRead means "read it here" (element-list path).
    static void Visit(IAccessible node, int childId, int role, AppSpec app, List<string> elements, string host, List<MsaaCandidate> found, List<string> path)
    {
        // The name is read even with no app; in a nudge that read is the whole point of the visit.
        string name = Read(() => node.get_accName(childId));
        if (app == null) return;
        string json = Describe(node, childId, role, name, app, host, null);
        if (json == null) return;
        string tail = null;
        if (path != null)
        {
            var chain = new List<string>(path);
            chain.Reverse();
            // The path runs root first, so reversing gives nearest first, and the cut keeps the 64
            // nearest, as in Uia.Ancestors.
            tail = Element.Ancestors(chain.Count > 64 ? chain.GetRange(0, 64) : chain);
            json = Element.WithAncestors(json, tail);
        }
        // The comparison is on the full JSON text, so identical controls in the same place
        // collapse into one record.
        if (elements.Contains(json)) return;
        elements.Add(json);
        if (found != null) found.Add(new MsaaCandidate { Node = node, ChildId = childId, Host = host, Ancestors = tail });
    }

    // Re-describes a candidate found by an earlier walk; null once its node no longer answers.
    // The chain is carried verbatim: it is the subject's chain, proven at discovery.
    public static string Reread(MsaaCandidate candidate, AppSpec app)
    {
        string name;
        try { name = candidate.Node.get_accName(candidate.ChildId); }
        catch (Exception) { return null; }
        return Describe(candidate.Node, candidate.ChildId, RoleNotRead, name, app, candidate.Host, candidate.Ancestors);
    }

    static string Describe(IAccessible node, int childId, int role, string name, AppSpec app, string host, string ancestors)
    {
        // Candidates found by the walk arrive with their role already read; reread and
        // element-list paths read it here.
        if (role == RoleNotRead) role = RoleOf(node, childId);
        string roleName = RoleName(role);
        if (roleName == null) return null;
        // The MSAA description property stands in for the help text.
        string description = Read(() => node.get_accDescription(childId));
        if (!app.IsCandidate(roleName, null, name, description)) return null;
        int? state = null;
        // Only checkboxes report toggle state here; MSAA buttons are left without one.
        if (roleName == "CheckBox")
        {
            try { state = (Convert.ToInt32(node.get_accState(childId), CultureInfo.InvariantCulture) & STATE_CHECKED) != 0 ? 1 : 0; }
            catch (Exception) { }
        }
        double? boxWidth = null, boxHeight = null;
        try
        {
            int left, top, width, height;
            node.accLocation(out left, out top, out width, out height, childId);
            // Only the size is recorded; the screen position is discarded, matching the UIA
            // record's width and height.
            boxWidth = width;
            boxHeight = height;
        }
        catch (Exception) { }
        return Element.WithAncestors(Element.Json(roleName, name, description, null, state, boxWidth, boxHeight, host), ancestors);
    }

    static string Read(Func<string> read)
    {
        try { return read(); } catch (Exception) { return null; }
    }
}
