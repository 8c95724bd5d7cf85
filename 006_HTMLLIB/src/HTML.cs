using System;
using System.Net;

using APP_LIB;

namespace HTML_LIB
{
    /// <summary>
    /// Web page retrieval.
    /// </summary>
    public static class HTML
    {
        #region HTTP
        //*******************************************************************
        // HTTP
        //*******************************************************************
        /// <summary>
        /// GETs theURL into theContent. A fetch that fails leaves theContent empty and returns
        /// Failure.
        /// </summary>
        public static AppErrorCode Get_HTTP(String theURL, ref String theContent)
        {
            theContent = "";
            try
            {
                using (WebClient theWebClient = new WebClient())
                {
                    theContent = theWebClient.DownloadString(theURL);
                }
                return AppErrorCode.Success;
            }
            catch (Exception)
            {
                return AppErrorCode.Failure;
            }
        }
        #endregion // HTTP
    }
}
