/*
 * Collapses each run of whitespace, including tabs, line breaks and Unicode spaces, into one
 * ordinary space and keeps every other character as it is. The work happens in place on a copy of
 * the input's characters: a write index trails the read index, and the result is built from the
 * written prefix.
 */
namespace Utils
{
    public static class ReplaceMultTabsSpacesWithOne
    {
        public static string OneSpaceTab(string value)
        {
            var multTabs = value.Contains("\t");
            
            var valueLength = value.Length;
            // Write position; it never passes v, so an in-place write never overwrites a character
            // that has not been read yet.
            var charIndex = 0;
            
            var v = 0;
            var chars = value.ToCharArray();
            
            // True while the last written character came from whitespace, so the rest of that run
            // is skipped.
            var tabSpaceBefore = false;
            
            while (v < valueLength)
            {
                var c = chars[v];
                switch (c)
                {
                        // Example: "a \t\nb" writes a, then one space, skips the tab and newline,
                        // then writes b, giving "a b".
                        case '\v':
                        case '\f':
                        case '\n':
                        case '\r':
                        case '\t':
                        case '\x85':
                        case '\x00A0':
                        case '\x1680':
                        case ' ':
                            {
                                if (tabSpaceBefore)
                                    break;
                                
                                chars[charIndex++] = ' ';
                                tabSpaceBefore = true;
                                break;
                            }
                        // The remaining Unicode space and separator characters get the same
                        // treatment as the group above.
                        case '\x2000':
                        case '\x2001':
                        case '\x2002':
                        case '\x2003':
                        case '\x2004':
                        case '\x2005':
                        case '\x2006':
                        case '\x2007':
                        case '\x2008':
                        case '\x2009':
                        case '\x200A':
                        case '\x2028':
                        case '\x2029':
                        case '\x202F':
                        case '\x205F':
                        case '\x3000':
                            {
                                if (tabSpaceBefore)
                                    break;

                                chars[charIndex++] = ' ';
                                tabSpaceBefore = true;
                                break;
                            }
                        default:
                            {
                                tabSpaceBefore = false;
                                chars[charIndex++] = c;
                                break;
                            }
                }

                v++;
            }
            
            // Nothing trims the ends, so a leading or trailing run still leaves a single space.
            return new string(chars, 0, charIndex);
        }
    }
}
