using System.Collections.Generic;
using System.Text;

namespace Ru.RenleRen.Support.CLI;

public static class CommandLineSegments
{
    /**<summary>
     *     Extension to string to split a command line into segments. 
     *     arguments are separated by tab and space signs.
     *     arguments may be enclosed into " to contain tab and space signs.
     *     additional doublequote signs may be masked by preceding backslash signs.
     * </summary>
     */
    public static string[] SegmentCommandLine( this string cmdLine, bool hasProgramName = false)
    {
        List<string> segmentedCommandLine = new List<string>();
        int ii=0;
        char zPrev;
        bool isMaskQuote = false;

        if (hasProgramName)
        {
            // The program name ends at the first blank that is outside quotes. The quotes stay in
            // the returned name, with no unescaping.
            do // skip over program name
            {
                zPrev = cmdLine[ii++];
                if (zPrev == '"') { isMaskQuote = !isMaskQuote; }
            }
            while (ii < cmdLine.Length && (isMaskQuote || ( zPrev != '\t' && zPrev != ' ' )));

            // This step steps back onto the separator so that the main loop skips it, also when
            // the separator is the last character. When the name reaches the end of the input,
            // ii stays at the length and no further arguments follow.
            if (!isMaskQuote && (zPrev == '\t' || zPrev == ' ')) ii--;
            segmentedCommandLine.Add(cmdLine.Substring( 0, ii));
            isMaskQuote = false;
        } // if (hasProgramName)

        for (; ii < cmdLine.Length; ii++)
        {
            while (ii < cmdLine.Length && (cmdLine[ii] == '\t' || cmdLine[ii] == ' '))
            {
                ii++;
            }
            if (ii == cmdLine.Length)
                break;

            StringBuilder temp = new StringBuilder();
            for (; ii < cmdLine.Length; ii++)
            {
                bool add = true;
                int nSlash = 0;
                while (ii < cmdLine.Length && cmdLine[ii] == '\\')
                {
                    ++ii;
                    ++nSlash;
                }

                if (ii < cmdLine.Length && cmdLine[ii] == '"')
                {
                    // With 2n backslashes before a quote, n literal backslashes remain and the
                    // quote toggles quoting. With 2n+1, n remain and the quote is kept. Inside
                    // quotes, a doubled quote "" gives one literal quote. Backslashes not followed
                    // by a quote are all kept.
                    if (nSlash % 2 == 0)
                    {
                        if (isMaskQuote && ii + 1 < cmdLine.Length && cmdLine[ii + 1] == '"')
                            ii += 1;
                        else
                        {
                            add = false;
                            isMaskQuote = !isMaskQuote;
                        }
                    }
                    nSlash /= 2;
                }

                while (nSlash-- > 0)
                    temp.Append('\\');

                // An unclosed quote runs to the end of the input. A quoted empty "" still adds an
                // empty argument.
                if (ii == cmdLine.Length || (!isMaskQuote && (cmdLine[ii] == '\t' || cmdLine[ii] == ' ')))
                    break;

                if (add)
                    temp.Append(cmdLine[ii]);
            }
            segmentedCommandLine.Add(temp.ToString());
        }

        return segmentedCommandLine.ToArray();
    }

}
