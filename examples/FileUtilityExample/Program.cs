/*
 * Example: runs one of the library's four file jobs against a controller at host:port and prints
 * the returned code, the error text and, for reads, the contents.
 */
using System;

namespace Ixbeza.IEC61131.RMI.HttpUtil.Examples
{
    /// <summary>
    /// Console entry point of the example
    /// </summary>
    public static class Program
    {
        private const string USAGE_ =
            "usage: FileUtilityExample.exe ADDRESS read-config|send-config|read-user|send-user NAME DIR";

        /// <summary>
        /// Runs the command given on the command line
        /// </summary>
        /// <param name="args">ADDRESS COMMAND NAME DIR</param>
        /// <returns>0 when the returned code is 0, else 1</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine(USAGE_);
                return 1;
            }

            IUserFileUtility utility = new UserFileUtility();
            string address = args[0];
            string name = args[2];
            string directory = args[3];
            string contents = null;
            string error;
            int code;

            switch (args[1])
            {
                case "read-config":
                    code = utility.ReadConfigurationFile(address, name, directory, out contents, out error);
                    break;
                case "send-config":
                    code = utility.SendConfigurationFile(address, name, directory, out error);
                    break;
                case "read-user":
                    code = utility.ReadFileFromUserDirectory(address, name, directory, out contents, out error);
                    break;
                case "send-user":
                    code = utility.SendFileToUserDirectory(address, name, directory, out error);
                    break;
                default:
                    Console.Error.WriteLine(USAGE_);
                    return 1;
            }

            Console.WriteLine("code: " + code);
            Console.WriteLine("error: " + error);
            if (contents != null)
            {
                Console.WriteLine(contents);
            }

            return code == 0 ? 0 : 1;
        }
    }
}
