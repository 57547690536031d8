/*
 * One test a job of the library, through new UserFileUtility() against the controller stand-in
 * started in-process on a free loopback port with a temporary root folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Ixbeza.IEC61131.RMI.HttpUtil.Stubs;
using Xunit;

// HttpUtility keeps one static boundary, so no two tests may build requests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixbeza.IEC61131.RMI.HttpUtil.Tests
{
    /// <summary>
    /// Reads and uploads against the controller stand-in
    /// </summary>
    public class HttpUtilTests : IDisposable
    {
        /// <summary>
        /// Tests each file job of UserFileUtility, a connect failure and the multipart boundary
        /// helpers over real HTTP against a ControllerStub on a free loopback port. xUnit builds a
        /// new instance for each test, so each test gets its own stub, port and temporary folders,
        /// and Dispose closes the listener and deletes both folders. Reads find files that Place
        /// wrote under the stub's root. Uploads are checked by reading back the bytes the stub
        /// stored under that root, such as configfiles/setup/axis.xml for config directory setup.
        /// </summary>
        private const string AXIS_XML_ = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<axis>\n  <name>X</name>\n</axis>";

        /// <summary>
        /// root_ is the folder the stub serves, and local_ holds the files that uploads read from.
        /// Random names keep runs apart.
        /// </summary>
        private readonly string root_ = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string local_ = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly ControllerStub stub_;
        private readonly string address_;
        private readonly UserFileUtility utility_ = new UserFileUtility();

        public HttpUtilTests()
        {
            Directory.CreateDirectory(root_);
            Directory.CreateDirectory(local_);
            int port = FreePort();
            // The address is host:port with no scheme, the form the utility takes here.
            address_ = "127.0.0.1:" + port;
            stub_ = new ControllerStub(port, root_);
            stub_.Start();
        }

        public void Dispose()
        {
            stub_.Dispose();
            Directory.Delete(root_, true);
            Directory.Delete(local_, true);
        }

        [Fact]
        public void ReadConfigurationFileReturnsTextOr404()
        {
            // A config file in directory setup must sit under configfiles/setup in the root for
            // the read to find it.
            Place("configfiles/setup/axis.xml", AXIS_XML_);
            Assert.Equal(AXIS_XML_, utility_.ReadConfigurationFile(address_, "axis.xml", "setup"));

            string contents, error;
            // A missing file returns the HTTP status 404 as the code, puts that status in the
            // error text and leaves contents null.
            Assert.Equal(404, utility_.ReadConfigurationFile(address_, "motion.xml", "setup", out contents, out error));
            Assert.Contains("404", error);
            Assert.Null(contents);
        }

        [Fact]
        public void SendConfigurationFileUploadsOnlyValidNames()
        {
            string path = Path.Combine(local_, "axis.xml");
            File.WriteAllText(path, AXIS_XML_);
            string error;
            Assert.Equal(0, utility_.SendConfigurationFile(address_, path, "setup", out error));
            Assert.Equal("", error);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(root_, "configfiles", "setup", "axis.xml")));

            string notes = Path.Combine(local_, "notes.xml");
            File.WriteAllText(notes, AXIS_XML_);
            // A refused name still returns 0, so only the error text and the missing stored file
            // show the refusal.
            Assert.Equal(0, utility_.SendConfigurationFile(address_, notes, "setup", out error));
            Assert.StartsWith("Invalid file name!", error);
            Assert.False(File.Exists(Path.Combine(root_, "configfiles", "setup", "notes.xml")));
        }

        [Fact]
        public void ReadFileFromUserDirectoryReturnsXmlAndThrowsOnOtherText()
        {
            Place("data/cam/cam1.xml", "<cam><point>1</point></cam>");
            string contents, error;
            // FLASH_CAM_DATA reads from data/cam under the root.
            Assert.Equal(0, utility_.ReadFileFromUserDirectory(address_, "cam1.xml", UserDirectories.FLASH_CAM_DATA, out contents, out error));
            Assert.Equal("<cam><point>1</point></cam>", contents);
            Assert.Equal("", error);

            // Only a WebException becomes a code; a file that is no XML reaches the caller.
            Place("data/cam/cam2.csv", "1;2;3");
            Assert.ThrowsAny<XmlException>(() => utility_.ReadFileFromUserDirectory(address_, "cam2.csv", UserDirectories.FLASH_CAM_DATA, out contents, out error));
        }

        [Fact]
        public void SendFileToUserDirectoryStoresSameBytes()
        {
            string path = Path.Combine(local_, "cam1.xml");
            // CRLF line ends and a two-byte UTF-8 character check that the file part reaches the
            // stub byte for byte.
            byte[] bytes = Encoding.UTF8.GetBytes("<cam>\r\n  <point>\u00b5</point>\r\n</cam>\r\n");
            File.WriteAllBytes(path, bytes);
            string error;
            Assert.Equal(0, utility_.SendFileToUserDirectory(address_, path, UserDirectories.RAMDISK_CAM_DATA, out error));
            Assert.Equal("", error);
            // RAMDISK_CAM_DATA uploads land in tempData/cam.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root_, "tempData", "cam", "cam1.xml")));
        }

        [Fact]
        public void UnansweredControllerReturnsConnectFailure()
        {
            string contents, error;
            // Nothing listens on a port that FreePort has just released, so the code is the
            // WebExceptionStatus value and not an HTTP status.
            int code = utility_.ReadConfigurationFile("127.0.0.1:" + FreePort(), "axis.xml", "setup", out contents, out error);
            Assert.Equal((int)WebExceptionStatus.ConnectFailure, code);
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void BoundaryBytesFormMatchesContentTypeBoundary()
        {
            // The request's Content-Type and the form bytes must carry the same boundary, so the
            // boundary is set once before building either.
            HttpUtility.UpdateBoundary();
            string contentType = HttpUtility.CreatePostRequest("http://127.0.0.1/").ContentType;
            // 9 is the length of "boundary=", so the substring starts at the boundary text itself.
            string boundary = contentType.Substring(contentType.IndexOf("boundary=") + 9);
            string form = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"dir\"\r\n\r\nsetup\r\n--" + boundary + "--\r\n";
            Assert.Equal(form, Encoding.UTF8.GetString(HttpUtility.GetBoundaryBytes("dir", "setup")));
            // A user file upload's trailer is the closing delimiter.
            Assert.Equal("--" + boundary + "--\r\n\r\n", HttpUtility.CreateNonMethodPostDataString());
        }

        private void Place(string relativePath, string text)
        {
            string path = Path.Combine(root_, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port, and stopping the listener releases it for
            // the stub to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
