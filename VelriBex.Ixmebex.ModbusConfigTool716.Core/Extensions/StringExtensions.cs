namespace VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;

using System.Text;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

/// <summary>Provides extension methods for <see cref="string" /> instances.</summary>
public static class StringExtensions
{
    /// <summary>Converts the value of the specified string object to the snake case formatting.</summary>
    /// <param name="value">The string whose value to convert.</param>
    /// <param name="allowLeadingDigit">
    /// <para>
    ///   <see langword="true" /> if a leading digit is allowed in the resulted string;
    ///   otherwise, <see langword="false" /> to remove leading digits from the resulted string.
    /// </para>
    /// </param>
    /// <returns>The snake case-converted string.</returns>
    /// <exception cref="System.ArgumentNullException"><paramref name="value" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic)</exception>
    public static string ConvertToSnakeCase(this string value, bool allowLeadingDigit = false)
    {
        ArgumentChecker.CheckNull(value, "value");
        // Outer whitespace is trimmed first so it doesn't turn into leading or trailing
        // underscores.
        value = value.Trim();
        var sb = new StringBuilder(value.Length);
        int chPos;
        for (chPos = 0; chPos < value.Length; chPos++)
        {
            char ch = char.ToLowerInvariant(value[chPos]);
            // Only ASCII a-z, 0-9 and '_' are kept after lowercasing; every other character,
            // including accented letters, becomes '_'.
            if (ch == '_' || ((ch >= 'a') && (ch <= 'z')) || ((ch >= '0') && (ch <= '9')))
            {
                sb.Append(ch);
            }
            else
            {
                sb.Append('_');
            }
        }

        value = sb.ToString();
        sb.Clear();
        char? prevCh = null;
        // Second pass collapses runs of underscores into one, e.g. "fan__speed" becomes
        // "fan_speed".
        for (chPos = 0; chPos < value.Length; chPos++)
        {
            char ch = value[chPos];
            if ((ch == '_') && (prevCh == '_'))
            {
                continue;
            }

            sb.Append(ch);
            prevCh = ch;
        }

        // Example: " 2nd Fan-Speed (%) " becomes "2nd_fan_speed____", then "2nd_fan_speed_", then
        // "2nd_fan_speed" here. Input with no letters or digits yields an empty string.
        var result = sb.ToString().Trim('_');
        if (!allowLeadingDigit)
        {
            // remove leading digits
            for (chPos = 0; chPos < result.Length; chPos++)
            {
                if (!char.IsDigit(result[chPos]))
                {
                    break;
                }
            }

            // Trimmed again because removing digits can expose a separator: "1_mode" becomes
            // "_mode", then "mode". An all-digit input ends up empty.
            result = result.Substring(chPos).Trim('_');
        }

        return result;
    }
}
