/*
 * Tests rules that need no server: how serial numbers are normalised, and how a pair record is
 * decoded or rejected.
 */
using System.Text;
using GaldaVik;
using Xunit;

namespace GaldaVik.Tests;

public class RulesTests
{
    /// <summary>
    /// A serial without a dash gets one after its eighth character, so 00008101000A1C2E3F04001E
    /// becomes 00008101-000A1C2E3F04001E. A serial that already has its dash comes back unchanged,
    /// and an eight-character serial has no dash added.
    /// </summary>
    [Theory]
    [InlineData("00008101000A1C2E3F04001E", "00008101-000A1C2E3F04001E")]
    [InlineData("00008101-000A1C2E3F04001E", "00008101-000A1C2E3F04001E")]
    [InlineData("ABCDEFGH", "ABCDEFGH")]
    public void SerialNumberGetsItsDashAfterTheEighthCharacter(string serial, string expected)
    {
        Assert.Equal(expected, Main.GetValidSerialNumber(serial));
    }

    [Fact]
    public void EmptySerialNumberThrows()
    {
        // ThrowsAny accepts any exception type, because the test does not fix which one is thrown.
        Assert.ThrowsAny<Exception>(() => Main.GetValidSerialNumber(""));
    }

    [Fact]
    public void NoPairRecordMeansNotPaired()
    {
        // Empty record data fails with the NotPaired status.
        var ex = Assert.Throws<ServiceException>(() => new EncodedPairRecordData { PairRecordData = [] }.GetPairRecord());
        Assert.Equal(Status.NotPaired, ex.Status);
    }

    [Fact]
    public void PairRecordWithBomIsDecodedIntoItsFields()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
            <key>HostID</key><string>HOST-1</string>
            <key>SystemBUID</key><string>BUID-1</string>
            <key>HostCertificate</key><data>UEVN</data>
            </dict></plist>
            """;
        // The byte-order mark comes before the XML, and the base64 data element is expected to
        // decode to raw bytes.
        var record = new EncodedPairRecordData { PairRecordData = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(xml)).ToArray() }.GetPairRecord();
        Assert.Equal("HOST-1", record.HostID);
        Assert.Equal("BUID-1", record.SystemBUID);
        Assert.Equal("PEM", Encoding.UTF8.GetString(record.HostCertificate));
    }
}
