/*
 * Keeps an INI-style file as one in-memory string and edits it by regex searches and string
 * splicing. LoadBuffer puts a CRLF at both ends, so headers and "key=value" lines are all found by
 * patterns starting with "\r\n". The Find methods turn hits into offsets where the editing methods
 * insert, replace or remove text. Lookups such as GetParameter first call Buffer_Refresh to reload
 * a file changed on disk, and edits such as SetParameter end with Buffer_Dirty, which writes at
 * once or via a 100 ms timer. At run time the constructor loads the file and maintains a
 * ConfigControl section, and Find leaves its last match in a field that GetKeys reads.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using APP_LIB;
using DTG_LIB;
using REX_LIB;

namespace INICFG_LIB
{
  /// <summary>
  /// Each instance owns its own buffer and path. Only m_BufferLock is static, so it is shared by
  /// all instances, including the ones that Backup, Export_Sections and Import_Sections create.
  /// </summary>
  public class IniConfigFile
  {
    
    public delegate void CallbackRoutine();
    [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")] private static extern bool WritePrivateProfileString(string theSectionName, string theKey, string theValue, string theConfigFilename);
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")] private static extern int GetPrivateProfileString(string theSectionName, string theKey, string theDefaultValue, StringBuilder theValue, int theValueSize, string theConfigFilename);
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileSectionNames")] private static extern int GetPrivateProfileSectionNames(byte[] theValue, int theValueSize, string theConfigFilename);
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileSection")] private static extern int GetPrivateProfileSection(string theSectionName, byte[] theValues, int theValueSize, string theConfigFilename);
    [DllImport("kernel32", EntryPoint = "WritePrivateProfileSection")] private static extern bool WritePrivateProfileSection(string theSectionName, string theValues, string theConfigFilename);
    private const string   C_Section_Options       = "Options"            ;
    private const string   C_Editor                = "Editor"             ;
    private const string   C_Pattern_Junk          = @"\s+.*?"            ;
    private const string   C_Pattern_Token_AnyCharacter = @".+"              ;
    private const string   C_Pattern_Non_WhitespaceToken = @"\S+"             ;
    private const string   C_Pattern_Non_CommentToken = @"[^;\s]+"           ;
    private const string   C_Pattern_Non_CRLF      = @"[^\r\n]*"          ;
    /// <summary>
    /// Formats a header pattern in which group 1 is the bracketed header and group 2 the name, so
    /// "[Options]" gives group 2 "Options".
    /// </summary>
    private const string   C_Generator_Section     = "(" + @"\[({0})\]"+ ")"      ;
    /// <summary>
    /// Matches a whole parameter line for GetParameter. Group 2 is the key, and group 3 runs to the
    /// line end with any inline comment included, which is why the caller splits off the ';' part.
    /// A CRLF must follow the line, and the buffer's closing CRLF provides one for the last line.
    /// </summary>
    private const string   C_Generator_Parameter   = "\r\n(({0})=({1}))\\s*;?.*\r\n";
    /// <summary>
    /// The same parameter match without the line end. FindParameter uses it, and GetKeys reads
    /// group 2 from the stored match.
    /// </summary>
    private const string   C_Generator_Parameter_Find = "\r\n(({0})=({1}))"      ;
    /// <summary>
    /// Used by PurgeComments. Because \s+ also matches line breaks, a whole comment line is taken
    /// together with the CRLF before it.
    /// </summary>
    private const string   C_Pattern_Comment_EndOfLine = @"(\s+(;.*?))\r\n";
    private const string   C_Pattern_NonComment       = @"\r\n([^;])";
    private const string   C_Pattern_CRLF_Comment  = @"\r\n;"             ;
    private const string   C_Pattern_CRLF          = @"\r\n"              ;
    private const string   C_Pattern_EmptyLineOrSectionHeader = @"\r\n(\s*?|\[.*?)\r\n";
    private const string   C_Pattern_AnyLazy_NoSemiColon = @"[^;\r\n]*?"  ;
    private const string   C_Pattern_Comment_FullLine  = @"(\r\n|^)(;.*?(\r\n|$))*";
    public  const string   C_ConfigControl         = "ConfigControl"      ;
    public  const string   C_Application           = "Application"        ;
    public  const string   C_Created               = "Created"            ;
    public  const string   C_Updated               = "Updated"            ;
    public  const string   C_Accessed              = "Accessed"           ;
    private const string   c_Editor_Notepad        = @"notepad.exe"       ;
    private const string   c_Editor_Wordpad        = @"wordpad.exe"       ;
    private const string   c_Editor_Sublime        = @"C:\Apps\Sublime\sublime_text.exe";
    private const string   c_Editor_NotePadPlus    = @"C:\Apps\NotePad++\notepad++.exe";
    private const string   c_Editor_TextPad        = @"C:\Apps\TextPad\TXTPAD32.EXE";
    private const string   c_Editor_PFE            = @"C:\Apps\PFE32\PFE32.EXE";
    private const string   c_Editor_Default        = @"notepad.exe"       ;

    public  const string   C_DefaultFilename       = @"Config.ini"        ;
    public  const string   C_DefaultEditor         = @"notepad.exe"       ;
    /// <summary>
    /// Used only when AlwaysSaveBuffer is false. Buffer_Dirty enables it, and the tick disables it
    /// again and saves if the buffer is still dirty, so edits made within 100 ms share one write.
    /// As a Windows Forms timer, its tick runs through the message loop of the thread that created
    /// it.
    /// </summary>
    public  System.Windows.Forms.Timer m_BufferSaveTimer;
    private const int      c_ArraySize             = 1000                 ;
    /// <summary>
    /// Static, so a save in progress on one instance makes a save on another instance skip its
    /// write. Buffer_Reset sets it back to zero.
    /// </summary>
    static int    m_BufferLock                                       = 0  ;

    /// <summary>
    /// Cursor state for GetFirstParameter and GetNextParameter: the section names, the key names of
    /// the current section, and the positions in both lists.
    /// </summary>
    private ArrayList m_SectionList = null;
    private int       m_SectionIndex    = -1;
    private ArrayList m_KeyList     = null;
    private int       m_KeyIndex        = -1;

    /// <summary>
    /// Last result of Find. GetKeys reads its groups right after FindParameter, so no other Find
    /// call may come in between.
    /// </summary>
    private Match     m_Match               = null;
    private int       m_MatchIndex          = -1 ;
    /// <summary>
    /// Write time of the file when it was last read or written here. Buffer_Refresh reloads only
    /// when the file on disk is newer than this.
    /// </summary>
    private DateTime  m_ConfigFile_LastWriteTime = DateTime.MinValue;

    /// <summary>
    /// Starts as a no-op static method, so it can be invoked without a null check.
    /// </summary>
    public CallbackRoutine m_CallbackRoutine = m_DelegatePlaceholder;

    /// <summary>
    /// Chooses between the retrying load and save methods and the plain ones, which let IO
    /// exceptions reach the caller.
    /// </summary>
    private   bool    m_TryCatch            = true;
    private   int     m_Try_Catch_Retry_Limit = 10;
    private   int     m_Try_Catch_Load_Events = 00;
    private   int     m_Try_Catch_Save_Events = 00;
    private   int     m_Try_Catch_Sleep_Time = 400 ;
    private   int     m_Try_Catch_Retry_Count = 00  ;

    /// <summary>
    /// True makes every Buffer_Dirty write the file at once; false defers the write to
    /// m_BufferSaveTimer.
    /// </summary>
    private   bool    m_AlwaysSaveBuffer   = true  ;
    private   string  m_ConfigFileBuffer   = null  ;
    private   bool    m_ReadOnly           = false ;
    private   bool    m_BufferIsDirty      = false ;
    private   string  m_ConfigFullpath     = ""    ;
    /// <summary>
    /// When false, Initialize leaves an existing ConfigControl section unchanged and does not add a
    /// missing one to an existing file.
    /// </summary>
    private   bool    m_ConfigControlSectionUpdated = true;

    static private void m_DelegatePlaceholder() { }
    
    public bool TryCatch           
    {
      get { return m_TryCatch; }
      set { m_TryCatch           = value; }
    }
    
    public int Try_Catch_Limit     
    {
      get { return m_Try_Catch_Retry_Limit; }
      set { m_Try_Catch_Retry_Limit = value; }
    }
    
    public int Try_Catch_Load_Events
    {
      get { return m_Try_Catch_Load_Events; }
      set { m_Try_Catch_Load_Events = value; }
    }
    
    public int Try_Catch_Save_Events
    {
      get { return m_Try_Catch_Save_Events; }
      set { m_Try_Catch_Save_Events = value; }
    }
    
    public int Try_Catch_Sleep_Time 
    {
      get { return m_Try_Catch_Sleep_Time; }
      set { m_Try_Catch_Sleep_Time = value; }
    }
    
    public int Try_Catch_Retry_Count 
    {
      get { return m_Try_Catch_Retry_Count; }
      set { m_Try_Catch_Retry_Count = value; }
    }
    
    public bool AlwaysSaveBuffer   
    {
      get { return m_AlwaysSaveBuffer; }
      set { m_AlwaysSaveBuffer   = value; }
    }
    
    public string Buffer           
    {
      get { return m_ConfigFileBuffer; }
      set { m_ConfigFileBuffer   = value; }
    }
    
    public bool ReadOnly           
    {
      get { return m_ReadOnly; }
      set { m_ReadOnly           = value; }
    }
    
    public bool BufferIsDirty      
    {
      get { return m_BufferIsDirty; }
      set { m_BufferIsDirty      = value; }
    }

    public string Fullpath                  
    {
      get { return m_ConfigFullpath; }
      set { m_ConfigFullpath        = value; }
    }
    
    /// <summary>
    /// Replaces only the directory part of Fullpath and keeps the file name, so "a\x.ini" set to
    /// "b" becomes "b\x.ini".
    /// </summary>
    public string Directory                 
    {
      get { return Path.GetDirectoryName(m_ConfigFullpath); }
      set { m_ConfigFullpath = Path.Combine(value, Path.GetFileName(m_ConfigFullpath)); }
    }
    
    /// <summary>
    /// Keeps the directory part and joins the new name with a backslash instead of Path.Combine.
    /// </summary>
    public string Filename                  
    {
      get { return Path.GetFileName     (m_ConfigFullpath); }
      set { m_ConfigFullpath = Path.GetDirectoryName(m_ConfigFullpath) + "\\" + value; }
    }

    // Constructors -------------------------------------------------------------------
    public IniConfigFile(string theFullpath = "", bool isConfigControlSectionUpdated = true)
    {
      // An empty path selects a file named after the executable, with an .ini extension, in the
      // directory that AppInfo.GetConfigDirectory returns.
      if (theFullpath != String.Empty) 
      {
        m_ConfigFullpath = theFullpath;
      }
      else
      {
        string theApplicationAbsoluteFilename = Application.ExecutablePath ;
        string theApplicationFilenameRoot     = Path.GetFileNameWithoutExtension(theApplicationAbsoluteFilename);
        string theConfigDirectoryAbsoluteName = AppInfo.GetConfigDirectory();
        
        m_ConfigFullpath = Path.Combine(theConfigDirectoryAbsoluteName, theApplicationFilenameRoot + ".ini");
      }

      m_ConfigControlSectionUpdated = isConfigControlSectionUpdated;
      // Every instance has a save timer, but it stays off until Buffer_Dirty or a save enables it
      // while AlwaysSaveBuffer is false.
      m_BufferSaveTimer          = new System.Windows.Forms.Timer(  );
      m_BufferSaveTimer.Tick    += new EventHandler(this.M_BufferSaveTimer_Tick );
      m_BufferSaveTimer.Interval = 100;
      m_BufferSaveTimer.Enabled  = false;

      // Initialize touches the file, so it runs only at run time and not when a designer creates
      // the object. At design time the buffer stays null until a load.
      if( LicenseManager.UsageMode == LicenseUsageMode.Runtime)
      {
        Initialize();
      }
    }

    //--------
    private void M_BufferSaveTimer_Tick(Object sender, System.EventArgs e)
    {
      Buffer_Timer_Event();
    }
    
    /// <summary>
    /// Runs on the timer tick. Disabling the timer first stops it from firing again, and a clean
    /// buffer is not written.
    /// </summary>
    private void Buffer_Timer_Event()
    {
      m_BufferSaveTimer.Enabled = false;
      if( m_BufferIsDirty ) Buffer_Save();
    }

    /// <summary>
    /// Called after each successful load or save. It clears the dirty flag and forces the static
    /// lock count to zero, whatever its value.
    /// </summary>
    private void Buffer_Reset()
    {
      m_BufferLock = 0;
      m_BufferIsDirty = false;
    }

    private void Buffer_Load()
    {
      LoadBuffer();
      Buffer_Reset();
    }

    private void Buffer_Save()
    {
      SaveBuffer();
      Buffer_Reset();
    }

    private void Buffer_Lock()
    {
      m_BufferLock++;
    }

    /// <summary>
    /// Never lets the count go below zero.
    /// </summary>
    private void Buffer_Unlock()
    {
      if( m_BufferLock > 0 ) m_BufferLock--;
      else                   m_BufferLock = 0;
    }

    /// <summary>
    /// Single commit point for edits: it either saves now or starts the timer. Being public, it
    /// also lets code that sets Buffer directly, as Backup does, get that text written.
    /// </summary>
    public void Buffer_Dirty()
    {
      m_BufferIsDirty = true;
      if( m_AlwaysSaveBuffer )
      {
        SaveBuffer();

      }
      else
      {
        m_BufferSaveTimer.Enabled = true;
      }
    }

    private void Buffer_Clean()
    {
      m_BufferIsDirty = false;
    }
    
    /// <summary>
    /// Reloads when no buffer exists yet or when the file changed on disk since the last read or
    /// write. A reload replaces any in-memory edits not yet saved.
    /// </summary>
    public void Buffer_Refresh()
    {
      DateTime theConfigFile_LastWriteTime = File.GetLastWriteTime(m_ConfigFullpath);
      if( null == m_ConfigFileBuffer || theConfigFile_LastWriteTime > m_ConfigFile_LastWriteTime ) LoadBuffer();
    }

    /// <summary>
    /// After loading, leading and trailing spaces and line breaks are cut, and exactly one CRLF is
    /// put at each end. A file holding "[A]\r\nx=1" becomes "\r\n[A]\r\nx=1\r\n", so the first line
    /// can match patterns that start with "\r\n" and the last line has a closing break.
    /// </summary>
    public void LoadBuffer()
    {
      if( m_TryCatch ) LoadBuffer_TryCatch();
      else             LoadBuffer_NoTryCatch();

      m_ConfigFileBuffer = m_ConfigFileBuffer.Trim(new char[] {' ','\r','\n'});
      m_ConfigFileBuffer = "\r\n" + m_ConfigFileBuffer + "\r\n" ;
    }
    
    /// <summary>
    /// A missing file gives an empty buffer. An empty Fullpath leaves the buffer and the time stamp
    /// unchanged. File exceptions reach the caller.
    /// </summary>
    public void LoadBuffer_NoTryCatch()
    {
      if (String.Empty != m_ConfigFullpath) 
      {
        if (File.Exists(m_ConfigFullpath))
          m_ConfigFileBuffer = File.ReadAllText(m_ConfigFullpath);
        else
          m_ConfigFileBuffer = "";
        
        m_ConfigFile_LastWriteTime = File.GetLastWriteTime(m_ConfigFullpath);
        Buffer_Reset();
      }
    }
    
    /// <summary>
    /// Dispatches on TryCatch. Both paths honour ReadOnly and the static lock.
    /// </summary>
    public void SaveBuffer()
    {
      if( m_TryCatch ) SaveBuffer_TryCatch();
      else             SaveBuffer_NoTryCatch();
    }
    
    /// <summary>
    /// Writes nothing in ReadOnly mode. When the lock count is already positive, the write is
    /// skipped after a 300 ms wait, the count drops by one, and the dirty flag stays set.
    /// </summary>
    public void SaveBuffer_NoTryCatch()
    {
      if( false == m_ReadOnly )
      {
        if (m_BufferLock <= 0)
        {
          Buffer_Lock();
          m_BufferSaveTimer.Enabled = false;

          File.WriteAllText(m_ConfigFullpath, m_ConfigFileBuffer);
          // The write time is recorded right after writing, so the next Buffer_Refresh does not
          // reload this object's own save.
          m_ConfigFile_LastWriteTime = File.GetLastWriteTime(m_ConfigFullpath);
          Buffer_Reset();
          
          // Buffer_Reset has already cleared the dirty flag, so this re-enabled timer only
          // switches itself off on its tick unless another edit comes first.
          if( false == m_AlwaysSaveBuffer ) m_BufferSaveTimer.Enabled = true;
        }
        else
        {
          Thread.Sleep(300);
          Buffer_Unlock();
        }
      }
    }
    
    /// <summary>
    /// Retries reads that throw. The loop allows Try_Catch_Limit + 1 attempts: with 10 and 400 ms,
    /// that is up to 11 reads and 4.4 s of sleeping. Each failure adds one to
    /// Try_Catch_Load_Events. If every attempt fails, the buffer keeps its previous value, or the
    /// last error is thrown when there is none yet.
    /// </summary>
    public void LoadBuffer_TryCatch()
    {
      if (String.Empty != m_ConfigFullpath) 
      {
        if (File.Exists(m_ConfigFullpath))
        {
          bool    loop  = true;
          int     count = 0   ;

          while (loop && count <= m_Try_Catch_Retry_Limit)
          {
            try
            {
              m_ConfigFileBuffer = File.ReadAllText(m_ConfigFullpath);
              loop = false;
            }
            catch
            {
              Thread.Sleep(m_Try_Catch_Sleep_Time);
              count++;
              m_Try_Catch_Load_Events++;
              if( null == m_ConfigFileBuffer && count > m_Try_Catch_Retry_Limit ) throw;
            }
          }
        }
        else
        {
          m_ConfigFileBuffer = "";
        }

        m_ConfigFile_LastWriteTime = File.GetLastWriteTime(m_ConfigFullpath);
        Buffer_Reset();
      }
    }
    
    /// <summary>
    /// Follows the same flow as SaveBuffer_NoTryCatch, but each failed write sleeps
    /// Try_Catch_Sleep_Time and adds one to Try_Catch_Save_Events, for up to Try_Catch_Limit + 1
    /// attempts (11 writes with the default of 10). Exceptions from the write are all caught inside
    /// the loop.
    /// </summary>
    public void SaveBuffer_TryCatch()
    {
      if( false == m_ReadOnly )
      {
        if (m_BufferLock <= 0)
        {
          Buffer_Lock();
          m_BufferSaveTimer.Enabled = false;

          bool    loop  = true;
          int     count = 0   ;

          while (loop && count <= m_Try_Catch_Retry_Limit)
          {
            try
            {
              File.WriteAllText(m_ConfigFullpath, m_ConfigFileBuffer);
              loop = false;
            }
            catch
            {
              Thread.Sleep(m_Try_Catch_Sleep_Time);
              count++;
              m_Try_Catch_Save_Events++;
            }
          }
          
          m_ConfigFile_LastWriteTime = File.GetLastWriteTime(m_ConfigFullpath);
          // When every attempt failed, the edits stay dirty and only the counter is released.
          if( loop ) Buffer_Unlock(); else Buffer_Reset();
          if( false == m_AlwaysSaveBuffer ) m_BufferSaveTimer.Enabled = true;
        }
        else
        {
          // A positive lock count skips the write entirely, and the buffer stays dirty for a later
          // save.
          Thread.Sleep(m_Try_Catch_Sleep_Time);
          Buffer_Unlock();
        }
      }
    }

    /// <summary>
    /// There are three outcomes. An existing file with ConfigControl gets its Application and
    /// Accessed stamps refreshed. An existing file without it gets a full new section. A missing
    /// file is created with a header comment and gets the section whatever the constructor flag
    /// says.
    /// </summary>
    public void Initialize()
    {
      int   theIndex            = 0                ;
      string theConfigControl   = C_ConfigControl  ;

      if (File.Exists(m_ConfigFullpath))
      {
        LoadBuffer();
        
        // FindSection returns the header offset or -1. The loaded buffer starts with CRLF, so a
        // header that is found is never at 0.
        theIndex = FindSection(theIndex, theConfigControl, true);
        if (theIndex >= 0)
        {
          if(m_ConfigControlSectionUpdated) UpdateConfigSection();
        }
        else
        {
          if(m_ConfigControlSectionUpdated) CreateConfigSection();
        }
      }
      else
      {
        // CreateConfigFile writes to disk directly, so LoadBuffer must run before the section is
        // added to the buffer.
        CreateConfigFile();
        LoadBuffer();
        CreateConfigSection();
      }
    }
    
    private void  UpdateConfigSection()
    {
      SetApplication   ();
      SetAccessDateTime();      
    }
    
    /// <summary>
    /// Writes the file straight to disk with only a comment line naming the executable, bypassing
    /// the buffer and ReadOnly.
    /// </summary>
    public  void CreateConfigFile   ()
    {
      string theApplicationAbsoluteFilename = Application.ExecutablePath ;
      string theApplicationFilenameRoot     = Path.GetFileNameWithoutExtension(theApplicationAbsoluteFilename);
      string theConfigFile = 
          "\r\n;" + 
          " " + theApplicationFilenameRoot + " - Configuration File"      + "\r\n"
      ;
      File.WriteAllText(m_ConfigFullpath, theConfigFile);
    }
    
    /// <summary>
    /// Order matters: the empty section must exist before SetParameter and SetComment look it up.
    /// CreateEmptySection may already have saved, and the refresh picks up that write time. With
    /// AlwaysSaveBuffer true, each of the four SetParameter calls writes the file again. The final
    /// comment lands directly under the header through the Top/After case of StringInsert_Section.
    /// </summary>
    public  void CreateConfigSection()
    {
      CreateEmptySection(C_ConfigControl);
      Buffer_Refresh();
      SetApplication      ();
      SetCreateDateTime   ();
      SetUpdateDateTime   ();
      SetAccessDateTime   ();
      SetComment(C_ConfigControl, "", " Record of Application Creation, Update, or Access to Config File Parameters", FilePos.Top, GroupPos.After);
    }

    /// <summary>
    /// Without a name, the backup goes next to the file as the name root, an underscore, the
    /// DTG.Create_Filename_DTG_Suffix result and the extension. The file is reloaded first, so
    /// unsaved edits are not copied. The backup object's constructor runs Initialize, which creates
    /// the file when missing. Its buffer is then replaced with this object's text and written
    /// through Buffer_Dirty.
    /// </summary>
    public void Backup(string theBackupName = "")
    {
      string theBackupDirectory = Path.GetDirectoryName(m_ConfigFullpath)   ;                    
      string theBackupFilenameRoot = Path.GetFileNameWithoutExtension(m_ConfigFullpath);
      string theBackupExtension = Path.GetExtension(m_ConfigFullpath);
      string theBackupFullPath = "";

      if( theBackupName.Length <= 0 )
      {
        theBackupFullPath = theBackupDirectory + "\\" + theBackupFilenameRoot + "_" + DTG.Create_Filename_DTG_Suffix("T", "") + theBackupExtension;
      }
      else
      {
        theBackupFullPath = theBackupName;
      }

      LoadBuffer();
      IniConfigFile theBackup = new IniConfigFile(theBackupFullPath, true);
      theBackup.LoadBuffer();
      theBackup.Buffer = this.Buffer;
      theBackup.Buffer_Dirty();
    }

    /// <summary>
    /// Returns 1 when starting the chosen editor threw and notepad.exe was started instead. It
    /// returns 0 when the editor started, and also when nothing was launched because the chosen
    /// file does not exist. An exception from the notepad.exe start reaches the caller.
    /// </summary>
    public int Edit(string theEditor = "")
    {
      int    theError       = 0             ;
      string theEditorPath  = ""            ;
      string theEditorSuffix= @"\.exe"      ;
      
      if (String.Empty == theEditor)
         theEditorPath = GetParameter(C_Section_Options, C_Editor);
      else
         theEditorPath = theEditor;

      // Any value containing ".exe", in any letter case, is taken as a path and used unchanged.
      if (Regex.IsMatch(theEditorPath, theEditorSuffix, RegexOptions.IgnoreCase)) // Full Path -- Do not override  
      {
      }
      else
      {
        // Other values are names compared in upper case, so "notepad" selects the notepad.exe
        // entry. Unknown names and an empty Options/Editor value fall back to the default.
        switch (theEditorPath.ToUpper())
        {
          case "NOTEPAD" :                     theEditorPath = c_Editor_Notepad   ; break;
          case "WORDPAD":                      theEditorPath = c_Editor_Wordpad   ; break;
          case "SUBLIME":                      theEditorPath = c_Editor_Sublime   ; break;
          case "NOTEPAD+":                     theEditorPath = c_Editor_NotePadPlus;break;
          case "TEXTPAD" :                     theEditorPath = c_Editor_TextPad   ; break;
          case "PFE"     :                     theEditorPath = c_Editor_PFE       ; break;
          default        :                     theEditorPath = c_Editor_Default   ; break;
        }
      }

      // Commits the buffer, or starts the save timer, before an editor opens the file on disk.
      Buffer_Dirty();
      OpenFileDialog openFileDialog1 = new OpenFileDialog();
      openFileDialog1.AddExtension    = false      ;
      openFileDialog1.CheckFileExists = true       ;
      openFileDialog1.CheckPathExists = true       ;
      openFileDialog1.Filter          = "Config Files|*.ini";
      openFileDialog1.InitialDirectory= Directory        ;
      openFileDialog1.RestoreDirectory= true       ;
      openFileDialog1.Title           = "Select Config File to Edit -- Use CANCEL to Select Default Config File";
      openFileDialog1.ValidateNames   = true;
      
      // OK edits the file picked in the dialog; Cancel and any other result edit this object's own
      // file.
      DialogResult theDialogResult = openFileDialog1.ShowDialog();
      string theEditorFilename;
      switch( theDialogResult )
      {
        case DialogResult.OK      :   theEditorFilename = openFileDialog1.FileName;               break;
        case DialogResult.Cancel  :   theEditorFilename = m_ConfigFullpath;                       break;
        default                   :   theEditorFilename = m_ConfigFullpath;                       break;
      }
      
      if( File.Exists(theEditorFilename) )
      {
        // Quotes the path so that a name containing spaces reaches the editor as one argument.
        theEditorFilename = "\"" + theEditorFilename + "\"";
        try
        {
          // Process.Start throws when the editor path cannot be started, and notepad.exe is then
          // tried with the same file.
          System.Diagnostics.Process.Start(theEditorPath, theEditorFilename);
          theError = 0;
        }
        catch
        {
          System.Diagnostics.Process.Start(c_Editor_Notepad  , theEditorFilename);
          theError = 1;
        }
      }

    return theError;
    }

    // SECTION REMOVAL -------------------------------------------------------------------
    public void ClearSection(string theSectionName)
    {
      // FindSection matches case-insensitively and treats the name as a regex fragment. The body
      // runs from the line after the header to the next header at a line start, or to the buffer
      // end.
      int theSectionStart = FindSection      (0                , theSectionName, true);
      if( theSectionStart > 0 )
      {
        int theInsertIndex  = FindLine       (theSectionStart+1, true);
        int theSectionEnd   = FindSection    (theSectionStart+1, C_Pattern_Non_WhitespaceToken, true);
        if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;

        // Replaces the body with one CRLF, so "[A]\r\nx=1\r\ny=2\r\n[B]" becomes "[A]\r\n\r\n[B]":
        // the header stays, followed by an empty line.
        m_ConfigFileBuffer  = REX.StringRemove(m_ConfigFileBuffer, theInsertIndex, theSectionEnd - theInsertIndex);
        m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, "\r\n", theInsertIndex);
        Buffer_Dirty();
      }
    }

    public void DeleteSection(string theSectionName)
    {
      // Removes the header and body together, from '[' up to the next header or the buffer end;
      // the CRLF before the header stays. A missing section leaves the buffer and the file
      // untouched.
      if( FindSection(0, theSectionName, true) < 0 ) return; // No Section Name
      int theSectionEnd    = FindSection   (
                   FindSection(0, theSectionName, true) + 1, 
                   C_Pattern_Non_WhitespaceToken, true);
      if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;
      
      m_ConfigFileBuffer  = m_ConfigFileBuffer.Substring(0, FindSection(0, theSectionName) ) + 
                            m_ConfigFileBuffer.Substring(                    theSectionEnd );
      Buffer_Dirty();
    }

    public void ClearConfigControlSection()
    {
      ClearSection       (    C_ConfigControl);
    }

    // PARTICULAR ----------------------------------------------------------------------
    public void SetApplication()
    {
      // The four ConfigControl stamps all align their comments at column 41 through
      // CommentSpacing.
      SetParameter(C_ConfigControl, C_Application, AppInfo.GetApplicationConfigInfo() , "Application Name, Version, Build Date/Time", 41);
    }

    public void SetCreateDateTime()                                                            
    {
      SetParameter(C_ConfigControl, C_Created    , DateTime.Now.ToString(), "Create DTG", 41);
    }

    public void SetUpdateDateTime()
    {
      SetParameter(C_ConfigControl, C_Updated    , DateTime.Now.ToString(), "Update DTG", 41);
    }

    public void SetAccessDateTime()
    {
      SetParameter(C_ConfigControl, C_Accessed   , DateTime.Now.ToString(), "Access DTG", 41);
    }

    /// <summary>
    /// SetString adds only a line break, while SetComment below also prefixes ';'. Both go through
    /// StringInsert, which decides the position.
    /// </summary>
    public void SetString(string theSectionName, string theParameterName, string theString, FilePos theFilePos = FilePos.Top, GroupPos theGroupPos = GroupPos.After)
    {
      string theStringEntry     = theString + "\r\n";
      StringInsert (theSectionName, theParameterName, theStringEntry, theFilePos, theGroupPos);
    }

    public void SetComment(string theSectionName, string theParameterName, string theComment, FilePos theFilePos = FilePos.Top, GroupPos theGroupPos = GroupPos.After)
    {
      string theCommentEntry    = ";" + theComment      + "\r\n";
      StringInsert  (theSectionName, theParameterName, theCommentEntry, theFilePos, theGroupPos);
    }

    /// <summary>
    /// An empty section name places the text relative to the whole file, an empty parameter
    /// relative to the section body, and otherwise relative to the named parameter. The buffer is
    /// refreshed first because the offsets are computed on it, and Buffer_Dirty commits afterwards.
    /// </summary>
    public void StringInsert(string theSectionName, string theParameter, string theString, FilePos theFilePos, GroupPos theGroupPos)
    {
      Buffer_Refresh();

      if      (String.Empty ==  theSectionName  ) StringInsert_File     (theSectionName, theParameter, theString, theFilePos, theGroupPos);
      else if (String.Empty ==  theParameter    ) StringInsert_Section  (theSectionName, theParameter, theString, theFilePos, theGroupPos);
      else                                        StringInsert_Parameter(theSectionName, theParameter, theString, theFilePos, theGroupPos);

      Buffer_Dirty();
    }

    /// <summary>
    /// Top|Before inserts at offset 0, ahead of the buffer's leading CRLF. Top|After inserts at the
    /// first line not starting with ';' (after the leading comment block), or at 0 when there is
    /// none. Bottom|Before searches back from the end for such a line and inserts at the start of
    /// the line after it, which puts the text ahead of a trailing comment block. Bottom|After
    /// appends.
    /// </summary>
    public void StringInsert_File(string theSectionName, string theParameter, string theString, FilePos theFilePos = FilePos.Top, GroupPos theGroupPos = GroupPos.After)
    {
      int theLastEntryStart = 0;
      int theInsertIndex    = 0;
      int theNonComment     = -1;

      if (FilePos.Bottom != theFilePos)
      {
        if (GroupPos.Before == theGroupPos)
        {
          //INSERT: Top | Before
          theInsertIndex      = 0;
          string before       = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
          m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
        }
        else
        {
          //INSERT: Top | After
          theNonComment       = FindNonComment  (0, true);
          if(theNonComment >= 0) theInsertIndex = theNonComment; else theInsertIndex = 0;
          string before       = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
          m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
        }

        return;
      }

      if (GroupPos.Before == theGroupPos)
      {
        //INSERT: Bottom | Before
        theLastEntryStart   = m_ConfigFileBuffer.Length;
        theNonComment       = FindNonComment  (theLastEntryStart, false);
        if(theNonComment >= 0) theInsertIndex = FindLine(theNonComment, true); 
        else                   theInsertIndex = m_ConfigFileBuffer.Length;
        string before2       = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
        m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
      }
      else
      {
        //INSERT: Bottom | After
        theInsertIndex      = m_ConfigFileBuffer.Length;
        string before1       = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
        m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
      }
    }

    public void CreateEmptySection(string theSectionName)
    {
      if (SectionExists(theSectionName))
      {
        ClearSection(theSectionName);
      }
      else
      {
        m_ConfigFileBuffer += "\r\n[" + theSectionName + "]\r\n";
      }
      
      Buffer_Dirty();
    }
    
    /// <summary>
    /// The section spans from its header to the next header or the buffer end. Each case below
    /// picks one offset in that span and splices theString there.
    /// </summary>
    public void StringInsert_Section(string theSectionName, string theParameter, string theString, FilePos theFilePos = FilePos.Top, GroupPos theGroupPos = GroupPos.After)
    { 
      int theEntryStart     = 0;
      int theEntryEnd       = 0;
      int theNonCommentEnd  = 0;
      int theInsertIndex    = 0;
      
      int theCommentStart1  = 0;
      int theNonCommentEnd1 = 0;

      int theLastEntryEnd   = 0;
      int theLastParameter  = 0;
      int theChosenLine     = 0;

      string theEscapedSectionName = REX.InsertEscapeSequence(theSectionName, @"$^{[(|)*+?\");
      string thePattern            = string.Format(C_Generator_Section, theEscapedSectionName);
      Regex  theRegex              = new Regex             (thePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

      theEntryStart      = FindSection       (0, theSectionName, true);
      string before      = DisplayMaxLength(m_ConfigFileBuffer,theEntryStart
      );
      theEntryEnd        = FindSection       (theEntryStart+1, C_Pattern_Non_WhitespaceToken, true);
      if( theEntryEnd < 0 ) theEntryEnd = m_ConfigFileBuffer.Length;
      string after       = DisplayMaxLength(m_ConfigFileBuffer, theEntryEnd);
      // Start of the first body line: the offset of the CRLF that ends the header line, plus its
      // length.
      theNonCommentEnd   = Find("\r\n", theEntryStart + 1, true) + "\r\n".Length;
      string current     = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd);

      // Top|Before inserts at the first body line. Top|After inserts at the first line after the
      // header that does not start with ';', which puts it below a leading comment block. When
      // that line lies outside the section, it falls back to the first body line.
      if (FilePos.Bottom != theFilePos)
      {
        if (GroupPos.Before == theGroupPos)
        {
          //INSERT: Top | Before
          theInsertIndex      = theNonCommentEnd;
          string before1      = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
          m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
        }
        else
        {
          //INSERT: Top | After
          theCommentStart1 = FindNonComment (theEntryStart    , true);
          if(theCommentStart1 >= 0) theInsertIndex = theCommentStart1;
          else                      theInsertIndex = theNonCommentEnd;
          if(!(theInsertIndex < theEntryEnd) ) theInsertIndex = theNonCommentEnd;         
          string before1       = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
          m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
        }

        return;
      }

      // Bottom|Before works backwards from the section end. It takes the last parameter line, then
      // the last comment line and the last non-comment line after it, and inserts after the
      // earlier of those two, so the text goes ahead of trailing comments. If that spot falls past
      // the section end, the last blank-line position before the end is used.
      if (GroupPos.Before == theGroupPos)
      {
        //INSERT: Bottom | Before
        string before2      = DisplayMaxLength(m_ConfigFileBuffer, theEntryStart);
        string before3      = DisplayMaxLength(m_ConfigFileBuffer, theEntryEnd);
        theLastEntryEnd     = Find            ("\r\n\r\n", theEntryEnd    , false);
        if(theLastEntryEnd < 0) theLastEntryEnd = theEntryEnd;
        string before4      = DisplayMaxLength(m_ConfigFileBuffer, theLastEntryEnd);

        // A key pattern of \S* accepts any key. A result before the header is replaced by the
        // header offset.
        theLastParameter    = FindParameter   (theEntryEnd      , @"\S*", false);
        if(!(theLastParameter > theEntryStart)) theLastParameter = theEntryStart;
        string before5      = DisplayMaxLength(m_ConfigFileBuffer, theLastParameter);

        theCommentStart1    = FindComment     (theEntryEnd      , false);
        if(!(theCommentStart1 > theLastParameter)) theCommentStart1 = theLastParameter;
        string before6      = DisplayMaxLength(m_ConfigFileBuffer, theCommentStart1);

        // Starting two characters before the section end keeps the CRLF that precedes the next
        // header out of the backward search.
        theNonCommentEnd1   = FindNonComment  (theEntryEnd - "\r\n".Length, false);
        if( theNonCommentEnd1 < theLastParameter) theNonCommentEnd1 = theLastParameter;
        string before7      = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd1);

        theChosenLine       = Math.Min(theCommentStart1, theNonCommentEnd1);
        string before8      = DisplayMaxLength(m_ConfigFileBuffer, theChosenLine);

        theNonCommentEnd    = FindLine(theChosenLine, true);
        string before9      = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd);

        if( theNonCommentEnd > theEntryEnd ) theInsertIndex = theLastEntryEnd;
        else                                 theInsertIndex = theNonCommentEnd;
        string before10     = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);

        m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
      }
      else
      {
        //INSERT: Bottom | After
        string before2      = DisplayMaxLength(m_ConfigFileBuffer, theEntryStart);
        string before3      = DisplayMaxLength(m_ConfigFileBuffer, theEntryEnd);
        theLastEntryEnd     = Find            ("\r\n\r\n", theEntryEnd    , false);
        string before4      = DisplayMaxLength(m_ConfigFileBuffer, theLastEntryEnd);

        // Bottom|After takes the later of the last comment line and the last non-comment line in
        // the section, each set to -1 when it lies before the header, and inserts at the start of
        // the line after it. When both are -1, FindLine(-1) returns -1 and the last "\r\n\r\n"
        // before the section end is used instead.
        theCommentStart1    = FindComment     (theEntryEnd      , false);
        if( theCommentStart1 < theEntryStart) theCommentStart1   = -1;
        string before5      = DisplayMaxLength(m_ConfigFileBuffer, theCommentStart1);

        theNonCommentEnd1   = FindNonComment  (theEntryEnd - "\r\n".Length, false);
        if( theNonCommentEnd1 < theEntryStart) theNonCommentEnd1 = -1;
        string before6      = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd1);

        theChosenLine       = Math.Max(theCommentStart1, theNonCommentEnd1);
        string before7      = DisplayMaxLength(m_ConfigFileBuffer, theChosenLine);

        theNonCommentEnd    = FindLine(theChosenLine, true);
        string before8      = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd);

        if( theNonCommentEnd < 0 ) theInsertIndex = theLastEntryEnd;
        else                       theInsertIndex = theNonCommentEnd;
        string before9      = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);

        m_ConfigFileBuffer  = REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
      }
    }

    /// <summary>
    /// Returns at most theMaxLength characters of theString starting at theIndex, or "&lt;Bad
    /// Index&gt;" for a negative index, without changing the buffer.
    /// </summary>
    private string DisplayMaxLength(string    theString, int theIndex, int theMaxLength = 60)
    {
      string theChoppedString  = "";
      if( theIndex >= 0 )
      {
        theChoppedString       = theString.Substring( theIndex );
        if(theChoppedString.Length > theMaxLength) theChoppedString = theChoppedString.Substring(0, theMaxLength);
      }
      else
      {
        theChoppedString = "<Bad Index>";
      }
      return theChoppedString;
    }

    /// <summary>
    /// Acts only when the parameter is found inside the named section; otherwise the buffer is
    /// unchanged, though StringInsert still calls Buffer_Dirty. theParameterExact becomes the start
    /// of the next parameter line after this one, or the section end.
    /// </summary>
    public void StringInsert_Parameter(string theSectionName, string theParameter, string theString, FilePos theFilePos = FilePos.Top, GroupPos theGroupPos = GroupPos.After)
    {
      int theSectionIndex     = -1;
      int theSectionEnd       = -1;
      int theParameterIndex   = -1;
      int theNonCommentEnd    = -1;
      int theCommentEnd       = -1;
      int theGoodEnd          = -1;
      int theInsertIndex      = -1;
      int theParameterExact   = -1;
      int theParameterEol     = -1;

      //INSERT IF PARAMETER EXISTS
      theSectionIndex   = FindSection       (0, theSectionName, true);
      if(theSectionIndex >= 0)
      {
        string before1      = DisplayMaxLength(m_ConfigFileBuffer, theSectionIndex);
        theSectionEnd     = FindSection       (theSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
        if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;
        string before2      = DisplayMaxLength(m_ConfigFileBuffer, theSectionEnd);
        theParameterIndex = FindParameter     (theSectionIndex, theParameter, true);
        string before3      = DisplayMaxLength(m_ConfigFileBuffer, theParameterIndex);
        if(theParameterIndex >= 0 && theParameterIndex < theSectionEnd)
        {
          theParameterExact = FindParameter   (theParameterIndex, C_Pattern_Non_CommentToken, true);
          if(theParameterExact < 0 || theParameterExact > theSectionEnd) theParameterExact = theSectionEnd;
          string before4      = DisplayMaxLength(m_ConfigFileBuffer, theParameterExact);

          // Both searches in this branch run forward from theParameterExact, so neither result is
          // below it. The test below then picks theParameterEol, which places the text on the line
          // right after the parameter.
          if (GroupPos.Before == theGroupPos)
          {
            theNonCommentEnd  = FindNonComment(theParameterExact, true );
            if(theNonCommentEnd < theParameterIndex) theNonCommentEnd = theParameterExact;
            string before6 = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd);

            theCommentEnd     = FindComment   (theParameterExact, true );
            if(theCommentEnd < theParameterIndex) theCommentEnd = theParameterExact;
            string before7 = DisplayMaxLength(m_ConfigFileBuffer, theCommentEnd);

            theGoodEnd        = System.Math.Min(theNonCommentEnd, theCommentEnd);
            string before8 = DisplayMaxLength(m_ConfigFileBuffer, theGoodEnd);

            theParameterEol   = FindLine  (theParameterIndex, true );
            string before9 = DisplayMaxLength(m_ConfigFileBuffer, theParameterEol);

            if(theGoodEnd < theParameterIndex || !(theGoodEnd < theParameterExact)) theInsertIndex = theParameterEol;
            else                                                                   theInsertIndex = theGoodEnd;
            string before10 = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);

            m_ConfigFileBuffer= REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
          }
          else
          {
            // Searches back from the next parameter for the last comment line and the last
            // non-comment line, each held at or after the parameter, and inserts after the later
            // one. With "a=1\r\n;note\r\nb=2", text for a goes after ";note", so a's trailing
            // comments stay attached to it.
            theNonCommentEnd  = FindNonComment    (theParameterExact, false);
            if(theNonCommentEnd < theParameterIndex) theNonCommentEnd = theParameterIndex;
            string after1  = DisplayMaxLength(m_ConfigFileBuffer, theNonCommentEnd);
            
            theCommentEnd     = FindComment       (theParameterExact, false);
            if(theCommentEnd < theParameterIndex) theCommentEnd = theParameterIndex;
            string after2  = DisplayMaxLength(m_ConfigFileBuffer, theCommentEnd);

            theGoodEnd        = System.Math.Max   (theNonCommentEnd, theCommentEnd);
            string after3  = DisplayMaxLength(m_ConfigFileBuffer, theGoodEnd);
            theInsertIndex    = FindLine          (theGoodEnd, true);
            string after4  = DisplayMaxLength(m_ConfigFileBuffer, theInsertIndex);
            m_ConfigFileBuffer= REX.StringInsert(m_ConfigFileBuffer, theString, theInsertIndex);
          }
        }
      }
    }

    /// <summary>
    /// A non-empty argument deletes that file only. Without one, this object's buffer is emptied
    /// and saved before its own file is deleted, leaving the object with an empty buffer.
    /// </summary>
    public void Delete(string myFullpath = "")
    {
      if( myFullpath != String.Empty ) // Delete Another Config File -- Do not affect *this buffer.
      {
        if (File.Exists(myFullpath))
        {
          File.Delete(myFullpath);
        }
      }
      else if( m_ConfigFullpath.Length > 0 ) // Delete *this Config File -- Clear *this buffer.
      {
        if (File.Exists(m_ConfigFullpath))
        {
          Buffer = ""           ;
          SaveBuffer();
          File.Delete(m_ConfigFullpath);
        }          
      }
      return;
    }

    /// <summary>
    /// Replaces the key's line in the section, removes that line when theValue is empty, or inserts
    /// a new line after the section's last parameter line. A missing section is created. theColumn
    /// is the 1-based column where the comment's ';' starts.
    /// </summary>
    public void SetParameter(string theSectionName, string theKey, string theValue, string theComment = "", int theColumn = 41) 
    {
      Buffer_Refresh();

      // Both names pass through REX.InsertEscapeSequence with the listed metacharacters before
      // going into patterns. CreateEmptySection still receives the raw name.
      string theEscapedSectionName = REX.InsertEscapeSequence(theSectionName, @"$^{[(|)*+?\");
      string theEscapedKey         = REX.InsertEscapeSequence(theKey        , @"$^{[(|)*+?\");

      int    theKeyLocation        = -1   ;
      int    theKeyLength          = 0    ;
      int    theSectionLocation    = -1   ;
      int    theSectionEnd         = -1   ;
      int    theKeyLineLocation    = -1;
      string theParameter          = ""   ;

      theSectionLocation = FindSection  (0, theEscapedSectionName, true);
      // CreateEmptySection appends the header, so the second FindSection normally succeeds and the
      // loop body runs once.
      while( theSectionLocation < 0 )
      {
        CreateEmptySection(theSectionName);
        theSectionLocation = FindSection(0, theEscapedSectionName, true);
      }
      
      theSectionEnd      = FindSection  (theSectionLocation+1, C_Pattern_Non_WhitespaceToken, true);
      if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;
      theKeyLocation     = FindParameter(theSectionLocation     , theEscapedKey, true);
      // A key found only in a later section counts as absent. When FindParameter returns -1, this
      // test fails, FindLine(-1) gives -1, and theKeyLength becomes 0, which also leads to the
      // insert branch.
      if( theKeyLocation >= theSectionEnd) 
      {
        theKeyLocation   = -1;
        theKeyLength     =  0;
      }
      else
      {
        // The old line spans from the key to the start of the next line, its CRLF included, so the
        // replacement text, which also ends in CRLF, takes its place exactly.
        theKeyLineLocation = FindLine  (theKeyLocation, true);
        theKeyLength       = theKeyLineLocation-theKeyLocation;
      }
      theParameter       = theKey + "=" + theValue;

      if(String.Empty != theComment)
      {
        // Example: key "Created" with a 19-character value fills columns 1 to 27, so two tabs move
        // the comment to column 41.
        string theCommentSpacing = CommentSpacing(theKey, theValue, theColumn);
        theParameter = theParameter + theCommentSpacing + "; " + theComment;
      }
      
      theParameter = theParameter + "\r\n";
      
      if( theKeyLocation >=0 && theKeyLength > 0 )
      {
        string before = m_ConfigFileBuffer.Substring(theKeyLocation, theKeyLength);
        string after  = theParameter             ;
          // An empty value removes an existing line instead of writing "key=". A new key with an
          // empty value is still inserted.
          if (theValue      != String.Empty)
            m_ConfigFileBuffer = REX.StringReplace(m_ConfigFileBuffer, theParameter, theKeyLocation, theKeyLength);
          else
            m_ConfigFileBuffer = REX.StringRemove (m_ConfigFileBuffer, theKeyLocation, theKeyLength);
      }
      else // Insert New Parameter after any non-comment entries in that section -- (But before any empty lines.)   
      {
        // The backward search from the section end finds the last "key=value" line before the next
        // header. When that line belongs to an earlier section or none exists, the header offset
        // wins in Max and the new line goes right under the header.
        int theSectionNonComment= FindParameter  (theSectionEnd, C_Pattern_Non_WhitespaceToken, false);
        int theInsertIndex      = System.Math.Max(theSectionLocation, theSectionNonComment);
        int theEolIndex         = FindLine       (theInsertIndex    , true );
        m_ConfigFileBuffer      = REX.StringInsert(m_ConfigFileBuffer, theParameter, theEolIndex);
      }
      
      Buffer_Dirty();
    }
    
    /// <summary>
    /// Collapses each run of three or more CRLFs to two, so at most one empty line remains between
    /// lines. The search restarts at the replaced spot, so four CRLFs take two passes: four, then
    /// three, then two. theLength is fixed on entry, and the result is always committed.
    /// </summary>
    public void Expunge_Multiple_Blank_Lines(int theStartIndex = 0, int theStopIndex = -1)
    {
      int theLength    = theStopIndex >= 0 ? theStopIndex : m_ConfigFileBuffer.Length;
      int theMatchIndex= theStartIndex;

      for(;;) 
      {
        int theBlankLocation   = -1;
        theBlankLocation       = Find("\r\n\r\n\r\n", theMatchIndex, true);
        if(theBlankLocation < 0                  ) break; // Match Fail
        if(theBlankLocation < 0 || !(theBlankLocation < theLength) ) break; // Beyond Confines
         
        theMatchIndex          = theBlankLocation;
        m_ConfigFileBuffer     = REX.StringReplace(m_ConfigFileBuffer, "\r\n\r\n", theBlankLocation, "\r\n\r\n\r\n".Length);
      }

      Buffer_Dirty();
    }

    private string CommentSpacing( string theKey, string theValue, int theColumn, int theSpacesPerTab = 8)
    {
      string theCommentSpacing = "";

      if (theKey == null) return theCommentSpacing;

      // Next free 1-based column after "key=value": "A=1" fills columns 1 to 3, giving 4.
      int theCurrentColumn = theKey.Length + theValue.Length + 2;

      int theTabs;                              // How Many Tabs Needed?
      int theSpaces;                            // How Many Spaces Needed After The Tabs?

      if( theColumn <= theCurrentColumn )         // Just One Space -- Due To Large Length
      {
        theCommentSpacing = " " ;
      }
      else                                        // Insert Multi-Tabs and Spaces
      {
        theCommentSpacing = ""  ;
        
         // Tab stops fall every theSpacesPerTab columns, starting at column 1. Key "A" with value
         // "1" gives current column 4; for column 41 that is 40/8 − 3/8 = 5 tabs and 40 % 8 = 0
         // spaces, passing columns 9, 17, 25, 33 and 41.
         theTabs          = (theColumn-1     )/theSpacesPerTab;
        int theCurrentTabs= (theCurrentColumn-1)/theSpacesPerTab;
        theTabs          -= theCurrentTabs;
        // When no tab stop lies between the two columns, plain spaces fill the gap: current column
        // 42 and target 44 give 2 spaces.
        if(theTabs > 0) theSpaces = (theColumn-1)%theSpacesPerTab; else theSpaces = theColumn-theCurrentColumn;
        
        for( int tab = 0; tab < theTabs ; tab++) 
          theCommentSpacing = theCommentSpacing + "\t";

        for( int space = 0; space < theSpaces; space++)
          theCommentSpacing = theCommentSpacing + " " ;
      } 

      return theCommentSpacing;
    }

    /// <summary>
    /// Removes comments from each line of the named section. A line starting with ';' is deleted
    /// with its line break. A later ';' comment is cut, and the text before it, trailing blanks
    /// included, is kept. Each pass finds the section again because the buffer shrinks, and the
    /// walk ends at the next header or the buffer end.
    /// </summary>
    public void CleanSectionComments(string theSectionName)
    {
      // Any non-negative start value lets the while loop run; the loop ends through return or
      // break.
      int    theSectionIndex      = 99;
      int    theSectionEnd        =  0;
      int    theAnchorIndex       =  0;
      int    theNextLineStart     =  0;
      int    theMatchPos          =  0;
      int    theRelativeLength    =  0;
      string theSectionData       = "";
      string thePattern           = @"(;.*)\r\n";

      while(theSectionIndex >= 0)
      {
        Buffer_Refresh();
        theSectionIndex    = FindSection     ( 0, theSectionName, true);
        string before1     = DisplayMaxLength(m_ConfigFileBuffer, theSectionIndex);
        if(theSectionIndex < 0 ) return; // No Section Name
        
        theSectionEnd      = FindSection     (theSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
        string before2     = DisplayMaxLength(m_ConfigFileBuffer, theSectionEnd);
        if(theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;
        
        theAnchorIndex     = System.Math.Max ( theSectionIndex, theAnchorIndex);
        string before3     = DisplayMaxLength(m_ConfigFileBuffer, theAnchorIndex);
        
        // Moves the anchor from the previously handled line, or from the header on the first pass,
        // to the start of the next line.
        theAnchorIndex     = FindLine        (theAnchorIndex+1 , true);
        string before4     = DisplayMaxLength(m_ConfigFileBuffer, theAnchorIndex);
        if(theAnchorIndex < 0) break;

        if(!(theAnchorIndex < theSectionEnd)) break; // Termination Condition

        theNextLineStart   = Find            ("\r\n", theAnchorIndex , true) + "\r\n".Length;
        string before5     = DisplayMaxLength(m_ConfigFileBuffer, theNextLineStart);
        
        theRelativeLength  =   theNextLineStart - theAnchorIndex;

        theSectionData     = m_ConfigFileBuffer.Substring(theAnchorIndex, theRelativeLength);
        string before7     = DisplayMaxLength(theSectionData, 0);

        // theSectionData is exactly one line with its CRLF, so a match at 0 means the line begins
        // with ';'.
        Match m            = Regex.Match(theSectionData, thePattern);
        if(m.Success)
        {
          theMatchPos        = m.Index;
          int theMatchLen    = m.Length;
          string before8     = DisplayMaxLength(theSectionData, theMatchPos, theMatchLen);
          
          int theCommentPos  = m.Groups[1].Index;
          int theCommentLen  = m.Groups[1].Length;
          string before9     = DisplayMaxLength(theSectionData, theCommentPos, theCommentLen);

          // Example: "x=1 ;c\r\n" becomes "x=1 \r\n", while ";c\r\n" is removed entirely.
          if(theMatchPos == 0 )       theSectionData = REX.StringRemove(theSectionData, theMatchPos  , theMatchLen);
          else                        theSectionData = REX.StringRemove(theSectionData, theCommentPos, theCommentLen);

          string before12      = DisplayMaxLength(m_ConfigFileBuffer, theAnchorIndex);

          m_ConfigFileBuffer = REX.StringReplace(m_ConfigFileBuffer, theSectionData, theAnchorIndex, theRelativeLength);
          // A whole line removed lets the next one move up; step back so the walk visits it.
          if(theMatchPos == 0 ) theAnchorIndex = FindLine(theAnchorIndex - 1, false);
          string after2        = DisplayMaxLength(m_ConfigFileBuffer, theAnchorIndex);
        }
      }
      
      Buffer_Dirty();
      return;
    }

    /// <summary>
    /// Returns the trimmed value text before any ';', or "" when the section or key is missing, so
    /// "Editor=notepad ; note" gives "notepad". Only the first matching key line after the header
    /// is checked, and if it lies in a later section the result is "". Keys match case-sensitively,
    /// unlike section names.
    /// </summary>
    public string GetParameter(string theSectionName, string theKey)
    {
      Buffer_Refresh();

      string theEscapedSectionName = REX.InsertEscapeSequence(theSectionName, @"$^{[(|)*+?\");
      string theEscapedKey         = REX.InsertEscapeSequence(theKey, @"$^{[(|)*+?\");
      
      string theParameter           = "";
      string[] theParameterArray        = null;
      string theValue               = "";

      int    theSectionIndex        = FindSection(0, theEscapedSectionName, true);
      if(!(theSectionIndex < 0))
      {
        int    theSectionEnd          = FindSection(theSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);  if(theSectionEnd < 0) theSectionEnd = m_ConfigFileBuffer.Length;
        string thePattern             = String.Format(C_Generator_Parameter, theEscapedKey, C_Pattern_Non_CRLF);
        Match  theMatch               = Regex.Match(m_ConfigFileBuffer.Substring(theSectionIndex), thePattern);
  
        if( theMatch.Success)
        {
          // The match ran on the text from the header onwards, so its index is shifted by
          // theSectionIndex before it is compared with theSectionEnd.
          int theParameterIndex   = theMatch.Index + theSectionIndex;
          if(theParameterIndex < theSectionEnd)
          {
            theParameter         = theMatch.Groups[3].Value;
            theParameterArray        = theParameter.Split(';');
            theValue             = theParameterArray[0].Trim();
          }
        }
      }

      return theValue;
    }

    public string GetParameterGroup(string theSectionName, string theKey)
    {
      string theValues   = "";

      // GetKeys puts this into a "\r\n(...)=" pattern run in Multiline mode, where ^ matches after
      // the line break. Every key starting with theKey is therefore found: "Color" selects
      // "Color", "Color1" and "ColorBack".
      string   thePattern = String.Format("^{0}\\S*", theKey);
      
      ArrayList theKeys   = GetKeys(theSectionName, thePattern);

      foreach(string theGroupKey in theKeys)
      {
        string theGroupValuePair       = GetParameter(theSectionName, theGroupKey);
        theGroupValuePair          = theGroupValuePair.Trim(',');
        // A value must contain an '=' to count: "'a'='b'" becomes "a=b", and a value without '='
        // is skipped. Pairs are joined with commas, so two keys give "a=b,c=d".
        string[]        theGroupValue      = theGroupValuePair.Split('=');
        if( theGroupValue.Length >= 2 )
        {
          string theGroupValueField1 = theGroupValue[0].Trim('\'');
          string theGroupValueField2 = theGroupValue[1].Trim('\'');
          theValues                 += theGroupValueField1 + "=" + theGroupValueField2 + ",";
        }
      }

      theValues = theValues.Trim(',');

      return theValues;
    }
    
    /// <summary>
    /// Each row holds an index and a length into theString, so row 0 holding 0 and 3 over "abc=1"
    /// gives "Group[0]=abc".
    /// </summary>
    private string DisplayFindings(int[,] theIndexesAndLengths, string theString)
    {
      string theFindings  = "" ;

      for(int theRow  = theIndexesAndLengths.GetLowerBound(0); 
              theRow <= theIndexesAndLengths.GetUpperBound(0); 
              theRow++)        theFindings += string.Format("Group[{0}]={1}\r\n", theRow, theString.Substring(theIndexesAndLengths[theRow, 0], theIndexesAndLengths[theRow, 1]) ) ;
      
      return theFindings;
    }

    /// <summary>
    /// Counts headers at line starts whose name matches the pattern, in any letter case; the
    /// default \S+ counts every section. Each search restarts one character past the last hit, so
    /// no header is counted twice.
    /// </summary>
    public   int    GetSectionCount(string theSectionName = C_Pattern_Non_WhitespaceToken)
    {
      int theSectionCount    = 0;
      Buffer_Refresh();

      int theIndex           = 0;
      int theSection         = 0;
      while(true) 
      {
        theSection           = FindSection(theIndex, theSectionName, true);
        if( theSection < 0 ) break;

        theSectionCount++;
        theIndex             = theSection+1;
      }
      
      return theSectionCount;
    }

    /// <summary>
    /// Uses the same walk as GetSectionCount, and reads each name from group 1 of a second match
    /// taken at the header.
    /// </summary>
    public   ArrayList GetSectionNames(string theSectionName = C_Pattern_Non_WhitespaceToken)
    {
      Buffer_Refresh();
      ArrayList theSectionNames = new ArrayList();

      int theIndex           = 0;
      int theSection         = 0;
      string theName         = "";
      string thePattern      = String.Format(@"\[({0})\]", theSectionName);

      while(true) 
      {
        theSection           = FindSection  (theIndex, theSectionName, true);
        if( theSection < 0 ) break;

        theIndex             = theSection+1;

        Match theMatch       = Regex.Match(m_ConfigFileBuffer.Substring(theSection), thePattern);
        if(theMatch.Success)
        {
          theName            = theMatch.Groups[1].Value;
          theSectionNames.Add(theName);
        }
      }
      
      return theSectionNames;
    }
    
    /// <summary>
    /// Copies the named sections' bodies, comments included, into another file through SetSection,
    /// replacing sections of the same name there. Opening that file runs its Initialize, which
    /// creates the file if needed and stamps its ConfigControl section.
    /// </summary>
    public string[ ] Export_Sections(string theExportFilename, ref ArrayList mySectionNameList)
    {
      string[] theExportFileStatus = {""  , ""} ;
      string   theSectionContents  = ""         ;
      IniConfigFile theExportFile  = new IniConfigFile(theExportFilename, true);

      foreach (string currentSectionName in mySectionNameList)
      {
        theSectionContents  =    GetSection(currentSectionName, false, true);
        theExportFile.SetSection(currentSectionName, theSectionContents);
      }

      theExportFile.Expunge_Multiple_Blank_Lines();
      theExportFile.Buffer_Dirty();
      return theExportFileStatus;
    }

    /// <summary>
    /// Opens the other file with the ConfigControl flag off, so an existing file there gets no
    /// stamps. Each listed section's text is split at its header line and written here through
    /// SetSection. A section missing from that file returns "" and is skipped because the header
    /// pattern fails.
    /// </summary>
    public string[ ] Import_Sections(string theImportFilename, ref ArrayList theImportSectionNameList)
    {
      string[] theImportFileStatus = {""  , ""} ;
      IniConfigFile theImportFile  = new IniConfigFile(theImportFilename, false);
      ArrayList theSectionsMetas   = theImportFile.GetConfigSections(ref theImportSectionNameList, true, true);
      int    theSectionEndIndex    = -1;
      Match  theMatch;

      string theSectionName        = "";
      string theSectionContents    = "";
      
      foreach (string theSectionMeta in theSectionsMetas)
      {
        // \S+ inside the brackets stops at whitespace, so a name containing a space does not match
        // and that section is skipped.
        theMatch          = Regex.Match(theSectionMeta, @"\[(\S+)\]\r\n");
        if(theMatch.Success)
        {
          theSectionName       = theMatch.Groups[1].Value;
          theSectionEndIndex   = theMatch.Index + theMatch.Length;
          theSectionContents   = theSectionMeta.Substring(theSectionEndIndex);
          SetSection(theSectionName, theSectionContents);
        }
      }
    
      return theImportFileStatus;
    }

    /// <summary>
    /// Deletes any existing file first, then appends the strings in list order with nothing added
    /// between them.
    /// </summary>
    public static void Append_Sections(string theFullpath, ArrayList theSections)
    {
      if(File.Exists(theFullpath)) File.Delete(theFullpath);
      foreach(string theSection in theSections) File.AppendAllText(theFullpath, theSection);
    }
    
    /// <summary>
    /// Results keep the order of theSectionNames, and an absent section contributes "" through
    /// GetSection.
    /// </summary>
    public ArrayList GetConfigSections(ref ArrayList theSectionNames, bool theNameIsIncluded = true, bool theCommentsAreIncluded = true)
    {
      ArrayList theSections   = new ArrayList();
      foreach (string theSectionName in theSectionNames)
        theSections.Add(GetSection(theSectionName, theNameIsIncluded, theCommentsAreIncluded));

      return theSections;
    }
    /// <summary>
    /// Counts parameter lines matching thePattern from the header to the next header. A missing
    /// section gives 0, because FindParameter(-1) returns -1 at once.
    /// </summary>
    public   int    GetKeyCount    (string theSectionName, string thePattern = C_Pattern_Non_CommentToken)
    {
      int theKeyCount     = 0 ;
      Buffer_Refresh();

      int theCurrentIndex = 0 ;
      int theSectionIndex = FindSection(theCurrentIndex, theSectionName, true);
      int theSectionEnd   = FindSection(theSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
      if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length-1;

      int theReportIndex  = theSectionIndex;
      for(;;)
      {
        int theParameterIndex = FindParameter(theReportIndex, thePattern, true);
        if(theParameterIndex < 0 || theParameterIndex > theSectionEnd) break;

        theKeyCount++;
        theReportIndex        = theParameterIndex + 1;
      }

      return theKeyCount;
    }

    /// <summary>
    /// Unlike GetKeyCount, it does not call Buffer_Refresh, so it reads the buffer as it stands. A
    /// missing section gives an empty list.
    /// </summary>
    public   ArrayList GetKeys(string theSectionName, string thePattern = C_Pattern_Non_CommentToken)
    {
      ArrayList theKeys     = new ArrayList();
      int    theCurrentIndex= -1;
      int    theSectionIndex= -1;
      int    theSectionEnd  = -1;
      int    theKeyIndex    = -1;
      string theMatchString = "";
      string theMatch       = "";
      string theKey         = "";
      string[] theMatchArray    = null;
      
      theSectionIndex = FindSection(0, theSectionName, true);
      if (theSectionIndex >= 0 )
      {
        theSectionEnd   = FindSection(theSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
        if( theSectionEnd < 0 ) theSectionEnd = m_ConfigFileBuffer.Length;

        theCurrentIndex = theSectionIndex;
        for(;;)
        {
          // FindParameter returns the key's offset, so the next search starts one past it and
          // finds the following line.
          theKeyIndex = FindParameter(theCurrentIndex, thePattern, true);
          if(theKeyIndex >= 0) theMatchString = m_ConfigFileBuffer.Substring(theKeyIndex);
          if(theKeyIndex < 0 ) break;
          if(!(theKeyIndex < theSectionEnd) ) break;

          // m_Match still holds the FindParameter result. With the default pattern, group 2 runs
          // greedily to the last '=' on the line, so "a=b=c" gives "a=b", and the split below
          // keeps "a".
          theMatch      = m_Match.Groups[2].Value;
          theMatchArray = theMatch.Split(new char[] {'='});
          theKey        = theMatchArray[0].Trim();
          theKeys.Add(theKey);

          theCurrentIndex  = theKeyIndex+1;
        }
      }

      return theKeys;
    }

    /// <summary>
    /// Splits "key=value ; comment" into the key, each space- or tab-separated token of the value,
    /// and the comment, so "Size=10 20 ;dims" gives Size, 10, 20 and dims. Text after a second '='
    /// is dropped, the key and comment are not trimmed, and doubled blanks inside the value give
    /// empty tokens.
    /// </summary>
    public static ArrayList Get_Entry_Fields(ref string theEntry)
    {
      ArrayList theFieldsArrayList = new ArrayList();

      string[] theEntryArray  = theEntry.Split(new char[] {'='});
      string   theField       = theEntryArray.GetUpperBound(0) >= 0 ? theEntryArray[0] : "";
      string   theValue       = theEntryArray.GetUpperBound(0) >= 1 ? theEntryArray[1] : "";

      string[] theValueArray  = theValue.Split(new char[] {';'});
      string   theProperty    = theValueArray.GetUpperBound(0) >= 0 ? theValueArray[0] : "";
      theProperty             = theProperty.Trim(new char[] {' ', '\t'});
      string   theComment     = theValueArray.GetUpperBound(0) >= 1 ? theValueArray[1] : "";
      
      string[] thePropertyArray=theProperty.Split(new char[] {' ', '\t'});

      theFieldsArrayList.Add(theField);
      foreach(string theFieldProperty in thePropertyArray) theFieldsArrayList.Add(theFieldProperty);
      theFieldsArrayList.Add(theComment);

      return theFieldsArrayList;
    }
    
    /// <summary>
    /// Looks up each key by calling Get_Section_Entry on the text passed as theSectionName. The
    /// result has one entry per key, with "" for a key that is not found.
    /// </summary>
    public static ArrayList Get_Section_Entries(ref string   theSectionName, ref ArrayList theSectionKeys)
    {
      ArrayList theSectionEntries  = new ArrayList();
      foreach(string theSectionKey in theSectionKeys) theSectionEntries.Add(Get_Section_Entry(ref theSectionName, theSectionKey));

      return theSectionEntries;
    }
    
    /// <summary>
    /// The key goes into the pattern unescaped and needs no '=' after it, so it matches the first
    /// line that starts with it: key "Col" finds "Color=red". The result is element 1 of
    /// REX.GetGroups, or "" when there are fewer elements.
    /// </summary>
    public static string Get_Section_Entry (ref string theSectionContents, string theSectionKey)
    {
      string theSectionEntry = "";
      string thePattern      = string.Format(@"\r\n({0}.*)\r\n", theSectionKey);
      Match  theMatch        = Regex.Match(theSectionContents, thePattern);
      if(theMatch.Success)
      {
        string[] myGroups = REX.GetGroups(ref theMatch);
        theSectionEntry   = myGroups.GetUpperBound(0) >= 1 ? myGroups[1] : "";
      }
      else
      {
        theSectionEntry   = "";
      }
      return theSectionEntry;
    }

    /// <summary>
    /// Starts the walk over all keys. It loads every section name and stops at the first section
    /// that has at least one key, with m_KeyIndex at 0. It returns false when no section has keys.
    /// Call it before GetNextParameter and the GetCurrent methods.
    /// </summary>
    public bool GetFirstParameter()
    {
      bool theStatus    = false;
      int  theKeyCount  = 0    ;
      int  theSectionCount= 0  ;
      string theSection = "";

      m_SectionList = GetSectionNames(C_Pattern_Non_WhitespaceToken);
      theSectionCount = m_SectionList.Count;
      if( !(theSectionCount > 0) ) theStatus = false;
      else
      {
        m_SectionIndex = 0;
        while(m_SectionIndex < m_SectionList.Count)
        {
          theSection   = m_SectionList[m_SectionIndex].ToString();
          m_KeyList    = GetKeys(theSection, C_Pattern_Non_CommentToken);
          theKeyCount  = m_KeyList.Count;

          m_KeyIndex   = 0;
          if( !(m_KeyIndex < theKeyCount) )
          {
            m_SectionIndex++;
          }
          else
          {
            theStatus = true;
            break;
          }
        }
      }
      return theStatus;
    }

    /// <summary>
    /// Advances to the next key, moving on to later sections and skipping those without keys.
    /// Returns false when the walk is over or when GetFirstParameter has not been called.
    /// </summary>
    public bool GetNextParameter()
    {
      bool   theStatus       = false;
      int    theKeyCount     = 0    ;
      int    theSectionCount = 0    ;
      string theSection      = ""   ;

      if(m_SectionList == null) return false;
      if(m_KeyList     == null) return false;

      theSectionCount = m_SectionList.Count;

      for(;;)
      {
        theKeyCount = m_KeyList.Count;
        m_KeyIndex++;
        if( m_KeyIndex < m_KeyList.Count)
        {
          theStatus = true;
          break;
        }
        else
        {
          m_SectionIndex++;
          if( m_SectionIndex < theSectionCount )
          {
            theSection  = m_SectionList[m_SectionIndex].ToString();
            m_KeyList   = GetKeys(theSection, C_Pattern_Non_CommentToken);
            // Set to -1 so that the m_KeyIndex++ at the top of the loop lands on 0 for the new
            // section.
            m_KeyIndex  = -1;
          }
          else
          {
            theStatus = false;
            break;
          }
        }
      }
      return theStatus;
    }

    /// <summary>
    /// Needs GetFirstParameter to have filled m_SectionList.
    /// </summary>
    public string    GetCurrentSection()
    {
      string theName = ""  ;
      if     (!(m_SectionList.Count > 0)) theName = "";
      else if(m_SectionList[m_SectionIndex] == null) theName = "";
      else theName = m_SectionList[m_SectionIndex].ToString();

      return theName;
    }

    /// <summary>
    /// Returns "" when there is no key list or the index has run past it, as after GetNextParameter
    /// returns false.
    /// </summary>
    public string GetCurrentKey()
    {
      string theKey = ""  ;
      if     (m_KeyList == null) theKey = "";
      else if(!(m_KeyIndex < m_KeyList.Count)) theKey = "";
      else if(m_KeyList[m_KeyIndex] == null) theKey = "";
      else return m_KeyList[m_KeyIndex].ToString();

      return theKey;
    }

    /// <summary>
    /// Reads the current key's value through GetParameter, which refreshes the buffer first, so a
    /// newer file on disk is seen.
    /// </summary>
    public string GetCurrentValue()
    {
      string theValue = "";

      if     (m_SectionList == null) theValue = "";
      else if(!(m_SectionIndex < m_SectionList.Count)) theValue = "";
      else if(m_SectionList[m_SectionIndex] == null) theValue = "";
      else if(m_KeyList[m_KeyIndex] == null) theValue = "";
      else
      {
        string theSectionName  = m_SectionList[m_SectionIndex].ToString();
        string theKey          = m_KeyList    [m_KeyIndex    ].ToString();
        theValue               = GetParameter(theSectionName, theKey);
      }

      return theValue;
    }
    
    /// <summary>
    /// Case-insensitive; theSectionName is used as a regex fragment. As in FindSection, only a
    /// header at a line start counts.
    /// </summary>
    public bool SectionExists(string theSectionName)
    {
      bool theStatus         = false;
      Buffer_Refresh(); 

      int  theStart          = 0;
      string thePattern      = String.Format(C_Generator_Section, theSectionName);
      // Without Multiline, ^ matches only at the buffer start, so (^|\n) accepts a header at
      // offset 0 or after any line feed. The earlier refresh means a newer file on disk is
      // checked.
      Regex theRegex         = new Regex (@"(^|\n)" + thePattern, RegexOptions.IgnoreCase);
      Match theMatch         = theRegex.Match(m_ConfigFileBuffer, theStart);

      if(theMatch.Success)  theStatus = true ;
      else                  theStatus = false;

      return theStatus;
    }

    // ----------- Get ---------
    public static string StripComments(string theLine)
    {
      // Cuts at the first ';' and trims tabs, spaces and line breaks from both ends, so "  Key=1 ;
      // c\r\n" gives "Key=1".
      string theStripedOfComments = theLine             ;
      char[] junk                 = {'\t', '\r', '\n', ' '};
      int    index                =theStripedOfComments.IndexOf(';');

      if(!(index < 0) )  theStripedOfComments = theStripedOfComments.Substring(0, index);
      theStripedOfComments = theStripedOfComments.Trim(junk);

      return theStripedOfComments;
    }
    
    /// <summary>
    /// Returns the section's lines without their CRLFs, with the header first when
    /// theNameIsIncluded. Body lines lose trailing whitespace. With comments excluded, text from
    /// ';' on is cut, so a comment-only line becomes "" but keeps its slot. A blank line before the
    /// next header comes back as "", and a missing section gives an empty list.
    /// </summary>
    public ArrayList GetSectionLines (string theSectionName, bool theNameIsIncluded = false, bool theCommentsAreIncluded = true)
    {
      ArrayList             theSectionLines             = new ArrayList();
      int                   theBeginSectionIndex        = -1          ;
      int                   theSectionEnd               = -1          ;
      int                   indexEOL                    = -1          ;
      int                   commentIndex                = -1          ;
      string                theSectionIncludingName     = ""          ;
      string                theHeaderLine               = ""          ;
      string                theBodyNextLine             = ""          ;
      
      Regex crlf                                        = new Regex (C_Pattern_CRLF, RegexOptions.IgnoreCase);

      theBeginSectionIndex = FindSection(0, theSectionName, true);
      if ( !(theBeginSectionIndex < 0) )
      {
        theSectionEnd = FindSection(theBeginSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
        if (theSectionEnd < 0) theSectionEnd = m_ConfigFileBuffer.Length;
        
        theSectionIncludingName =
          m_ConfigFileBuffer.Substring(theBeginSectionIndex, theSectionEnd - theBeginSectionIndex);
      }

      if (theSectionIncludingName.Length > 0)
      {
        indexEOL                 = 0;
        Match m1 = crlf.Match(theSectionIncludingName, indexEOL);
        if(m1.Success)
        {
          theHeaderLine              = theSectionIncludingName.Substring(indexEOL, m1.Index-indexEOL);
          indexEOL                   = m1.Index+m1.Length;
          if(theNameIsIncluded)
          {
            if(!theCommentsAreIncluded)
            {
              commentIndex                = theHeaderLine.IndexOf(";");
              if(!(commentIndex < 0)) theHeaderLine = theHeaderLine.Substring(0, commentIndex);
            } 
            theSectionLines.Add(theHeaderLine);
          }
        }
        
        while(indexEOL < theSectionIncludingName.Length)
        {
          Match m2 = crlf.Match(theSectionIncludingName, indexEOL);
          if(m2.Success)
          {
            theBodyNextLine   = theSectionIncludingName.Substring(indexEOL, m2.Index - indexEOL).TrimEnd();
            indexEOL          = m2.Index+m2.Length;
          }
          else
          {
            theBodyNextLine   = theSectionIncludingName.Substring(indexEOL);
            indexEOL         += theBodyNextLine.Length;
          }
          
          if(!theCommentsAreIncluded)
          {
            commentIndex                = theBodyNextLine.IndexOf(";");
            if(!(commentIndex < 0))
            {
              theBodyNextLine = theBodyNextLine.Substring(0, commentIndex);
              theBodyNextLine = theBodyNextLine.TrimEnd(new char[] {' ', '\t'} );
            }
          }
          theSectionLines.Add(theBodyNextLine);
        }
      }

      return theSectionLines;
    }

    /// <summary>
    /// Returns the raw text from the header, or from the line after it, up to the next header or
    /// the buffer end, with CRLFs and blank lines kept. For "\r\n[A]\r\nx=1\r\n[B]" the body is
    /// "x=1\r\n". A missing section gives "".
    /// </summary>
    public string GetSection(string theSectionName, bool theNameIsIncluded = false, bool theCommentsAreIncluded = true)
    {
      string   theSection          = "";
      int      theBeginSectionIndex= 0 ;
      int      theSectionEnd        = 0 ;
      int      sectionLength       = 0;
      int      theIndexEOL          = 0 ;
      
      theBeginSectionIndex = FindSection(0, theSectionName, true);
      if (theBeginSectionIndex > 0)
      {
        theSectionEnd = FindSection(theBeginSectionIndex + 1, C_Pattern_Non_WhitespaceToken, true);
        if (theSectionEnd < 0) theSectionEnd = m_ConfigFileBuffer.Length;
        
        theIndexEOL= FindLine(theBeginSectionIndex + 1, true);
        if (theNameIsIncluded)
        {
          sectionLength = theSectionEnd - theBeginSectionIndex;
          theSection        = m_ConfigFileBuffer.Substring(theBeginSectionIndex, sectionLength);
        }
        else
        {
          sectionLength = theSectionEnd - theIndexEOL;
          theSection        = m_ConfigFileBuffer.Substring(theIndexEOL, sectionLength);
        }
      }

      return theSection;
    }

    public static string PurgeJunk(string theString)
    {
      MessageBox.Show("PurgeJunk() is not implemented");
      
      string theJunkLess     = theString;
      int    theStart        = 0        ;
      string thePattern      = C_Pattern_Junk;
      Regex  theRegex        = new Regex      (thePattern, RegexOptions.IgnoreCase);
      Match  theMatch        = theRegex.Match (theJunkLess, theStart);

      if (theMatch.Success)
      {
        int theJunkIndex  = theMatch.Index;
        theJunkLess       = theString.Substring(0, theJunkIndex);
      }

      return theJunkLess;
    }
    
    /// <summary>
    /// Works on the given string, not the buffer, and removes one whitespace-led ';' comment ending
    /// before a CRLF per pass, each pass starting from the beginning. Because \s+ also takes line
    /// breaks, "a=1\r\n;c\r\nb=2\r\n" becomes "a=1\r\nb=2\r\n". It calls Buffer_Dirty on this
    /// object.
    /// </summary>
    private string PurgeComments(string theString)
    {
      string theNewString    = theString;
      for(;;)
      {
        int    theStart        = 0;
        string thePattern      = C_Pattern_Comment_EndOfLine;
        Regex  theRegex        = new Regex      (thePattern, RegexOptions.IgnoreCase);
        Match  theMatch        = theRegex.Match(theNewString, theStart);
        
        if (theMatch.Success)
        {
          theStart              = theMatch.Groups[1].Index;
          string theGroupString = theNewString.Substring(theStart);
          int theCommentLength  = theMatch.Groups[1].Length;
          theNewString          = REX.StringRemove(theNewString, theStart, theCommentLength);
        }
        else
        {
          break;
        }
      }
      
      Buffer_Dirty();
      return theNewString;
    }

    /// <summary>
    /// Builds "\r\n;" followed by theCount − 1 copies of theString and a CRLF; the defaults give
    /// ';' plus 79 '=', 80 characters in all.
    /// </summary>
    public static string CreateDivider(string theString = "=", int theCount = 80)
    {
      string theDividor = "";
      
      theDividor += "\r\n" + ";";
      for(int i = 0; i < theCount-1; i++) theDividor += theString;
      theDividor += "\r\n";
      return theDividor;
    }

    /// <summary>
    /// "a=1,b" gives the rows {a,1} and {b,""}. Parts after a second '=' are dropped, and nothing
    /// is trimmed.
    /// </summary>
    public static string[,]  GetProperties(string thePropertyList)
    {
      char[] theDelimiters    = new char[]{','};
      char[] equalDelimiters  = new char[]{'='};

      string[] thePairArray   = thePropertyList.Split(theDelimiters);
      int theCount            = thePairArray.GetUpperBound(0) + 1; 
      string[,] theStringArray= new string[theCount, 2];

      for(int pair = thePairArray.GetLowerBound(0); 
              pair <= thePairArray.GetUpperBound(0); 
              pair++)
      {
        string[] field = thePairArray[pair].Split(equalDelimiters);
        if( field.GetUpperBound(0) >= 0) theStringArray[pair, 0] = field[0]; else theStringArray[pair, 0] = "";
        if( field.GetUpperBound(0) >= 1) theStringArray[pair, 1] = field[1]; else theStringArray[pair, 1] = "";
      }

      return theStringArray;
    }

    // FIND METHODS -------------------------------------------------------------------
    public int FindSection  (int theIndex, string theSectionName = C_Pattern_Non_WhitespaceToken, bool theDirection = true)
    {
      int   theFoundIndex          = -1               ;
      string theEol                = ""               ;
      int    theInternalIndex      = -1               ;
      // Section names match in any letter case, as in SectionExists.
      string thePattern            = "(?i)" + String.Format(C_Generator_Section, theSectionName);

      // The match must start a line: a hit not preceded by '\n' is skipped by searching again one
      // character later. A hit at offset 0 ends the loop and is returned as found.
      theFoundIndex = theInternalIndex = Find(thePattern, theIndex, theDirection);
      while( theInternalIndex > 0)
      {
        theEol = m_ConfigFileBuffer.Substring(theInternalIndex - 1, 1);
        if(theEol != "\n") { theFoundIndex    = theInternalIndex = Find(thePattern, theInternalIndex + 1, theDirection); }
        else               { theFoundIndex    = theInternalIndex;    break                           ; }
      }
      
      return theFoundIndex;
    }

    /// <summary>
    /// Returns the offset of the ';' that starts a comment line, or -1. A backward search finds the
    /// last such line ending before theIndex.
    /// </summary>
    public int FindComment  (int theIndex, bool theDirection = true)
    {
      int   theFoundIndex          = -1               ;

      theFoundIndex = Find(C_Pattern_CRLF_Comment, theIndex, theDirection);
      if(theFoundIndex >= 0) theFoundIndex += "\r\n".Length;

      return theFoundIndex;
    }

    /// <summary>
    /// Returns the first character of a line that does not begin with ';', or -1. Empty lines
    /// count, because [^;] also matches their \r.
    /// </summary>
    public int FindNonComment  (int theIndex, bool theDirection = true)
    {
      int   theFoundIndex          = -1               ;

      theFoundIndex = Find(C_Pattern_NonComment, theIndex, theDirection);
      if(theFoundIndex >= 0) theFoundIndex += "\r\n".Length;
      
      return theFoundIndex;
    }

    /// <summary>
    /// All the Find methods search through this one. It returns an absolute buffer offset and
    /// stores the match in m_Match and m_MatchIndex. A forward search runs on the text from
    /// theStart in Multiline mode, so ^ also matches at theStart. A backward search runs right to
    /// left on the text before theStart, so a match must end at or before it.
    /// </summary>
    public int Find        (string thePattern      = C_Pattern_Token_AnyCharacter, 
                            int    theStart        = 0, 
                            bool   theDirection    = true)
    {
      RegexOptions theMode                         ;
      if(theStart < 0) { return m_MatchIndex = -1; }

      if(theDirection)
      {
        theMode              = RegexOptions.Multiline;
        m_Match              = Regex.Match(m_ConfigFileBuffer.Substring(theStart), thePattern, theMode);
        if(m_Match.Success)
        { 
          // m_Match.Index is relative to the substring, so theStart is added back.
          m_MatchIndex = theStart + m_Match.Index;
        } 
        else
        {
          m_MatchIndex = -1;
        }
      }
      else
      {
        theMode              = RegexOptions.Multiline | RegexOptions.RightToLeft;
        m_Match              = Regex.Match(m_ConfigFileBuffer.Substring(0, theStart), thePattern, theMode);
        // This substring starts at 0, so its indexes are already absolute.
        if(m_Match.Success) m_MatchIndex = m_Match.Index; else m_MatchIndex = -1;
      }

      return m_MatchIndex;
    }
    
    /// <summary>
    /// Returns the offset just past the next CRLF, which is the start of the following line.
    /// Searching backwards, it returns the start of the line after the last CRLF before theStart.
    /// It returns -1 when there is no CRLF or theStart is negative.
    /// </summary>
    public int FindLine     (int theStart, bool theDirection = true)
    {
      int theEol              = 0;
      theEol = Find(C_Pattern_CRLF, theStart, theDirection);
      if(theEol >= 0) theEol += "\r\n".Length;

      return theEol;
    }
    
    /// <summary>
    /// Finds a "key=" line whose key matches theKey and returns the offset of the key's first
    /// character. The key must start the line: with the default pattern, comment lines and indented
    /// lines do not match, and a header line matches only if it contains '='.
    /// </summary>
    public int FindParameter(int theStart, string theKey = C_Pattern_Non_CommentToken, bool theDirection = true)
    {
      int theParameter        = -1;
      string thePattern       = string.Format(C_Generator_Parameter_Find, theKey, C_Pattern_Non_CRLF);
      theParameter            = Find(thePattern, theStart, theDirection);
      if(theParameter >= 0) theParameter += "\r\n".Length;
      
      return theParameter;
    }

    /// <summary>
    /// Keeps the text before the first ';' and splits it on commas without trimming, so "x,y ;c"
    /// gives "x" and "y ".
    /// </summary>
    public static ArrayList GetEntryFields(string theEntry)
    {
      string[] theEntryArray  = theEntry.Split(new char[]{';'});
      string[] fields         = theEntryArray[0].Split(new char[]{','});
      ArrayList  theFieldsArrayList = new ArrayList();
     
      foreach (string field in fields) theFieldsArrayList.Add(field);

      return theFieldsArrayList;
    }
    
    /// <summary>
    /// Empties or creates the section, then inserts theSectionContents at the start of the line
    /// after the header. After ClearSection, that line is the single empty line it left, so
    /// "[A]\r\n\r\n" with "x=1\r\n" becomes "[A]\r\nx=1\r\n\r\n".
    /// </summary>
    public void SetSection(string theSectionName, string theSectionContents)
    {
      if(SectionExists(theSectionName)) ClearSection(theSectionName);
      else                              CreateEmptySection(theSectionName);
      
      int theSectionIndex  = FindSection          (0, theSectionName, true);
      int theInsertIndex   = FindLine             (theSectionIndex + 1, true);
      if(theInsertIndex < 0) theInsertIndex = m_ConfigFileBuffer.Length-1;
      
      m_ConfigFileBuffer   = REX.StringInsert     (m_ConfigFileBuffer, theSectionContents, theInsertIndex);
      Buffer_Dirty();
    }
  }
}
