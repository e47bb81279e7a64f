/*
 * Provides three independent static helpers: a fuzzy string matcher that scores candidates the way
 * Python's difflib does, a rule-based parser that turns a free-form request into SessionFeatures,
 * and a character-level tokenizer. GetCloseMatches keeps the query fixed as the matcher's second
 * sequence, so its character index is built once, then scores each candidate against it. Extract
 * works in stages: it normalises the text, picks the game and GPU by their longest matching name
 * and blanks those spans out. Only then does it read resolution, preference and feature keywords,
 * and it labels each plausible number as current or target fps from the words around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanbeTia.PresetAi;

// ----------------- difflib.get_close_matches (SequenceMatcher) -----------------
public static class DiffLib
{
    /// <summary>
    /// Candidates pass three checks in rising cost: a length bound, then a character-count bound,
    /// then the full ratio. Both bounds are upper limits on Ratio, so no candidate that could reach
    /// the cutoff is dropped early.
    /// </summary>
    public static List<string> GetCloseMatches(string word, IEnumerable<string> possibilities, int n = 3, double cutoff = 0.6)
    {
        var scored = new List<(double score, string s)>();
        var sm = new SequenceMatcher();
        sm.SetSeq2(word);
        foreach (var p in possibilities)
        {
            sm.SetSeq1(p);
            if (sm.RealQuickRatio() >= cutoff && sm.QuickRatio() >= cutoff && sm.Ratio() >= cutoff)
                scored.Add((sm.Ratio(), p));
        }
        // Highest score wins, and ties fall to the ordinally larger string. At most n results are
        // returned, and the list is empty when nothing reaches the cutoff.
        return scored.OrderByDescending(t => t.score).ThenByDescending(t => t.s, StringComparer.Ordinal).Take(n).Select(t => t.s).ToList();
    }

    // Minimal port of Python SequenceMatcher.
    private sealed class SequenceMatcher
    {
        private string _a = "";
        private string _b = "";
        /// <summary>
        /// Maps each character of _b to every index where it occurs, in ascending order.
        /// FindLongestMatch depends on that order when it breaks out of its loop.
        /// </summary>
        private Dictionary<char, List<int>> _b2j = new();
        private HashSet<char> _bjunk = new();
        /// <summary>
        /// Character counts of _b, built lazily by QuickRatio and cleared whenever _b changes.
        /// </summary>
        private Dictionary<char, int>? _fullbcount;
        /// <summary>
        /// Cached result of GetMatchingBlocks. Either setter clears it, so the cache always belongs
        /// to the current pair.
        /// </summary>
        private List<(int, int, int)>? _matchingBlocks;

        /// <summary>
        /// Changing only the first sequence leaves the index of _b intact, which is why callers
        /// should vary seq1 and hold seq2 fixed.
        /// </summary>
        public void SetSeq1(string a) { if (ReferenceEquals(a, _a) || a == _a) return; _a = a; _matchingBlocks = null; }
        public void SetSeq2(string b) { if (ReferenceEquals(b, _b) || b == _b) return; _b = b; _matchingBlocks = null; _fullbcount = null; ChainB(); }

        private void ChainB()
        {
            _b2j = new Dictionary<char, List<int>>();
            for (int i = 0; i < _b.Length; i++)
            {
                if (!_b2j.TryGetValue(_b[i], out var lst)) { lst = new List<int>(); _b2j[_b[i]] = lst; }
                lst.Add(i);
            }
            _bjunk = new HashSet<char>();
            int n = _b.Length;
            // For long strings, any character occurring more than n/100+1 times is dropped from
            // the index. For n=250 the cap is 3, so a character seen 4 times is no longer indexed.
            if (n >= 200)
            {
                int cap = n / 100 + 1;
                foreach (char k in _b2j.Keys.ToList()) if (_b2j[k].Count > cap) _b2j.Remove(k);
            }
        }

        /// <summary>
        /// Finds the longest common run inside a[alo..ahi) and b[blo..bhi). j2len[j] holds the
        /// length of the match ending at a[i-1], b[j]. Only a strictly longer run replaces the
        /// best, so ties keep the earliest i, then the earliest j.
        /// </summary>
        private (int, int, int) FindLongestMatch(int alo, int ahi, int blo, int bhi)
        {
            bool IsJunk(char ch) => _bjunk.Contains(ch);
            int besti = alo, bestj = blo, bestsize = 0;
            var j2len = new Dictionary<int, int>();
            for (int i = alo; i < ahi; i++)
            {
                var newj2len = new Dictionary<int, int>();
                if (_b2j.TryGetValue(_a[i], out var indices))
                    foreach (int j in indices)
                    {
                        if (j < blo) continue;
                        // Indices are ascending, so once one reaches bhi every later one does too.
                        if (j >= bhi) break;
                        int k = j2len.GetValueOrDefault(j - 1) + 1;
                        newj2len[j] = k;
                        if (k > bestsize) { besti = i - k + 1; bestj = j - k + 1; bestsize = k; }
                    }
                j2len = newj2len;
            }
            // These loops widen the found run over equal neighbours on both sides. This recovers
            // characters that ChainB dropped from the index.
            while (besti > alo && bestj > blo && !IsJunk(_b[bestj - 1]) && _a[besti - 1] == _b[bestj - 1]) { besti--; bestj--; bestsize++; }
            while (besti + bestsize < ahi && bestj + bestsize < bhi && !IsJunk(_b[bestj + bestsize]) && _a[besti + bestsize] == _b[bestj + bestsize]) { bestsize++; }
            while (besti > alo && bestj > blo && IsJunk(_b[bestj - 1]) && _a[besti - 1] == _b[bestj - 1]) { besti--; bestj--; bestsize++; }
            while (besti + bestsize < ahi && bestj + bestsize < bhi && IsJunk(_b[bestj + bestsize]) && _a[besti + bestsize] == _b[bestj + bestsize]) { bestsize++; }
            return (besti, bestj, bestsize);
        }

        /// <summary>
        /// Splits both sequences around the longest match and keeps splitting the left and right
        /// remainders. An explicit stack replaces recursion here.
        /// </summary>
        private List<(int, int, int)> GetMatchingBlocks()
        {
            if (_matchingBlocks != null) return _matchingBlocks;
            int la = _a.Length, lb = _b.Length;
            var stack = new Stack<(int, int, int, int)>();
            stack.Push((0, la, 0, lb));
            var matches = new List<(int, int, int)>();
            while (stack.Count > 0)
            {
                var (alo, ahi, blo, bhi) = stack.Pop();
                var (i, j, k) = FindLongestMatch(alo, ahi, blo, bhi);
                if (k != 0)
                {
                    matches.Add((i, j, k));
                    if (alo < i && blo < j) stack.Push((alo, i, blo, j));
                    if (i + k < ahi && j + k < bhi) stack.Push((i + k, ahi, j + k, bhi));
                }
            }
            // Sorting by position in a, then in b, lets the loop below merge runs that touch. For
            // example, (0,0,2) and (2,2,3) become (0,0,5).
            matches.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2));
            int i1 = 0, j1 = 0, k1 = 0;
            var collapsed = new List<(int, int, int)>();
            foreach (var (i, j, k) in matches)
            {
                if (i1 + k1 == i && j1 + k1 == j) k1 += k;
                else
                {
                    if (k1 != 0) collapsed.Add((i1, j1, k1));
                    i1 = i; j1 = j; k1 = k;
                }
            }
            if (k1 != 0) collapsed.Add((i1, j1, k1));
            // A zero-length sentinel at (la, lb) always ends the list. It adds nothing to Ratio.
            collapsed.Add((la, lb, 0));
            _matchingBlocks = collapsed;
            return _matchingBlocks;
        }

        /// <summary>
        /// Two empty sequences count as a perfect match, 1.0, rather than dividing by zero.
        /// </summary>
        private static double CalculateRatio(int matches, int length) => length != 0 ? 2.0 * matches / length : 1.0;

        /// <summary>
        /// Computes 2*M/T, where M is the number of matched characters and T is the combined
        /// length. For "abcd" and "bcde" the block "bcd" gives 2*3/8 = 0.75.
        /// </summary>
        public double Ratio()
        {
            int matches = 0;
            foreach (var (_, _, size) in GetMatchingBlocks()) matches += size;
            return CalculateRatio(matches, _a.Length + _b.Length);
        }

        /// <summary>
        /// Counts characters of _a that can be paired with an unused copy in _b, with order
        /// ignored. avail tracks how many copies remain. "aab" against "abb" pairs one a and one b,
        /// giving 2*2/6 ≈ 0.67.
        /// </summary>
        public double QuickRatio()
        {
            if (_fullbcount == null) _fullbcount = CountChars(_b);
            var avail = new Dictionary<char, int>();
            int matches = 0;
            foreach (char ch in _a)
            {
                if (!avail.TryGetValue(ch, out int num)) num = _fullbcount.GetValueOrDefault(ch);
                avail[ch] = num - 1;
                if (num > 0) matches++;
            }
            return CalculateRatio(matches, _a.Length + _b.Length);
        }

        /// <summary>
        /// Upper bound from lengths alone. Lengths 3 and 7 give 2*3/10 = 0.6.
        /// </summary>
        public double RealQuickRatio() => CalculateRatio(Math.Min(_a.Length, _b.Length), _a.Length + _b.Length);

        private static Dictionary<char, int> CountChars(string s)
        {
            var d = new Dictionary<char, int>();
            foreach (char c in s) d[c] = d.GetValueOrDefault(c) + 1;
            return d;
        }
    }
}

// ----------------- Feature extractor (mirror of presetai/features.py) -----------------
public static partial class FeatureExtractor
{
    private const string CurPat = @"(getting|get|at|sitting at|around|about|roughly|like|currently|runs at|running at|base|baseline|i'?m at|stuck at|only|now|hovering)";
    private const string TgtPat = @"(run at|can (i|we) get|i'?d take|push it to|want|target|targeting|aim|aiming( for)?|need|to|for|happy with|love|hit|reach|get me|->|→|into)";

    public static SessionFeatures Extract(string text)
    {
        // Number words are converted before normalising, so spelled-out values can reach the fps
        // scan as digits.
        string t0 = Norm(NumberWords.Convert(text));
        var sf = new SessionFeatures { Laptop = Laptop().IsMatch(t0) };

        // Exe[..^4] drops the last four characters of the executable name so that its stem can be
        // matched as a name too.
        var gameHit = FindBest(KnowledgeBase.Games, g => new[] { g.Name }.Concat(g.Aliases).Concat(new[] { g.Exe[..^4] }), t0);
        var gpuHit = FindBest(KnowledgeBase.Gpus, g => new[] { g.Name }.Concat(g.Aliases), t0);
        string rest = t0;
        // Masking writes spaces of the same length, so indexes stay valid and digits inside names
        // are not read later as fps.
        if (gameHit != null) { sf.Game = gameHit.Entry; rest = MaskSpan(rest, gameHit.Start, gameHit.End); }
        if (gpuHit != null) { sf.Gpu = gpuHit.Entry; rest = MaskSpan(rest, gpuHit.Start, gpuHit.End); }

        // The checks run in order, so when the text mentions several resolutions, 1080 wins over
        // 1440, and 1440 wins over 4k.
        if (Res1080().IsMatch(rest)) sf.Res = "1080";
        else if (Res1440().IsMatch(rest)) sf.Res = "1440";
        else if (Res4k().IsMatch(rest)) sf.Res = "4k";
        // Resolutions, refresh rates, memory sizes and years like 2024 are blanked here so that
        // the number scan below skips them.
        rest = ResNoise().Replace(rest, "  ");

        // Every pattern that matches adds its key, so one request can carry several preferences
        // and asks.
        foreach (var (name, pat) in PrefPatterns)
            if (Regex.IsMatch(rest, pat, RegexOptions.IgnoreCase))
                sf.Prefs.Add(name);
        foreach (var (feat, pat) in AskPatterns)
            if (Regex.IsMatch(rest, pat, RegexOptions.IgnoreCase))
                sf.Asks.Add(feat);

        var nums = new List<(int idx, int val)>();
        foreach (Match m in FpsNum().Matches(rest))
        {
            int v = int.Parse(m.Groups[1].Value);
            // Only 2–3 digit values from 15 to 500 count as frame rates.
            if (v >= 15 && v <= 500) nums.Add((m.Index, v));
        }
        int? curV = null, tgtV = null;
        foreach (var (p, v) in nums)
        {
            // before is the text just ahead of the number. after starts at the number itself,
            // which is why the patterns applied to it begin with ^\d+.
            string before = rest[Math.Max(0, p - 22)..p];
            string after = rest[p..Math.Min(rest.Length, p + 30)];
            // Norm has already removed apostrophes, so the optional ' in these patterns lets "im"
            // and "id" match.
            bool lookTgt = Regex.IsMatch(before, @"(i'?d|would) (like|love|be happy with)\s*$" + "|" + TgtPat + @"\s*(like |about |around )?$", RegexOptions.IgnoreCase)
                        && !Regex.IsMatch(before, @"(runs at|at|getting|sitting at|currently)\s*(like )?$", RegexOptions.IgnoreCase);
            bool lookCur = Regex.IsMatch(before, CurPat + @"\s*$", RegexOptions.IgnoreCase)
                        || Regex.IsMatch(after, @"^\d+\s*(fps)?\s*(now|currently|base|right now|locked|->|→|to \d)", RegexOptions.IgnoreCase);
            bool lookInvTgt = Regex.IsMatch(after, @"^\d+\s*(fps)?\s*would be (ideal|nice|great)", RegexOptions.IgnoreCase);
            // Labels are checked in priority order, and a later number of the same kind overwrites
            // an earlier one. In "getting 45 want 90", 45 follows "getting" and becomes the
            // current value, and 90 follows "want" and becomes the target.
            if (lookTgt) tgtV = v;
            else if (lookCur) curV = v;
            else if (lookInvTgt) tgtV = v;
            else if (tgtV == null && curV != null && v != curV) tgtV = v;
            else tgtV ??= v;
        }
        sf.Fps = curV;
        sf.Target = tgtV;
        return sf;
    }

    /// <summary>
    /// Lowercases the text, deletes apostrophe-like characters and collapses runs of whitespace to
    /// a single space.
    /// </summary>
    static string Norm(string text) => Regex.Replace(Regex.Replace(text.ToLowerInvariant(), "[’'`]", ""), @"\s+", " ");

    static string MaskSpan(string s, int a, int b) => s[..a] + new string(' ', b - a) + s[b..];

    private sealed record Hit<T>(T Entry, int Start, int End);

    /// <summary>
    /// Returns the first occurrence of the longest name found across all items. Names are
    /// normalised like the text, and on equal length the earlier item wins. The result is null when
    /// no name occurs.
    /// </summary>
    static Hit<T>? FindBest<T>(T[] items, Func<T, IEnumerable<string>> names, string t)
    {
        Hit<T>? best = null;
        foreach (var it in items)
        {
            foreach (string tok in names(it))
            {
                string tl = Norm(tok);
                var m = WordBoundary(tl).Match(t);
                if (m.Success && (best == null || tl.Length > best.End - best.Start))
                    best = new Hit<T>(it, m.Index, m.Index + m.Length);
            }
        }
        return best;
    }

    static readonly Dictionary<string, string> PrefPatterns = new()
    {
        ["blur"] = @"blur|smear|ghost|sharp",
        ["latency"] = @"latency|input lag|input delay|responsive|low lag",
        ["quality"] = @"max(imum)? quality|best quality|high(est)? quality|gorgeous|eye candy|look(s)? (as good|amazing|great|incredible|stunning)|best look|max settings|ultra quality|pretty as possible",
        ["battery"] = @"battery|unplugged|quiet|cool and quiet|plugged out",
    };
    static readonly Dictionary<string, string> AskPatterns = new()
    {
        ["fsr3fg"] = @"fsr ?3 (frame ?gen|fg)|amd frame gen",
        ["fsr4"] = @"fsr ?4",
        ["fsr1"] = @"fsr ?1(?!\d)",
        ["fsr2"] = @"fsr ?2(?!\d)",
        ["fsr3"] = @"fsr ?3(?! ?(frame|fg))",
        ["xess"] = @"xess",
        ["ssgi"] = @"ssgi",
        ["rt"] = @"ray.?trac|\brt lighting",
        ["cpu"] = @"cpu boost|boost (my |the )?cpu",
        ["csr12"] = @"csr ?1\.2",
    };

    [System.Text.RegularExpressions.GeneratedRegex(@"laptop|mobile|notebook", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Laptop();
    [System.Text.RegularExpressions.GeneratedRegex(@"1080p|\bfhd\b|\b1080\b", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Res1080();
    [System.Text.RegularExpressions.GeneratedRegex(@"1440p|\bqhd\b|\b1440\b|\b2k\b", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Res1440();
    [System.Text.RegularExpressions.GeneratedRegex(@"\b4k\b|2160p|\buhd\b", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Res4k();
    [System.Text.RegularExpressions.GeneratedRegex(@"1080p?|1440p?|2160p?|\d+ ?hz|\d+ ?gb|\b20\d\d\b", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ResNoise();
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\w.])(\d{2,3})(?!\d|\.\d)", RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex FpsNum();
    /// <summary>
    /// Lookarounds stand in for \b so that names beginning or ending in a non-word character still
    /// match at a boundary. A new Regex is built on every call.
    /// </summary>
    private static Regex WordBoundary(string literal) =>
        new(RegExpBoundaryL + Regex.Escape(literal) + RegExpBoundaryR, RegexOptions.CultureInvariant);
    private const string RegExpBoundaryL = @"(?<![\w])";
    private const string RegExpBoundaryR = @"(?![\w])";
}

// ----------------- GPT char-vocab tokenizer -----------------
public static class GptTokenizer
{
    public const int VocabSize = 98;
    public const int MaxContext = 448;
    public const int TabId = 96;
    public const int NewlineId = 97;
    public const int UnkId = 32;
    static readonly List<char> Chars = new();
    static readonly Dictionary<char, int> Stoi = new();
    static readonly Dictionary<int, char> Itos = new();
    static GptTokenizer()
    {
        // Printable ASCII 32–126 followed by tab and newline gives 97 characters with ids 1–97. Id
        // 0 is never produced, and VocabSize counts ids 0 through 97.
        for (int i = 32; i < 127; i++) Chars.Add((char)i);
        Chars.Add('\t'); Chars.Add('\n');
        for (int i = 0; i < Chars.Count; i++) { Stoi[Chars[i]] = i + 1; Itos[i + 1] = Chars[i]; }
    }
    /// <summary>
    /// Characters outside the table take UnkId. That id is the same one '?' gets, so decoding them
    /// yields '?'.
    /// </summary>
    public static IReadOnlyList<int> Encode(string s) => s.Select(c => Stoi.GetValueOrDefault(c, UnkId)).ToList();
    public static string Decode(IEnumerable<int> ids) => string.Concat(ids.Select(i => Itos.GetValueOrDefault(i, '?')));
    public static string PreparePrompt(string userText)
    {
        if (string.IsNullOrEmpty(userText)) return "";
        // Only the final 300 characters of longer input are kept.
        return userText.Length > 300 ? userText[^300..] : userText;
    }
}
