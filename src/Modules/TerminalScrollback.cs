/*
 * Append joins the new line with Environment.NewLine, and Trim counts '\n' characters to drop the
 * oldest lines from the front. When current is empty, line is returned as is with no trimming. A
 * maxLines of zero or less disables trimming.
 */
using System;

namespace ValraDor.Modules;

/// <summary>
/// Appends lines to the terminal text and keeps only the most recent ones.
/// </summary>
public static class TerminalScrollback
{
    public static string Append(string current, string line, int maxLines)
    {
        return string.IsNullOrEmpty(current)
            ? line
            : Trim(current + Environment.NewLine + line, maxLines);
    }

    private static string Trim(string text, int maxLines)
    {
        if (maxLines <= 0)
        {
            return text;
        }

        var lines = 1;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\n')
            {
                lines++;
            }
        }

        if (lines <= maxLines)
        {
            return text;
        }

        // Cutting just after each '\n' leaves no part of a removed line ending. For example,
        // "a\nb\nc" with maxLines 2 keeps "b\nc".
        var linesToRemove = lines - maxLines;
        var keepFrom = 0;
        for (var index = 0; index < text.Length && linesToRemove > 0; index++)
        {
            if (text[index] == '\n')
            {
                linesToRemove--;
                keepFrom = index + 1;
            }
        }

        return text[keepFrom..];
    }
}
