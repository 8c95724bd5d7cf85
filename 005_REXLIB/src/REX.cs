using System;
using System.Text;
using System.Text.RegularExpressions;

namespace REX_LIB
{
    /// <summary>
    /// String editing by index, and helpers for regex searches.
    /// </summary>
    public static class REX
    {
        #region STRING_EDITING
        //*******************************************************************
        // String Editing
        //*******************************************************************
        public static String StringInsert(String theString, String theInsert, int theIndex)
        {
            return theString.Insert(theIndex, theInsert);
        }

        public static String StringRemove(String theString, int theIndex, int theLength)
        {
            return theString.Remove(theIndex, theLength);
        }

        public static String StringReplace(String theString, String theReplacement, int theIndex, int theLength)
        {
            return StringInsert(StringRemove(theString, theIndex, theLength), theReplacement, theIndex);
        }
        #endregion // STRING_EDITING

        #region REGEX_HELPERS
        //*******************************************************************
        // Regex Helpers
        //*******************************************************************
        /// <summary>
        /// Puts a backslash before each character of theString that stands in theCharacters, so
        /// that a name can sit in a regex.
        /// </summary>
        public static String InsertEscapeSequence(String theString, String theCharacters)
        {
            StringBuilder theEscapedString = new StringBuilder();
            foreach (char theCharacter in theString)
            {
                if (theCharacters.IndexOf(theCharacter) >= 0) theEscapedString.Append('\\');
                theEscapedString.Append(theCharacter);
            }
            return theEscapedString.ToString();
        }

        /// <summary>
        /// The values of the match's groups; [0] is the whole match.
        /// </summary>
        public static String[] GetGroups(ref Match theMatch)
        {
            String[] theGroups = new String[theMatch.Groups.Count];
            for (int theGroup = 0; theGroup < theGroups.Length; theGroup++) theGroups[theGroup] = theMatch.Groups[theGroup].Value;
            return theGroups;
        }
        #endregion // REGEX_HELPERS
    }
}
