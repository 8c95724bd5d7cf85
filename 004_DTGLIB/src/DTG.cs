using System;

namespace DTG_LIB
{
    /// <summary>
    /// Date-time groups.
    /// </summary>
    public static class DTG
    {
        #region FILENAME_SUFFIX
        //*******************************************************************
        // Filename Suffix
        //*******************************************************************
        /// <summary>
        /// Now as a date-time group that is safe in a file name: the date, theSeparator, the time,
        /// then theTrailer. ("T", "") gives "20261214T052818".
        /// </summary>
        public static String Create_Filename_DTG_Suffix(String theSeparator, String theTrailer)
        {
            DateTime theNow = DateTime.Now;
            return theNow.ToString("yyyyMMdd") + theSeparator + theNow.ToString("HHmmss") + theTrailer;
        }
        #endregion // FILENAME_SUFFIX
    }
}
