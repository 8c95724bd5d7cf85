/*
 * Starts the program on a single-threaded apartment thread, running a message loop on a new
 * Propagation form until that form closes.
 */
using System;
using System.Windows.Forms;

namespace PROP
{
    static class Program
    {
        #region ENTRY_POINT
        //*******************************************************************
        // Entry Point
        //*******************************************************************
        [STAThread]
        static void Main()
        {
            Application.Run(new Propagation());
        }
        #endregion // ENTRY_POINT
    }
}
