/*
 * Parses command-line tokens against options keyed by enum values and prints wrapped help text for
 * them. DefineOption calls register one descriptor per option, and an option with neither a
 * command name nor synonyms becomes the single descriptor for bare words. GetFirst builds the
 * token list, putting each option's default arguments ahead of the caller's tokens, and then calls
 * GetNext. Each GetNext call consumes one option together with its argument values, and the GetArg
 * overloads then read those values by argument name. currOption, currOptionArgumentValues,
 * curCLineArgumentIdx and curToken are the state shared by these calls, and every failing status
 * also writes CurrErrorText.
 */
using Ru.RenleRen.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Ru.RenleRen.Support.CLI;

/// <summary>
/// Names of options, synonyms and arguments are looked up from the enum values through
/// AttributeHelpers, so they never appear in this class itself.
/// </summary>
public class Options<TOption, TArgument>
    where TOption : Enum
    where TArgument : Enum
{
	/// <summary>
	/// Stays null until DefineOption receives an option with no command name and no synonyms; a
	/// later such definition replaces an earlier one.
	/// </summary>
	private OptionDescription<TOption> nonOptionDescriptor = null;

	/// <summary>
	/// Holds only named options, in definition order, which is also the order used for lookup and
	/// for help output.
	/// </summary>
	private List<OptionDescription<TOption>> optionDescriptors = new List<OptionDescription<TOption>>();

	/// <summary>
	/// Set by GetNext; it is null before parsing starts and after an undefined option, and while it
	/// is null every GetArg call returns IllegalOption.
	/// </summary>
	private OptionDescription<TOption> currOption = null;

	/// <summary>
	/// Values are stored by position: fixed arguments first, then optional ones, and OptionArgIdx
	/// maps an argument enum onto this index.
	/// </summary>
	private List<string> currOptionArgumentValues = new List<string>();

	/// <summary>
	/// This class reads the flag only in Help, where it decides which sentence about case
	/// sensitivity is printed.
	/// </summary>
	public bool IsCaseIgnored = false;

	/// <summary>
	/// Written by ParseError and ArgError and never reset on success, so it only describes a
	/// failure when read right after a non-OK status.
	/// </summary>
	public string CurrErrorText = string.Empty;

	/// <summary>
	/// Recomputed on every DefineOption over the named options only; Help and GetOptionSyntax use
	/// it to align the columns.
	/// </summary>
	private int maxOptionNameLen;

	private int maxSynonymsLen;

	/// <summary>
	/// Holds the last token GetNext read, which after an argument count error is the last value
	/// consumed and not the option itself.
	/// </summary>
	private string curToken;

	/// <summary>
	/// Contains default-argument pairs followed by the caller's tokens; HelpCommandline prints it
	/// exactly as stored.
	/// </summary>
	private List<string> argV = new List<string>();

	private int curCLineArgumentIdx;

    public Options( bool pIgnoreCase)
    {
        IsCaseIgnored             = pIgnoreCase;
        nonOptionDescriptor       = null;
        optionDescriptors.Clear();
        currOptionArgumentValues.Clear();
    }

    /// <summary>
    /// Nullable texts are stored as given, because each one is tested for null or empty before
    /// printing, except the two example infos, which get string.Empty because PrintMultiLineString
    /// reads their Length.
    /// </summary>
    public void DefineOption(TOption Option, TArgument[] FixArgs, TArgument[] OptionalArgs, string? DefaultArgs, string? Info, string? ExampleSimpleCLineArgs = null, string? ExampleSimpleInfo = null, string? ExampleComplexCLineArgs = null, string? ExampleComplexInfo = null)
    {
        OptionDescription<TOption> oDescPtr = new OptionDescription<TOption>();
        // An option with an empty command name and no synonyms cannot be written with a dash, so
        // it describes the bare words instead.
        if(   StringHelpers.IsNullOrEmpty(AttributeHelpers.GetCommandName                (Option))
           && AttributeHelpers.GetSynonyms(Option).Length == 0 
           )
        {
            nonOptionDescriptor = oDescPtr;
        }
        else
        {
            optionDescriptors.Add(oDescPtr);
        }

        oDescPtr.Option            = Option;
        oDescPtr.Parent            = this;
        oDescPtr.DefaultArgs       = DefaultArgs!;
        oDescPtr.Info              = Info!;
        oDescPtr.ExampleSimpleCLineArgs   = ExampleSimpleCLineArgs!;
        oDescPtr.ExampleSimpleInfo        = ExampleSimpleInfo ?? string.Empty;
        oDescPtr.ExampleComplexCLineArgs  = ExampleComplexCLineArgs!;
        oDescPtr.ExampleComplexInfo       = ExampleComplexInfo ?? string.Empty;
        oDescPtr.FixArgs                  = null;
        oDescPtr.VarArgs                  = null;

        oDescPtr.FixArgs = FixArgs;
        oDescPtr.VarArgs = OptionalArgs;

        // The widths are reset and rebuilt from every named descriptor. For example, options "in"
        // and "output" give maxOptionNameLen 6.
        maxOptionNameLen = 0;
        maxSynonymsLen = 0;
        for (int i = 0; i < optionDescriptors.Count; i++)
        {
            OptionDescription<TOption> curOptionDescriptor = optionDescriptors[i];
            string optionName = AttributeHelpers.GetCommandName(curOptionDescriptor.Option);
            if (StringHelpers.IsNotNullOrEmpty(optionName) 
                && optionName.Length > maxOptionNameLen) 
            {
                maxOptionNameLen = optionName.Length;
            }
            string synonyms = AttributeHelpers.GetCombinedSynonyms(curOptionDescriptor.Option);
            if (StringHelpers.IsNotNullOrEmpty(synonyms) 
                && synonyms.Length > maxSynonymsLen) 
            {
                maxSynonymsLen = synonyms.Length;
            }
        }
    }

    /// <summary>
    /// Output is a usage line that wraps at indent programName.Length + 2, followed by one entry
    /// per option. For "tool" the indent is 6 and the line starts as "tool" plus one space.
    /// </summary>
    public void Help(TextWriter stream, uint linelen, string programName)
    {
        uint indent       = (uint)programName.Length + 2;
        string outputLine = programName + new string(' ', (int)(indent - programName.Length - 1));

        for (int i = 0; i < optionDescriptors.Count; i++)
        {
            string syntaxHelp = GetOptionSyntax(optionDescriptors[i], false);
            outputLine = outputLine + " ";
            OutputAppend(stream, ref outputLine, syntaxHelp, false, linelen, indent);
        }

        // From here on this is the description column (widest name + widest synonyms + 8, e.g. 6 +
        // 3 + 8 = 17), and it also sets the wrap indent for the bare-word usage entry appended
        // next.
        indent = (uint)maxOptionNameLen + (uint)maxSynonymsLen + 8;

        if (GenericHelpers.IsNotNull(nonOptionDescriptor))
        {
            string syntaxHelp = GetOptionSyntax(nonOptionDescriptor, false);
            outputLine = outputLine + " ";
            OutputAppend(stream, ref outputLine, syntaxHelp, false, linelen, indent);
        }

        // OutputAppend only writes a line when the next piece would overflow, so the rest of the
        // usage line is still waiting in the buffer.
        stream.WriteLine(outputLine);
        stream.WriteLine();
        stream.WriteLine("Command line options:");

        if (GenericHelpers.IsNotNull(nonOptionDescriptor))
        {
            HelpOptionIntern(nonOptionDescriptor, stream, linelen, indent);
        }

        for (int i = 0; i < optionDescriptors.Count; i++)
        {
            HelpOptionIntern(optionDescriptors[i], stream, linelen, indent);
        }

        stream.WriteLine();
        if (IsCaseIgnored)
        { stream.WriteLine("Option names are case insensitive."); }
        else
        { stream.WriteLine("Option names are case sensitive."); }
    }

    /// <summary>
    /// Prints the entry of the option chosen by the last GetNext, and prints nothing when no option
    /// is current.
    /// </summary>
    public void HelpOption(TextWriter stream, uint linelen, uint indent)
    {
        OptionDescription<TOption>? curOption = currOption;
        if (GenericHelpers.IsNotNull(curOption))
        {
            HelpOptionIntern(curOption, stream, linelen, indent);
        }
    }

    /// <summary>
    /// The tokens come from argV, so defaults injected by GetFirst are printed along with the
    /// caller's tokens, each one wrapped in double quotes.
    /// </summary>
    public void HelpCommandline(TextWriter stream, uint linelen, uint indent)
    {
        string outputLine = string.Empty;

        for (int i = 0; i < argV.Count; i++)
        {
            string a;
            if (i == 0)
            {
                a = "\"" + argV[i] + "\"";
            }
            else
            {
                a = " \"" + argV[i] + "\"";
            }

            OutputAppend(stream, ref outputLine, a, false, linelen, indent);
        }

        stream.WriteLine(outputLine);
    }

    /// <summary>
    /// Valid only while currOption is set, that is after GetFirst or GetNext returned a status
    /// other than IllegalOption or EOF-before-start.
    /// </summary>
    public TOption CurrentOption
    {
        get
        {
            return currOption!.Option;
        }
    }

    /// <summary>
    /// Each named option with DefaultArgs contributes "-name" followed by the whole default string
    /// as one token (e.g. "-n", "8"). They come first, so an option the caller gives later is
    /// parsed after its default.
    /// </summary>
    public OptionsStatus GetFirst(string[] pArgv)
    {
        argV.Clear();
        for (int i = 0; i < optionDescriptors.Count; i++)
        {
            OptionDescription<TOption> oDesc = optionDescriptors[i];
            if (StringHelpers.IsNotNullOrEmpty(oDesc.DefaultArgs))
            {
                argV.Add("-" + AttributeHelpers.GetCommandName(oDesc.Option));
                argV.Add(oDesc.DefaultArgs!);
            }
        }

        for (int i = 0; i < pArgv.Length; i++)
        {
            argV.Add(pArgv[i]);
        }

        // Resetting here lets the same instance parse a new token list.
        curCLineArgumentIdx = 0;
        currOption = null;
        currOptionArgumentValues.Clear();
        return GetNext();
    }

    /// <summary>
    /// Each call consumes one option or one run of bare words, leaves curCLineArgumentIdx after
    /// them, and returns EOF once all tokens are used.
    /// </summary>
    public OptionsStatus GetNext()
    {
        int i;

        if (curCLineArgumentIdx >= argV.Count)
        {
            return OptionsStatus.EOF;
        }

        curToken = argV[curCLineArgumentIdx];
        // Only a non-empty dashed name marks an option token, so a token whose name part is empty
        // falls through to the bare-word branch.
        string dashedOptionName = GetDashedOptionName(curToken);
        if (StringHelpers.IsNotNullOrEmpty(dashedOptionName))
        {
            currOption = null;
            // found is reassigned inside the loop, so an enum value that exists but was never
            // defined with DefineOption also ends up as IllegalOption.
            bool found = EnumHelpers.FromCommandNameToEnumValue<TOption>(dashedOptionName, out TOption optP);

            if (found)
            {
                for (i = 0; i < optionDescriptors.Count; i++)
                {
                    OptionDescription<TOption> oDesc = optionDescriptors[i];
                    if (found = oDesc.Option.Equals(optP))
                    {
                        currOption = oDesc;
                        break; // loop i
                    }
                }
            }

            if (!found)
            {
                // The bad token is skipped, so the next GetNext continues after it; currOption
                // stays null.
                curCLineArgumentIdx++;
                return ParseError( OptionsStatus.IllegalOption );
            }

            curCLineArgumentIdx++;

        } // if isOption
        else
        {
            // When no bare-word descriptor was defined this is null, the loop below takes every
            // remaining token, and the check at the end returns IllegalArgument.
            currOption = nonOptionDescriptor;
        }

        int argCount;
        if (currOption == nonOptionDescriptor)
        {
            // Bare words take every remaining token, including later dashed ones.
            argCount = int.MaxValue;
        }
        else
        {
            // GetDashedOptionName returns null only for plain words, so this counts the values up
            // to the next option token.
            for (i = curCLineArgumentIdx;
                 (i < argV.Count) && GenericHelpers.IsNull(GetDashedOptionName(argV[i]));
                 i++
                ) // count option arguments = all following words not starting with a dash
            {
            }

            // When another option follows, exactly the words in between belong to this option.
            // With "-n 5 a -v" and n having one fixed argument, 2 are taken and TooManyArguments
            // follows.
            if (i < argV.Count)
            {
                argCount = i - curCLineArgumentIdx;
            }
            else if (currOption!.FixArgCount == currOption.MaxArgCount)
            {
                argCount = currOption.FixArgCount;
            }
            else
            {
                // An option with optional arguments takes everything to the end, so with 1 fixed
                // and 1 optional, "-n 5 a b" gives 3 values and TooManyArguments.
                argCount = int.MaxValue;
            }
        } // else [ if (currOption == nonOptionDescriptor)]

        i = 0;
        currOptionArgumentValues.Clear();
        // The index has already moved past the consumed values when a count error is returned, so
        // parsing can go on with the next call.
        while (curCLineArgumentIdx < argV.Count && i < argCount)
        {
            curToken = argV[curCLineArgumentIdx];
            currOptionArgumentValues.Add(curToken);
            i++;
            curCLineArgumentIdx++;
        }

        if (GenericHelpers.IsNotNull(currOption))
        {
            // For the bare-word descriptor these same bounds limit how many bare words are
            // allowed.
            if (i < currOption.FixArgCount)
            {
                return ParseError( OptionsStatus.TooFewArguments);
            }
            else if (i > currOption.MaxArgCount)
            {
                return ParseError( OptionsStatus.TooManyArguments);
            }
        }
        else
        {
            return ParseError( OptionsStatus.IllegalArgument);
        }

        return OptionsStatus.OK;
    } // Options.GetNext()


    /// <summary>
    /// The value is compared with IsCIEQ against "true" and "false", and any other text returns
    /// ArgumentFormatInt through ArgError.
    /// </summary>
    public OptionsStatus GetArg(TArgument argument, out bool val)
    {
        val = false;
        // As in every typed overload, EOF means a defined optional argument was not given, and val
        // then keeps its initial value.
        OptionsStatus status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        if (StringHelpers.IsCIEQ( innerVal!, "false"))
        {
            val = false;
        }
        else if (StringHelpers.IsCIEQ( innerVal!, "true"))
        {
            val = true;
        }
        else
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatInt, argument, innerVal);
        }

        return OptionsStatus.OK;
    } // Options.GetArg( bool val)

    /// <summary>
    /// byte.TryParse rejects negative numbers and values above 255.
    /// </summary>
    public OptionsStatus GetArg(TArgument argument, out byte val)
    {
        val = 0;
        OptionsStatus status;
        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        if (!byte.TryParse(innerVal!, out val))
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatInt, argument, innerVal);
        }
        return OptionsStatus.OK;
    } // Options.GetArg( byte val)

    public OptionsStatus GetArg(TArgument argument, out int val)
    {
        val = 0;
        OptionsStatus status;
        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        if (!int.TryParse(innerVal!, out val))
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatInt, argument, innerVal);
        }
        return OptionsStatus.OK;
    } // Options.GetArg( int val)

    public OptionsStatus GetArg(TArgument argument, out uint val)
    {
        val = 0;
        OptionsStatus status;

        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        if (!uint.TryParse(innerVal!, out val))
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatInt, argument, innerVal);
        }
        return OptionsStatus.OK;
    } // Options.GetArg( uint val)

    /// <summary>
    /// The prefix selects the base: "0x1F" gives 31 through Convert with base 16, which accepts the
    /// prefix; "017" gives 15 in octal; "42" is decimal. "08" fails in octal and returns
    /// ArgumentFormatInt.
    /// </summary>
    public OptionsStatus GetArgUnsigned(TArgument argument, out uint val)
    {
        val = 0;
        OptionsStatus status;
        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        bool success;
        if (StringHelpers.IsCSEQ(innerVal!.MySubstring(0, 2), "0x"))
        {
            try
            {
                // Convert throws on bad digits and on overflow, and both are caught and turned
                // into a failed status.
                val = Convert.ToUInt32(innerVal, 16);
                success = true;
            }
            catch
            {
                success = false;
            }
        }
        else if (StringHelpers.IsCSEQ( innerVal!.MySubstring(0, 1), "0"))
        {
            try
            {
                val = Convert.ToUInt32(innerVal, 8);
                success = true;
            }
            catch
            {
                success = false;
            }
        }
        else
        {
            success = uint.TryParse(innerVal, out val);
        }

        if (!success)
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatInt, argument, innerVal);
        }

        return OptionsStatus.OK;
    } // Options.GetArgUnsigned( uint val)

    /// <summary>
    /// The text is always read in base 8, so "777" gives 511 and anything beyond the ushort range
    /// throws and becomes ArgumentFormatOct.
    /// </summary>
    public OptionsStatus GetArgOctal(TArgument argument, out ushort val)
    {
        val = 0;
        OptionsStatus status;
        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        bool success;
        try
        {
            val = Convert.ToUInt16(innerVal, 8);
            success = true;
        }
        catch
        {
            success = false;
        }
        if (!success)
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatOct, argument, innerVal);
        }
        return OptionsStatus.OK;
    } // Options.GetArgOctal( ushort val)

    /// <summary>
    /// The text is always read in base 16, with or without a "0x" prefix, so "ff" and "0xff" both
    /// give 255.
    /// </summary>
    public OptionsStatus GetArgHex(TArgument argument, out uint val)
    {
        val = 0;
        OptionsStatus status;
        status = GetArg(argument, out string? innerVal);
        if (status != OptionsStatus.OK)
        {
            return status;
        }

        bool success;
        try
        {
            val = Convert.ToUInt32(innerVal, 16);
            success = true;
        }
        catch
        {
            success = false;
        }
        if (!success)
        {
            return ArgError(currOption!, OptionsStatus.ArgumentFormatHex, argument, innerVal);
        }
        return OptionsStatus.OK;
    } // Options.GetArgHex( uint val)

    /// <summary>
    /// An argument's position in the option definition is its index in the collected values. With
    /// FixArgs [File] and VarArgs [Mode, Level] and the tokens "a.txt r", Mode gives "r" and Level
    /// gives EOF.
    /// </summary>
    public OptionsStatus GetArg(TArgument argument, out string val)
    {
        val = string.Empty;
        OptionDescription<TOption>? ptr = currOption;
        if (GenericHelpers.IsNull(ptr))
        {
            return ParseError( OptionsStatus.IllegalOption);
        }

        (OptionsStatus status, int optIdx)= OptionArgIdx(ptr!, argument);
        // The ArgumentNotSet text written inside OptionArgIdx is replaced here by the
        // IllegalArgument text, meaning the option has no such argument.
        if (status != OptionsStatus.OK)
        {
            return ArgError( ptr!, OptionsStatus.IllegalArgument, argument, null);
        }

        if (optIdx >= currOptionArgumentValues.Count)
        {
            return OptionsStatus.EOF;
        }

        val = currOptionArgumentValues[optIdx];
        return OptionsStatus.OK;
    } // Options.GetArg( string val)

    /// <summary>
    /// "--name" gives "name", and "-name" or "/name" gives "name"; every other token gives null. So
    /// a token such as "/tmp" also counts as an option.
    /// </summary>
    private static string? GetDashedOptionName( string cLineArg)
    {
        string? name = null;
        if (StringHelpers.IsNotNullOrEmpty( cLineArg))
        {
            if (StringHelpers.IsCIEQ( cLineArg.MySubstring(0, 2), "--"))
            {
                name = cLineArg.MySubstring(2);
            }
            else if (  StringHelpers.IsCIEQ( cLineArg.MySubstring(0, 1), "-") 
                    || StringHelpers.IsCIEQ( cLineArg.MySubstring(0, 1), "/")
                    )
            {
                name = cLineArg.MySubstring(1);
            }
        }
        return name;
    } // Options.GetDashedOptionName( cLineArg)

    /// <summary>
    /// Only the four listed statuses set a message, and they quote curToken; any other status
    /// leaves CurrErrorText unchanged.
    /// </summary>
    private OptionsStatus ParseError(OptionsStatus error)
    {
        switch (error)
        {
            case OptionsStatus.IllegalArgument:
                CurrErrorText = "Argument \"" + curToken + "\" with no option and nonoption not defined";
                break;

            case OptionsStatus.IllegalOption:
                CurrErrorText = "Undefined option at \"" + curToken + "\"";
                break;

            case OptionsStatus.TooFewArguments:
                if (currOption == nonOptionDescriptor)
                {
                    CurrErrorText = string.Format("Less than {0} non-option arguments at \"{1}\"", currOption!.FixArgCount, curToken);
                }
                else
                {
                    CurrErrorText = string.Format("Less than {0} arguments for option \"{1}\" at \"{2}\"", currOption!.FixArgCount, AttributeHelpers.GetCommandName(currOption.Option), curToken);
                }
                break;

            case OptionsStatus.TooManyArguments:
                if (currOption == nonOptionDescriptor)
                {
                    CurrErrorText = string.Format("More than {0} non-option arguments at \"{1}\"", currOption!.MaxArgCount, curToken);
                }
                else
                {
                    CurrErrorText = string.Format("More than {0} arguments for option \"{1}\" at \"{2}\"", currOption!.MaxArgCount, AttributeHelpers.GetCommandName(currOption.Option), curToken);
                }
                break;
        }
        return error;
    } // Options.ParseError( error)

    /// <summary>
    /// The message names the argument and the option; statuses not listed leave CurrErrorText
    /// unchanged.
    /// </summary>
    private OptionsStatus ArgError(OptionDescription<TOption> oDesc, OptionsStatus error, TArgument argument, string? argVal)
    {
        string argName = AttributeHelpers.GetArgumentName(argument);
        switch (error)
        {
            case OptionsStatus.IllegalArgument:
                CurrErrorText = "Option \"" + AttributeHelpers.GetCommandName(oDesc.Option) + "\" has no argument \"" + argName + "\"";
                break;

            case OptionsStatus.ArgumentNotSet:
                CurrErrorText = "Optional argument \"" + argName + "\" for option \"" + AttributeHelpers.GetCommandName(oDesc.Option) + "\" not set";
                break;

            case OptionsStatus.ArgumentFormatInt:
                CurrErrorText = "Argument \"" + argName + "\" of option \"" + AttributeHelpers.GetCommandName(oDesc.Option) + "\" has value \"" + argVal + "\", which is no integer";
                break;

            case OptionsStatus.ArgumentFormatOct:
                CurrErrorText = "Argument \"" + argName + "\" of option \"" + AttributeHelpers.GetCommandName(oDesc.Option) + "\" has value \"" + argVal + "\", which is no oct integer";
                break;

            case OptionsStatus.ArgumentFormatHex:
                CurrErrorText = "Argument \"" + argName + "\" of option \"" + AttributeHelpers.GetCommandName(oDesc.Option) + "\" has value \"" + argVal + "\", which is no hex integer";
                break;
        }

        return error;
    } // Options.ArgError( oDesc, error, argument, argVal)

    /// <summary>
    /// Fixed arguments take indices 0 to FixArgCount-1 and optional ones FixArgCount to
    /// MaxArgCount-1; an argument not found gives -1.
    /// </summary>
    private (OptionsStatus status, int index) OptionArgIdx(OptionDescription<TOption> oDesc, TArgument argument)
    {
        for (int i = 0; i < oDesc.FixArgCount; i++)
        {
            if (argument.Equals(oDesc.FixArgs![i]))
            {
                return (OptionsStatus.OK, i);
            }
        }

        for (int i = oDesc.FixArgCount; i < oDesc.MaxArgCount; i++)
        {
            if (argument.Equals(oDesc.VarArgs![i - oDesc.FixArgCount]))
            {
                return (OptionsStatus.OK, i);
            }
        }

        return (ArgError( oDesc, OptionsStatus.ArgumentNotSet, argument, null), -1);

    } // Options.OptionArgIdx( )

    /// <summary>
    /// With isBoth false the short usage form is built ("-name", or "-synonyms" when there is no
    /// name, or empty for bare words). With isBoth true the form is "-name (synonyms)", padded for
    /// the option list.
    /// </summary>
    private static string GetOptionSyntax(OptionDescription<TOption> oDesc, bool isBoth)
    {
        string syntaxInfo = string.Empty;

        string optionName = AttributeHelpers.GetCommandName(oDesc.Option);
        string synonyms = AttributeHelpers.GetCombinedSynonyms(oDesc.Option);
        if (!isBoth)
        {
            if (StringHelpers.IsNotNullOrEmpty(optionName))
            {
                syntaxInfo = "-" + optionName;
            }
            else if (StringHelpers.IsNotNullOrEmpty(synonyms))
            {
                syntaxInfo = "-" + synonyms;
            }
            else
            {
                syntaxInfo = string.Empty;
            }
        }
        else
        {
            if (StringHelpers.IsNotNullOrEmpty(optionName))
            {
                syntaxInfo = "-" + optionName;
            }

            if (StringHelpers.IsNotNullOrEmpty(synonyms) && StringHelpers.IsNotNullOrEmpty(optionName))
            {
                syntaxInfo = syntaxInfo + " (" + synonyms + ")";
            }

            // The static method reaches the column widths through Parent, which DefineOption sets.
            // With widths 6 and 3, "-out (o)" (8 chars) is padded to 11.
            if (syntaxInfo.Length < oDesc.Parent.maxOptionNameLen + oDesc.Parent.maxSynonymsLen + 2)
            {
                syntaxInfo += new string(' ', oDesc.Parent.maxOptionNameLen + oDesc.Parent.maxSynonymsLen + 2 - syntaxInfo.Length);
            }
        }

        // Joining an enum with a string uses the enum's member name, so FixArgs [File] adds "
        // <File>".
        if (GenericHelpers.IsNotNull(oDesc.FixArgs))
        {
            for (uint i = 0; i < oDesc.FixArgs!.Length; i++)
            {
                syntaxInfo = syntaxInfo + " <" + oDesc.FixArgs[(int)i] + ">";
            }
        }

        if (GenericHelpers.IsNotNull(oDesc.VarArgs))
        {
            // Optional arguments go inside brackets, e.g. " [ <Mode> <Level>]".
            if (oDesc.VarArgs!.Length != 0)
            {
                syntaxInfo = syntaxInfo + " [";
            }

            for (uint i = 0; i < oDesc.VarArgs.Length; i++)
            {
                syntaxInfo = syntaxInfo + " <" + oDesc.VarArgs[(int)i] + ">";
            }

            if (oDesc.VarArgs.Length != 0)
            {
                syntaxInfo = syntaxInfo + "]";
            }
        }

        return syntaxInfo;
    } // Options.GetOptionSyntax( oDesc, isBoth)

    /// <summary>
    /// The syntax goes on its own line. The empty forced break then starts an indented line, and
    /// the info, default and examples continue from there.
    /// </summary>
    private static void HelpOptionIntern(OptionDescription<TOption> oDesc, TextWriter stream, uint lineLen, uint indent)
    {
        string outputLine = string.Empty;

        string syntaxHelp = GetOptionSyntax(oDesc, true);
        OutputAppend(stream, ref outputLine, syntaxHelp, false, lineLen, indent);
        OutputAppend(stream, ref outputLine, string.Empty, true, lineLen, indent);

        if (!string.IsNullOrEmpty(oDesc.Info))
        {
            PrintMultiLineString(stream, ref outputLine, oDesc.Info, lineLen, indent);
        }

        if (StringHelpers.IsNotNullOrEmpty(oDesc.DefaultArgs))
        {
            syntaxHelp = " Default: \"" + oDesc.DefaultArgs + "\"";
            OutputAppend(stream, ref outputLine, syntaxHelp, false, lineLen, indent);
        }

        if (StringHelpers.IsNotNullOrEmpty(oDesc.ExampleSimpleCLineArgs))
        {
            OutputAppend(stream, ref outputLine, "Simple example:  ", true, lineLen, indent);
            string synonyms = AttributeHelpers.GetCombinedSynonyms(oDesc.Option);
            if (StringHelpers.IsNotNullOrEmpty(synonyms))
            {
                OutputAppend(stream, ref outputLine, "-", false, lineLen, indent);
                OutputAppend(stream, ref outputLine, synonyms, false, lineLen, indent);
                OutputAppend(stream, ref outputLine, " ", false, lineLen, indent);
            }
            // Example text is indented 4 more than the description column, and its info starts on
            // a new line.
            PrintMultiLineString(stream, ref outputLine, oDesc.ExampleSimpleCLineArgs, lineLen, indent + 4);
            OutputAppend(stream, ref outputLine, "    ", true, lineLen, indent);
            PrintMultiLineString(stream, ref outputLine, oDesc.ExampleSimpleInfo, lineLen, indent + 4);
        }

        if (StringHelpers.IsNotNullOrEmpty(oDesc.ExampleComplexCLineArgs))
        {
            string optionName = AttributeHelpers.GetCommandName(oDesc.Option);
            OutputAppend(stream, ref outputLine, "Complex example:  ", true, lineLen, indent);
            if (StringHelpers.IsNotNullOrEmpty(optionName))
            {
                OutputAppend(stream, ref outputLine, "-", false, lineLen, indent);
                OutputAppend(stream, ref outputLine, optionName, false, lineLen, indent);
                OutputAppend(stream, ref outputLine, " ", false, lineLen, indent);
            }
            PrintMultiLineString(stream, ref outputLine, oDesc.ExampleComplexCLineArgs, lineLen, indent + 4);
            OutputAppend(stream, ref outputLine, "    ", true, lineLen, indent);
            PrintMultiLineString(stream, ref outputLine, oDesc.ExampleComplexInfo, lineLen, indent + 4);
        }

        stream.WriteLine(outputLine);
    } // Options.HelpOptionIntern( i)

    /// <summary>
    /// Splits text at '\n'; the first piece continues the current buffer and each later piece is
    /// forced onto a new indented line. For "a\nb", "a" is appended and "b" starts a new line, and
    /// a trailing '\n' adds no empty line.
    /// </summary>
    private static void PrintMultiLineString(TextWriter stream, ref string lineBuff, string text, uint lineLen, uint indent)
    {
        string outputString;
        int i = 0;
        while (i < text.Length)
        {
            int j;
            for (j = i; j < text.Length && text[j] != '\n'; j++)
            {
            }

            if (j < text.Length)
            {
                outputString = text.Substring(i, j - i);
                OutputAppend(stream, ref lineBuff, outputString, i != 0, lineLen, indent);
                i = j + 1;
            }
            else
            {
                outputString = text.Substring(i, text.Length - i);
                OutputAppend(stream, ref lineBuff, outputString, i != 0, lineLen, indent);
                i = j;
            }
        }
    } //Options.PrintMultiLineString( text)

    /// <summary>
    /// line is a buffer that is written only when a break is forced, or when the append would pass
    /// maxLineLen and line holds more than its indent, so a line holding just the indent is not
    /// written.
    /// </summary>
    private static void OutputAppend(TextWriter stream, ref string line, string s, bool isLineBreak, uint maxLineLen, uint indent)
    {
        if (isLineBreak || (line.Length > indent && line.Length + s.Length > maxLineLen))
        {
            stream.WriteLine(line);
            line = new string(' ', (int)indent);
            // Long pieces are cut only in this branch. For maxLineLen 80 and indent 20 the search
            // runs from position 59 down to 41 for a space, tab or comma, and falls back to a hard
            // cut at 59. The split assumes maxLineLen exceeds indent by at least 20.
            while (s.Length > maxLineLen) // split the line;
            {
                int runPos   = (int)(maxLineLen - indent) - 1;
                int breakPos = (int)(maxLineLen - indent) - 20;
                while (runPos > breakPos && (s[runPos] != ' ' && s[runPos] != '\t' && s[runPos] != ','))
                {
                    runPos--;
                }
                if (runPos == breakPos)
                {
                    runPos = (int)(maxLineLen - indent) - 1;
                }
                stream.WriteLine(line + s.Substring(0, runPos));
                // The break character starts the next piece, so it is not lost.
                s = s.Substring(runPos, s.Length - runPos);
            }
        }
        line = line + s;
    } // Options.OutputAppend( stream, line, s, isLineBreak, maxLineLen, indent)

    /// <summary>
    /// Holds one option definition; Parent gives the static help methods access to the column
    /// widths.
    /// </summary>
    private class OptionDescription<TOptionDescription>
        where TOptionDescription : Enum
    {
        public TOptionDescription       Option;
        public Options<TOptionDescription, TArgument>   Parent;
        public TArgument[]?             FixArgs;
        public TArgument[]?             VarArgs;

        public string       DefaultArgs;
        public string       Info;
        public string       ExampleSimpleCLineArgs;
        public string       ExampleSimpleInfo;
        public string       ExampleComplexCLineArgs;
        public string       ExampleComplexInfo;
        public string       SyntaxHelp;

        /// <summary>
        /// A null FixArgs counts as no fixed arguments.
        /// </summary>
        public int FixArgCount
        {
            get
            {
                return GenericHelpers.IsNotNull(FixArgs) ? FixArgs!.Length : 0;
            }
        }

        /// <summary>
        /// Fixed plus optional counts, with null arrays counted as 0; FixArgs of 1 and VarArgs of 2
        /// give 3.
        /// </summary>
        public int MaxArgCount
        {
            get
            {
                return (GenericHelpers.IsNotNull(FixArgs) ? FixArgs!.Length : 0) + (GenericHelpers.IsNotNull(VarArgs) ? VarArgs!.Length : 0);
            }
        }

    } // class OptionDescription
    
} // class Options 
