/*
 * Tests the Utilities parsers for update-server answers and firmware files. These cover key=value
 * lines for the id and version, a url line resolved against a host, and a file whose text header
 * ends at the first empty line and is followed by a binary payload. Failures come back as a null
 * id, an empty URL or a null bin rather than as exceptions.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace quarovo.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Builds a test file from an ASCII header followed by the raw payload bytes.
        /// </summary>
        static byte[] File(string header, params byte[] payload)
        {
            return Encoding.ASCII.GetBytes(header).Concat(payload).ToArray();
        }

        [Fact]
        public void AnswersAndFirmwareFileAreParsed()
        {
            Utilities.firmwareId id = Utilities.GetFirmwareId("uid=fw-0542\r\nversion=5.4.2\r\n");
            Assert.Equal("fw-0542", id.id);
            // The version 5.4.2 is split into its three numbers.
            Assert.Equal(new uint[] { 5, 4, 2 }, new[] { id.majorInt, id.minorInt, id.revisionInt });

            // A path starting with a slash is appended to the host, while a full URL in the next
            // answer replaces the host.
            Assert.Equal("http://h.example/files/a.bin", Utilities.GetFirmwareUrl("http://h.example", "url=/files/a.bin\n"));
            Assert.Equal("https://cdn.example/a.bin", Utilities.GetFirmwareUrl("http://h.example", "url=https://cdn.example/a.bin"));

            // The payload follows the first empty line and may hold any bytes.
            Utilities.firmwareData data = Utilities.GetFirmware(File("vid=29C2\r\npid=0003\r\nversion=5.4.2\r\n\r\n", 0x0A, 0x0A, 0x3D, 0xFF));
            Assert.Equal(new byte[] { 0x0A, 0x0A, 0x3D, 0xFF }, data.bin);
            Assert.Equal("29C2", data.vid);
            Assert.Equal("0003", data.pid);
            Assert.Equal("5.4.2", Utilities.GetFirmwareVersion(data));
        }

        [Fact]
        public void MalformedAnswersAndFilesAreRejected()
        {
            // A missing uid line, a two-part version and a trailing line that is not key=value
            // each give a null id.
            foreach (string answer in new[] { "version=5.4.2", "uid=a\nversion=5.4", "uid=a\nversion=5.4.2\n<html>" })
            {
                Assert.Null(Utilities.GetFirmwareId(answer).id);
            }

            // An unknown key, a path without a leading slash and a trailing line without an equals
            // sign each give an empty URL.
            foreach (string answer in new[] { "link=/a.bin", "url=a.bin", "url=/a.bin\nnot a line" })
            {
                Assert.Equal("", Utilities.GetFirmwareUrl("http://h.example", answer));
            }

            foreach (byte[] file in new[] {
                File("vid=29C2\npid=0003\nversion=5.4.2\n", 1, 2),          // no empty line
                File("vid=29C2\npid=0003\nversion=5.4.2\n\n"),               // no payload
                File("vid=29C2\nversion=5.4.2\n\n", 1),                      // no pid
                File("vid=29C2\npid=0003\nversion=5.4\n\n", 1),              // bad version
                new byte[] { 0x7F, 0x45, 0x4C, 0x46, 0x0A, 0x0A, 1 } })     // no header
            {
                Assert.Null(Utilities.GetFirmware(file).bin);
            }
        }
    }
}
