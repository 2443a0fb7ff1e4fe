namespace JalriTec.Core;

/// <summary>
/// Plausibility filter for a link received by handoff, and extraction of a single link
/// from free text (share sheet). Deliberately no full URI parsing. An allowed link is
/// not a safe one.
/// </summary>
public static class HandoffUrl
{
    /// <summary>
    /// Rejects empty input, more than 4096 characters, and any space or control character anywhere,
    /// then accepts only http or https with a plain host, an optional bracketed address, and an
    /// optional port.
    /// </summary>
    public static bool IsAllowed(string url)
    {
        if (string.IsNullOrEmpty(url) || url.Length > Protocol.HandoffUrlMax) return false;
        foreach (var c in url)
            if (c <= 32 || c == 127 || char.IsWhiteSpace(c) || char.IsControl(c)) return false;
        int schemeLen;
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) schemeLen = 8;
        else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) schemeLen = 7;
        else return false;
        // authority to first '/', '?' or '#'
        int end = schemeLen;
        while (end < url.Length && url[end] != '/' && url[end] != '?' && url[end] != '#') end++;
        var auth = url[schemeLen..end];
        // An '@' would start userinfo in front of the real host, so it is refused outright.
        if (auth.Length == 0 || auth.Contains('@') || auth.Contains('\\')) return false;
        var host = auth;
        if (host.StartsWith('['))
        {
            var br = host.IndexOf(']');
            // Needs at least one character between the brackets: "[]" and a missing ']' both fail.
            if (br < 2) return false;
            var inner = host[1..br];
            foreach (var c in inner)
                if (!Uri.IsHexDigit(c) && c != '.' && c != ':') return false;
            var af = host[(br + 1)..];
            if (af.Length > 0 && !(af[0] == ':' && Port(af[1..]))) return false;
        }
        else
        {
            // The last colon splits off the port, so "a:b" fails because "b" is not a port.
            int colon = host.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!Port(host[(colon + 1)..])) return false;
                host = host[..colon];
            }
            if (host.Length == 0 || host.Length > 253 || host[0] == '.' || host[0] == '-'
                || host.Contains("..")) return false;
            // Characters above 127 are not checked here and pass.
            foreach (var c in host)
                if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_' && c <= 127)
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Checking the digits before int.Parse means the parse never throws; "0" and "65536" fail the
    /// range check.
    /// </summary>
    static bool Port(string p) =>
        p.Length is > 0 and <= 5 && p.All(char.IsAsciiDigit)
        && int.Parse(p) is > 0 and <= 65535;

    /// <summary>
    /// The first allowed link in running text, trailing punctuation removed - or null.
    /// </summary>
    public static string? Extract(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        int from = 0;
        while (from < text.Length)
        {
            var http = text.IndexOf("http://", from, StringComparison.OrdinalIgnoreCase);
            var https = text.IndexOf("https://", from, StringComparison.OrdinalIgnoreCase);
            // Takes whichever scheme appears first in the text.
            var start = http < 0 ? https : https < 0 ? http : Math.Min(http, https);
            if (start < 0) return null;
            int end = start;
            while (end < text.Length && !char.IsWhiteSpace(text[end])
                && text[end] != '"' && text[end] != '<' && text[end] != '>' && !char.IsControl(text[end]))
                end++;
            var u = Trim(text[start..end]);
            if (IsAllowed(u)) return u;
            // Stepping past "http" keeps the same match from being found again.
            from = start + 4; // found link rejected - keep walking, there may be a second link right behind it
        }
        return null;
    }

    static string Trim(string u)
    {
        while (u.Length > 0)
        {
            var c = u[^1];
            // Strips trailing sentence punctuation and quotes, so "x.com/a)." loses "." and then
            // the unbalanced ")".
            if (c is '.' or ',' or ';' or ':' or '!' or '?' or '\'' or '»' or '«' or '”' or '“' or '„')
            {
                u = u[..^1];
                continue;
            }
            // Trailing brackets are removed only when they are unbalanced -
            // wikipedia.org/wiki/Foo_(band) keeps its own.
            if (c == ')' && u.Count(x => x == '(') < u.Count(x => x == ')')) { u = u[..^1]; continue; }
            if (c == ']' && u.Count(x => x == '[') < u.Count(x => x == ']')) { u = u[..^1]; continue; }
            break;
        }
        return u;
    }
}
