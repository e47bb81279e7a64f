// Deterministic spelled-number -> digits normalizer.
using System.Text.RegularExpressions;

namespace LanbeTia.PresetAi;

public static class NumberWords
{
    /// <summary>
    /// Each word maps to its position in the string, so zero is 0 and nineteen is 19.
    /// </summary>
    private static readonly Dictionary<string, int> Ones = ("zero one two three four five six seven eight nine ten " +
        "eleven twelve thirteen fourteen fifteen sixteen seventeen eighteen nineteen")
        .Split(' ').Select((w, i) => (w, i)).ToDictionary(x => x.w, x => x.i, StringComparer.Ordinal);
    private static readonly Dictionary<string, int> Tens = new(StringComparer.Ordinal)
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };
    private static readonly Regex Phrase;

    static NumberWords()
    {
        var words = Ones.Keys.Concat(Tens.Keys).Concat(new[] { "hundred", "a", "and" });
        // Longer words go first in the alternation, so seventeen is tried before seven.
        var alt = "(?:" + string.Join("|", words.OrderByDescending(w => w.Length)) + ")";
        // Matches a run of number words, including a and and, joined by spaces or hyphens and not
        // touching other letters or digits; case is ignored.
        Phrase = new Regex($@"(?<![\w])(?:{alt})(?:[\s-]+(?:{alt}))*(?![\w])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    private static (int? val, int used) ParseUnderHundred(string[] toks)
    {
        if (toks.Length == 0) return (null, 0);
        var t0 = toks[0];
        if (Tens.TryGetValue(t0, out var tvalue))
        {
            // Only a ones word from 1 to 9 joins a tens word: twenty three gives (23, 2), while
            // twenty ten gives (20, 1).
            if (toks.Length > 1 && Ones.TryGetValue(toks[1], out var ov) && ov is > 0 and < 10)
                return (tvalue + ov, 2);
            return (tvalue, 1);
        }
        return Ones.TryGetValue(t0, out var ov2) ? ((int?)ov2, 1) : (null, 0);
    }

    private static (int? val, int used) Parse(string[] toks)
    {
        int i = 0;
        int? hundred = null;
        if (toks.Length >= 2 && toks[0] == "a" && toks[1] == "hundred")
        { hundred = 100; i = 2; }
        else
        {
            var (ones, used) = ParseUnderHundred(toks);
            if (ones is null) return (null, 0);
            i = used;
            if (ones < 10 && i < toks.Length && toks[i] == "hundred") { hundred = ones * 100; i++; }
            else if (ones < 10 && used == 1 && i < toks.Length && Tens.ContainsKey(toks[i]))
            {
                var (rest, u) = ParseUnderHundred(toks[i..]);
                return (ones.Value * 100 + rest, i + u);
            }
            else return (ones, i);
        }
        if (i < toks.Length && toks[i] == "and") i++;
        var (tail, u2) = ParseUnderHundred(toks[i..]);
        if (tail is not null) return ((hundred ?? 0) + tail, i + u2);
        // A trailing and with nothing after it is given back, so two hundred and yields (200, 2).
        if (i > 0 && toks[i - 1] == "and") i--;
        return (hundred, i);
    }

    public static string Convert(string text)
    {
        return Phrase.Replace(text, m =>
        {
            var toks = Regex.Split(m.Value.ToLowerInvariant().Trim(), @"[\s-]+");
            var output = new List<string>();
            int i = 0;
            while (i < toks.Length)
            {
                var (val, used) = Parse(toks[i..]);
                // A lone ones or teens word below 15 stays a word, so four is kept while fifteen
                // becomes 15 and a hundred and twenty becomes 120; words that do not start a
                // number, like a, pass through.
                if (val is not null && used >= 1 && !(used == 1 && val < 15 && Ones.ContainsKey(toks[i])))
                { output.Add(val.ToString()!); i += used; }
                else
                { output.Add(toks[i]); i++; }
            }
            // Tokens are rejoined with single spaces and in lower case, so Four-Five becomes four
            // five.
            return string.Join(" ", output);
        });
    }
}
