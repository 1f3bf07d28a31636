/*
 * Checks the text-editing and script helpers through their public results. Multi-cursor regions
 * and edits are traced on small strings and applied with a local helper. Other tests cover
 * choosing coloring and folding from a path, hotkey parsing and reserved combinations, and
 * placeholder expansion in scripts. The last group checks a login responder that is fed terminal
 * output with timestamps and answers prompts; those tests share one fixed start time and add
 * seconds to it to cross time windows.
 */
using Lanvivik.Core.Scripts;
using Lanvivik.Core.Ssh;
using Lanvivik.Core.Text;

namespace Lanvivik.Core.Tests;

public class MultiCursorTests
{
    [Fact]
    public void SelectsNextWordAndTypesOverBoth()
    {
        const string text = "foo bar foo";
        // Offset 1 falls inside the first "foo", so WordAt returns the whole word as Region(0, 3);
        // the ! asserts that a word was found.
        var first = MultiCursor.WordAt(text, 1)!.Value;
        Assert.Equal(new Region(0, 3), first);
        // Given the regions already selected, NextOccurrence finds the next match of the same
        // text, here the second "foo" at 8..11.
        var next = MultiCursor.NextOccurrence(text, [first]);
        Assert.Equal(new Region(8, 11), next);
        // With both occurrences selected there is no further match, so the result is null rather
        // than a region already chosen.
        Assert.Null(MultiCursor.NextOccurrence(text, [first, next!.Value]));

        // Regions are passed in reverse order; the expected edits show that Type orders them by
        // offset from the back either way.
        var (edits, carets) = MultiCursor.Type([next.Value, first], "x");
        // Edits come back to front, so applying them in order keeps every offset valid.
        Assert.Equal([new TextEdit(8, 3, "x"), new TextEdit(0, 3, "x")], edits);
        Assert.Equal("x bar x", Apply(text, edits));
        // Carets land after each inserted "x" in the edited text: the first ends at 1, and the
        // second starts at 8 minus the 2 characters removed before it, so it ends at 7.
        Assert.Equal([new Region(1, 1), new Region(7, 7)], carets);
    }

    [Fact]
    public void BackspaceDeleteAndMoveTreatCrLfAsOneStep()
    {
        const string text = "ab\r\ncd";
        // The caret at 4 sits right after \r\n, so one Backspace removes both characters and
        // leaves the caret at 2.
        var (back, afterBack) = MultiCursor.Backspace(text, [new Region(4, 4)]);
        Assert.Equal("abcd", Apply(text, back));
        Assert.Equal([new Region(2, 2)], afterBack);

        // The caret at 2 is before \r\n, so Delete removes the pair, while the selection 0..1
        // deletes only its own "a": "ab\r\ncd" becomes "bcd".
        var (delete, _) = MultiCursor.Delete(text, [new Region(2, 2), new Region(0, 1)]);
        Assert.Equal("bcd", Apply(text, delete));

        // End stops at offset 2, before the line break, not at the end of the text.
        Assert.Equal([new Region(2, 2)], MultiCursor.Move(text, [new Region(0, 0)], CaretMove.End));
        // Both carets are on the second line, which starts at 4, so Home moves each there and the
        // two merge into one region.
        Assert.Equal([new Region(4, 4)], MultiCursor.Move(text, [new Region(6, 6), new Region(5, 5)], CaretMove.Home));
        // Left on a selection collapses it to its start instead of moving a further step.
        Assert.Equal([new Region(1, 1)], MultiCursor.Move(text, [new Region(1, 2)], CaretMove.Left));
    }

    [Fact]
    public void NormalizeMergesOverlapsAndDuplicatesButKeepsTouchingRegions()
    {
        // Input is unordered and holds a duplicate plus an empty caret at 2 inside 1..4; the
        // result is sorted, 0..2 and 1..4 merge to 0..4, and the caret is absorbed.
        var merged = MultiCursor.Normalize([new Region(5, 8), new Region(0, 2), new Region(1, 4), new Region(5, 8), new Region(2, 2)]);
        Assert.Equal([new Region(0, 4), new Region(5, 8)], merged);
        // Regions that only touch at 2 stay separate, though they are still sorted.
        Assert.Equal([new Region(0, 2), new Region(2, 3)], MultiCursor.Normalize([new Region(2, 3), new Region(0, 2)]));
        // Offset 2 lies between the two spaces and touches no letter, so WordAt gives null.
        Assert.Null(MultiCursor.WordAt("a  b", 2));
    }

    static string Apply(string text, IEnumerable<TextEdit> edits)
    {
        // Each edit removes Length characters at Offset and inserts Text there, against the text
        // left by the edits before it.
        foreach (var e in edits) text = text.Remove(e.Offset, e.Length).Insert(e.Offset, e.Text);
        return text;
    }
}

public class SyntaxFilesTests
{
    [Theory]
    [InlineData("/etc/nginx/sites-enabled/default", SyntaxFiles.Nginx, FoldStyle.Braces)]
    [InlineData("/etc/nginx/conf.d/app.conf", SyntaxFiles.Nginx, FoldStyle.Braces)]
    [InlineData("/srv/Caddyfile", SyntaxFiles.Caddy, FoldStyle.Braces)]
    [InlineData("C:\\src\\Dockerfile", SyntaxFiles.Shell, FoldStyle.Indentation)]
    [InlineData("compose.yml", SyntaxFiles.Yaml, FoldStyle.Indentation)]
    [InlineData("/etc/ssh/sshd.conf", SyntaxFiles.Config, FoldStyle.Indentation)]
    [InlineData("/var/log/app.log", SyntaxFiles.Log, FoldStyle.None)]
    [InlineData("/home/u/.bashrc", SyntaxFiles.Shell, FoldStyle.Indentation)]
    [InlineData("data.json", null, FoldStyle.Braces)]
    [InlineData("page.XML", null, FoldStyle.Markup)]
    public void ChoosesColoringAndFoldingFromThePath(string path, string? coloring, FoldStyle fold)
    {
        // ColoringFor gives null for .json and .XML while FoldStyleFor still picks a style, so the
        // two lookups are independent; page.XML shows case is ignored, and the Dockerfile row
        // shows backslash paths work.
        Assert.Equal(coloring, SyntaxFiles.ColoringFor(path));
        Assert.Equal(fold, SyntaxFiles.FoldStyleFor(path));
    }
}

public class HotkeyTests
{
    [Fact]
    public void ParsesPrintsAndNormalizes()
    {
        // Surrounding spaces and lowercase are tolerated; the key comes back uppercase, and
        // ToString prints Ctrl before Alt.
        var key = Hotkey.TryParse(" ctrl + alt + z ");
        Assert.Equal(new Hotkey(true, true, false, "Z"), key);
        Assert.Equal("Ctrl+Alt+Z", key!.ToString());
        // Normalize also accepts the localized modifier name shown here and rewrites it as Shift.
        Assert.Equal("Shift+F5", Hotkey.Normalize("mayús+f5"));
    }

    [Theory]
    [InlineData("Ctrl+Z")]       // a plain character needs Ctrl and Alt together
    [InlineData("Shift+A")]
    [InlineData("Ctrl+Alt+A+B")] // two keys
    [InlineData("Super+X")]
    [InlineData("F0")]
    [InlineData("F25")]
    [InlineData("Ctrl+Alt")]
    [InlineData("  ")]
    public void RefusesWhatIsNotACombination(string text) => Assert.Null(Hotkey.TryParse(text));

    [Fact]
    public void ReservedCombinationsSayWhy()
    {
        // F10 alone is reserved but Shift+F10 is not; Ctrl+F4 and Ctrl+Alt+F4 are reserved too.
        Assert.NotNull(Hotkey.ReservedReason(Hotkey.TryParse("F10")!));
        Assert.Null(Hotkey.ReservedReason(Hotkey.TryParse("Shift+F10")!));
        Assert.NotNull(Hotkey.ReservedReason(Hotkey.TryParse("Ctrl+Alt+F4")!));
        Assert.NotNull(Hotkey.ReservedReason(Hotkey.TryParse("Ctrl+F4")!));
        // A combination given as the second argument also counts as reserved, matched regardless
        // of case, while adding Shift to it makes a different combination that is accepted.
        Assert.NotNull(Hotkey.ReservedReason(Hotkey.TryParse("Ctrl+Alt+L")!, "ctrl+alt+l"));
        Assert.Null(Hotkey.ReservedReason(Hotkey.TryParse("Ctrl+Alt+Shift+L")!, "Ctrl+Alt+L"));
    }
}

public class ScriptVariablesTests
{
    [Fact]
    public void ExpandsKnownNamesAndLeavesDollarFormsAlone()
    {
        var now = new DateTime(2024, 3, 5, 14, 7, 9);
        // Names in braces match regardless of case ({USER}), ${host} keeps its dollar form, and
        // unknown names such as {other} stay as written.
        var text = "ssh {USER}@{host} -p {port} # {name} {date} {time} ${host} {other}";
        Assert.Equal("ssh root@10.0.0.1 -p 2222 # web 2024-03-05 14:07:09 ${host} {other}",
            ScriptVariables.Expand(text, "10.0.0.1", 2222, "root", "web", now));
        // Used lists the known names in order of appearance, lowercased, skipping the dollar form
        // and unknown names.
        Assert.Equal(["user", "host", "port", "name", "date", "time"], ScriptVariables.Used(text));
        Assert.Empty(ScriptVariables.Used("${host}"));
    }
}

public class InSessionLoginTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    [Fact]
    public void AnswersUserThenPasswordAndFinishesAfterTheVerifyWindow()
    {
        var login = new InSessionLogin("admin", "s3cret");
        // Banner text without a prompt gets no answer.
        Assert.Null(login.Feed("Welcome to relay\r\n", T0));
        // The prompt is wrapped in bold escape codes, which are stripped before matching; the
        // reply is the user name followed by a carriage return.
        Assert.Equal("admin\r", login.Feed("\x1B[1mUsername:\x1B[0m ", T0.AddSeconds(1)));
        // The echoed user name ahead of the new prompt does not get in the way, and once the
        // password is sent the state is Verifying.
        Assert.Equal("s3cret\r", login.Feed("admin\r\nPassword: ", T0.AddSeconds(2)));
        Assert.Equal(InSessionLoginState.Verifying, login.State);
        // A shell prompt during verification gets no answer and does not end the login early.
        Assert.Null(login.Feed("\r\nrouter> ", T0.AddSeconds(3)));
        Assert.False(login.Finished);
        // By 9 seconds, seven after the password, the verify window has passed, so even an empty
        // chunk moves the state to Done.
        Assert.Null(login.Feed("", T0.AddSeconds(9)));
        Assert.Equal(InSessionLoginState.Done, login.State);
        Assert.True(login.Finished);
        // Once Done, a later login prompt is ignored.
        Assert.Null(login.Feed("login: ", T0.AddSeconds(10)));

        // An escape sequence split across two calls is still stripped before matching.
        var split = new InSessionLogin("admin", "s3cret");
        Assert.Null(split.Feed("\x1B", T0));
        Assert.Equal("s3cret\r", split.Feed("[0mPassword: ", T0));
        Assert.Equal(InSessionLoginState.Verifying, split.State);
    }

    [Fact]
    public void RefusalsAndARepeatedUserPromptFail()
    {
        var refused = new InSessionLogin("admin", "bad");
        refused.Feed("Password: ", T0);
        // A refusal message after the password makes the state Failed.
        refused.Feed("\r\n% Authentication failed\r\n", T0.AddSeconds(1));
        Assert.Equal(InSessionLoginState.Failed, refused.State);

        var again = new InSessionLogin("admin", "pw");
        Assert.Equal("admin\r", again.Feed("login: ", T0));
        // A second user prompt after the name was sent counts as a rejection: there is no second
        // answer, and the state is Failed.
        Assert.Null(again.Feed("\r\nlogin: ", T0.AddSeconds(1)));
        Assert.Equal(InSessionLoginState.Failed, again.State);

        // "superuser:" is not a prompt; with none in time there is nothing to fill in.
        var none = new InSessionLogin("admin", "pw", TimeSpan.FromSeconds(5));
        Assert.Null(none.Feed("superuser:", T0));
        // The third argument gives a 5-second window; a feed 6 seconds in still finds no prompt
        // and ends in Done.
        Assert.Null(none.Feed("$ ", T0.AddSeconds(6)));
        Assert.Equal(InSessionLoginState.Done, none.State);
    }
}
