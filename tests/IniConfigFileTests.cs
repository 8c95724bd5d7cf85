/*
 * Exercises the INI configuration class against real files in a fresh temporary folder: first one
 * test per use, then the rules those uses rest on. Each test writes its input lines with Open,
 * acts through the class, and compares the saved text, the in-memory Buffer or the returned values
 * with expected results. Lines builds the expected text with a leading line break that a freshly
 * written input file lacks. A file the class has rewritten therefore equals Lines, while an
 * untouched one still matches its raw text. WinForms-dependent calls go through Ui.Run, so their
 * timers and dialogs are served on one UI thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

using APP_LIB;
using INICFG_LIB;

namespace Tests
{
    public class IniConfigFileTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so tests do not share files; xUnit builds a new
        /// instance for every test.
        /// </summary>
        readonly String myDirectory = Path.Combine(Path.GetTempPath(), "inicfg_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes it, so Dispose can put the process back where it
        /// was.
        /// </summary>
        readonly String myCurrentDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// Making the temp folder current keeps any relative path used during a test inside it.
        /// </summary>
        public IniConfigFileTests() { System.IO.Directory.CreateDirectory(myDirectory); Environment.CurrentDirectory = myDirectory; }
        /// <summary>
        /// Restores the working directory before deleting, since the current folder may refuse
        /// deletion; true removes every file the test left.
        /// </summary>
        public void Dispose() { Environment.CurrentDirectory = myCurrentDirectory; System.IO.Directory.Delete(myDirectory, true); }

        String PathOf(String theName) { return Path.Combine(myDirectory, theName); }
        String Text(String theName = "my.ini") { return File.ReadAllText(PathOf(theName)); }

        // Writes the lines as a file and opens it the way a caller does, leaving ConfigControl alone.
        IniConfigFile Open(String theName, params String[] theLines)
        {
            // Joins the lines with CRLF and ends with one, with no leading break; false opens
            // without touching ConfigControl, so the file stays as written until an edit saves it.
            File.WriteAllText(PathOf(theName), String.Join("\r\n", theLines) + "\r\n");
            return new IniConfigFile(PathOf(theName), false);
        }

        // A buffer as LoadBuffer and the edits leave it: each line between "\r\n"s.
        static String Lines(params String[] theLines) { return "\r\n" + String.Join("\r\n", theLines) + "\r\n"; }

        #region USES
        //*******************************************************************
        // One test for each use of the file
        //*******************************************************************
        [Fact]
        public void OpenOrCreate()
        {
            // With a single argument, ConfigControl handling is on, so a missing file is created
            // with the header comment and a ConfigControl section.
            IniConfigFile theFile = new IniConfigFile(PathOf("new.ini"));
            String theText = Text("new.ini");
            Assert.StartsWith("\r\n; " + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " - Configuration File\r\n", theText);
            Assert.Matches(@"\[ConfigControl\]\r\n; Record of .*\r\nApplication=.+\r\nCreated=.+\r\nUpdated=.+\r\nAccessed=.+\r\n", theText);
            // The Application entry records the same name, version and build time that AppInfo
            // reports.
            Assert.Equal(AppInfo.GetApplicationConfigInfo(), theFile.GetParameter("ConfigControl", "Application"));

            // An empty path falls back to the config directory plus the executable's name with
            // .ini.
            Assert.Equal(Path.Combine(AppInfo.GetConfigDirectory(), Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".ini"), new IniConfigFile("", false).Fullpath);
        }

        [Fact]
        public void ReadValues()
        {
            // Name reads as Alpha, with the trailing spaces and the ; comment dropped. ;Off=1 is a
            // comment, not a key. In Grp1 the first = splits key from value, and the quotes around
            // a and b are removed, giving a=b.
            IniConfigFile theFile = Open("my.ini", "[S1]", "Name=Alpha   ; the name", "Size=10", ";Off=1", "Grp1='a'='b'", "Grp2=c=d", "[S2]", "Name=Beta");
            Assert.Equal("Alpha", theFile.GetParameter("S1", "Name"));
            Assert.Equal("Beta", theFile.GetParameter("S2", "Name"));
            // A commented-out key and an absent section both read as an empty string rather than
            // null.
            Assert.Equal("", theFile.GetParameter("S1", "Off"));
            Assert.Equal("", theFile.GetParameter("S9", "Name"));
            Assert.Equal(new ArrayList { "Name", "Size", "Grp1", "Grp2" }, theFile.GetKeys("S1"));
            // The second argument filters keys by regex, so Grp\d keeps Grp1 and Grp2.
            Assert.Equal(new ArrayList { "Grp1", "Grp2" }, theFile.GetKeys("S1", "Grp\\d"));
            Assert.Equal(4, theFile.GetKeyCount("S1"));
            // The Grp-prefixed values are joined in file order with commas: a=b and c=d give
            // a=b,c=d.
            Assert.Equal("a=b,c=d", theFile.GetParameterGroup("S1", "Grp"));
        }

        [Fact]
        public void WriteValues()
        {
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1", "B=2", "", "[S2]", "C=3");
            // A changed value is replaced in place, and the new key N goes after the section's
            // last key B, ahead of its blank line.
            theFile.SetParameter("S1", "A", "9");
            theFile.SetParameter("S1", "N", "5");
            // An empty value removes the C line rather than writing C=.
            theFile.SetParameter("S2", "C", "");
            // The missing section S3 is appended at the end after a blank line; the note follows
            // tab padding and a semicolon, and the padding depends on the 41 argument.
            theFile.SetParameter("S3", "Key", "Value", "note", 41);
            Assert.Equal(Lines("[S1]", "A=9", "B=2", "N=5", "", "[S2]", "", "[S3]", "Key=Value\t\t\t\t; note"), Text());

            // A section named in other letters, or named only inside a value, is written to without hanging.
            IniConfigFile theOther = Open("other.ini", "[S1]", "A=1", "[S2]", "Note=see [S9]");
            // Wait with a timeout turns a search that loops forever into a failed assertion
            // instead of a hung run. s1 finds [S1] regardless of case, and [S9] inside a value is
            // not taken as a header, so S9 is appended as a new section.
            Assert.True(Task.Run(() => { theOther.SetParameter("s1", "B", "2"); theOther.SetParameter("S9", "C", "3"); }).Wait(10000));
            Assert.Equal(Lines("[S1]", "A=1", "B=2", "[S2]", "Note=see [S9]", "", "[S9]", "C=3"), Text("other.ini"));
        }

        [Fact]
        public void InspectSections()
        {
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1 ; one", "", "[S2]", "B=2");
            Assert.Equal(new ArrayList { "S1", "S2" }, theFile.GetSectionNames());
            Assert.Equal(2, theFile.GetSectionCount());
            // SectionExists ignores case, so s2 finds [S2].
            Assert.True(theFile.SectionExists("s2"));
            Assert.False(theFile.SectionExists("S3"));
            // Without the header flag, the body starts just after the header line and keeps its
            // comment and trailing blank line.
            Assert.Equal("A=1 ; one\r\n\r\n", theFile.GetSection("S1"));
            Assert.Equal("[S2]\r\nB=2\r\n", theFile.GetSection("S2", true));
            // These flags return the header as a line and drop A's trailing comment, leaving the
            // blank line as an empty entry.
            Assert.Equal(new ArrayList { "[S1]", "A=1", "" }, theFile.GetSectionLines("S1", true, false));
            ArrayList theNames = new ArrayList { "S2", "S1" };
            // Sections come back in the order the names were given, not file order, each with its
            // header.
            Assert.Equal(new ArrayList { "[S2]\r\nB=2\r\n", "[S1]\r\nA=1 ; one\r\n\r\n" }, theFile.GetConfigSections(ref theNames));
        }

        [Fact]
        public void EditSections()
        {
            // The three blank lines after ConfigControl give Expunge_Multiple_Blank_Lines
            // something to collapse.
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1", "[S2]", "B=2", "[S3]", "C=3", "[ConfigControl]", "Created=now", "", "", "", "[S4]", "D=4");
            // On an existing section this empties it, removing A=1; on a missing one such as S5,
            // it appends an empty header at the end.
            theFile.CreateEmptySection("S1");
            theFile.CreateEmptySection("S5");
            theFile.ClearSection("S2");
            // ClearSection then SetSection swap S2's body for X=9 while keeping its header.
            theFile.SetSection("S2", "X=9\r\n");
            theFile.DeleteSection("S3");
            theFile.ClearConfigControlSection();
            theFile.Expunge_Multiple_Blank_Lines();
            // S1 keeps a blank line after its header, S3 is gone with its line, ConfigControl
            // keeps its header but loses Created, the three blanks shrink to one before S4, and S5
            // sits last after a blank line.
            Assert.Equal(Lines("[S1]", "", "[S2]", "X=9", "", "[ConfigControl]", "", "[S4]", "D=4", "", "[S5]"), Text());

            // A name in other letters finds its section, a header only inside a value ends none, and a missing one is let be.
            IniConfigFile theOther = Open("other.ini", "[S1]", "A=1", "[S2]", "B=2", "C=see [S1] x");
            // s2 finds [S2], and the [S1] inside C's value does not end S2, so both B and C are
            // replaced.
            theOther.SetSection("s2", "X=9\r\n");
            // A missing section is left alone without error.
            theOther.DeleteSection("S9");
            Assert.Equal(Lines("[S1]", "A=1", "[S2]", "X=9", ""), Text("other.ini"));
        }

        [Fact]
        public void InsertCommentsAndText()
        {
            // Each Insert call rewrites my.ini from these lines and opens it afresh, so every
            // assertion starts from the same file.
            String[] theLines = { "; head", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail" };
            Func<Action<IniConfigFile>, String> Insert = (theEdit) => { theEdit(Open("my.ini", theLines)); return Text(); };

            // With no section, SetComment prefixes a semicolon and places the line after the
            // file's opening comment, before the first header.
            Assert.Equal(Lines("; head", "; X", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetComment("", "", " X")));
            // Top/Before with no section puts the text at the very start, ahead of the buffer's
            // leading line break, which is why the expected text begins with X and then CRLF.
            Assert.Equal("X\r\n" + Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetString("", "", "X", FilePos.Top, GroupPos.Before)));
            // Bottom/Before lands ahead of the file's closing comment; the next case,
            // Bottom/After, goes past it.
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "X", "; tail"), Insert(f => f.SetString("", "", "X", FilePos.Bottom, GroupPos.Before)));
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail", "X"), Insert(f => f.SetString("", "", "X", FilePos.Bottom, GroupPos.After)));
            // Top/Before in S puts X directly under the header, ahead of S's leading comment; the
            // default placement on the next line goes after that comment, before the first key.
            Assert.Equal(Lines("; head", "[S]", "X", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetString("S", "", "X", FilePos.Top, GroupPos.Before)));
            Assert.Equal(Lines("; head", "[S]", "; sc", "X", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetString("S", "", "X")));
            // StringInsert takes its own line break, and at the bottom of S both groupings land
            // after B=2 and before the blank line.
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "X", "", "[T]", "C=3", "; tail"), Insert(f => f.StringInsert("S", "", "X\r\n", FilePos.Bottom, GroupPos.Before)));
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "X", "", "[T]", "C=3", "; tail"), Insert(f => f.StringInsert("S", "", "X\r\n", FilePos.Bottom, GroupPos.After)));
            // With a key named, the text follows A=1 and precedes the comment after it.
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "X", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.StringInsert("S", "A", "X\r\n", FilePos.Top, GroupPos.Before)));
            // SetComment after a key goes past the comment lines that follow A, so ;X sits just
            // before B.
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", ";X", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetComment("S", "A", "X")));
            // The missing key Z adds nothing to the content.
            Assert.Equal(Lines("; head", "[S]", "; sc", "A=1", "; ac", "B=2", "", "[T]", "C=3", "; tail"), Insert(f => f.SetComment("S", "Z", "X")));
        }

        [Fact]
        public void WalkEveryParameter()
        {
            IniConfigFile theFile = Open("my.ini", "[E]", "[S1]", "A=1", "B=2 ; two", "[S2]", "C=3");
            ArrayList theWalk = new ArrayList();
            // GetFirstParameter and GetNextParameter return false once no entry is left; between
            // calls, the current section, key and value describe the entry reached.
            for (bool theMore = theFile.GetFirstParameter(); theMore; theMore = theFile.GetNextParameter())
                theWalk.Add(theFile.GetCurrentSection() + "/" + theFile.GetCurrentKey() + "=" + theFile.GetCurrentValue());
            // The empty [E] section yields no step, and B's trailing comment is cut from its
            // value.
            Assert.Equal(new ArrayList { "S1/A=1", "S1/B=2", "S2/C=3" }, theWalk);
            // A file whose only section is empty has nothing to walk.
            Assert.False(Open("empty.ini", "[E]").GetFirstParameter());
        }

        [Fact]
        public void Backup()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            // Without a path, the copy goes beside the file as the name, an underscore, a
            // yyyyMMddTHHmmss stamp and .ini.
            theFile.Backup();
            theFile.Backup(PathOf("named.ini"));
            String[] theCopies = System.IO.Directory.GetFiles(myDirectory, "my_*.ini");
            // named.ini does not match my_*.ini, so exactly one stamped copy is expected.
            Assert.Single(theCopies);
            Assert.Matches(@"^my_\d{8}T\d{6}\.ini$", Path.GetFileName(theCopies[0]));
            // Both copies hold the buffer as loaded, with its leading line break, not the file's
            // raw text.
            Assert.Equal(Lines("[S]", "A=1"), File.ReadAllText(theCopies[0]));
            Assert.Equal(Lines("[S]", "A=1"), Text("named.ini"));
        }

        [Fact]
        public void ExportImportAppend()
        {
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1 ; one", "[S2]", "B=2", "[S3]", "C=3");
            ArrayList theNames = new ArrayList { "S1", "S3" };
            theFile.Export_Sections(PathOf("export.ini"), ref theNames);
            IniConfigFile theExport = new IniConfigFile(PathOf("export.ini"), false);
            // The exported file gets a ConfigControl section ahead of the chosen sections, with S2
            // left out.
            Assert.Equal(new ArrayList { "ConfigControl", "S1", "S3" }, theExport.GetSectionNames());
            Assert.Equal("A=1 ; one\r\n\r\n", theExport.GetSection("S1"));

            Open("import.ini", "[S2]", "B=20", "[S9]", "Z=9");
            theNames = new ArrayList { "S2" };
            theFile.Import_Sections(PathOf("import.ini"), ref theNames);
            // Only S2's body is taken from import.ini, followed by a blank line; S9 is not named,
            // so it is not copied.
            Assert.Equal(Lines("[S1]", "A=1 ; one", "[S2]", "B=20", "", "[S3]", "C=3"), Text());

            // theNames has passed by ref through Import_Sections; after both appends the file
            // holds exactly the second list's items joined as given.
            IniConfigFile.Append_Sections(PathOf("append.ini"), theFile.GetConfigSections(ref theNames));
            IniConfigFile.Append_Sections(PathOf("append.ini"), new ArrayList { "[A]\r\n", "x=1\r\n" });
            Assert.Equal("[A]\r\nx=1\r\n", Text("append.ini"));
        }

        [Fact]
        public void Edit_OpensTheChosenEditorOrNotepad()
        {
            // Prepending the stubs folder lets the name notepad resolve to the stub there, which
            // logs each path it is given to editor.log.
            Environment.SetEnvironmentVariable("PATH", Ui.StubsDirectory() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            IniConfigFile theFile = Open("my.ini", "[Options]", "Editor=notepad");
            int theDefaultResult = -1, theFallbackResult = -1;
            // theDismiss closes any form the calls open, such as a message box.
            Ui.Run(() =>
            {
                theDefaultResult = theFile.Edit();
                theFallbackResult = theFile.Edit(PathOf("missing_editor.exe"));
            }, true);
            // 0 for the configured editor and 1 when the given editor is missing, yet the log
            // shows my.ini opened twice, so the file still opens in that case.
            Assert.Equal(0, theDefaultResult);
            Assert.Equal(1, theFallbackResult);
            Assert.Equal(new String[] { PathOf("my.ini"), PathOf("my.ini") }, Ui.LogLines("editor.log", 2));
        }

        [Fact]
        public void Delete()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            Open("other.ini", "[S]");
            // A path argument deletes that file only, and no argument deletes the file this object
            // opened.
            theFile.Delete(PathOf("other.ini"));
            Assert.False(File.Exists(PathOf("other.ini")));
            Assert.True(File.Exists(PathOf("my.ini")));
            theFile.Delete();
            Assert.False(File.Exists(PathOf("my.ini")));
        }

        [Fact]
        public void SavingAndReloading()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            // With default settings a change is saved at once.
            theFile.SetParameter("S", "A", "2");
            Assert.Equal(Lines("[S]", "A=2"), Text());

            // 50 ms between retries keeps the test short while the lock is held for about 300 ms.
            theFile.Try_Catch_Sleep_Time = 50;
            // FileShare.None blocks the save until the other thread releases the lock after 300
            // ms, so the retry loop can succeed.
            using (FileStream theLock = new FileStream(PathOf("my.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                new Thread(() => { Thread.Sleep(300); theLock.Dispose(); }).Start();
                theFile.SetParameter("S", "A", "3");
            }
            // A positive count shows that at least one save attempt failed and was retried.
            Assert.True(theFile.Try_Catch_Save_Events > 0);
            Assert.Equal(Lines("[S]", "A=3"), Text());
        }

        [Fact]
        public void EntryHelpers()
        {
            String theEntry = "key=v1 v2 ; note";
            // The key comes first, then the value's words split on spaces, then the comment text
            // after ; with its leading space.
            Assert.Equal(new ArrayList { "key", "v1", "v2", " note" }, IniConfigFile.Get_Entry_Fields(ref theEntry));
            String theSection = Lines("Editor=notepad ; ed", "Size=3");
            ArrayList theKeys = new ArrayList { "Edit", "Size", "None" };
            // Keys match entries by prefix, so Edit finds the Editor line, comment included; None
            // finds nothing and gets an empty string in its slot.
            Assert.Equal(new ArrayList { "Editor=notepad ; ed", "Size=3", "" }, IniConfigFile.Get_Section_Entries(ref theSection, ref theKeys));
            Assert.Equal("Size=3", IniConfigFile.Get_Section_Entry(ref theSection, "Size"));
            // Splits on commas, keeps the surrounding spaces and stops at the comment.
            Assert.Equal(new ArrayList { "a", " b " }, IniConfigFile.GetEntryFields("a, b ;c"));
            // Each comma item becomes a row of name and value, and b, having no =, gets an empty
            // value.
            Assert.Equal(new String[,] { { "a", "1" }, { "b", "" } }, IniConfigFile.GetProperties("a=1,b"));
            // Trims whitespace and the line break and drops the comment.
            Assert.Equal("val", IniConfigFile.StripComments("\t val ; c\r\n"));
            // The count includes the semicolon: 5 gives ; plus four dashes, wrapped in line
            // breaks.
            Assert.Equal("\r\n;----\r\n", IniConfigFile.CreateDivider("-", 5));
            String thePurged = null;
            // Runs on the UI thread with dismissal in case a form opens; only abc survives from
            // "abc  def".
            Ui.Run(() => thePurged = IniConfigFile.PurgeJunk("abc  def"), true);
            Assert.Equal("abc", thePurged);
        }

        [Fact]
        public void FindMethods()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "; c", "A=1");
            // Buffer is the file with a leading CRLF: [ sits at offset 2, ; at 7, A at 12, and the
            // length is 17.
            Assert.Equal(Lines("[S]", "; c", "A=1"), theFile.Buffer);
            // Searches go forward from the start offset; from 3 the header at 2 is behind, so the
            // result is -1.
            Assert.Equal(2, theFile.FindSection(0, "S"));
            Assert.Equal(-1, theFile.FindSection(3, "S"));
            Assert.Equal(12, theFile.FindParameter(0, "A"));
            // false searches backward: from 17, the end, the nearest key line back is A at 12.
            Assert.Equal(12, theFile.FindParameter(17, "\\S+", false));
            // FindComment from 0 hits ; at 7, and FindNonComment from 7 skips that comment line to
            // A at 12.
            Assert.Equal(7, theFile.FindComment(0));
            Assert.Equal(12, theFile.FindNonComment(7));
            // FindLine(2) gives the start of the next line, 7; searching backward from 12 returns
            // 12, which is already a line start.
            Assert.Equal(7, theFile.FindLine(2));
            Assert.Equal(12, theFile.FindLine(12, false));
            // Backward from the end, the only [ is at 2; a negative start finds nothing.
            Assert.Equal(2, theFile.Find("\\[", 17, false));
            Assert.Equal(-1, theFile.Find("A", -1));
        }
        #endregion // USES

        #region RULES
        //*******************************************************************
        // Rules and error paths that those uses rest on
        //*******************************************************************
        [Fact]
        public void ConfigControl_IsRefreshedOrAddedOnlyWhenAsked()
        {
            Open("kept.ini", "[S]", "A=1");
            // Opened without ConfigControl handling, the file is left exactly as written.
            Assert.Equal("[S]\r\nA=1\r\n", Text("kept.ini"));
            // true adds the ConfigControl section to a file that lacks one.
            new IniConfigFile(PathOf("kept.ini"), true);
            Assert.Contains("[ConfigControl]", Text("kept.ini"));

            IniConfigFile theFile = Open("old.ini", "[ConfigControl]", "Application=old", "Created=old", "Accessed=old");
            // Reopening with true keeps Created but refreshes Accessed and Application; a false
            // reopen then reads the result without changing it.
            new IniConfigFile(PathOf("old.ini"), true);
            theFile = new IniConfigFile(PathOf("old.ini"), false);
            Assert.Equal("old", theFile.GetParameter("ConfigControl", "Created"));
            Assert.NotEqual("old", theFile.GetParameter("ConfigControl", "Accessed"));
            Assert.Equal(AppInfo.GetApplicationConfigInfo(), theFile.GetParameter("ConfigControl", "Application"));
        }

        [Fact]
        public void SetParameter_FindsKeysWithRegexCharacters()
        {
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1");
            // Parentheses in the key are taken literally: the second call updates the same line,
            // and an empty value removes it.
            theFile.SetParameter("S1", "K(1)", "v");
            theFile.SetParameter("S1", "K(1)", "w");
            Assert.Equal(Lines("[S1]", "A=1", "K(1)=w"), Text());
            theFile.SetParameter("S1", "K(1)", "");
            Assert.Equal(Lines("[S1]", "A=1"), Text());
        }

        [Fact]
        public void KeyFoundOnlyInALaterSection_IsAbsent()
        {
            IniConfigFile theFile = Open("my.ini", "[S1]", "A=1", "[S2]", "B=2");
            // The key search stops at the next header, so S2's B is not read as S1's.
            Assert.Equal("", theFile.GetParameter("S1", "B"));
            Assert.Equal(new ArrayList { "A" }, theFile.GetKeys("S1"));
            theFile.SetParameter("S1", "B", "9");
            // Setting B in S1 adds a new line there and leaves S2's B untouched.
            Assert.Equal(Lines("[S1]", "A=1", "B=9", "[S2]", "B=2"), Text());
        }

        [Fact]
        public void CleanSectionComments_RemovesEveryCommentLineAndTail()
        {
            IniConfigFile theFile = Open("my.ini", "[O]", "; c0", "x=1", "; c1", "; c2", "; c3", "y=2 ; tail", "[P]", "; kept");
            theFile.CleanSectionComments("O");
            // Every comment line in O goes, and y's trailing comment goes too, leaving y=2 with
            // its space; P's comment stays.
            Assert.Equal(Lines("[O]", "x=1", "y=2 ", "[P]", "; kept"), Text());
        }

        [Fact]
        public void Directory_ReplacesTheFoldersKeepingTheName()
        {
            IniConfigFile theFile = Open("my.ini", "[S]");
            // Only the folder part changes, and the file name is kept.
            theFile.Directory = PathOf("other");
            Assert.Equal(PathOf("other"), theFile.Directory);
            Assert.Equal("my.ini", theFile.Filename);
        }

        [Fact]
        public void ReadOnly_KeepsTheFileUnchanged()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            // Edits reach the buffer, so reads see 2, but nothing is written to disk.
            theFile.ReadOnly = true;
            theFile.SetParameter("S", "A", "2");
            Assert.Equal("2", theFile.GetParameter("S", "A"));
            Assert.Equal("[S]\r\nA=1\r\n", Text());
        }

        [Fact]
        public void DeferredSave_LandsOnlyWhenTheTimerTicks()
        {
            String theBefore = null, theAfter = null;
            Ui.Run(() =>
            {
                IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
                // With AlwaysSaveBuffer off, the save is left to a WinForms timer, which only
                // fires while messages are pumped on this thread.
                theFile.AlwaysSaveBuffer = false;
                theFile.SetParameter("S", "A", "2");
                // After 300 ms with no message pumping, the file must still hold A=1.
                Thread.Sleep(300);
                theBefore = Text();
                // Pumping messages for a second lets the timer tick and write the change.
                for (Stopwatch theWatch = Stopwatch.StartNew(); theWatch.ElapsedMilliseconds < 1000; Thread.Sleep(10)) Application.DoEvents();
                theAfter = Text();
            });
            Assert.Equal("[S]\r\nA=1\r\n", theBefore);
            Assert.Equal(Lines("[S]", "A=2"), theAfter);
        }

        [Fact]
        public void BufferRefresh_PicksUpAnotherWritersChange()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            Assert.Equal("1", theFile.GetParameter("S", "A"));
            File.WriteAllText(PathOf("my.ini"), "[S]\r\nA=5\r\n");
            // The write time, five seconds ahead, makes the file newer than the loaded buffer, and
            // the next read picks up the new value.
            File.SetLastWriteTime(PathOf("my.ini"), DateTime.Now.AddSeconds(5));
            Assert.Equal("5", theFile.GetParameter("S", "A"));
        }

        [Fact]
        public void LoadBuffer_RetriesAReadThatFails()
        {
            IniConfigFile theFile = Open("my.ini", "[S]", "A=1");
            theFile.Try_Catch_Sleep_Time = 50;
            // The exclusive lock makes LoadBuffer's reads fail until the other thread releases it
            // after 300 ms.
            using (FileStream theLock = new FileStream(PathOf("my.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                new Thread(() => { Thread.Sleep(300); theLock.Dispose(); }).Start();
                theFile.LoadBuffer();
            }
            // Failed reads were counted and retried, and the buffer ends up with the file's
            // content plus its leading break.
            Assert.True(theFile.Try_Catch_Load_Events > 0);
            Assert.Equal(Lines("[S]", "A=1"), theFile.Buffer);
        }
        #endregion // RULES
    }
}
