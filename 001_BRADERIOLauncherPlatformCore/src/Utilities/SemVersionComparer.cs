namespace BRADERIO.Launcher.Platform.Core.Utilities;

/// <summary>
/// Semantic version precedence: build metadata is ignored and a pre-release sorts below its release.
/// </summary>
public static class SemVersionComparer
{
    public static int Compare(string a, string b)
    {
        string[] left = a.Split('+')[0].Split(new[] { '-' }, 2), right = b.Split('+')[0].Split(new[] { '-' }, 2);
        int result = CompareIdentifiers(left[0], right[0]);
        if (result != 0)
            return result;
        if (left.Length != right.Length)
            return left.Length == 1 ? 1 : -1;
        return left.Length == 1 ? 0 : CompareIdentifiers(left[1], right[1]);
    }

    /// <summary>
    /// Dot by dot: numbers as numbers and below text, text ordinally, and a shorter list first.
    /// </summary>
    private static int CompareIdentifiers(string a, string b)
    {
        string[] x = a.Split('.'), y = b.Split('.');
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            bool xNumeric = IsNumeric(x[i]), yNumeric = IsNumeric(y[i]);
            int result = xNumeric && yNumeric ? CompareNumbers(x[i], y[i]) : xNumeric ? -1 : yNumeric ? 1 : string.CompareOrdinal(x[i], y[i]);
            if (result != 0)
                return Math.Sign(result);
        }
        return x.Length.CompareTo(y.Length);
    }

    private static bool IsNumeric(string value) => value.Length > 0 && value.All(c => c is >= '0' and <= '9');

    private static int CompareNumbers(string a, string b)
    {
        a = a.TrimStart('0');
        b = b.TrimStart('0');
        return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
    }
}
