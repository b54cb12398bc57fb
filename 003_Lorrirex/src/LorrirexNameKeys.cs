using System.Globalization;
using System.Text;

namespace Lorrirex;

/// <summary>
/// Bakns Namens-Normalisierung fuer das Zwei-Schluessel-Sortiermodell.
/// </summary>
public static class LorrirexNameKeys
{
    /// <summary>
    /// IdentityKey (NFC + ToUpperInvariant): fuer Unique Keys und Vergleiche -- NFC vor Upper, sonst merken sich
    /// kanonisch gleiche Formen ("ö" precomposed/decomposed) unterschiedliche Keys.
    /// </summary>
    public static string? Identity(string? name)
    {
        // Null passes through as null, so callers must handle a missing key.
        return name?.Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>
    /// SortKey (NFD, Combining Marks weg, NFC, Upper): fuer ORDER BY und ordinale Bereichsgrenzen.
    /// Null bleibt null.
    /// </summary>
    public static string? Sort(string? name)
    {
        if (name == null)
        {
            return null;
        }

        string normalized = name.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder(normalized.Length);

        foreach (char ch in normalized)
        {
            // Only the marks split off by FormD are removed, so "é" sorts as "E". Spacing and
            // enclosing marks stay.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    /// <summary>
    /// Grenze fuer Prefix-Bereiche ohne LIKE: ordinal zwischen dem Prefix und allem, das mit dem Prefix beginnt.
    /// Beispiel: SortKey &gt;= prefix AND SortKey &lt; PrefixEnd(prefix)  ==  alles beginnt mit prefix.
    /// </summary>
    public static string PrefixEnd(string prefix)
    {
        return prefix + '\uDBFF' + '\uDFFF';
    }
}
