/*
 * Unit tests pin down how the argument parser reads each switch form and how schema versions pad
 * their parts and order themselves.
 */
using CommandLine.Utility;
using Xunit;

namespace DbUpdater.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Arguments_ReadsEveryForm()
        {
            // The -a switch appears twice and the first value stays; '3' follows /c and becomes
            // its value without quotes; /flag and /last have no value after them, so both read
            // true.
            Arguments args = new Arguments(new string[] { "Scripts", "-a=1", "--b:x:y", "/c", "'3'", "/flag", "-a=2", "/last" });

            Assert.Equal("1", args["a"]);
            Assert.Equal("x:y", args["b"]);
            Assert.Equal("3", args["c"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal("true", args["last"]);
            Assert.Null(args["Scripts"]);
            Assert.Null(args["missing"]);
        }

        [Fact]
        public void SchemaVersion_PadsPartsAndComparesInNumberOrder()
        {
            SchemaVersion low = new SchemaVersion { Major = "1", Minor = "9", Revision = "12" };
            SchemaVersion high = new SchemaVersion { Major = "01", Minor = "10", Revision = "0" };

            // Parts pad to two, two and four digits, so 1.9.12 becomes 01.09.0012 and sorts below
            // 1.10.0 as 01.10.0000.
            Assert.Equal("01.09.0012", low.Version);
            Assert.True(low.Compare(high) < 0);
            Assert.True(high.Compare(low) > 0);
            Assert.Equal(0, low.Compare(new SchemaVersion { Major = "01", Minor = "09", Revision = "0012" }));
        }
    }
}
