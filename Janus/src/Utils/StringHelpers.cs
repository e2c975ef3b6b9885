/*
 * Turns a comma-separated list of integers and inclusive ranges into a list of ints: "1,3-5" gives
 * 1, 3, 4, 5 and "2" gives 2. Null or empty text gives an empty list, and a token that is not a
 * number makes Int32.Parse throw.
 */
namespace Janus.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class StringHelpers
    {
        public static List<int> RangeToList(string text)
        {
            List<int> result = new List<int>();
            
            if (!string.IsNullOrEmpty(text))
            {
                // A list or a range takes the range path, so "3-7" alone yields 3 to 7; a single
                // number takes the other branch.
                if (text.Contains(",") || text.Contains("-"))
                {
                    string[] stringRange = text.Split(',');
                    if (stringRange != null)
                    {
                        // Empty pieces, as in "1,,2", are skipped.
                        foreach (string s in stringRange)
                        {
                            if (!string.IsNullOrEmpty(s))
                            {
                                if (s.Contains("-"))
                                {
                                    var parts = s.Split('-');
                                    // A piece with more than one dash, such as "1-2-3", or with an
                                    // empty side, such as "4-" or "-5", adds nothing, so a
                                    // negative number is not read.
                                    if (parts.Length == 2 && !String.IsNullOrEmpty(parts[0]) && !String.IsNullOrEmpty(parts[1]))
                                    {
                                        var start = Int32.Parse(parts[0]);
                                        var end = Int32.Parse(parts[1]);
                                        // A reversed range such as "7-3" adds nothing.
                                        if (start <= end)
                                        {
                                            // The count of values in the inclusive range: "3-7"
                                            // gives 7 - 3 + 1 = 5.
                                            int range = end - start + 1;
                                            IEnumerable<int> intRange = Enumerable.Range(start, range);
                                            result.AddRange(intRange);
                                        }
                                    }
                                }
                                else
                                {
                                    result.Add(Int32.Parse(s));
                                }
                            }
                        }
                    }
                }
                else if (!text.Contains("-"))
                {
                    result.Add(Int32.Parse(text));
                }
            }
            // Duplicates are removed, so "5,5" returns 5 once. Distinct keeps the order of first
            // occurrence.
            if (result.Count > 1)
            {
                result = result.Distinct().ToList();  // removed duplicates
            }
            return result;
        }
    }
}
