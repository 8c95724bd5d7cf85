/*
 * Opens a configured set of web pages in a browser at startup and then closes itself. On load, the
 * form reads three INI sections into lists of browser programs, plain page URLs and ionogram URLs.
 * Each URL goes to the first browser entry that starts without throwing. Ionogram URLs first get
 * today's UTC date added as query parameters. The returned HTML is then scanned for the newest
 * image link, which is opened too. Config_Load must fill the lists before Startup_WEB_Pages runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Text.RegularExpressions;

using APP_LIB;
using INICFG_LIB;
using HTML_LIB;

namespace PROP
{
    public class Propagation : System.Windows.Forms.Form
    {
        #region CLASS_DATA_MEMBERS
     

        // Configuration File Stuff
        private const String c_Browsers = "Browsers";
        private const String c_WebPages = "WebPages";
        private const String c_Ionograms = "Ionograms";

        private IniConfigFile myIniConfigFile = new IniConfigFile("", true);
        /// <summary>
        /// Each list holds the parameter values of its matching section; Display_Web_Page tries the
        /// entries of m_Browsers in list order.
        /// </summary>
        private ArrayList m_Browsers = new ArrayList();
        private ArrayList m_WebPages = new ArrayList();
        private ArrayList m_Ionograms = new ArrayList();
        private System.ComponentModel.IContainer components = null;
        #endregion // CLASS_DATA_MEMBERS

        #region CONSTRUCTION_AND_DISPOSAL
        //*******************************************************************
        // Construction and Disposal
        //*******************************************************************
        public Propagation()
        {
            // Required for Windows Form Designer support
            InitializeComponent();

        }
        #endregion // CONSTRUCTION_AND_DISPOSAL

        #region INITIALIZATION
        //*******************************************************************
        // Initialization
        //*******************************************************************

        private void Propagation_Load(object sender, EventArgs e)
        {
            // The lists must be filled before any page is opened; Close then ends the form, since
            // Process.Start does not wait for the browsers.
            Config_Load();

            Startup_WEB_Pages();
            Close();
        }
        private Boolean Config_Load()
        {
            Boolean bRes = true;
            // The non-short-circuit &= runs all three loaders even after one returns false, and
            // the result is true only if every loader returned true.
            bRes &= Config_Load_Browsers();
            bRes &= Config_Load_WebPages();
            bRes &= Config_Load_Ionograms();
            return bRes;
        }
        private Boolean Config_Load_Browsers()
        {
            Boolean bRes = true;
            // The pattern describes a run of characters with no semicolon or whitespace.
            ArrayList theKeys = myIniConfigFile.GetKeys(c_Browsers, "[^;\\s]+");
            foreach (String theKey in theKeys)
            {
                m_Browsers.Add(myIniConfigFile.GetParameter(c_Browsers, theKey));
            }

            return bRes;
        }
        private Boolean Config_Load_WebPages()
        {
            Boolean bRes = true;
            ArrayList theKeys = myIniConfigFile.GetKeys(c_WebPages, "[^;\\s]+");
            foreach (String theKey in theKeys)
            {
                m_WebPages.Add(myIniConfigFile.GetParameter(c_WebPages, theKey));
            }

            return bRes;
        }
        private Boolean Config_Load_Ionograms()
        {
            Boolean bRes = true;
            ArrayList theKeys = myIniConfigFile.GetKeys(c_Ionograms, "[^;\\s]+");
            foreach (String theKey in theKeys)
            {
                m_Ionograms.Add(myIniConfigFile.GetParameter(c_Ionograms, theKey));
            }
            return bRes;
        }
        public void Startup_WEB_Pages()
        {
            // Display simple web pages
            foreach (String theURL in m_WebPages)
            {
                Display_Web_Page(theURL);
            }
            // Display Ionograms
            foreach (String theURL in m_Ionograms)
            {
                // The date is taken in UTC without zero padding, so month 3 and day 5 give
                // "&month=3&day=5". The parameters are joined with & rather than ?, so they extend
                // a query string already in the configured URL.
                DateTime theDate = DateTime.UtcNow;
                String year = theDate.Year.ToString();
                String month = theDate.Month.ToString();
                String day = theDate.Day.ToString();

                String theFullURL = theURL + "&year=" + year + "&month=" + month + "&day=" + day;
                Display_Web_Page(theFullURL);
                // After the page is shown, the same dated URL is fetched again to find the latest
                // ionogram image on it.
                Display_Latest_Ionogram(theFullURL);
            }
        }
        private Boolean Display_Latest_Ionogram(String theURL)
        {
            Boolean bRes = true;
            String theHTTPContent = "";
            AppErrorCode theRetCode = HTML.Get_HTTP(theURL, ref theHTTPContent);

            String theSearchStr = "td style";
            // RightToLeft makes Match return the last "td style" in the page rather than the
            // first.
            Regex theRegex = new Regex(theSearchStr, RegexOptions.RightToLeft);
            Match match = theRegex.Match(theHTTPContent);
            int theMatchPos = match.Index;
            // A failed match has Index 0, so this test also skips a match at the very start of the
            // content.
            if (theMatchPos > 0)
            {
                String theSubURL = "https:";
                Regex theRegex2 = new Regex(theSubURL);
                // Searching forward from the last cell finds the first "https:" after it.
                Match match2 = theRegex2.Match(theHTTPContent, theMatchPos);
                int theMatchPos2 = match2.Index;
                String theResultStr = theHTTPContent.Substring(theMatchPos2);
                if (theMatchPos2 > 0)
                {
                    // The link is taken to end at the next double quote, as in a quoted HTML
                    // attribute value.
                    int theJPEGPos = theResultStr.IndexOf("\"");
                    if (theJPEGPos >= 0)
                    {
                        String theLatestIonogram = theResultStr.Substring(0, theJPEGPos);
                        // Spaces are escaped as %20 so the browser receives the URL as a single
                        // argument.
                        theLatestIonogram = Regex.Replace(theLatestIonogram, " ", "%20"); 
                        Display_Web_Page(theLatestIonogram);
                    }
                }

            }

            return bRes;
        }
        private Boolean Display_Web_Page(String theURL)
        {
            Boolean bRes = true;
            // Browsers are tried in configuration order, and the loop stops at the first
            // Process.Start call that does not throw.
            foreach (String theBrowser in m_Browsers)
            {
                Boolean bTmp = true;
                try
                {
                    Process.Start(theBrowser, theURL);

                }
                catch
                {
                    bTmp = false;
                }
                if (bTmp)
                {
                    bRes = bTmp;
                    break;
                }
            }

            return bRes;
        }
        #endregion // INITIALIZATION

        #region DISPOSAL_AND_DESIGNER
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer components are released only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Propagation));
            this.SuspendLayout();
            // 
            // Propagation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(228, 60);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Propagation";
            this.Text = "PROP";
            this.Load += new System.EventHandler(this.Propagation_Load);
            this.ResumeLayout(false);

        }
        #endregion // Windows Form Designer generated code
        #endregion // DISPOSAL_AND_DESIGNER
    }
}
