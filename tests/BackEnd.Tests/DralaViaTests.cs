/*
 * Writes a small update INI to a temp file and reads it through IniParser by its file URI, then
 * checks that a URL that cannot be read leaves the lookup null.
 */
using System;
using System.IO;
using Utility;
using Xunit;

namespace BackEnd.Tests
{
    public class DralaViaTests
    {
        // The update INI as ControlCenter reads it: section "<model>XX", key "VERSION".
        [Theory]
        [InlineData("AS63XX", "VERSION", "3.5.1")]
        [InlineData("as63xx", "version", "3.5.1")]
        [InlineData("AS63XX", "URL", null)]
        [InlineData("AS10XX", "VERSION", null)]
        public void IniParser_reads_a_file_url(string section, string key, string expected)
        {
            string path = Path.GetTempFileName();
            // The AS63XX entry has spaces around key and value and is followed by a '#' line, so
            // the cases cover trimming, case-insensitive names, a commented-out key and a missing
            // section.
            File.WriteAllText(path, "; update info\n[AS61XX]\nVERSION=2.0.0\n[AS63XX]\n VERSION = 3.5.1 \n#URL=x\n");
            try
            {
                Assert.Equal(expected, new IniParser(new Uri(path).AbsoluteUri).GetSetting(section, key));
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData("http://127.0.0.1:1/adm_update.php")]
        [InlineData("file:///nonexistent/update.ini")]
        public void IniParser_is_empty_after_a_failed_fetch(string url)
        {
            Assert.Null(new IniParser(url).GetSetting("AS63XX", "VERSION"));
        }
    }
}
