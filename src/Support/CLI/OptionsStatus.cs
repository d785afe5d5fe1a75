namespace Ru.RenleRen.Support.CLI;

/// <summary>
/// Result of reading the next option or argument from the command line.
/// </summary>
public enum OptionsStatus
{
    OK = 0,
    EOF,
    IllegalOption,
    IllegalArgument,
    TooFewArguments,
    TooManyArguments,
    ArgumentNotSet,
    ArgumentFormatInt,
    ArgumentFormatOct,
    ArgumentFormatHex,
}
