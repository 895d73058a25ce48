/*
 * Writes a three-line INI file to a temp path and reads it back. A value containing brackets, "My
 * [Beta] program", must come back whole without starting a new section, so Lang after it is still
 * found under Setup.
 */
using System;
using System.IO;
using Solnedor.Dotnet.Configuration;
using Xunit;

namespace DaldeVia.Tests.Setup
{
    public class IniFileTests
    {
        [Fact]
        public void BracketsInAValueDoNotStartASection()
        {
            string file = Path.Combine(Path.GetTempPath(), "ini-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllLines(file, new[] { "[Setup]", "Title=My [Beta] program", "Lang=fr" });
            try
            {
                IniFile ini = new IniFile(file);
                Assert.Equal("My [Beta] program", ini["Setup", "Title"]);
                Assert.Equal("fr", ini["Setup", "Lang"]);
            }
            finally
            {
                // The file is removed in finally even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
