#if NETSTANDARD2_0
using System.Text;

namespace BRADERIO.Launcher.Platform.Core.Models;

/// <summary>
/// string.Replace with a StringComparison, which netstandard2.0 lacks.
/// </summary>
internal static class StringExtensions
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new StringBuilder();
        int start = 0, index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(value, start, value.Length - start).ToString();
    }
}
#endif
