/*
 * Reads and uploads files on a controller over HTTP. Reads build a GET URI from the address, a
 * directory and a file name, and hand it to HttpUtility.ReadXmlFile, which returns the parsed XML
 * as text. Uploads first call HttpUtility.UpdateBoundary, then build a trailing form part and pass
 * it to PostUploadFile. For configuration files that part is a method_invocation call; for user
 * files it is a bare trailer. PostUploadFile streams the multipart body and, for configuration
 * files, first checks the name against defaultFiles_. The int overloads wrap the string ones,
 * turning a WebException into a numeric code and its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixbeza.IEC61131.RMI.HttpUtil
{
    /// <summary>
    /// Configuration file utility for the controller
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UserFileUtility : IUserFileUtility
    {
        /// <summary>
        /// Every configuration upload posts to this one fixed endpoint; the target directory
        /// travels in the XML body instead of the URI.
        /// </summary>
        private const string SETUP_CONFIGURATION_PATH_ = "upload/config/setup/config.xml";
        /// <summary>
        /// Arguments are address, directory and file name, in that order.
        /// </summary>
        private const string GET_URI_FORMAT_BASE_ = "http://{0}/{1}/{2}";
        private const string SET_URI_FORMAT_BASE_ = "http://{0}/{1}";
        /// <summary>
        /// The directory is placed in the URI path here, so user-file uploads need no method part
        /// to say where the file goes.
        /// </summary>
        private const string SET_URI_USER_DIRECTORY_FORMAT_BASE_ = "http://{0}/upload/{1}/";
        private const string GET_USER_DIRECTORY_FORMAT_BASE_ = "{0}";
        private const string GET_DIRECTORY_FORMAT_BASE_ = "configfiles/{0}";
        private const string SET_DIRECTORY_FORMAT_BASE_ = "{0}";
        /// <summary>
        /// These eleven names are the only ones a configuration upload accepts;
        /// InitializeDefaultFileList copies them into defaultFiles_.
        /// </summary>
        private const String AXIS_CONFIG_FILE_ = "axis.xml";
        private const String GROUP_CONFIG_FILE_ = "group.xml";
        private const String HARDWARE_CONFIG_FILE_ = "hardware.xml";
        private const String IO_CONFIG_FILE_ = "io.xml";
        private const String MOTION_CONFIG_FILE_ = "motion.xml";
        private const String SCRIPT_CONFIG_FILE_ = "script.xml";
        private const String SERVONET_CONFIG_FILE_ = "servonet.xml";
        private const String USERDATA_CONFIG_FILE_ = "userdata.xml";
        private const String WWW_CONFIG_FILE_ = "www.xml";
        private const String TESTMOVE_CONFIG_FILE_ = "testmove.xml";
        private const String TASKDATA_CONFIG_FILE_ = "taskdata.xml";

        /// <summary>
        /// Default configuration files
        /// </summary>
        private List<string> defaultFiles_;

        #region Configuration file read / write

        /// <summary>
        /// Reads a configuration file as a string
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <returns>Read contents</returns>
        public string ReadConfigurationFile(string ipAddress, string fileName, string directory)
        {
            string dirToSend = string.Format(GET_DIRECTORY_FORMAT_BASE_, directory);
            return GetFile(ipAddress, fileName, dirToSend);
        }

        /// <summary>
        /// Reads a user file as a string
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <returns>Read contents</returns>
        public string ReadFileFromUserDirectory(string ipAddress, string fileName, string directory)
        {
            string dirToSend = string.Format(GET_USER_DIRECTORY_FORMAT_BASE_, directory);
            return GetFile(ipAddress, fileName, dirToSend);
        }

        /// <summary>
        /// Writes a configuration file to the controller
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the configuration file will be written</param>
        /// <returns>Server result</returns>
        public string SendConfigurationFile(string ipAddress, string filePath, string directory)
        {
            // The boundary must be refreshed before any part is built, because
            // CreateMethodPostDataString, CreatePostRequest and the later part builders all read
            // the same static value.
            HttpUtility.UpdateBoundary();
            string uri = string.Format(SET_URI_FORMAT_BASE_, ipAddress, SETUP_CONFIGURATION_PATH_);
            // methods and data are paired by index, so both arrays need the same length.
            string[] methods = { "addConfigFile" };
            // Only the stripped file name goes into the file element, while the full local path is
            // still used to read the bytes.
            string[] data = { "<dir>" + string.Format(SET_DIRECTORY_FORMAT_BASE_, directory) + "</dir>" +
                              "<file>" + ExtractFileName(filePath) + "</file>" };

            string postMethod = HttpUtility.CreateMethodPostDataString(methods, data);

            // Because validate is true, a name outside defaultFiles_ is rejected before any
            // request is sent, even though the boundary was already updated.
            return PostUploadFile(filePath, uri, postMethod, true);
        }

        /// <summary>
        /// Writes control data file to user directory
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the user data file</param>
        /// <param name="directory">Directory where the user file will be written</param>
        public string SendFileToUserDirectory(string ipAddress, string filePath, string directory)
        {
            HttpUtility.UpdateBoundary();
            string uri = string.Format(SET_URI_USER_DIRECTORY_FORMAT_BASE_, ipAddress, directory);
            string postMethod = HttpUtility.CreateNonMethodPostDataString();
            // No name check is made here, so any file name may be sent to a user directory.
            return PostUploadFile(filePath, uri, postMethod, false);
        }

        /// <summary>
        /// Reads a configuration file as a string with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <param name="contents">Read contents</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        public int ReadConfigurationFile(string ipAddress, string fileName, string directory, out string contents, out string error)
        {
            // Both outputs are set first because out parameters must be assigned on every path. On
            // success contents holds the XML and error is empty; on failure contents stays null.
            contents = null;
            error = null;
            int res = 0;
            // Only WebException becomes a code; any other exception, such as an XML parse error,
            // reaches the caller.
            try
            {
                contents = ReadConfigurationFile(ipAddress, fileName, directory);
                error = "";
            }
            catch(WebException we)
            {
                res = GetWebExceptionErrorCode(we);
                error = we.Message;
            }

            return res;
        }

        /// <summary>
        /// Reads a user file as a string with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <param name="contents">Read contents</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        public int ReadFileFromUserDirectory(string ipAddress, string fileName, string directory, out string contents, out string error)
        {
            // Same contract as the configuration read: 0 with an empty error on success, otherwise
            // a code with the exception message.
            contents = null;
            error = null;
            int res = 0;
            try
            {
                contents = ReadFileFromUserDirectory(ipAddress, fileName, directory);
                error = "";
            }
            catch (WebException we)
            {
                res = GetWebExceptionErrorCode(we);
                error = we.Message;
            }

            return res;
        }

        /// <summary>
        /// Writes a configuration file to the controller with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the configuration file will be written</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Server result</returns>
        public int SendConfigurationFile(string ipAddress, string filePath, string directory, out string error)
        {
            error = null;
            int res = 0;
            try
            {
                // On success error receives the string result. That result is empty after an
                // upload, or is the invalid-name message when the check fails, and in both cases
                // the method still returns 0.
                error = SendConfigurationFile(ipAddress, filePath, directory);
            }
            catch (WebException we)
            {
                // Exceptions other than WebException, such as the local file failing to open, are
                // not caught.
                res = GetWebExceptionErrorCode(we);
                error = we.Message;
            }

            return res;
        }

        /// <summary>
        /// Writes a user file to user directory with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the user file will be written</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        public int SendFileToUserDirectory(string ipAddress, string filePath, string directory, out string error)
        {
            error = null;
            int res = 0;
            try
            {
                // Unlike the configuration send, no name check can produce a message here, so a
                // returned 0 leaves error empty.
                error = SendFileToUserDirectory(ipAddress, filePath, directory);
            }
            catch (WebException we)
            {
                res = GetWebExceptionErrorCode(we);
                error = we.Message;
            }

            return res;
        }

        #endregion

        /// <summary>
        /// Constructor initializes server connection settings
        /// </summary>
        public UserFileUtility()
        {
            // These ServicePointManager settings are process-wide, so each new instance resets
            // them for every HTTP connection in the process.
            ServicePointManager.DefaultConnectionLimit = 10;
            // Idle connections are dropped after 5000 milliseconds.
            ServicePointManager.MaxServicePointIdleTime = 5000;
            // With Expect100Continue off, the request body is sent at once instead of waiting for
            // a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;

            InitializeDefaultFileList();
        }

        /// <summary>
        /// Adds the default configuration files to a list
        /// </summary>
        private void InitializeDefaultFileList()
        {
            // A new list is built on each call; defaultFiles_ is read only by IsValidFileName.
            defaultFiles_ = new List<string>();
            defaultFiles_.Add(AXIS_CONFIG_FILE_);
            defaultFiles_.Add(GROUP_CONFIG_FILE_);
            defaultFiles_.Add(HARDWARE_CONFIG_FILE_);
            defaultFiles_.Add(IO_CONFIG_FILE_);
            defaultFiles_.Add(MOTION_CONFIG_FILE_);
            defaultFiles_.Add(SCRIPT_CONFIG_FILE_);
            defaultFiles_.Add(SERVONET_CONFIG_FILE_);
            defaultFiles_.Add(USERDATA_CONFIG_FILE_);
            defaultFiles_.Add(WWW_CONFIG_FILE_);
            defaultFiles_.Add(TESTMOVE_CONFIG_FILE_);
            defaultFiles_.Add(TASKDATA_CONFIG_FILE_);
        }

        /// <summary>
        /// Reads configuration file
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <returns>Read contents</returns>
        private string GetFile(string ipAddress, string fileName, string directory)
        {
            string uri = string.Format(GET_URI_FORMAT_BASE_, ipAddress, directory, fileName);
            return HttpUtility.ReadXmlFile(uri);
        }

        /// <summary>
        /// Uploads a file with the given settings
        /// </summary>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="uri">Configuration file URI</param>
        /// <param name="postMethod">Method associated with the content</param>
        /// <param name="validate">Validate against default file list</param>
        /// <returns>Server response</returns>
        private string PostUploadFile(string filePath, string uri, string postMethod, bool validate)
        {
            string fileName = ExtractFileName(filePath);

            if (validate && !IsValidFileName(fileName))
            {
                // No request is made in this case; the message is returned as the result instead
                // of being thrown.
                return "Invalid file name!  File name must match one of those found in default configuration!";
            }

            HttpWebRequest request = HttpUtility.CreatePostRequest(uri);

            // This part header carries the full filePath as its filename and declares the body as
            // text/xml for every upload.
            string dataString = HttpUtility.CreateFilePostDataString(filePath, "text/xml");

            Byte[] dataBytes = UTF8Encoding.UTF8.GetBytes(dataString);
            Byte[] postBytes = UTF8Encoding.UTF8.GetBytes(postMethod);
            Byte[] boundaryBytes = UTF8Encoding.UTF8.GetBytes(HttpUtility.CreateBoundaryPostDataString());

            FileInfo info = new FileInfo(filePath);
            FileStream stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // ContentLength must equal exactly the bytes written below, which are these four
            // pieces in this order; changing any piece without updating this sum breaks the
            // request.
            request.ContentLength = dataBytes.Length + stream.Length + postBytes.Length + boundaryBytes.Length;

            // Write first (XML) data before the file body data
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(dataBytes, 0, dataBytes.Length);           // Content disposition
            // The buffer holds the whole file, so the loop normally copies it in one read and ends
            // when Read returns 0.
            Byte[] bytes = new Byte[stream.Length];
            int bytesRead = 0;                                             // File body
            while ((bytesRead = stream.Read(bytes, 0, bytes.Length)) != 0)
            {
                requestStream.Write(bytes, 0, bytesRead);
            }
            // The method part, or for user files the trailer that closes the body, follows the file
            // body, and a boundary line ends the request.
            requestStream.Write(postBytes, 0, postBytes.Length);           // Method
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);   // Ending boundary
            requestStream.Close();
            stream.Close();

            // GetResponse throws a WebException for a failed connection or an error status, which
            // the int overloads turn into a code.
            WebResponse response = request.GetResponse();
            // Acquire the response stream.
            StreamReader reader = new StreamReader(response.GetResponseStream());

            // The response body is read and discarded, so a completed upload always returns an
            // empty string.
            reader.ReadToEnd();

            return "";
        }

        /// <summary>
        /// Determines whether the given file name matches any within the default configurations
        /// </summary>
        /// <param name="fileName">Configuration file</param>
        /// <returns>Result</returns>
        private bool IsValidFileName(string fileName)
        {
            // The comparison uses ==, which is case-sensitive and ordinal, so "Axis.xml" does not
            // match "axis.xml".
            for (int i = 0; i < defaultFiles_.Count; ++i)
            {
                if (defaultFiles_[i] == fileName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Extracts just the file name from a file path
        /// </summary>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <returns>Stripped path</returns>
        private string ExtractFileName(string filePath)
        {
            // Backslashes and forward slashes both split the path. With neither, LastIndexOfAny
            // returns -1 and Substring(0) returns the whole string.
            int slashPos = filePath.LastIndexOfAny(new char[] { '\\', '/' });
            return filePath.Substring(slashPos + 1);
        }

        /// <summary>
        /// Retrieves the error code from a web exception
        /// </summary>
        /// <param name="we">WebException</param>
        /// <returns>Error code</returns>
        private int GetWebExceptionErrorCode(WebException we)
        {
            // -100 survives only when both parentheses exist but ')' comes before '('.
            int errorCode = -100;

            int leftIdx = we.Message.IndexOf('(');
            int rightIdx = we.Message.IndexOf(')');

            if (leftIdx > -1 && rightIdx > -1)
            {
                if (leftIdx < rightIdx)
                {
                    // Example: "The remote server returned an error: (404) Not Found." puts
                    // leftIdx at '(', takes the text between as "404", and parses it to 404.
                    string codeString = we.Message.Substring(leftIdx + 1, (rightIdx - leftIdx - 1));

                    if (!Int32.TryParse(codeString, out errorCode))
                    {
                        // When the bracketed text is not a number, as in "(abc)", the
                        // WebExceptionStatus value is used instead.
                        errorCode = (int)we.Status;
                    }
                }
            }
            else
            {
                // Without both parentheses, the WebExceptionStatus value is returned as the code.
                errorCode = (int)we.Status;
            }

            return errorCode;
        }
    }
}
