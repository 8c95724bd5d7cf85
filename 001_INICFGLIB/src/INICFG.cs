/*
 * Declares two position enums, each with an Unknown value beside its two placements.
 */
namespace INICFG_LIB
   {public enum FilePos {Top, Bottom, Unknown,}

    public enum GroupPos {Before, After, Unknown,}
   }//INICFG_LIB
