/*
 * Masks the values of selected JSON properties by scanning the characters once, without parsing.
 * Each quote toggles string mode, and the lowercased text of each closed string is checked against
 * the name set. After a match, the contents of the next string are replaced with "(…)". Example:
 * {"Key":"abc","x":"y"} becomes {"Key":"(…)","x":"y"}. Only quoted values are masked; a number or
 * object after a listed name is copied as is.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ixdalin.AmcGateway.Helper
{
    internal sealed class JsonDataScrubber
    {
        /// <summary>
        /// Names are compared after lowercasing each input character, so matching ignores case and
        /// the entries must be written in lowercase.
        /// </summary>
        private static readonly HashSet<string> _elementsToScrub = new()
        {
            "firmware",
            "key",
            "currentkey",
            "previouskey"
        };

        public string Scrub(ReadOnlySpan<char> data)
        {
            bool inStringMode = false;
            bool inScrubElement = false;
            StringBuilder currentElement = new StringBuilder();
            StringBuilder scrubbedResult = new StringBuilder();

            foreach (char c in data)
            {
                if (c == '"')
                {
                    scrubbedResult.Append(c);

                    inStringMode = !inStringMode;
                    if (inStringMode)
                    {
                        if (inScrubElement)
                        {
                            // Masked characters are never added to currentElement, so closing the
                            // masked value yields an empty name and scrubbing stops.
                            scrubbedResult.Append("(…)");
                        }
                    }
                    else if (!inStringMode)
                    {
                        string element = currentElement.ToString();
                        currentElement.Clear();
                        // Every closed string is checked, values included, so a value equal to a
                        // listed name also masks the string after it.
                        inScrubElement = _elementsToScrub.Contains(element);
                    }
                }
                else
                {
                    if (inStringMode)
                    {
                        if (!inScrubElement)
                        {
                            scrubbedResult.Append(c);
                            currentElement.Append(char.ToLowerInvariant(c));
                        }
                    }
                    else
                    {
                        scrubbedResult.Append(c);
                    }
                }
            }

            return scrubbedResult.ToString();
        }
    }
}
