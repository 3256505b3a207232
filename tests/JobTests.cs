/*
 * Each test starts the built reader through Run, against a desktop file that App writes, then
 * sends JSON command lines and compares the lines printed back. The --host-match and --once runs
 * are checked after Close has shut stdin. The open-ended run is read while App.Show rewrites the
 * desktop, so its reader must report a change with no new command and stop reporting once its
 * rules are emptied.
 */
using System.Threading;
using Xunit;

// Each job through the built program, on the stand-in desktop.
public class JobTests
{
    /// <summary>
    /// Call fills {state} and {min}, and App.Show replaces {app} with the process name, so the
    /// window belongs to the started process.
    /// </summary>
    const string CallWindow =
        "<Window Process='{app}' ClassName='TalkFrame' Name='Call' Minimized='{min}'>" +
        "<Button Name='Mute' AutomationId='mic' HelpText='Ctrl+D' Toggle='{state}' Width='40' Height='32'/>" +
        "<Button Name='Leave' AutomationId='leave'/>" +
        "<List Name='People'><ListItem Name='Anna' ClassName='tile speaking'><Text Name='Anna talks'/></ListItem></List>" +
        "</Window>";

    static string Call(string state, bool minimized = false)
    {
        return CallWindow.Replace("{state}", state).Replace("{min}", minimized ? "true" : "false");
    }

    /// <summary>
    /// Builds a mic-mute-rules command with one rule for exe that looks for window Buttons whose
    /// text is mute or unmute; hosts is spliced into the app object, so it must start with a comma.
    /// </summary>
    static string MicRules(string exe, string hosts = "")
    {
        return "{\"cmd\":\"mic-mute-rules\",\"rules\":[{\"app\":{\"bundleIds\":[\"" + exe + "\"]" + hosts + "}," +
               "\"sources\":[{\"area\":\"window\",\"roles\":[\"Button\"],\"texts\":[\"mute\",\"unmute\"]}]}]}";
    }

    [Fact]
    public void HostMatchAnswersEachPairAndSkipsLinesWithoutTab()
    {
        using (var run = new Run(null, "--host-match"))
        {
            // The first pair matches despite its case and trailing dot, the line without a tab
            // gets no answer, and example.com is not under *.example.com, so exactly two lines
            // come back.
            run.Send("*.example.com\tMeet.Example.com.");
            run.Send("no tab here");
            run.Send("*.example.com\texample.com");
            Assert.Equal(0, run.Close());
            Assert.Equal("1", run.Next());
            Assert.Equal("0", run.Next());
            Assert.Null(run.Next(500));
        }
    }

    [Fact]
    public void MalformedCommandIsReportedAndTheNextLineStillActs()
    {
        using (var run = new Run(null))
        {
            run.Send("{\"cmd\":\"mic-mute-rules\",\"rules\":[}");
            run.Send(MicRules("nothing.exe"));
            // The broken line prints nothing on stdout, so the first line read already answers the
            // command after it.
            Assert.Equal("{\"exe\":\"nothing.exe\",\"elements\":[]}", run.Next());
            Assert.Equal(0, run.Close());
            Assert.Contains("команда не разобрана: FormatException", run.Errors);
        }
    }

    [Fact]
    public void OnceWithMicRulesReportsTheMuteButton()
    {
        using (var app = new App(Call("On")))
        using (var run = new Run(app.Desktop, "--once"))
        {
            run.Send(MicRules(app.Exe));
            Assert.Equal(0, run.Close());
            // Toggle On gives state 1, and Width and Height give w and h; Leave is left out
            // because its name matches neither text.
            Assert.Equal("{\"exe\":\"" + app.Exe + "\",\"elements\":[{\"role\":\"Button\",\"title\":\"Mute\",\"help\":\"Ctrl+D\"," +
                         "\"id\":\"mic\",\"state\":1,\"w\":40,\"h\":32}]}", run.Next());
        }
    }

    [Fact]
    public void OnceWithSpeakerRulesReportsTheRecordOfAMinimizedWindow()
    {
        using (var app = new App(Call("On", true)))
        using (var run = new Run(app.Desktop, "--once"))
        {
            // With depth 1 the tile source records the speaking ListItem at d 0 and its Text child
            // at d 1; min comes from the window's Minimized attribute.
            run.Send("{\"cmd\":\"speaker-rules\",\"rules\":[{\"name\":\"talk\",\"exes\":[\"" + app.Exe + "\"]," +
                     "\"sources\":[{\"id\":\"tile\",\"roles\":[\"ListItem\"],\"classTokens\":[\"speaking\"],\"depth\":1,\"nodes\":5}," +
                     // A scope requirement whose roles name no known control type matches nothing.
                     "{\"id\":\"panel\",\"roles\":[\"ListItem\"],\"within\":{\"roles\":[\"List\"],\"requires\":{\"roles\":[\"Gauge\"]}}}]}]}");
            Assert.Equal(0, run.Close());
            Assert.Equal("{\"exe\":\"" + app.Exe + "\",\"speakers\":[{\"rule\":\"talk\",\"source\":\"tile\",\"min\":true,\"nodes\":[" +
                         "{\"d\":0,\"role\":\"ListItem\",\"title\":\"Anna\",\"cls\":\"tile speaking\"}," +
                         "{\"d\":1,\"role\":\"Text\",\"title\":\"Anna talks\"}]}]}", run.Next());
        }
    }

    [Fact]
    public void RunningReaderFollowsTheDesktopUntilItsRulesGo()
    {
        using (var app = new App(Call("On")))
        using (var run = new Run(app.Desktop))
        {
            run.Send(MicRules(app.Exe));
            Assert.Contains("\"state\":1", run.Next());
            app.Show(Call("Off").Replace("'Mute'", "'Unmute'"));
            Assert.Contains("\"title\":\"Unmute\",\"help\":\"Ctrl+D\",\"id\":\"mic\",\"state\":0", run.Next());
            run.Send("{\"cmd\":\"mic-mute-rules\",\"rules\":[]}");
            // The pause lets the empty rule set take hold before the desktop changes, so the last
            // Next call gets no line.
            Thread.Sleep(1000);
            app.Show(Call("On"));
            Assert.Null(run.Next(1500));
            Assert.Equal(0, run.Close());
        }
    }

    [Fact]
    public void OnlyMatchingPagesAreReadWhereRulesNameHosts()
    {
        const string pages =
            "<Window Process='{app}' ClassName='Chrome'>" +
            "<Document Value='https://meet.example.com/abc'><Button Name='Mute' Toggle='Off'/></Document>" +
            "<Document Value='https://other.example.org/'><Button Name='Unmute' Toggle='On'/></Document>" +
            "</Window>";
        using (var app = new App(pages))
        using (var run = new Run(app.Desktop, "--once"))
        {
            run.Send(MicRules(app.Exe, ",\"hosts\":[\"*.example.com\"]"));
            Assert.Equal(0, run.Close());
            // Only the page whose Document value has a host under *.example.com is read, and its
            // Button is tagged with that host.
            Assert.Equal("{\"exe\":\"" + app.Exe + "\",\"elements\":[{\"role\":\"Button\",\"title\":\"Mute\",\"state\":0," +
                         "\"host\":\"meet.example.com\"}],\"hosts\":[\"meet.example.com\"]}", run.Next());
        }
    }
}
