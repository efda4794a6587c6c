/*
 * The IPP reply reader behind every probe, handed replies built here byte for byte.
 */
using System.Buffers.Binary;
using System.Text;
using AlleRo.Agent;
using Xunit;
namespace AlleRo.Tests;

/// <summary>
/// Feeds Ipp.Parse hand-built IPP responses and checks the capabilities it reads or the
/// IPP_UNSUPPORTED fault it throws. Reply lays out each response in the IPP wire encoding, and Text
/// pairs a string value with its value tag, so each test lists only the printer attributes it
/// needs.
/// </summary>
public class IppTests
{
    static byte[] Reply(ushort status, params (byte Tag, string Name, byte[] Value)[] attributes)
    {
        // Version 1.1, the status as two big-endian bytes, request id 1, then the
        // operation-attributes group (0x01) opening with a charset attribute (tag 0x47).
        var reply = new List<byte> { 1, 1, (byte)(status >> 8), (byte)status, 0, 0, 0, 1, 0x01, 0x47 };
        void Add(byte[] bytes) { var length = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length); reply.AddRange(length); reply.AddRange(bytes); }
        Add(Encoding.UTF8.GetBytes("attributes-charset")); Add(Encoding.UTF8.GetBytes("utf-8"));
        // 0x04 starts the printer-attributes group; the 0x03 after the loop ends the attribute
        // data.
        reply.Add(0x04);
        foreach (var (tag, name, value) in attributes) { reply.Add(tag); Add(Encoding.UTF8.GetBytes(name)); Add(value); }
        reply.Add(0x03);
        return [.. reply];
    }
    static (byte, string, byte[]) Text(byte tag, string name, string value) => (tag, name, Encoding.UTF8.GetBytes(value));

    [Fact]
    public void ParsesADuplexColourPrinter()
    {
        // An empty name adds another value to the attribute before it, as IPP encodes multi-valued
        // attributes.
        var capabilities = Ipp.Parse(Reply(0x0000,
            Text(0x41, "printer-make-and-model", "Example Corp Office Laser 9"),
            Text(0x44, "sides-supported", "one-sided"), Text(0x44, "", "two-sided-long-edge"),
            (0x22, "color-supported", [1]), (0x22, "printer-is-accepting-jobs", [0]),
            Text(0x45, "printer-uuid", "urn:uuid:70bc2b38-7a7e-3bac-7c2c-15e3581cf084"),
            Text(0x49, "document-format-supported", "application/octet-stream"), Text(0x49, "", "image/pwg-raster")));
        Assert.Equal(new IppCapabilities("Example Corp Office Laser 9", true, true, false, "urn:uuid:70bc2b38-7a7e-3bac-7c2c-15e3581cf084"), capabilities);
    }

    [Fact]
    public void RefusesErrorsTruncationAndPrintersTheClassDriverCannotFeed()
    {
        var pdf = Text(0x49, "document-format-supported", "application/pdf");
        Assert.Equal("IPP_UNSUPPORTED", Assert.Throws<AgentFault>(() => Ipp.Parse(Reply(0x0400, pdf))).Code);
        // Dropping the last four bytes removes the end tag and cuts the final value short.
        Assert.Equal("IPP_UNSUPPORTED", Assert.Throws<AgentFault>(() => Ipp.Parse(Reply(0x0000, pdf)[..^4])).Code);
        Assert.Equal("IPP_UNSUPPORTED", Assert.Throws<AgentFault>(() => Ipp.Parse(Reply(0x0000, Text(0x49, "document-format-supported", "application/postscript")))).Code);
        // Status 0x0001 is not refused, and a printer offering only PDF is accepted with every
        // other field at its default.
        Assert.Equal(new IppCapabilities("", false, false, false, ""), Ipp.Parse(Reply(0x0001, pdf)));
    }
}
