using System.Text.RegularExpressions;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// Credential autofill for relays that ask for a login inside the shell, after the
/// transport is up. Text printed by the relay is passed to <see cref="Feed"/>, and the
/// reply it returns is sent back.
/// </summary>
/// <remarks>
/// The user side is a whole-line <c>login:</c> match, the counterpart of the password
/// regex below. The username goes out only once: if the user prompt comes back, the login
/// has failed.
/// </remarks>
public sealed class InSessionLogin
{
    /// <summary>
    /// Anchored at the end of the line so a prompt only counts once the relay is waiting for input;
    /// the prefix class stops words like "superuser:" from matching mid-word.
    /// </summary>
    private static readonly Regex UserPrompt = new(
        @"(?:^|[\s>\]])(?:login|user\s?name|user\s?id|user)\s*:\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PasswordPrompt = new(
        @"(?:^|[\s>\]])pass(?:word|phrase|code)?\s*:\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Refusal = new(
        @"\b(invalid|incorrect|denied|failed|failure|bad|wrong|rejected|incorrecto|denegado)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Escape sequences and control characters, stripped before matching. An ESC that may still
    /// begin a sequence (at the end, or before "[", "(", ")", "=" or ">") is kept for the next call.
    /// </summary>
    private static readonly Regex Escapes = new(
        @"\x1B\[[0-9;?]*[ -/]*[@-~]|\x1B[()][A-Za-z0-9]|\x1B[=>]|\x1B(?![\[()=>]|$)|[\x00-\x08\x0B\x0C\x0E-\x1A\x1C-\x1F]",
        RegexOptions.Compiled);

    /// <summary>How much of the relay's recent output is kept for matching.</summary>
    private const int TailLength = 400;

    private readonly string _user;
    private readonly string _password;
    private readonly TimeSpan _wait;
    private readonly TimeSpan _verify;
    private string _tail = "";
    private DateTime? _started;
    private DateTime? _sent;
    private bool _userSent;

    public InSessionLogin(string username, string password, TimeSpan? waitForPrompt = null, TimeSpan? verifyFor = null)
    {
        _user = username;
        _password = password;
        _wait = waitForPrompt ?? TimeSpan.FromSeconds(20);
        _verify = verifyFor ?? TimeSpan.FromSeconds(6);
    }

    public InSessionLoginState State { get; private set; }

    public bool Finished => State is InSessionLoginState.Failed or InSessionLoginState.Done;

    /// <summary>
    /// Takes what the relay printed since the last call. Returns the reply to send, or
    /// <c>null</c> to send nothing.
    /// </summary>
    public string? Feed(string text, DateTime now)
    {
        if (Finished) return null;
        _started ??= now;

        // Stripping happens on the joined text so an escape sequence split across two calls is
        // still removed.
        _tail = Escapes.Replace(_tail + text, "");
        if (_tail.Length > TailLength) _tail = _tail[^TailLength..];
        // Only the text after the last line break is matched against prompts; LastIndexOfAny gives
        // -1 when there is none, so the whole tail is used.
        var last = _tail[(_tail.LastIndexOfAny(['\r', '\n']) + 1)..];

        if (State == InSessionLoginState.Verifying)
        {
            // Once the verify window has passed with no new prompt or refusal, the login is taken
            // as accepted.
            if (now - _sent > _verify) { State = InSessionLoginState.Done; return null; }

            // A prompt asking again after the password went out means it was refused.
            // A line that says so outright is treated the same wherever it lands.
            if (UserPrompt.IsMatch(last) || PasswordPrompt.IsMatch(last)
                || Refusal.IsMatch(_tail)) State = InSessionLoginState.Failed;
            return null;
        }

        // Measured from the first call, not from construction, so the wait only starts when the
        // relay begins printing.
        if (now - _started > _wait)
        {
            // Neither prompt appeared in time: there is nothing to autofill.
            State = InSessionLoginState.Done;
            return null;
        }

        // Username first, only once, and only when there is one to send.
        if (UserPrompt.IsMatch(last) && _user.Length > 0)
        {
            // A second user prompt after the username went out means the relay rejected it, so the
            // password is never sent.
            if (_userSent) { State = InSessionLoginState.Failed; return null; }

            _userSent = true;
            // Clearing the tail keeps the prompt just answered from matching again on the next
            // call.
            _tail = "";
            return _user + "\r";
        }

        if (PasswordPrompt.IsMatch(last))
        {
            // Clearing here also keeps pre-password text such as "bad" from counting as a refusal
            // during verification.
            _tail = "";
            _sent = now;
            State = InSessionLoginState.Verifying;
            return _password + "\r";
        }

        return null;
    }
}
