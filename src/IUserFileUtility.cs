using System.Runtime.InteropServices;

namespace Ixbeza.IEC61131.RMI.HttpUtil
{
    /// <summary>
    /// Interface definition for configuration file read and write functions
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUserFileUtility
    {
        #region Configuration files

        /// <summary>
        /// Reads a configuration file as a string
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <returns>Read contents</returns>
        string ReadConfigurationFile(string ipAddress, string fileName, string directory);

        /// <summary>
        /// Writes a configuration file to the controller
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the configuration file will be written</param>
        /// <returns>Server result</returns>
        string SendConfigurationFile(string ipAddress, string filePath, string directory);

        /// <summary>
        /// Reads a configuration file as a string with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <param name="contents">Read contents</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        int ReadConfigurationFile(string ipAddress, string fileName, string directory, out string contents, out string error);

        /// <summary>
        /// Writes a configuration file to the controller with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the configuration file will be written</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Server result</returns>
        int SendConfigurationFile(string ipAddress, string filePath, string directory, out string error);

        #endregion

        #region Generic User Files

        /// <summary>
        /// Reads a user file as a string
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <returns>Read contents</returns>
        string ReadFileFromUserDirectory(string ipAddress, string fileName, string directory);

        /// <summary>
        /// Writes control data file to user directory
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the user data file</param>
        /// <param name="directory">Directory where the user file will be written</param>
        string SendFileToUserDirectory(string ipAddress, string filePath, string directory);

        /// <summary>
        /// Reads a user file as a string with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="fileName">Configuration file</param>
        /// <param name="directory">Directory where the configuration file is located</param>
        /// <param name="contents">Read contents</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        int ReadFileFromUserDirectory(string ipAddress, string fileName, string directory, out string contents, out string error);

        /// <summary>
        /// Writes a user file to user directory with error code
        /// </summary>
        /// <param name="ipAddress">IP Address of the controller</param>
        /// <param name="filePath">Full path to the configuration file</param>
        /// <param name="directory">Directory where the user file will be written</param>
        /// <param name="error">Web call error returned</param>
        /// <returns>Error code</returns>
        int SendFileToUserDirectory(string ipAddress, string filePath, string directory, out string error);

        #endregion
    }
}
