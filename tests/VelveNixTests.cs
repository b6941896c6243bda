/*
 * Unit tests for VelveNix helpers, reached through an extern alias. They cover account extraction,
 * JSON validation, PIN packing, zero-terminated byte strings, digit checks and fixed-length field
 * padding. One test also checks that the window named as App.xaml's StartupUri is compiled into
 * the assembly's resources.
 */
extern alias VelveNix;

using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using VelveNix::VelveNix;
using Xunit;

namespace Tests
{
    public class VelveNixTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so logging is set up before every test.
        /// </summary>
        public VelveNixTests()
        {
            // VelveNix logs through its own copy of BranoVik.Global.
            VelveNix::BranoVik.Global.SetupNLog(true);
        }

        [Fact]
        public void MiscHelper_GetAccFromRaw()
        {
            Assert.Equal("12345678", MiscHelper.GetAccFromRaw("12345678;00012"));
            // The second argument keeps the last four characters of the part before ';', so
            // "12345678" becomes "5678".
            Assert.Equal("5678", MiscHelper.GetAccFromRaw("12345678;00012", 4));
            // The account part "123" is shorter than the four characters asked for, so the result
            // is empty.
            Assert.Equal(string.Empty, MiscHelper.GetAccFromRaw("123;4", 4));
            Assert.Equal(string.Empty, MiscHelper.GetAccFromRaw(null));
        }

        [Fact]
        public void MiscHelper_IsValidJsonString()
        {
            Assert.True(MiscHelper.IsValidJsonString("{\"cmd\": \"GetVersion\"}"));
            Assert.False(MiscHelper.IsValidJsonString("{\"cmd\": "));
            Assert.False(MiscHelper.IsValidJsonString(""));
        }

        [Fact]
        public void Util_PinIsPaddedIntoEightBytes()
        {
            byte[] pin = Util.pack(Util.pad_password("123456"));

            // "123456" is padded with F digits to 16 hex digits, which are packed two per byte
            // into 8 bytes.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, pin);
            Assert.Equal("123456FFFFFFFFFF", Util.unpack(pin, 8));
            // The length argument counts bytes, so 2 bytes give four hex digits.
            Assert.Equal("1234", Util.unpack(pin, 2));
        }

        [Fact]
        public void Util_BytesToStringStopsAtZero()
        {
            byte[] record = { 0x00, (byte)'0', (byte)'0', (byte)'4', 0x00, (byte)'9' };

            // The slice holds '0','0','4',0x00,'9', and conversion stops at the zero, giving
            // "004".
            Assert.Equal("004", Util.BytesToString(Util.SubArray(record, 1, 5)));
            Assert.Equal("00", Util.BytesToString(record, 1, 2));
            // The first byte is zero, so nothing is read.
            Assert.Equal(string.Empty, Util.BytesToString(record));
        }

        [Fact]
        public void Util_VerifyNumberStr()
        {
            Assert.True(Util.Verify_NumberStr("0123"));
            Assert.False(Util.Verify_NumberStr("12a"));
            Assert.False(Util.Verify_NumberStr(""));
            Assert.True(Util.Verify_NumberStr("12345", 5, 5));
            Assert.False(Util.Verify_NumberStr("1234", 5, 5));
            // 13 digits are above the maximum of 12.
            Assert.False(Util.Verify_NumberStr("1234567890123", 1, 12));
        }

        [Fact]
        public void Util_FormatsPadFieldsToTheirApduLength()
        {
            string acno = "123", bk = "004", termId = "8899";
            Assert.True(Util.formatAccount(ref acno));
            Assert.True(Util.formatIssueNo(ref bk));
            Assert.True(Util.formatTermId(ref termId));
            Assert.Equal("0000000000000123", acno);
            // The account is zero-padded on the left to 16 characters, the issue number is
            // zero-padded on the right to 8, and the terminal id is space-padded to 8.
            Assert.Equal("00400000", bk);
            Assert.Equal("8899    ", termId);
            Assert.True(Util.formatCancelNo("A123456789 -/.01"));
        }

        [Fact]
        public void Util_FormatsRejectAndKeepTheValue()
        {
            string acno = "12345678901234567", bk = "04", termId = "88-9";
            Assert.False(Util.formatAccount(ref acno));
            Assert.False(Util.formatIssueNo(ref bk));
            Assert.False(Util.formatTermId(ref termId));
            // A rejected format leaves the ref value unchanged.
            Assert.Equal("12345678901234567", acno);
            Assert.Equal("04", bk);
            Assert.Equal("88-9", termId);
            // This 15-character value fails, while the 16-character value above passes.
            Assert.False(Util.formatCancelNo("123456789012345"));
            Assert.False(Util.formatCancelNo("123456789012345\u00e9"));
        }

        [Fact]
        public void App_StartupUriNamesACompiledWindow()
        {
            // WPF resolves App.xaml's StartupUri from the application's root.
            string appXaml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "VelveNix", "src", "App.xaml");
            string startupUri = (string)XDocument.Load(appXaml).Root.Attribute("StartupUri");
            // WPF stores compiled XAML as BAML under the lowercased path, so "X.xaml" is looked up
            // as "x.baml".
            string baml = Path.ChangeExtension(startupUri.ToLowerInvariant(), ".baml");

            var assembly = typeof(MiscHelper).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("VelveNix.g.resources")))
            {
                Assert.Contains(baml, reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key));
            }
        }
    }
}
