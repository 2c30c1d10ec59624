/*
 * Parses and formats page-range text such as "1-3,5,last2-last" against a page count. FromString
 * is the core parser, producing 1-based inclusive (start, end) pairs that the other methods count,
 * turn into 0-based indexes, test against, or rewrite in compact form. Word-style items that
 * address pages within sections have their own parser. TryExpandPageRangeMacros expands {macro}
 * text through MacrosWrapper before handing the result to the plain parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using T = Utils.Localization.T;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Utils
{
    public static class PageRangeWrapper
    {
        /// <summary>
        /// Compares the compacted range with "1-N", so "1,2,3" on 3 pages counts as all pages; a
        /// one-page document compacts to "1" instead, hence the second check. The literal "all" is
        /// matched before any parsing.
        /// </summary>
        public static bool IsAllPages(string pageRange, int pages)
        {
            if (pageRange == "all")
                return true;

            string r;
            if (ToCompactForm(pageRange, pages, out r))
            {
                if (r == $"{1}-{pages}")
                    return true;
                else
                if (pages == 1 && r == "1")
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Compares the texts, not the pages they denote: null or empty is read as "all", but "1-5"
        /// and "all" are unequal even for five pages.
        /// </summary>
        public static bool ArePageRangesEqual(this string pageRange1, string pageRange2)
        {
            return (pageRange1.IsNullOrEmpty() ? "all" : pageRange1) == (pageRange2.IsNullOrEmpty() ? "all" : pageRange2);
        }
        /// <summary>
        /// Turns each 1-based range into 0-based indexes in input order, keeping duplicates:
        /// "2-3,2" gives [1,2,1]. checkOutOfBouns drops indexes at or past pages, so "4-6" on 5
        /// pages gives [3,4]. Returns false on a parse failure or when no index is left.
        /// </summary>
        public static bool FromStringToIndexes(string input, int pages, out List<int> indexes, bool checkOutOfBouns)
        {
            indexes = null;
            if (!FromString(input, pages, out List<Tuple<int, int>> ranges))
                return false;

            indexes = new List<int>();
            for (int xr = 0; xr < ranges.Count; xr++)
                for (int xpage = 0; xpage <= ranges[xr].Item2 - ranges[xr].Item1; xpage++)
                {
                    int tmp = ranges[xr].Item1 + xpage - 1;
                    if (!checkOutOfBouns || tmp < pages)
                        indexes.Add(tmp);
                }

            return !indexes.IsEmpty();
        }
        /// <summary>
        /// On every false return, including the early returns inside the try, finally resets ranges
        /// to null, which backs the NotNullWhen attribute. Page numbers above pages are accepted
        /// here and left to callers to clamp or filter.
        /// </summary>
        public static bool FromString(string input, int pages, [NotNullWhen(true)] out List<Tuple<int, int>> ranges)
        {
            ranges = null;

            if (pages < 1)
                return false;

            if (string.IsNullOrWhiteSpace(input) || input == "all")
            {
                ranges = new List<Tuple<int, int>>(1) { new Tuple<int, int>(1, pages) };
                return true;
            }

            bool success = false;
            try
            {
                ranges = new List<Tuple<int, int>>();
                // Lowercasing lets "Last" match too; empty tokens from ",," are skipped, so input
                // made only of commas yields an empty list and true.
                foreach (string originalToken in input.ToLowerInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string token = originalToken;
                    // Rewrites every "last" until none remain: "lastN" becomes pages-N and bare
                    // "last" becomes pages. With 10 pages, "last2-last" becomes "8-last" and then
                    // "8-10"; an N larger than pages fails the whole parse.
                    while(true)
                    {
                        int xlast = token.IndexOf("last");
                        if (xlast == -1)
                            break;

                        if (token.Length >= xlast + 5 && char.IsDigit(token[xlast + 4]))
                        {
                            int num = 0;
                            int length = 4;
                            for (int xdigit = xlast + 4; xdigit < token.Length; xdigit++)
                            {
                                if (!char.IsDigit(token[xdigit]))
                                    break;

                                num = num * 10 + token[xdigit] - '0';
                                length++;
                            }

                            if (num > pages)
                                return false;

                            token = token.Replace(token.Substring(xlast, length), (pages - num).ToString()); // lastN -> pages-N 
                            continue;
                        }

                        token = token.Replace("last", pages.ToString());
                    }

                    // Both ends must be positive integers and a reversed pair is swapped, so "5-2"
                    // is stored as (2,5). "3-" fails because the second part is empty, and parts
                    // after a second '-' are ignored.
                    if (token.Contains('-'))
                    {
                        string[] tArr = token.Split(new char[] { '-' });
                        if (tArr.Length < 2 || !int.TryParse(tArr[0], out int sPage) || sPage <= 0 || !int.TryParse(tArr[1], out int ePage) || ePage <= 0)
                            return false;

                        if (sPage > ePage)
                            Gen.Swap(ref sPage, ref ePage);

                        ranges.Add(new Tuple<int, int>(sPage, ePage));
                    }
                    else
                    {
                        if (!int.TryParse(token, out int page) || page <= 0)
                            return false;

                        ranges.Add(new Tuple<int, int>(page, page));
                    }
                }

                success = true;
                return true;
            }
            catch { }
            finally { if (!success) ranges = null; }
            return false;
        }

        /// <summary>
        /// Counts pages clamped to the document. A range wholly inside counts fully, one starting
        /// inside but running past the end counts up to the last page, and one starting past the
        /// end counts nothing. With 10 pages, "8-12,15" gives 3 + 0 = 3. Overlaps are counted
        /// twice, and unparsable input gives 0.
        /// </summary>
        public static int CalculateTotalPages(string input, int pages)
        {
            if (string.IsNullOrWhiteSpace(input) || input == "all")
                return pages;

            if (FromString(input, pages, out List<Tuple<int, int>> ranges))
            {
                int n = 0;
                foreach (Tuple<int, int> range in ranges)
                {
                    if (range.Item1 <= pages && range.Item2 <= pages)
                    {
                        if (range.Item1 == range.Item2)
                            n++;
                        else
                            n += range.Item2 - range.Item1 + 1;
                    }
                    else
                    if (range.Item1 <= pages)
                        n += pages - range.Item1 + 1;
                }
                return n;
            }
            return 0; // e.g. an_ivalid_pagerange
        }
        public static bool InRange(in List<Tuple<int, int>> ranges, int xpage)
        {
            foreach (Tuple<int, int> range in ranges)
                if (xpage >= range.Item1 && xpage <= range.Item2)
                    return true;
            return false;
        }
        /// <summary>
        /// Expands each range into its 1-based page numbers in input order for the list overload.
        /// The empty-list case comes from input such as ",,", which FromString accepts with no
        /// ranges; it is treated as all pages.
        /// </summary>
        public static bool ToCompactForm(string input, int pages, out string target)
        {
            target = "";

            if (!FromString(input, pages, out List<Tuple<int, int>> ranges))
                return false;

            if (ranges.IsNullOrEmpty())
            {
                target = $"1-{pages}";
                return true;
            }

            try
            {
                var indexes = new List<int>();
                foreach (Tuple<int, int> range in ranges)
                {
                    if (range.Item1 == range.Item2)
                        indexes.Add(range.Item1);
                    else
                    if (range.Item1 < range.Item2)
                        for (int x = range.Item1; x <= range.Item2; x++)
                            indexes.Add(x);
                }
                return ToCompactForm(indexes, pages, out target);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Collapses runs that step by exactly one into "a-b" and separates items with commas,
        /// without sorting: [1,2,3,5,7,8] gives "1-3,5,7-8", [3,1,2] gives "3,1-2" and [2,2] stays
        /// "2,2". x jumps past each run so that the comma test sees the last entry consumed.
        /// </summary>
        public static bool ToCompactForm(List<int> input, int pages, out string target)
        {
            target = "";
            try
            {
                for (int x = 0; x < input.Count; x++)
                {
                    int xRange = 0;
                    for (int xnext = x + 1; xnext < input.Count; xnext++)
                        if (input[xnext] == input[xnext-1] + 1)
                            xRange++;
                        else
                            break;

                    if (xRange > 0)
                    {
                        target += input[x].ToString() + "-" + input[x + xRange].ToString();
                        x += xRange;
                    }
                    else
                        target += input[x].ToString();

                    if (x != input.Count - 1)
                        target += ",";
                }
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// "last" is stripped first because its 's' would otherwise look like a section marker; any
        /// remaining 's' or 'p' marks Word-style syntax. The test is case-sensitive.
        /// </summary>
        public static bool IsWordStylePageRange(string range)
        {
            string r = range.Replace("last", "");
            return r.Contains('s') || r.Contains('p');
        }
        /// <summary>
        /// Parses comma-separated items whose parts are a page number, "sM" for all of section M,
        /// or "pNsM" for page N of section M, with '-' joining a start part to an end part.
        /// sections holds each section's absolute (first, last) pages in order; when it is null or
        /// empty, every section spans 1..int.MaxValue. A syntax error fails the whole call and
        /// leaves errorDetails null, while an item naming an unknown section is skipped.
        /// </summary>
        public static bool TryParseWordPageRange(string range, List<Tuple<int, int>> sections, out List<Tuple<int, int>> ranges, out string errorDetails)
        {
            // Info: https://support.office.com/en-us/article/print-specific-pages-f4aca9c0-c913-43d4-b0b0-7ad3d0026e16

            // p 2 s 3
            // section 8, page 2 person

            errorDetails = null;
            ranges = new List<Tuple<int, int>>();

            if (range.IsNullOrEmpty())
            {
                errorDetails = $@"Argument 'PageRange' is empty";
                return false;
            }

            foreach (string word in range.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] tArr = word.Split(new char[] { '-' });
                // The start part decides whether the item counts. For "a-b", the range runs from
                // the start of a to the end of b: with sections [(1,4),(5,9)], "p2s1-s2" gives
                // (2,9). If b names an unknown section, a's own bounds are used.
                if (word_valToPages(tArr[0], out int startPage, out int endPage, out bool syntaxError))
                {
                    if (tArr.Length == 1)
                    {
                        ranges.Add(new Tuple<int, int>(startPage, endPage));
                    }
                    else
                    if (tArr.Length > 1)
                    {
                        if (word_valToPages(tArr[1], out int _, out int d, out syntaxError))
                            ranges.Add(new Tuple<int, int>(startPage, d));
                        else
                        {
                            if (syntaxError)
                                return false;
                            else
                                ranges.Add(new Tuple<int, int>(startPage, endPage));
                        }
                    }
                    else
                        return false;
                }
                else if (syntaxError)
                    return false;
            }

            if (ranges.IsEmpty())
            {
                errorDetails = $@"No pages found by page range: ""{range}""";
                return false;
            }

            return true;

            //------------------------------------

            bool word_valToPages(string token, out int startPage, out int endPage, out bool syntaxError)
            {
                startPage = endPage = -1;
                syntaxError = false;
                token = token.Trim();

                try
                {
                    // Maps the section-relative page onto absolute pages and clamps it into the
                    // section: with sections [(1,4),(5,9)], "p2s2" gives 5 + 2 - 1 = 6, and "p9s2"
                    // clamps 13 to 9. A missing 's' makes parts[1] throw, which the catch reports
                    // as a syntax error.
                    if (token[0] == 'p')
                    {
                        string[] parts = token.Substring(1).Split(new char[] { 's' });
                        int p = int.Parse(parts[0]), s = int.Parse(parts[1]);
                        if (!getBounds(s, out int lo, out int hi))
                            return false;
                        p += lo - 1;
                        if (p < lo)
                            p = lo;
                        else
                        if (p > hi)
                            p = hi;
                        startPage = endPage = p;
                    }
                    else
                    if (token[0] == 's')
                    {
                        int s = int.Parse(token.Substring(1));
                        if (!getBounds(s, out int lo, out int hi))
                            return false;
                        startPage = lo;
                        endPage = hi;
                    }
                    else
                        startPage = endPage = int.Parse(token);

                    return true;
                }
                catch
                {
                    syntaxError = true;
                }
                return false;

                //------------------------------------

                bool getBounds(int sno, out int lo, out int hi)
                {
                    if (sections.IsNullOrEmpty())
                    {
                        lo = 1;
                        hi = int.MaxValue;
                        return true;
                    }

                    sno--; // absolute UI section no. e.g. e.g. {1,3,5} >> {s,s+1,s+2} >> {0,-,1,-,2} >> sections[0] & sections[2]=e.g. {7,9}
                    if(sno >= 0 && sno < sections.Count)
                    {
                        lo = sections[sno].Item1;
                        hi = sections[sno].Item2;
                        return true;
                    }
                    lo = hi = 0;
                    return false;
                }
            } // word_valToPages()
        }

        /// <summary>
        /// Expands {macro} text, then parses the result as a plain range into 0-based indexes. The
        /// callback maps a macro name and its parameters to replacement text: "every", "odd" and
        /// "even" generate page lists, names starting with "last" come back as text, and any other
        /// name goes to OnUnknownMacros. Returns false without a '{', when hasError is set, or when
        /// no index results.
        /// </summary>
        public static bool TryExpandPageRangeMacros(string from, int totalPages, out string to, out List<int> pageIndexes, Func<string /*macro*/, string[] /*parameters*/, string /*to*/> OnUnknownMacros = null)
        {
            to = null;
            pageIndexes = null;

            if (from.IsNullOrEmpty() || !from.Contains('{'))
                return false;

            bool hasError = false;
            // Cleared by "every". FromStringToIndexes then keeps indexes at or past totalPages,
            // and the method returns before the final loop.
            bool checkOutOfBouns = true;

            var m = new MacrosWrapper() { OnCustomProcessMacro = (macro, parameters) =>
            {
                string unknownMacro;
                switch (macro)
                {
                // With val = 3 and 10 pages, count is 10 / 3 = 3 and the pages listed are 4, 7 and
                // 10: the first entry is val + 1 and each next one adds val. A missing,
                // non-numeric or below-1 parameter sets hasError.
                case "every":
                {
                    if (!hasParameter())
                    {
                        hasError = true;
                        break;
                    }

                    if (!int.TryParse(parameters[0], out int val) || val < 1)
                    {
                        hasError = true;
                        break;
                    }

                    checkOutOfBouns = false;

                    string s = "";
                    int first = val;
                    int count = totalPages / val;
                    for (int pageNo = 0; pageNo < count; pageNo++)
                    {
                        s += $"{first + 1},";
                        first += val;
                    }
                    return s.TrimEnd(new char[] { ',' });
                }
                // Lists pages 1, 3, 5 and so on up to totalPages; "even" below lists 2, 4 and so
                // on, and is empty for a single page.
                case "odd":
                {
                    string s = "";
                    for (int pageNo = 1; pageNo <= totalPages; pageNo++)
                    {
                        if ((pageNo - 1) % 2 == 0)
                            s += $"{pageNo},";
                    }
                    return s.TrimEnd(new char[] { ',' });
                }
                case "even":
                {
                    string s = "";
                    for (int pageNo = 1; pageNo <= totalPages; pageNo++)
                    {
                        if ((pageNo - 1) % 2 != 0)
                            s += $"{pageNo},";
                    }
                    return s.TrimEnd(new char[] { ',' });
                }
                // Names starting with "last" in any case are returned as text, so FromString later
                // resolves them against the page count. A null or empty answer from
                // OnUnknownMacros falls through to null.
                default:
                {
                    if (macro.StartsWith("last", StringComparison.InvariantCultureIgnoreCase))
                        return macro;

                    unknownMacro = OnUnknownMacros?.Invoke(macro, parameters);
                    if (unknownMacro != null && !unknownMacro.IsNullOrEmpty())
                        return unknownMacro;

                    break;
                }
                }
                return null;

                //----------------------

                bool hasParameter() { return parameters.Length > 0 && !parameters[0].IsEmpty(); }
            }};

            to = m.Expand(from);

            if (hasError)
                return false;

            // "-1" not followed by a digit is rewritten to the page count, so with 20 pages "5--1"
            // becomes "5-20".
            to = Regex.Replace(to, @"-1(?!\d)", $"{totalPages}");

            if (!FromStringToIndexes(to, totalPages, out pageIndexes, checkOutOfBouns))
                return false;

            if (!checkOutOfBouns)
                return true;

            // {last} is as follows: out > page-1; in > nc
            for (int x = 0; x < pageIndexes.Count; x++)
                if (pageIndexes[x] >= -1 && pageIndexes[x] < totalPages)
                    if (pageIndexes[x] == -1)
                        pageIndexes[x] = totalPages - 1;

            return true;
        } // TryExpandPageRangeMacros()
    }
}
