using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorrirex.Client.Services;

/// <summary>
/// Conservative markdown for chat messages.
///
/// The input is untrusted user text and the rendered string is emitted as raw markup, so two invariants have
/// to hold:
/// <list type="bullet">
/// <item>
/// <b>Lift-then-escape.</b> Code spans and URLs are extracted and set aside before anything is escaped, given
/// rendered HTML, and only then restored as opaque placeholders. Escaping the original text afterwards would
/// HTML-encode that markup into visible plain text — each span has to be escaped on its own and then reinserted
/// as raw markup. Everything that is NOT lifted is escaped through <see cref="System.Net.WebUtility.HtmlEncode(string)"/>
/// before any <c>&lt;strong&gt;</c>-style tags are written, and the placeholder alphabet is
/// <see cref="PlaceholderStart"/>/<see cref="PlaceholderEnd"/> — private-use code points stripped from input
/// before processing — so lifted fragments cannot be forged from within a message and are never themselves
/// escaped.
/// </item>
/// <item>
/// <b>Mentions resolve only through the caller.</b> A mention only resolves when the caller passes a
/// <c>resolveMention</c> delegate. Unresolved mentions fall back to the literal text.
/// </item>
/// </list>
/// Scope: fenced code, inline code, http(s) links, <c>@mentions</c>, bold, italic, strike. No headings, lists,
/// tables, or images.
/// </summary>
public static partial class MessageMarkup
{
    /// <summary>Delimiters around lifted placeholders. These two code points are stripped from input
    /// before processing, so no message can smuggle in a forged <c>{index}</c> slot.</summary>
    private const char PlaceholderStart = '\uE000';
    private const char PlaceholderEnd = '\uE001';

    /// <summary>
    /// Lazy match with Singleline: the body ends at the first closing fence, so code blocks cannot
    /// nest. An optional language tag and one line break after the opening fence are dropped.
    /// </summary>
    [GeneratedRegex(@"```[ \t]*[\w+\-]*[ \t]*\r?\n?(.*?)```", RegexOptions.Singleline)]
    private static partial Regex FencedCode();

    [GeneratedRegex(@"`([^`\r\n]+)`")]
    private static partial Regex InlineCode();

    /// <summary>
    /// The placeholder characters are excluded so a URL never runs into a code span lifted just
    /// before it.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s<>""'\uE000\uE001]+", RegexOptions.IgnoreCase)]
    private static partial Regex Url();

    // @mention: "@" at the start of the text or after whitespace / opening punctuation, then a username
    // of letters, digits, ".", "_" or "-".
    [GeneratedRegex(@"(?<=^|[\s(\[{])@([A-Za-z0-9._\-]{1,64})(?![A-Za-z0-9._\-])")]
    private static partial Regex Mention();

    /// <summary>
    /// Lookarounds need non-space characters just inside the markers, so "** x **" stays literal.
    /// </summary>
    [GeneratedRegex(@"\*\*(?=\S)(.+?)(?<=\S)\*\*", RegexOptions.Singleline)]
    private static partial Regex Bold();

    // Single-asterisk italics: intraword "*" (e.g. 5*3*2) is NOT markup.
    [GeneratedRegex(@"(?<![\w*])\*(?=\S)([^*\n]+?)(?<=\S)\*(?![\w*])")]
    private static partial Regex ItalicStar();

    // Underscore italics only at word boundaries, so snake_case identifiers pass through untouched.
    [GeneratedRegex(@"(?<![\w_])_(?=\S)([^_\n]+?)(?<=\S)_(?![\w_])")]
    private static partial Regex ItalicUnderscore();

    [GeneratedRegex(@"~~(?=\S)(.+?)(?<=\S)~~", RegexOptions.Singleline)]
    private static partial Regex Strike();

    /// <summary>
    /// Placeholder indexes are plain decimal numbers; this pattern must match the format Lift
    /// writes.
    /// </summary>
    [GeneratedRegex(@"\uE000(\d+)\uE001")]
    private static partial Regex Placeholder();

    /// <summary>
    /// Renders a message to the inline-HTML subset consumed by the chat renderer.
    /// </summary>
    /// <param name="text">Raw message text (untrusted). May be <c>null</c> or empty.</param>
    /// <param name="resolveMention">
    /// Maps a mention name (without the leading <c>@</c>) to its display name, or returns <c>null</c> when the
    /// name cannot be resolved. The returned display name is escaped before it is emitted.
    /// </param>
    /// <returns>Escaped, tag-safe HTML. Empty for <c>null</c>/empty input.</returns>
    public static string RenderHtml(string text, Func<string, string?>? resolveMention = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Strip the placeholder alphabet from raw input so a message cannot smuggle a forged {index} slot.
        string normalized = text
            .Replace(PlaceholderStart.ToString(), string.Empty)
            .Replace(PlaceholderEnd.ToString(), string.Empty);

        var lifted = new List<string>();
        string Lift(string html)
        {
            lifted.Add(html);
            return $"{PlaceholderStart}{lifted.Count - 1}{PlaceholderEnd}";
        }

        // Fenced code first so its content is not touched by any later pass.
        normalized = FencedCode().Replace(normalized, match =>
        {
            var body = match.Groups[1].Value.TrimEnd('\r', '\n');
            return Lift($"<pre class=\"lorrirex-code-block\"><code>{Escape(body)}</code></pre>");
        });

        // Runs after fenced code, so backticks inside a fence are already lifted and cannot start
        // an inline span.
        normalized = InlineCode().Replace(normalized, match =>
            Lift($"<code class=\"lorrirex-code\">{Escape(match.Groups[1].Value)}</code>"));

        // URLs are lifted after code, so a link inside backticks stays code, and the emphasis
        // passes below never reach underscores or asterisks in a URL.
        normalized = Url().Replace(normalized, match =>
        {
            // Trailing sentence punctuation should not become part of the link target.
            (string url, string trailing) = SplitTrailingPunctuation(match.Value);
            string escaped = Escape(url);
            return Lift($"<a class=\"lorrirex-link\" href=\"{escaped}\" rel=\"noopener noreferrer\">{escaped}</a>") + trailing;
        });

        // From here on, the text holds only escaped user content plus placeholders; every tag
        // added later is built around escaped text.
        string safe = Escape(normalized);

        if (resolveMention is not null)
        {
            // Runs on escaped text, so the name captured here is already free of markup
            // characters; a null display name keeps the original text.
            safe = Mention().Replace(safe, match =>
            {
                string name = match.Groups[1].Value;
                string? displayName = resolveMention(name);
                return displayName is null
                    ? match.Value
                    : Lift($"<span class=\"lorrirex-mention\" title=\"@{Escape(name)}\">@{Escape(displayName)}</span>");
            });
        }

        // Bold runs before single-star italics, so "**a**" is not read as two italic markers.
        safe = Bold().Replace(safe, "<strong>$1</strong>");
        safe = ItalicStar().Replace(safe, "<em>$1</em>");
        safe = ItalicUnderscore().Replace(safe, "<em>$1</em>");
        safe = Strike().Replace(safe, "<s>$1</s>");

        // Final pass: restore lifted fragments. They were rendered before escaping and are emitted verbatim.
        return Placeholder().Replace(safe, match => lifted[int.Parse(match.Groups[1].Value)]);
    }

    /// <summary>
    /// True when the text explicitly mentions the supplied username or a channel-wide alias.
    /// Mention matching is case-insensitive and uses a word-boundary-safe @username token.
    /// </summary>
    public static bool MentionsUser(string text, string userName)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (Match match in Mention().Matches(text))
        {
            string name = match.Groups[1].Value;
            // The channel-wide aliases match case-sensitively, while the user's own name matches
            // in any case. An empty userName matches only these aliases.
            if (name is "all" or "channel" or "here" or "everyone" ||
                (!string.IsNullOrEmpty(userName) && string.Equals(name, userName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the partially typed mention at the end of the text, when one exists. The character before
    /// @ must start the input or be whitespace/opening punctuation.
    /// </summary>
    public static (string Query, int StartIndex)? TrailingMention(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        int start = text.LastIndexOf('@');
        // Only the last "@" counts; one glued to a word, such as in an email address, gives no
        // suggestion.
        if (start < 0 || (start > 0 && !char.IsWhiteSpace(text[start - 1]) &&
                          text[start - 1] is not ('(' or '[' or '{')))
        {
            return null;
        }

        string query = text[(start + 1)..];
        // An empty query after a bare "@" still passes, so the completion list can open as soon as
        // "@" is typed.
        return query.All(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            ? (query, start)
            : null;
    }

    private static string Escape(string value) => System.Net.WebUtility.HtmlEncode(value);

    /// <summary>
    /// Splits a matched URL into the link target and any trailing sentence punctuation, counting bracket pairs
    /// so a balanced closer (e.g. the <c>)</c> of <c>https://en.wikipedia.org/wiki/Foo_(bar)</c>) stays in the
    /// link while an unmatched one is peeled off as punctuation.
    /// </summary>
    private static (string Url, string Trailing) SplitTrailingPunctuation(string candidate)
    {
        int end = candidate.Length;
        while (end > 0)
        {
            char current = candidate[end - 1];

            if (current is '.' or ',' or ';' or ':' or '!' or '?' or '"' or '\'')
            {
                end--;
                continue;
            }

            if (current is ')' or ']' or '}')
            {
                char opener = current switch { ')' => '(', ']' => '[', _ => '{' };
                // Counts only the part still kept, so each closer peeled off is no longer counted
                // against the openers.
                int openers = candidate.AsSpan(0, end).Count(opener);
                int closers = candidate.AsSpan(0, end).Count(current);
                if (closers > openers)
                {
                    end--;
                    continue;
                }
            }

            break;
        }

        return (candidate[..end], candidate[end..]);
    }
}
