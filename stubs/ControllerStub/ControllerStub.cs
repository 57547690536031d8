/*
 * Stand-in for the motion controller's built-in web server, which this machine lacks. It serves a
 * folder as the controller's file system over HTTP on 127.0.0.1: GET answers a file's bytes, and
 * the two multipart uploads that UserFileUtility sends store the file part's bytes in that folder.
 * Start it as "ControllerStub.exe PORT ROOT"; the tests start the same class in-process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Ixbeza.IEC61131.RMI.HttpUtil.Stubs
{
    /// <summary>
    /// Minimal web server that stands in for the controller
    /// </summary>
    public class ControllerStub : IDisposable
    {
        private const string CONFIG_UPLOAD_PATH_ = "/upload/config/setup/config.xml";
        private const string USER_UPLOAD_PREFIX_ = "/upload/";
        private const string CONFIG_DIRECTORY_ = "configfiles";
        private const string BOUNDARY_KEY_ = "boundary=";

        private readonly HttpListener listener_ = new HttpListener();
        private readonly string root_;
        private Thread thread_;

        /// <summary>
        /// Creates the stand-in for a loopback port and a root folder
        /// </summary>
        /// <param name="port">Port on 127.0.0.1</param>
        /// <param name="root">Folder served as the controller's file system</param>
        public ControllerStub(int port, string root)
        {
            root_ = root;
            listener_.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// Starts it as a console program until Enter or Ctrl+C
        /// </summary>
        /// <param name="args">PORT ROOT</param>
        /// <returns>Exit code</returns>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !Int32.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: ControllerStub.exe PORT ROOT");
                return 1;
            }

            using (ControllerStub stub = new ControllerStub(port, args[1]))
            {
                stub.Start();
                Console.WriteLine("Controller stand-in on http://127.0.0.1:{0}/ serving {1}; Enter or Ctrl+C stops it.", port, args[1]);
                // Without a console (standard input at its end) it runs until it is killed.
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            return 0;
        }

        /// <summary>
        /// Starts listening and answering requests on a background thread
        /// </summary>
        public void Start()
        {
            listener_.Start();
            thread_ = new Thread(Serve) { IsBackground = true };
            thread_.Start();
        }

        /// <summary>
        /// Stops listening
        /// </summary>
        public void Dispose()
        {
            listener_.Close();
        }

        /// <summary>
        /// Answers requests one at a time until the listener is closed
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener_.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] contents = null;
                try
                {
                    context.Response.StatusCode = Handle(context.Request, out contents);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                if (contents != null)
                {
                    context.Response.ContentLength64 = contents.Length;
                    context.Response.OutputStream.Write(contents, 0, contents.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Serves one request
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="contents">Bytes a read answers, or null</param>
        /// <returns>Status code</returns>
        private int Handle(HttpListenerRequest request, out byte[] contents)
        {
            contents = null;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);

            if (request.HttpMethod == "GET")
            {
                string localFile = Path.Combine(root_, path.TrimStart('/'));
                if (!File.Exists(localFile))
                {
                    return 404;
                }
                contents = File.ReadAllBytes(localFile);
                return 200;
            }

            if (request.HttpMethod != "POST" || !path.StartsWith(USER_UPLOAD_PREFIX_))
            {
                return 404;
            }

            byte[] body;
            using (MemoryStream buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            string contentType = request.ContentType;
            string boundary = contentType.Substring(contentType.IndexOf(BOUNDARY_KEY_) + BOUNDARY_KEY_.Length);
            Part file = null;
            Part method = null;
            foreach (Part part in ReadParts(body, "--" + boundary))
            {
                if (part.Name == "file")
                {
                    file = part;
                }
                else if (part.Name == "method_invocation")
                {
                    method = part;
                }
            }

            if (file == null)
            {
                return 400;
            }

            string target;
            if (path == CONFIG_UPLOAD_PATH_)
            {
                if (method == null)
                {
                    return 400;
                }
                XmlDocument call = new XmlDocument();
                call.LoadXml(Encoding.UTF8.GetString(method.Content).Trim());
                XmlElement webPost = call.DocumentElement;
                if (webPost.GetAttribute("function") != "addConfigFile")
                {
                    return 400;
                }
                target = Path.Combine(root_, CONFIG_DIRECTORY_, webPost["dir"].InnerText, webPost["file"].InnerText);
            }
            else
            {
                string name = file.FileName.Substring(file.FileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                target = Path.Combine(root_, path.Substring(USER_UPLOAD_PREFIX_.Length), name);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, file.Content);
            return 200;
        }

        /// <summary>
        /// Splits a multipart body at each delimiter; a part's content runs straight up to the
        /// next delimiter and is kept byte for byte
        /// </summary>
        /// <param name="body">Request body</param>
        /// <param name="delimiter">"--" plus the boundary</param>
        /// <returns>Parts that a later delimiter closes</returns>
        private static List<Part> ReadParts(byte[] body, string delimiter)
        {
            List<Part> parts = new List<Part>();
            byte[] mark = Encoding.ASCII.GetBytes(delimiter);
            byte[] headersEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, mark, 0);

            while (start >= 0)
            {
                int headersStart = start + mark.Length;
                int next = IndexOf(body, mark, headersStart);
                int contentStart = IndexOf(body, headersEnd, headersStart) + headersEnd.Length;
                if (next < 0 || contentStart < headersEnd.Length || contentStart > next)
                {
                    break;
                }

                string headers = Encoding.UTF8.GetString(body, headersStart, contentStart - headersStart);
                byte[] content = new byte[next - contentStart];
                Array.Copy(body, contentStart, content, 0, content.Length);
                parts.Add(new Part(HeaderValue(headers, " name=\""), HeaderValue(headers, " filename=\""), content));
                start = next;
            }

            return parts;
        }

        /// <summary>
        /// Reads a quoted value of the part headers
        /// </summary>
        /// <param name="headers">Part headers</param>
        /// <param name="key">Text up to the opening quote</param>
        /// <returns>Value, or null when absent</returns>
        private static string HeaderValue(string headers, string key)
        {
            int start = headers.IndexOf(key);
            if (start < 0)
            {
                return null;
            }
            start += key.Length;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }

        /// <summary>
        /// Finds a byte sequence
        /// </summary>
        /// <param name="data">Data searched</param>
        /// <param name="pattern">Sequence sought</param>
        /// <param name="from">First index searched</param>
        /// <returns>Index, or -1</returns>
        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; ++i)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    ++j;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// One part of a multipart body
        /// </summary>
        private class Part
        {
            public Part(string name, string fileName, byte[] content)
            {
                Name = name;
                FileName = fileName;
                Content = content;
            }

            public string Name { get; private set; }
            public string FileName { get; private set; }
            public byte[] Content { get; private set; }
        }
    }
}
