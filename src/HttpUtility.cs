/*
 * Builds the pieces of a multipart/form-data POST and loads XML from a URI. All builders share one
 * static boundary_, set by UpdateBoundary. It must therefore be called before CreatePostRequest or
 * any part string, and all pieces of one request must be built between two updates.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace Ixbeza.IEC61131.RMI.HttpUtil
{
    /// <summary>
    /// General utility class for creating a POST request and XML document
    /// </summary>
    public static class HttpUtility
    {
        #region Constants

        private const string CRLF_ = "\r\n";
        /// <summary>
        /// The boundary is these dashes followed by the current tick count in hex.
        /// </summary>
        private const string DASHES_ = "---------------------------";
        private const string CONTENT_DISPOSITION_PREFIX_ =
            "Content-Disposition: form-data; name=";

        #endregion

        /// <summary>
        /// Null until UpdateBoundary runs; CreatePostRequest would then throw on Substring.
        /// </summary>
        private static string boundary_;

        /// <summary>
        /// Creates a post request with the given URI
        /// </summary>
        /// <param name="uri">URI</param>
        /// <returns>HttpWebRequest</returns>
        public static HttpWebRequest CreatePostRequest(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

            // Add POST data to request buffer
            request.Method = "POST";
            // The header drops two leading dashes. Each delimiter line in the body is boundary_
            // itself, so it reads as "--" plus the header boundary, as multipart requires.
            request.ContentType = "multipart/form-data; boundary=" + boundary_.Substring(2);
            request.Headers.Add("Cache-Control", "no-cache");

            return request;
        }

        /// <summary>
        /// Updates the current boundary
        /// </summary>
        public static void UpdateBoundary()
        {
            // Example: a tick count of 255 appends "FF"; two calls within the same tick produce
            // the same boundary.
            boundary_ = DASHES_ + string.Format("{0:X}", DateTime.Now.Ticks);
        }

        /// <summary>
        /// Creates the boundary post data string
        /// </summary>
        /// <returns>Post data</returns>
        public static string CreateBoundaryPostDataString()
        {
            return boundary_ + CRLF_;
        }

        public static string CreateNonMethodPostDataString()
        {
            // Produces boundary_ followed by "--", the closing delimiter, and two line breaks, used
            // as the trailing part for uploads that carry no method call.
            StringBuilder data = new StringBuilder();
            data.Append(boundary_);
            data.Append("--");
            data.Append(CRLF_ + CRLF_);
            return data.ToString();
        }

        /// <summary>
        /// Creates the post data string
        /// </summary>
        /// <param name="functions">Function names</param>
        /// <param name="data">Function parameters</param>
        /// <returns>Post data</returns>
        public static string CreateMethodPostDataString(string[] functions, string[] data)
        {
            StringBuilder dataMethodString = new StringBuilder();

            dataMethodString.Append(CreateBoundaryPostDataString());
            dataMethodString.Append(CONTENT_DISPOSITION_PREFIX_ + "\"method_invocation\"" + CRLF_ + CRLF_);

            // data[i] supplies the body for functions[i], so data must be at least as long as
            // functions. Each call becomes its own XML declaration and webPost element on one
            // line.
            for (int i = 0; i < functions.Length; ++i)
            {
                dataMethodString.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                dataMethodString.Append("<webPost function=\"" + functions[i] + "\">");
                dataMethodString.Append(data[i]);
                dataMethodString.Append("</webPost>" + CRLF_);
            }

            // This extra line break ends the part before the closing boundary line.
            dataMethodString.Append(CRLF_);

            return dataMethodString.ToString();
        }

        /// <summary>
        /// Creates the file post data string
        /// </summary>
        /// <param name="filePath">Full path to file being uploaded</param>
        /// <param name="contentType">Type of file</param>
        /// <returns>Post data</returns>
        public static string CreateFilePostDataString(string filePath, string contentType)
        {
            StringBuilder dataFileString = new StringBuilder();

            dataFileString.Append(CreateBoundaryPostDataString());
            dataFileString.Append(CONTENT_DISPOSITION_PREFIX_ + "\"file\"; ");
            // filePath goes in unchanged, and the Content-Type line is followed by the blank line
            // that separates part headers from the file bytes.
            dataFileString.Append("filename=\"" + filePath + "\"" + CRLF_);
            dataFileString.Append("Content-Type: " + contentType + CRLF_ + CRLF_);

            return dataFileString.ToString();
        }

        /// <summary>
        /// Loads the given XML file
        /// </summary>
        /// <param name="uri">File location</param>
        /// <returns>XML string with formatting</returns>
        public static string ReadXmlFile(string uri)
        {
            XmlDocument document = new XmlDocument();
            // Whitespace is kept so OuterXml returns the file's original layout rather than a
            // reformatted one.
            document.PreserveWhitespace = true;
            document.XmlResolver = null;

            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are skipped and both resolvers are null, so external references in the document
            // are not fetched.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;

            using (XmlReader reader = XmlReader.Create(uri, settings))
            {
                document.Load(reader);
            }

            return document.OuterXml;
        }

        /// <summary>
        /// Gets the post data as a byte array
        /// </summary>
        /// <param name="controlName">Name of control</param>
        /// <param name="controlText">Contents of control</param>
        /// <returns>Post data as byte array</returns>
        public static byte[] GetBoundaryBytes(string controlName, string controlText)
        {
            // Builds a complete one-field form: a leading line break, the opening boundary, the
            // field header and text, then boundary_ with "--" as the closing delimiter. The {0}
            // and {1} placeholders are filled by the Format call below.
            string formItem = CRLF_ + CreateBoundaryPostDataString() +
                CONTENT_DISPOSITION_PREFIX_ + "\"{0}\"" + CRLF_ + CRLF_ +
                "{1}" + CRLF_ + boundary_ + "--" + CRLF_;

            string contents = String.Format(formItem, controlName, controlText);

            return Encoding.UTF8.GetBytes(contents);
        }
    }
}
