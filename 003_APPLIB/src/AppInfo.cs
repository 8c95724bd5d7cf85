using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace APP_LIB
{
    public enum AppErrorCode {Success, Failure,}

    /// <summary>
    /// Facts about the running program: where its config lives and what it is.
    /// </summary>
    public static class AppInfo
    {
        #region CONFIG_DIRECTORY
        //*******************************************************************
        // Config Directory
        //*******************************************************************
        /// <summary>
        /// The folder that the program's files are in.
        /// </summary>
        public static String GetConfigDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
        #endregion // CONFIG_DIRECTORY

        #region APPLICATION_INFO
        //*******************************************************************
        // Application Info
        //*******************************************************************
        /// <summary>
        /// The running program's name, version and build date/time, as in
        /// "PROP 1.0.0.0 2026-12-14 05:28:18".
        /// </summary>
        public static String GetApplicationConfigInfo()
        {
            String   theExecutable    = Application.ExecutablePath;
            String   theName          = Path.GetFileNameWithoutExtension(theExecutable);
            String   theVersion       = AssemblyName.GetAssemblyName(theExecutable).Version.ToString();
            DateTime theBuildDateTime = File.GetLastWriteTime(theExecutable);

            return theName + " " + theVersion + " " + theBuildDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion // APPLICATION_INFO
    }
}
