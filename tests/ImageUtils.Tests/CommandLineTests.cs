/*
 * Tests the command-line layer. Parser() builds an Options<Opt, Arg>; GetFirst takes an argument
 * array and moves to the first option, GetNext moves on, and GetArg reads an argument of the
 * current option, with each call returning an OptionsStatus. The file also checks IsOdd, the
 * odd-length word read of SmartArray, and SegmentCommandLine, which splits one line into segments.
 */
using System.IO;
using Ru.RenleRen.Attributes.CommonAttributes;
using Ru.RenleRen.Support.CLI;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using Xunit;

namespace Ru.RenleRen.Tests
{
    public class CommandLineTests
    {
        public enum Opt
        {
            Words,
            /// <summary>
            /// Pack is reached as "-pack" or "-pk". Words has no name attribute and Parser never
            /// defines it, so no test reaches it.
            /// </summary>
            [CommandName("pack")]
            [Synonyms("pk")]
            Pack,
            [CommandName("size")]
            Size,
        }

        public enum Arg
        {
            [ArgumentName("Dir")]
            Dir,
            [ArgumentName("File")]
            File,
            [ArgumentName("Device")]
            Device,
            [ArgumentName("Size")]
            Size,
        }

        private static Options<Opt, Arg> Parser()
        {
            var p = new Options<Opt, Arg>(false);
            // The tests treat the first array as the arguments that must follow "-pack" and the
            // second as the ones that may. "-pack dir" alone gives TooFewArguments; four arguments
            // give TooManyArguments.
            p.DefineOption(Opt.Pack, new[] { Arg.Dir, Arg.File }, new[] { Arg.Device }, null, "pack");
            // "10M" is the example that help shows and "ten megabytes" its description.
            // HelpShowsAnExampleWithoutDescription passes an example alone.
            p.DefineOption(Opt.Size, new[] { Arg.Size }, null, null, "size", "10M", "ten megabytes");
            return p;
        }

        [Fact]
        public void OptionsReadOptionsSynonymsAndArguments()
        {
            var p = Parser();
            // Each option takes the words up to the next option: Pack gets dir, img.dsk and tu58,
            // and Size gets 10M.
            Assert.Equal(OptionsStatus.OK, p.GetFirst(new[] { "-pk", "dir", "img.dsk", "tu58", "-size", "10M" }));
            Assert.Equal(Opt.Pack, p.CurrentOption);
            Assert.Equal(OptionsStatus.OK, p.GetArg(Arg.File, out string file));
            Assert.Equal("img.dsk", file);
            Assert.Equal(OptionsStatus.OK, p.GetArg(Arg.Device, out string dev));
            Assert.Equal("tu58", dev);
            Assert.Equal(OptionsStatus.OK, p.GetNext());
            Assert.Equal(Opt.Size, p.CurrentOption);
            Assert.Equal(OptionsStatus.EOF, p.GetNext());
        }

        [Fact]
        public void OptionsReportMissingArgumentsAndUnknownOptions()
        {
            var p = Parser();
            Assert.Equal(OptionsStatus.TooFewArguments, p.GetFirst(new[] { "-pack", "dir", "-size", "1" }));
            // "-Pack" is refused although "pack" is defined, so names are matched with case.
            Assert.Equal(OptionsStatus.IllegalOption, Parser().GetFirst(new[] { "-Pack", "dir", "img" }));
            Assert.Equal(OptionsStatus.TooManyArguments, Parser().GetFirst(new[] { "-pack", "a", "b", "c", "d", "-size", "1" }));
            // After an undefined option the next call goes on with the following option.
            Assert.Equal(OptionsStatus.IllegalOption, p.GetFirst(new[] { "-bogus", "-size", "1" }));
            Assert.Equal(OptionsStatus.OK, p.GetNext());
            Assert.Equal(Opt.Size, p.CurrentOption);
        }

        [Fact]
        public void HelpShowsAnExampleWithoutDescription()
        {
            var p = new Options<Opt, Arg>(false);
            p.DefineOption(Opt.Pack, new[] { Arg.Dir, Arg.File }, null, null, "pack", "dir img.dsk");
            var help = new StringWriter();
            p.Help(help, 80, "tool");
            Assert.Contains("dir img.dsk", help.ToString());
        }

        [Fact]
        public void OddValuesAndOddLengths()
        {
            // In C#, -3 % 2 is -1, so a negative odd number must still count as odd.
            Assert.True((-3).IsOdd());
            // Three bytes: the word 01 02, then the odd last byte on top.
            Assert.Equal(0x030201ul, new SmartArray<byte>(new byte[] { 1, 2, 3 }).GetBWEWord(0, 3));
        }

        [Theory]
        [InlineData("-pack  dir\t\"my image.dsk\"", new[] { "-pack", "dir", "my image.dsk" })]
        [InlineData("a \"say \\\"hi\\\"\" \"\"", new[] { "a", "say \"hi\"", "" })]
        [InlineData("x \"un closed", new[] { "x", "un closed" })]
        public void SegmentsSplitAtBlanksOutsideQuotes(string line, string[] expected)
        {
            Assert.Equal(expected, line.SegmentCommandLine());
        }
    }
}
