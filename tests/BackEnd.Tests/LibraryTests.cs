using MibeRex;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class InteropTests
    {
        /// <summary>
        /// Each key and value is percent-decoded after the split, so a decoded %26 or %3D stays
        /// inside its value instead of starting a new pair, and a leading ? is kept.
        /// </summary>
        [Theory]
        [InlineData("a=b%20c&d=%26", "a=b c&d=&")]
        [InlineData("?x=%3D1", "?x==1")]
        [InlineData("plain", "plain")]
        [InlineData("a=&=b", "a=&=b")]
        public void ValidatePostData_decodes_each_part_and_keeps_the_separators(string postData, string expected)
        {
            Assert.Equal(expected, HttpPostRequest.ValidatePostData(postData).ToString());
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these do not overlap with other
    /// tests in the "nas" collection.
    /// </summary>
    [Collection("nas")]
    public class MibeRexTests
    {
        private const string HostID = "test-host-0001";

        [Fact]
        public void Export_Printers_reads_the_NAS_printer_list()
        {
            var printers = new PrinterMan().Export_Printers("127.0.0.1");
            T_PRINTER_CS p = Assert.Single(printers);
            Assert.Equal(new[] { "1", "1-1", "Acme", "LaserJet 100", "1-1", "Available" },
                new[] { p.szSect, p.szName, p.szManufacture, p.szModel, p.szBusid, p.szStatus });
        }

        [Fact]
        public void Export_Printers_from_an_unreachable_NAS_is_empty()
        {
            Assert.Empty(new PrinterMan().Export_Printers("127.0.0.2"));
        }

        [Fact]
        public void Printer_bookkeeping_in_the_registry()
        {
            Assert.True(PrinterMan.SaveProID_To_Reg(4321, true, "1-1", HostID));
            Assert.True(PrinterMan.GetIsKeep(HostID, "1-1"));
            Assert.True(PrinterMan.SaveIsKeep(false, "1-1", HostID));
            Assert.False(PrinterMan.GetIsKeep(HostID, "1-1"));
            // no usbip process has that id
            Assert.Null(PrinterMan.GetProcess(HostID, "1-1"));

            Assert.True(PrinterMan.DeleteProID_From_Reg("1-1", HostID));
            // The deletion removes the value named after the printer from that host's key, which
            // is checked directly in the registry.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\DALTANIA\Control Center\PrinterMan\" + HostID))
                Assert.DoesNotContain("1-1", key.GetValueNames());
            Assert.False(PrinterMan.GetIsKeep("no-such-host", "1-1"));
            Assert.False(PrinterMan.GetIsKeep(HostID, "9-9"));   // the host's key is there, no keep value for that printer
        }
    }
}
