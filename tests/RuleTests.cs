/*
 * Drives the parsing and matching types directly: Json.Parse output goes to RuleSpec.From and
 * SpeakerRuleSpec.From, AppSpec.FromRules merges the rules per exe, and Hosts checks masks and
 * takes hosts from URLs. Raw turns single quotes into double quotes, so the JSON can be written
 * inline.
 */
using System.Collections.Generic;
using Xunit;

// The rule parsing and matching that every job rests on.
public class RuleTests
{
    static Dictionary<string, object> Raw(string json)
    {
        return (Dictionary<string, object>)Json.Parse(json.Replace('\'', '"'));
    }

    static RuleSpec Mic(string app, string source)
    {
        return RuleSpec.From(Raw("{'app':" + app + ",'sources':[" + source + "]}"));
    }

    [Fact]
    public void MicRulesDropWhatTheyCannotRead()
    {
        // No rule comes back when the bundle ids name no .exe, when the source area is menubar, or
        // when there are no sources.
        Assert.Null(Mic("{'bundleIds':['com.talk.app']}", "{'area':'window'}"));
        Assert.Null(Mic("{'bundleIds':['talk.exe']}", "{'area':'menubar'}"));
        Assert.Null(RuleSpec.From(Raw("{'app':{'bundleIds':['talk.exe']}}")));
        var rule = Mic("{'bundleIds':['Talk.EXE','com.talk.app']}", "{'area':'window'}");
        // Exes keep only the .exe id, lowercased; Hosts is null when the key is absent but an
        // empty list when it is given empty.
        Assert.Equal(new[] {"talk.exe"}, rule.Exes);
        Assert.Null(rule.Hosts);
        Assert.Empty(Mic("{'bundleIds':['talk.exe'],'hosts':[]}", "{'area':'window'}").Hosts);
    }

    [Fact]
    public void CandidatesMatchByRoleIdentifierTextAndAnchor()
    {
        var app = AppSpec.FromRules(new List<RuleSpec>
        {
            Mic("{'bundleIds':['talk.exe']}", "{'area':'window','roles':['Button'],'identifierSuffixes':['-mic']," +
                "'state':{'from':'text','muted':['Unmute'],'unmuted':['Mute']}}"),
            Mic("{'bundleIds':['talk.exe']}", "{'area':'window','roles':[],'texts':['Anything']}"),
            Mic("{'bundleIds':['talk.exe']}", "{'area':'window','textPrefix':true,'texts':['Microphone'],'anchor':{'texts':['Call  bar']}}")
        }, new List<SpeakerRuleSpec>())[0];
        Assert.True(app.Mic && app.Anchored);
        Assert.True(app.IsCandidate("Button", "toolbar-mic", null, null));
        Assert.True(app.IsCandidate("Button", null, "UNMUTE", null));
        Assert.True(app.IsCandidate("Button", null, null, " Mute "));
        // An empty roles list matches no role, so the text 'Anything' wins nothing, and the -mic
        // suffix counts only for the Button role that the first rule names.
        Assert.False(app.IsCandidate("CheckBox", "toolbar-mic", "Anything", null));
        Assert.True(app.IsCandidate("CheckBox", null, "Microphone on", null));
        // Case and runs of spaces, a no-break space included, are folded, so the anchor 'Call
        // bar' matches 'call' and 'bar' joined by a no-break space, but not 'Call bar extra'.
        Assert.True(app.IsCandidate("MenuItem", null, "call\u00A0bar", null));
        Assert.False(app.IsCandidate("MenuItem", null, "Call bar extra", null));
    }

    [Fact]
    public void AppsMergeByExeAndAreOnlyPagesWhenEveryMicRuleNamesHosts()
    {
        var paged = Mic("{'bundleIds':['talk.exe','web.exe'],'hosts':['*.example.com']}", "{'area':'window'}");
        var open = Mic("{'bundleIds':['talk.exe']}", "{'area':'window'}");
        var speaker = SpeakerRuleSpec.From(Raw("{'name':'s','exes':['voice.exe'],'sources':[{'id':'a','roles':['Text']}]}"));
        var apps = AppSpec.FromRules(new List<RuleSpec> {paged, open}, new List<SpeakerRuleSpec> {speaker});
        var byExe = new Dictionary<string, AppSpec>();
        foreach (var app in apps) byExe[app.Exe] = app;
        Assert.False(byExe["voice.exe"].Mic);
        Assert.NotNull(byExe["voice.exe"].Speaker);
        // talk.exe merges both mic rules and reports hosts, yet one of its rules names no hosts,
        // so its windows are read whole; web.exe has only the hosted rule, so only its pages are
        // read.
        Assert.True(byExe["talk.exe"].ReportsHosts);
        Assert.False(byExe["talk.exe"].OnlyPages);
        Assert.True(byExe["web.exe"].OnlyPages);
    }

    [Fact]
    public void SpeakerSourcesReadTheirLimitsAndNodesMatchWholeClassesAndPatterns()
    {
        Assert.Null(SpeakerRuleSpec.From(Raw("{'exes':['talk.exe'],'sources':[{'id':'a','roles':['Text']}]}")));
        var rule = SpeakerRuleSpec.From(Raw("{'name':'talk','exes':['talk.exe'],'hosts':['meet.example.com'],'sources':[" +
            "{'roles':['Text']}," +
            "{'id':'tile','roles':['ListItem'],'classTokens':['tile','speaking'],'depth':12.7,'nodes':-3,'fast':false," +
            "'textPatterns':[{'prefix':'talking: ','suffix':''}],'within':{'roles':['List']}}," +
            "{'id':'name','roles':['Text'],'identifierPrefixes':['peer-'],'depth':'4','fast':null}]}"));
        Assert.Equal(2, rule.Sources.Count);
        var tile = rule.Sources[0];
        // Depth 12.7 is cut to 12, nodes -3 becomes 0, the string depth '4' counts as 0, and a
        // null fast counts as true; the source without an id has been dropped.
        Assert.Equal(new[] {12, 0}, new[] {tile.Depth, tile.Nodes});
        Assert.False(tile.Fast);
        Assert.True(rule.Sources[1].Fast);
        Assert.Equal(0, rule.Sources[1].Depth);
        // Class tokens must each appear as whole words, in any order, so 'speaking-now' fails; the
        // prefix ignores case, but 'Talking: ' with nothing after it fails.
        Assert.True(tile.Matches("ListItem", "speaking x tile", null, "Talking: Anna", null));
        Assert.False(tile.Matches("ListItem", "tile speaking-now", null, "Talking: Anna", null));
        Assert.False(tile.Matches("ListItem", "tile speaking", null, "Talking: ", null));
        Assert.False(rule.Sources[1].Matches("Text", null, "host-1", null, null));
        Assert.True(rule.Sources[1].Matches("Text", null, "peer-1", null, null));
        Assert.True(rule.AppliesTo("meet.example.com"));
        Assert.False(rule.AppliesTo(null));
        var app = new SpeakerApp();
        app.Add(rule);
        Assert.True(app.OnlyPages);
        // A rule that names hosts makes the app read only pages; TopRoles holds the tile's within
        // role, List, and the name source's role, Text.
        Assert.Equal(new[] {"List", "Text"}, new SortedSet<string>(app.TopRoles));
    }

    [Fact]
    public void HostsMatchMasksAndTakeOnlyPlainWebHosts()
    {
        // A *. mask matches only subdomains and ignores case, a trailing dot and outer spaces; Of
        // drops the port and gives null for a file URL, and Bare rejects a host with a port.
        Assert.True(Hosts.Matches("*.example.com", "A.Meet.Example.com."));
        Assert.False(Hosts.Matches("*.example.com", "example.com"));
        Assert.True(Hosts.Matches("example.com", " example.com "));
        Assert.Equal("meet.example.com", Hosts.Of("https://Meet.Example.com:8443/room"));
        Assert.Null(Hosts.Of("file:///c:/page.html"));
        Assert.Equal("meet.example.com", Hosts.Bare(" meet.example.com "));
        Assert.Null(Hosts.Bare("meet.example.com:443"));
    }
}
