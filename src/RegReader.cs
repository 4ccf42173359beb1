/*
 * Keeps a tree of checkable nodes on the main form and the program's small settings files. Each
 * tree node is saved as one "depth|checked|text|expanded" line in a text file and rebuilt from
 * that file. The code also re-sorts a node's children by text or by check state, and can add a
 * percent or fraction suffix to each parent that counts its checked descendants. It reads and
 * writes an eight-field comma-separated options line that mirrors menu check marks, and it turns
 * the registry's Owner value into a five-digit code kept in Reg.dat next to the executable. All
 * state is static and shared: TreeArray and NodeCounter carry lines between the tree walk, the
 * file and ShowNodes; nodesChecked and nodesTot carry counts from CountChecked back to DoPercents;
 * and every sort tags node state into the text with SetFlagCopy before moving nodes, then restores
 * it with FlagCopy.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cortex
{
    internal static class RegReader
    {
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;
        private const long HKEY_CURRENT_USER = -2147483647L;
        private const int LOCALE_SCURRENCY = 20;
        private const int LOCALE_STHOUSAND = 15;
        private const int LOCALE_SDECIMAL = 14;
        private const int LOCALE_IDIGITS = 17;
        private const int LOCALE_ICURRDIGITS = 25;

        public static string lstName = "";
        public static string SavePath;
        /// <summary>
        /// One "depth|checked|text|expanded" string per node, filled either by CreateList while
        /// walking the tree or by ReadFileToArray from a saved file.
        /// </summary>
        public static string[] TreeArray;
        /// <summary>
        /// Its meaning depends on who set it last. After BuildArrayFromTree it is the index of the
        /// last entry written; after ReadFileToArray it is the number of entries ShowNodes should
        /// build.
        /// </summary>
        public static int NodeCounter;
        /// <summary>
        /// Number of non-empty lines counted in the file, header included, by the first pass of
        /// ReadFileToArray.
        /// </summary>
        public static int FileLenCounter;
        /// <summary>
        /// First line of a tree file; WriteArrayToFile always writes "header", and ReadFileToArray
        /// stores whatever it finds there without checking it.
        /// </summary>
        public static string FileHeader;
        /// <summary>
        /// Shared with CountChecked: DoPercents resets this and nodesTot, CountChecked fills them,
        /// and DoPercents then reads them to build the suffix.
        /// </summary>
        public static int nodesChecked;
        public static int nodesTot;
        /// <summary>
        /// These preference flags mirror menu check marks. ReadPrefs sets each flag together with
        /// its menu item, and WritePrefs writes them back as "1" or "0".
        /// </summary>
        public static bool ShowPercent;
        public static bool ShowFraction;
        public static bool Check100;
        public static bool PromptDel;
        public static string FontSize;
        public static bool AutoLoad;
        /// <summary>
        /// Field 6 of the options line, rebuilt by ReadPrefs from every field between the sixth and
        /// the last, so it may hold commas.
        /// </summary>
        public static string AutoLoadPath;
        public static bool ShowIcons;
        public static string CoolName;
        public static string CoolVal;
        public static bool CoolBeans;

        private static int expandDepth;
        private static int removeDepth;
        private static int listDepth;
        private static int sortCheckUpDepth;
        private static int setFlagDepth;
        private static int percentDepth;
        private static int sortCheckDownDepth;
        private static int countDepth;
        private static int sortAZDepth;
        private static int sortZADepth;
        private static int flagCopyDepth;

        /// <summary>
        /// Entry points come from coredll.dll, the Windows CE core library, so these calls only
        /// resolve on that platform.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "CreateProcess")]
        public static extern int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDir, byte[] si, ProcessInfo pi);

        [DllImport("coredll.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyExW(int hKey, string lpSubKey, int ulOptions, int samDesired, ref int phkResult);

        [DllImport("Coredll", EntryPoint = "RegOpenKeyExW", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern long RegOpenKeyEx(long hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, long ulOptions, long samDesired, long phkResult);

        [DllImport("coredll.dll", EntryPoint = "RegCreateKeyExW", CharSet = CharSet.Unicode)]
        public static extern int RegCreateKeyExW(int hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, int lpSecurityAttributes, ref int phkResult, ref int lpdwDisposition);

        [DllImport("coredll.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegSetValueExW(int hKey, string lpValueName, int Reserved, int dwType, ref int lpData, int cbData);

        [DllImport("coredll.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegSetValueExWString(int hKey, string lpValueName, int Reserved, int dwType, string lpData, int cbData);

        [DllImport("coredll.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueExW(int hKey, string lpValueName, int lpReserved, ref int lpType, ref int lpData, ref int lpcbData);

        [DllImport("coredll.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueExWString(int hKey, string lpValueName, int lpReserved, ref int lpType, string lpData, ref int lpcbData);

        [DllImport("coredll.dll", EntryPoint = "RegCloseKey", CharSet = CharSet.Unicode)]
        public static extern int RegCloseKey(int hKey);

        [DllImport("coredll.dll", EntryPoint = "GetLocaleInfo", CharSet = CharSet.Unicode)]
        public static extern int GetLocaleInfo(int Locale, int LCType, string lpLCData, int cchData);

        /// <summary>
        /// Opens the key with RegCreateKeyExW, which also creates it when missing, then reads the
        /// value in two queries. The first query passes no buffer, so only dataSize is filled with
        /// the value's size. A string of that many '\0' characters is then built as the buffer for
        /// the second query. Return codes are stored in result but never checked, and the key is
        /// closed before the buffer is returned.
        /// </summary>
        public static string GetRegKey(int lBaseKey, string lSubKey, string lKey)
        {
            int keyHandle = 0;
            int disposition = 0;
            int result = RegCreateKeyExW(lBaseKey, lSubKey, 0, "", 0, 0, 0, ref keyHandle, ref disposition);
            int valueType = 1;
            int dataSize = 0;
            result = RegQueryValueExWString(keyHandle, lKey, 0, ref valueType, null, ref dataSize);
            // dataSize is the size the native call reports, so the buffer string can be longer
            // than the value itself; callers filter the extra characters out by character class.
            string data = new string('\0', dataSize);
            valueType = 1;
            result = RegQueryValueExWString(keyHandle, lKey, 0, ref valueType, data, ref dataSize);
            result = RegCloseKey(keyHandle);
            return data;
        }

        public static string GetUserID()
        {
            // -2147483647 is the same value as the HKEY_CURRENT_USER constant above.
            return GetRegKey(-2147483647, "\\ControlPanel\\Owner", "Owner");
        }

        /// <summary>
        /// Counts how many of the first 35 characters of the owner value are letters, digits,
        /// spaces or punctuation, and returns that many leading characters. '\0' padding is none of
        /// these, so a plain name followed by padding comes back without the padding.
        /// </summary>
        public static string GetUserNameShort()
        {
            char space = ' ';
            string owner = GetUserID();
            int usableChars = 0;
            // Indexes 0 through 34 are read unconditionally, so the owner string must be at least
            // 35 characters long here.
            for (int index = 0; index <= 34; index++)
            {
                if (char.IsLetterOrDigit(owner[index]) | owner[index] == space | char.IsPunctuation(owner[index]))
                {
                    usableChars = checked(usableChars + 1);
                }
            }
            return owner.Substring(0, usableChars);
        }

        /// <summary>
        /// Derives a five-digit code from the owner name. Usable characters are counted as in
        /// GetUserNameShort, long names are cut to five characters from each end, and the
        /// characters are summed with weights. The total is wrapped into 0..65535 and zero-padded
        /// to five digits.
        /// </summary>
        public static string GetUserValue()
        {
            char space = ' ';
            string owner = GetUserID();
            string shortName = null;
            long total = 0L;
            int usableChars = 0;
            for (int index = 0; index <= 34; index++)
            {
                if (char.IsLetterOrDigit(owner[index]) | owner[index] == space | char.IsPunctuation(owner[index]))
                {
                    usableChars = checked(usableChars + 1);
                }
            }
            // With ten or fewer usable characters the whole owner string is kept, but the summing
            // loop below reads only its first usableChars characters.
            if (usableChars < 11)
            {
                shortName = owner;
            }
            if (usableChars > 10)
            {
                // For more than ten usable characters, the head is characters 0-4 and the tail is
                // the five characters ending at the last usable one. For example, with 12 usable
                // characters the tail is indexes 7-11; the count is then pinned to 10 so the loop
                // reads exactly head plus tail.
                string head = owner.Substring(0, 5);
                string tail = owner.Substring(checked(usableChars - 5), 5);
                shortName = head + tail;
                usableChars = 10;
            }
            // Each character adds its character code times 99, and the first character also adds
            // 368. Example "AB": 368 + 65*99 = 6803, then 6803 + 66*99 = 13337.
            for (int position = 1; position <= usableChars; position++)
            {
                long charCode = Strings.Asc(shortName[position - 1]);
                long firstBonus = (position - 1 == 0) ? 1L : 0L;
                total = checked(firstBonus * 368L + total + charCode * 99L);
            }
            // Repeated subtraction of 65536 leaves the total in 0..65535, which is the remainder
            // modulo 65536 for a non-negative sum.
            while (total > 65535L)
            {
                total = checked(total - 65536L);
            }
            string code = total.ToString();
            // Left-pads with zeros to five digits; for example, "A" alone gives 6803, which
            // becomes "06803". Totals up to 65535 never exceed five digits, so no trimming is
            // needed.
            if (code.Length < 5)
            {
                if (code.Length == 4)
                {
                    code = "0" + code;
                }
                if (code.Length == 3)
                {
                    code = "00" + code;
                }
                if (code.Length == 2)
                {
                    code = "000" + code;
                }
                if (code.Length == 1)
                {
                    code = "0000" + code;
                }
            }
            return code;
        }

        /// <summary>
        /// Folder of the running assembly; Reg.dat, Options.dat and Help.htm are all looked up
        /// there.
        /// </summary>
        public static string GetCurrentPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Writes the header line, then every array element from index 0 to the upper bound on its
        /// own line. A null element is written as an empty line, which ReadFileToArray treats as
        /// the end of the data.
        /// </summary>
        public static object WriteArrayToFile(string[] ArrayVal, string strFileName)
        {
            StreamWriter writer = new StreamWriter(strFileName);
            FileHeader = "header";
            writer.WriteLine(FileHeader);
            for (int index = 0; index <= ArrayVal.GetUpperBound(0); index++)
            {
                writer.WriteLine(ArrayVal[index]);
            }
            writer.Close();
            return null;
        }

        /// <summary>
        /// Overwrites Reg.dat with a single line and returns false in every case.
        /// </summary>
        public static bool WriteFileValue(string DataToWrite)
        {
            string fileName = GetCurrentPath() + "\\Reg.dat";
            StreamWriter writer = new StreamWriter(fileName);
            writer.WriteLine(DataToWrite);
            writer.Close();
            return false;
        }

        public static string ReadFileValue()
        {
            string fileName = GetCurrentPath() + "\\Reg.dat";
            // A missing Reg.dat is first created holding "00000", the same five-digit shape
            // GetUserValue produces, so the read below always finds a first line.
            if (!File.Exists(fileName))
            {
                WriteFileValue("00000");
            }
            StreamReader reader = new StreamReader(fileName);
            string value = reader.ReadLine();
            reader.Close();
            return value;
        }

        /// <summary>
        /// Starts the browser with the path of Help.htm in the program folder as its command line;
        /// no startup data or process info is supplied, and the result is ignored.
        /// </summary>
        public static object ShowIEhelp()
        {
            byte[] startupInfo = null;
            ProcessInfo processInfo = null;
            CreateProcess("iexplore.exe", GetCurrentPath() + "\\Help.htm", IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, startupInfo, processInfo);
            return null;
        }

        /// <summary>
        /// The array is sized to every node in the tree, then filled by a depth-first walk from the
        /// first root node. NodeCounter starts at -1 so the first pre-increment in CreateList
        /// writes index 0. The lines are left in TreeArray, and the method itself returns null.
        /// </summary>
        public static string[] BuildArrayFromTree()
        {
            TreeArray = new string[Startup.frmMain.TreeView1.GetNodeCount(true)];
            NodeCounter = -1;
            CreateList(Startup.frmMain.TreeView1.Nodes[0]);
            return null;
        }

        /// <summary>
        /// Pre-order walk that writes the node's own line before its children's lines. That order
        /// is what ShowNodes relies on to rebuild parents before children.
        /// </summary>
        public static void CreateList(TreeNode node)
        {
            Application.DoEvents();
            NodeCounter = checked(NodeCounter + 1);
            int isChecked = node.Checked ? 1 : 0;
            int isExpanded = node.IsExpanded ? 1 : 0;
            // Example: a checked, collapsed child one level below the root gives "1|1|Milk|0".
            // listDepth is shared static state and is raised and lowered symmetrically around the
            // children, so it returns to its starting value.
            TreeArray[NodeCounter] = listDepth.ToString() + "|" + isChecked.ToString() + "|" + node.Text + "|" + isExpanded.ToString();
            if (node.Nodes.Count > 0)
            {
                listDepth = checked(listDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    CreateList(child);
                }
                listDepth = checked(listDepth - 1);
            }
        }

        /// <summary>
        /// Loads an embedded resource named "&lt;assembly name&gt;.&lt;name&gt;.ico"; a missing
        /// resource makes the stream null, and the Icon constructor fails.
        /// </summary>
        public static Icon GetIcon(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return new Icon(assembly.GetManifestResourceStream(assembly.GetName().Name + "." + name + ".ico"));
        }

        /// <summary>
        /// Reads the file twice. The first pass only counts lines up to the first empty or missing
        /// one. Example: "header", "A", "B" then end of file gives FileLenCounter 3, a three-slot
        /// array and NodeCounter 2. The second pass stores "A", "B" and a null; ShowNodes stops
        /// before index NodeCounter, so the null slot is never parsed.
        /// </summary>
        public static object ReadFileToArray(string flName)
        {
            string line;
            FileLenCounter = -1;
            StreamReader counter = new StreamReader(flName);
            do
            {
                line = counter.ReadLine();
                FileLenCounter = checked(FileLenCounter + 1);
            } while (!string.IsNullOrEmpty(line));
            counter.Close();
            TreeArray = new string[FileLenCounter];
            NodeCounter = checked(FileLenCounter - 1);
            StreamReader reader = new StreamReader(flName);
            FileHeader = reader.ReadLine();
            for (int index = 0; index <= FileLenCounter - 1; index++)
            {
                TreeArray[index] = reader.ReadLine();
            }
            reader.Close();
            // The tree is cleared before rebuilding, so loading replaces any nodes already shown.
            Startup.frmMain.TreeView1.Nodes.Clear();
            ShowNodes(Startup.frmMain.TreeView1);
            return null;
        }

        /// <summary>
        /// Rebuilds the tree from TreeArray entries 0..NodeCounter-1. current tracks the last node
        /// added and level tracks its depth, so each line's depth decides whether the new node is a
        /// sibling, a child, or a child of some ancestor.
        /// </summary>
        public static void ShowNodes(TreeView TV)
        {
            TreeNode current = null;
            int level = 0;
            for (int index = 0; index <= NodeCounter - 1; index++)
            {
                string[] parts = TreeArray[index].Split(new char[] { '|' });
                // The text is whatever lies between the first two fields and the last one, so a
                // '|' typed in a neuron's text stays in it.
                parts[2] = string.Join("|", parts, 2, parts.Length - 3);
                int lineLevel = Conversions.ToInteger(parts[0]);
                // Same depth makes a sibling of current, or the first root when nothing has been
                // added yet.
                if (lineLevel == level)
                {
                    if (current == null)
                    {
                        current = TV.Nodes.Add(parts[2]);
                    }
                    else
                    {
                        current = current.Parent.Nodes.Add(parts[2]);
                    }
                }
                else if (lineLevel > level)
                {
                    // A deeper line becomes a child of the last node added.
                    current = current.Nodes.Add(parts[2]);
                    level = lineLevel;
                }
                else
                {
                    // Climbs from current while the line's depth is still at or below level,
                    // ending at the node one level above the line. Example: current at depth 2 and
                    // a line at depth 1 climbs twice, reaching depth 0; level then goes back to 1
                    // and the new node is added under that depth-0 node.
                    for (; lineLevel <= level; level = checked(level - 1))
                    {
                        current = current.Parent;
                    }
                    level = checked(level + 1);
                    current = current.Nodes.Add(parts[2]);
                }
                if (Conversions.ToInteger(parts[1]) == 1)
                {
                    current.Checked = true;
                }
                // Expanded state is read from the last field, not from index 3, because the text
                // may have spread over several fields. The state is kept in Tag until ExpandTagged
                // acts on it.
                if (Conversions.ToInteger(parts[parts.Length - 1]) == 1)
                {
                    current.Tag = "Show";
                }
                // The whole tree is walked after every line. A tagged node keeps its tag, so it is
                // expanded again on later passes once its children have been added.
                ExpandTagged(Startup.frmMain.TreeView1.Nodes[0]);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Expands every node whose Tag equals "Show", then recurses into all children. The compare
        /// is a Visual Basic object comparison, so a null Tag simply does not match.
        /// </summary>
        public static void ExpandTagged(TreeNode node)
        {
            Application.DoEvents();
            if (Operators.ConditionalCompareObjectEqual(node.Tag, "Show", false))
            {
                node.Expand();
            }
            if (node.Nodes.Count > 0)
            {
                expandDepth = checked(expandDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    ExpandTagged(child);
                }
                expandDepth = checked(expandDepth - 1);
            }
        }

        /// <summary>
        /// Writes the options as one line of eight comma fields: percent, fraction, check100,
        /// promptDel, font, autoLoad, path, icons.
        /// </summary>
        public static object WritePrefs()
        {
            string percent = ShowPercent ? "1" : "0";
            string fraction = ShowFraction ? "1" : "0";
            string check100 = Check100 ? "1" : "0";
            string promptDel = PromptDel ? "1" : "0";
            // The font field takes the last checked size menu in 7-12 order; if none is checked it
            // stays null and is written as an empty field.
            string font = null;
            if (Startup.frmMain.mnuFont7.Checked)
            {
                font = "7";
            }
            if (Startup.frmMain.mnuFont8.Checked)
            {
                font = "8";
            }
            if (Startup.frmMain.mnuFont9.Checked)
            {
                font = "9";
            }
            if (Startup.frmMain.mnuFont10.Checked)
            {
                font = "10";
            }
            if (Startup.frmMain.mnuFont11.Checked)
            {
                font = "11";
            }
            if (Startup.frmMain.mnuFont12.Checked)
            {
                font = "12";
            }
            string autoLoad = AutoLoad ? "1" : "0";
            string icons = ShowIcons ? "1" : "0";
            string fileName = GetCurrentPath() + "\\Options.dat";
            StreamWriter writer = new StreamWriter(fileName);
            // ReadPrefs splits this line on commas and rejoins the path's fields, so the path may
            // contain a comma.
            writer.WriteLine(percent + "," + fraction + "," + check100 + "," + promptDel + "," + font + "," + autoLoad + "," + AutoLoadPath + "," + icons);
            writer.Close();
            return null;
        }

        public static object ReadPrefs()
        {
            string fileName = GetCurrentPath() + "\\Options.dat";
            if (!File.Exists(fileName))
            {
                // When Options.dat is missing, it is created with the defaults: prompt on delete,
                // font 9, empty auto-load path and icons shown.
                WriteFileValueOptions("0,0,0,1,9,0,,1");
            }
            StreamReader reader = new StreamReader(fileName);
            string line = reader.ReadLine();
            reader.Close();
            string[] values = line.Split(new char[] { ',' });
            if (values[0] == "1")
            {
                ShowPercent = true;
                Startup.frmMain.mnuPercent.Checked = true;
            }
            else
            {
                ShowPercent = false;
                Startup.frmMain.mnuPercent.Checked = false;
            }
            if (values[1] == "1")
            {
                ShowFraction = true;
                Startup.frmMain.mnuFraction.Checked = true;
            }
            else
            {
                ShowFraction = false;
                Startup.frmMain.mnuFraction.Checked = false;
            }
            // mnuNone is only ever set here, never cleared, so its unchecking is left to the menu
            // handlers.
            if (!ShowFraction & !ShowPercent)
            {
                Startup.frmMain.mnuNone.Checked = true;
            }
            if (values[2] == "1")
            {
                Check100 = true;
                Startup.frmMain.mnuCheck100.Checked = true;
            }
            else
            {
                Check100 = false;
                Startup.frmMain.mnuCheck100.Checked = false;
            }
            if (values[3] == "1")
            {
                PromptDel = true;
                Startup.frmMain.mnuDeletePrompt.Checked = true;
            }
            else
            {
                PromptDel = false;
                Startup.frmMain.mnuDeletePrompt.Checked = false;
            }
            if (values[5] == "1")
            {
                AutoLoad = true;
                Startup.frmMain.mnuAutoLoad.Checked = true;
            }
            else
            {
                AutoLoad = false;
                Startup.frmMain.mnuAutoLoad.Checked = false;
            }
            // The path is every field from index 6 up to, but not including, the last field.
            // Example: "0,0,0,1,9,1,x,y,1" has 9 fields, so the count is 2 and the path is "x,y".
            // The default line has 8 fields and gives an empty path.
            AutoLoadPath = string.Join(",", values, 6, values.Length - 7);
            FontSize = values[4];
            // Only the matching size menu is checked; the other size menus are not unchecked here.
            if (FontSize == "7")
            {
                Startup.frmMain.mnuFont7.Checked = true;
            }
            if (FontSize == "8")
            {
                Startup.frmMain.mnuFont8.Checked = true;
            }
            if (FontSize == "9")
            {
                Startup.frmMain.mnuFont9.Checked = true;
            }
            if (FontSize == "10")
            {
                Startup.frmMain.mnuFont10.Checked = true;
            }
            if (FontSize == "11")
            {
                Startup.frmMain.mnuFont11.Checked = true;
            }
            if (FontSize == "12")
            {
                Startup.frmMain.mnuFont12.Checked = true;
            }
            // The icons flag is read from the last field rather than index 7, so a comma in the
            // path cannot shift it.
            if (values[values.Length - 1] == "1")
            {
                Startup.frmMain.mnuIcons.Checked = true;
                ShowIcons = true;
            }
            else
            {
                Startup.frmMain.mnuIcons.Checked = false;
                ShowIcons = false;
            }
            return null;
        }

        /// <summary>
        /// Overwrites Options.dat with one line and returns false in every case.
        /// </summary>
        public static bool WriteFileValueOptions(string DataToWrite)
        {
            string fileName = GetCurrentPath() + "\\Options.dat";
            StreamWriter writer = new StreamWriter(fileName);
            writer.WriteLine(DataToWrite);
            writer.Close();
            return false;
        }

        /// <summary>
        /// Strips any suffix from this node and every descendant.
        /// </summary>
        public static object RemovePercents(TreeNode node)
        {
            Application.DoEvents();
            // InStr is 1-based and returns 0 when " [" is absent. For "Tea [50%]" it returns 4,
            // and Mid keeps the first 3 characters, "Tea".
            int bracket = Strings.InStr(node.Text, " [", CompareMethod.Text);
            if (bracket != 0)
            {
                node.Text = Strings.Mid(node.Text, 1, checked(bracket - 1));
            }
            if (node.Nodes.Count > 0)
            {
                removeDepth = checked(removeDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    RemovePercents(child);
                }
                removeDepth = checked(removeDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Leaves lose any suffix. Parents get " [n%]" or " [checked/total]" counted over all their
        /// descendants, and the walk then continues into the children. If both display flags are
        /// set, the fraction is written last and replaces the percent; if neither is set, a
        /// parent's text is left as it is.
        /// </summary>
        public static void DoPercents(TreeNode node)
        {
            Application.DoEvents();
            int bracket;
            if (node.Nodes.Count == 0)
            {
                bracket = Strings.InStr(node.Text, " [", CompareMethod.Text);
                if (bracket != 0)
                {
                    node.Text = Strings.Mid(node.Text, 1, checked(bracket - 1));
                }
            }
            else if (node.Nodes.Count > 0)
            {
                // nodesTot starts at -1 because CountChecked also counts the node it starts on, so
                // the result is the number of descendants only.
                nodesChecked = 0;
                nodesTot = -1;
                CountChecked(node);
                bracket = Strings.InStr(node.Text, " [", CompareMethod.Text);
                string baseText;
                if (bracket == 0)
                {
                    baseText = node.Text;
                }
                else
                {
                    baseText = Strings.Mid(node.Text, 1, checked(bracket - 1));
                }
                if (ShowPercent)
                {
                    // Example: 2 of 3 descendants checked gives round(2/3*100) = 67, shown as
                    // "Name [67%]". nodesTot is at least 1 here because the node has children.
                    node.Text = baseText + " [" + checked((int)Math.Round((double)nodesChecked / (double)nodesTot * 100d)).ToString() + "%]";
                }
                if (ShowFraction)
                {
                    // The same case shown as a fraction is "Name [2/3]".
                    node.Text = baseText + " [" + nodesChecked.ToString() + "/" + nodesTot.ToString() + "]";
                }
                // With Check100 on, a parent whose descendants are all checked is checked itself.
                if (nodesChecked == nodesTot & !node.Checked & Check100)
                {
                    node.Checked = true;
                    // After auto-checking, the whole tree is recomputed from the first root and
                    // this call returns. Ancestors then count the newly checked node, and each
                    // restart checks one more node, so the restarts end.
                    DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
                    return;
                }
            }
            // Reached for leaves, and for parents that did not trigger the restart above.
            if (node.Nodes.Count > 0)
            {
                percentDepth = checked(percentDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    DoPercents(child);
                }
                percentDepth = checked(percentDepth - 1);
            }
        }

        /// <summary>
        /// Adds the node and its whole subtree to nodesTot, and adds each checked node to
        /// nodesChecked.
        /// </summary>
        public static object CountChecked(TreeNode node)
        {
            Application.DoEvents();
            nodesTot = checked(nodesTot + 1);
            // On the starting node both counters are 0 after the increment, so the equality guard
            // keeps that node out of nodesChecked. For any later node, nodesChecked is at most
            // nodesTot - 1, so every checked descendant is counted.
            if (node.Checked & !(nodesChecked == nodesTot))
            {
                nodesChecked = checked(nodesChecked + 1);
            }
            if (node.Nodes.Count > 0)
            {
                countDepth = checked(countDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    CountChecked(child);
                }
                countDepth = checked(countDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Sorts this node's children, then recurses into each child in its new order, so every
        /// level below the node ends up sorted.
        /// </summary>
        public static object SortAZEntire(TreeNode node)
        {
            Application.DoEvents();
            SortAZ(node);
            if (node.Nodes.Count > 0)
            {
                sortAZDepth = checked(sortAZDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    SortAZEntire(child);
                }
                sortAZDepth = checked(sortAZDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Same walk as SortAZEntire, with SortZA applied at each level.
        /// </summary>
        public static object SortZAEntire(TreeNode node)
        {
            Application.DoEvents();
            SortZA(node);
            if (node.Nodes.Count > 0)
            {
                sortZADepth = checked(sortZADepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    SortZAEntire(child);
                }
                sortZADepth = checked(sortZADepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Same walk, ordering every level with checked children first.
        /// </summary>
        public static object SortCheckUpEntire(TreeNode node)
        {
            Application.DoEvents();
            SortCheckAscending(node);
            if (node.Nodes.Count > 0)
            {
                sortCheckUpDepth = checked(sortCheckUpDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    SortCheckUpEntire(child);
                }
                sortCheckUpDepth = checked(sortCheckUpDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Same walk, ordering every level with unchecked children first.
        /// </summary>
        public static object SortCheckDownEntire(TreeNode node)
        {
            Application.DoEvents();
            SortCheckDescending(node);
            if (node.Nodes.Count > 0)
            {
                sortCheckDownDepth = checked(sortCheckDownDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    SortCheckDownEntire(child);
                }
                sortCheckDownDepth = checked(sortCheckDownDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Reorders the direct children by text. Each child subtree is first tagged with
        /// SetFlagCopy, then every child is removed and the children are re-added in sorted order.
        /// FlagCopy then restores the checked and expanded state and strips the tags.
        /// </summary>
        public static object SortAZ(TreeNode node)
        {
            string usedIndexes = null;
            int count = node.Nodes.Count;
            TreeNode[] original = new TreeNode[count];
            TreeNode[] sorted = new TreeNode[count];
            string[] keys = new string[count];
            if (count != 0)
            {
                for (int index = 0; index < count; index++)
                {
                    // Tagging happens before the keys are read, so each key carries its
                    // two-character suffix. The suffix only affects order between texts that are
                    // otherwise equal.
                    SetFlagCopy(node.Nodes[index]);
                }
                for (int index = 0; index < count; index++)
                {
                    original[index] = node.Nodes[index];
                    keys[index] = node.Nodes[index].Text;
                }
                // Array.Sort on strings uses the default culture-aware comparison, not an ordinal
                // one.
                Array.Sort(keys);
                for (int target = 0; target < count; target++)
                {
                    for (int source = 0; source < count; source++)
                    {
                        // Maps each sorted key back to the first original child with that text
                        // that has not yet been taken. Equal texts therefore keep their original
                        // relative order. usedIndexes is written as "|0||2|", so the index 1 is
                        // never found inside "|11|".
                        if (original[source].Text == keys[target] && Strings.InStr(usedIndexes, "|" + source.ToString() + "|", CompareMethod.Binary) == 0)
                        {
                            sorted[target] = original[source];
                            // Tag is overwritten with the child's original position, which
                            // replaces any earlier value such as "Show".
                            sorted[target].Tag = source.ToString();
                            usedIndexes = usedIndexes + "|" + source.ToString() + "|";
                            break;
                        }
                    }
                }
                for (int index = 0; index < count; index++)
                {
                    // Removing Nodes[0] count times empties the collection; the detached nodes are
                    // still held in sorted.
                    node.Nodes[0].Remove();
                }
                for (int index = 0; index < count; index++)
                {
                    // Nodes are re-added and their flags are restored one child at a time, so each
                    // subtree is restored right after it is back in the tree.
                    node.Nodes.Add(sorted[index]);
                    FlagCopy(sorted[index]);
                }
            }
            return null;
        }

        /// <summary>
        /// Identical to SortAZ up to re-adding, with the same ascending sort and matching.
        /// </summary>
        public static object SortZA(TreeNode node)
        {
            string usedIndexes = null;
            int count = node.Nodes.Count;
            TreeNode[] original = new TreeNode[count];
            TreeNode[] sorted = new TreeNode[count];
            string[] keys = new string[count];
            if (count != 0)
            {
                for (int index = 0; index < count; index++)
                {
                    SetFlagCopy(node.Nodes[index]);
                }
                for (int index = 0; index < count; index++)
                {
                    original[index] = node.Nodes[index];
                    keys[index] = node.Nodes[index].Text;
                }
                Array.Sort(keys);
                for (int target = 0; target < count; target++)
                {
                    for (int source = 0; source < count; source++)
                    {
                        if (original[source].Text == keys[target] && Strings.InStr(usedIndexes, "|" + source.ToString() + "|", CompareMethod.Binary) == 0)
                        {
                            sorted[target] = original[source];
                            sorted[target].Tag = source.ToString();
                            usedIndexes = usedIndexes + "|" + source.ToString() + "|";
                            break;
                        }
                    }
                }
                for (int index = 0; index < count; index++)
                {
                    node.Nodes[0].Remove();
                }
                // Adding the ascending list from its end gives descending order.
                for (int index = count - 1; index >= 0; index--)
                {
                    node.Nodes.Add(sorted[index]);
                    FlagCopy(sorted[index]);
                }
            }
            return null;
        }

        /// <summary>
        /// Puts checked children first, each group in text order. Each key is the text prefixed
        /// with "0" for checked and "1" for unchecked, so the prefix decides the order before the
        /// text does.
        /// </summary>
        public static object SortCheckAscending(TreeNode node)
        {
            string usedIndexes = null;
            int count = node.Nodes.Count;
            TreeNode[] original = new TreeNode[count];
            TreeNode[] sorted = new TreeNode[count];
            string[] keys = new string[count];
            if (count != 0)
            {
                for (int index = 0; index < count; index++)
                {
                    SetFlagCopy(node.Nodes[index]);
                }
                for (int index = 0; index < count; index++)
                {
                    original[index] = node.Nodes[index];
                    if (node.Nodes[index].Checked)
                    {
                        keys[index] = "0" + node.Nodes[index].Text;
                    }
                    else
                    {
                        keys[index] = "1" + node.Nodes[index].Text;
                    }
                }
                Array.Sort(keys);
                for (int target = 0; target < count; target++)
                {
                    for (int source = 0; source < count; source++)
                    {
                        // The prefix is dropped with Right(key, Len - 1) before comparing with a
                        // child's text, which still carries its flag suffix.
                        if (original[source].Text == Strings.Right(keys[target], checked(Strings.Len(keys[target]) - 1)) && Strings.InStr(usedIndexes, "|" + source.ToString() + "|", CompareMethod.Binary) == 0)
                        {
                            sorted[target] = original[source];
                            sorted[target].Tag = source.ToString();
                            usedIndexes = usedIndexes + "|" + source.ToString() + "|";
                            break;
                        }
                    }
                }
                for (int index = 0; index < count; index++)
                {
                    node.Nodes[0].Remove();
                }
                for (int index = 0; index < count; index++)
                {
                    node.Nodes.Add(sorted[index]);
                    FlagCopy(sorted[index]);
                }
            }
            return null;
        }

        /// <summary>
        /// Mirror of SortCheckAscending with the prefixes swapped, so unchecked children come first
        /// and each group stays in text order.
        /// </summary>
        public static object SortCheckDescending(TreeNode node)
        {
            string usedIndexes = null;
            int count = node.Nodes.Count;
            TreeNode[] original = new TreeNode[count];
            TreeNode[] sorted = new TreeNode[count];
            string[] keys = new string[count];
            if (count != 0)
            {
                for (int index = 0; index < count; index++)
                {
                    SetFlagCopy(node.Nodes[index]);
                }
                for (int index = 0; index < count; index++)
                {
                    original[index] = node.Nodes[index];
                    if (node.Nodes[index].Checked)
                    {
                        keys[index] = "1" + node.Nodes[index].Text;
                    }
                    else
                    {
                        keys[index] = "0" + node.Nodes[index].Text;
                    }
                }
                Array.Sort(keys);
                for (int target = 0; target < count; target++)
                {
                    for (int source = 0; source < count; source++)
                    {
                        if (original[source].Text == Strings.Right(keys[target], checked(Strings.Len(keys[target]) - 1)) && Strings.InStr(usedIndexes, "|" + source.ToString() + "|", CompareMethod.Binary) == 0)
                        {
                            sorted[target] = original[source];
                            sorted[target].Tag = source.ToString();
                            usedIndexes = usedIndexes + "|" + source.ToString() + "|";
                            break;
                        }
                    }
                }
                for (int index = 0; index < count; index++)
                {
                    node.Nodes[0].Remove();
                }
                for (int index = 0; index < count; index++)
                {
                    node.Nodes.Add(sorted[index]);
                    FlagCopy(sorted[index]);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the two-character tag that SetFlagCopy appended: "+-" means checked, "-+" means
        /// expanded, "++" means both and "--" means neither. It applies that state, removes the
        /// tag, and recurses into the children.
        /// </summary>
        public static object FlagCopy(TreeNode node)
        {
            Application.DoEvents();
            if (Strings.Right(node.Text, 2) == "+-")
            {
                node.Checked = true;
            }
            if (Strings.Right(node.Text, 2) == "-+")
            {
                node.Expand();
            }
            if (Strings.Right(node.Text, 2) == "++")
            {
                node.Checked = true;
                node.Expand();
            }
            // The last two characters are removed unconditionally, so this must only run on nodes
            // tagged by SetFlagCopy; otherwise real text is lost.
            node.Text = Strings.Left(node.Text, checked(Strings.Len(node.Text) - 2));
            if (node.Nodes.Count > 0)
            {
                flagCopyDepth = checked(flagCopyDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    FlagCopy(child);
                }
                flagCopyDepth = checked(flagCopyDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Appends exactly one two-character state tag to the node and to every descendant: the
        /// first character marks checked and the second marks expanded. FlagCopy must be run over
        /// the same nodes to remove the tags.
        /// </summary>
        public static object SetFlagCopy(TreeNode node)
        {
            Application.DoEvents();
            if (!node.Checked & !node.IsExpanded)
            {
                node.Text = node.Text + "--";
            }
            if (node.Checked & !node.IsExpanded)
            {
                node.Text = node.Text + "+-";
            }
            if (!node.Checked & node.IsExpanded)
            {
                node.Text = node.Text + "-+";
            }
            if (node.Checked & node.IsExpanded)
            {
                node.Text = node.Text + "++";
            }
            if (node.Nodes.Count > 0)
            {
                setFlagDepth = checked(setFlagDepth + 1);
                foreach (TreeNode child in node.Nodes)
                {
                    SetFlagCopy(child);
                }
                setFlagDepth = checked(setFlagDepth - 1);
            }
            return null;
        }

        /// <summary>
        /// Holds the process and thread handles and ids that the CreateProcess import takes as its
        /// last argument.
        /// </summary>
        public class ProcessInfo
        {
            public int hProcess;
            public int hThread;
            public int ProcessID;
            public int ThreadID;
        }

        /// <summary>
        /// Registry value type codes. REG_DWORD and REG_DWORD_LITTLE_ENDIAN share the value 4, and
        /// GetRegKey passes the string type's 1 as a literal.
        /// </summary>
        public enum REG_DATA_TYP : int
        {
            REG_NONE = 0,
            REG_SZ = 1,
            REG_EXPAND_SZ = 2,
            REG_BINARY = 3,
            REG_DWORD = 4,
            REG_DWORD_LITTLE_ENDIAN = 4,
            REG_DWORD_BIG_ENDIAN = 5,
            REG_LINK = 6,
            REG_MULTI_SZ = 7,
            REG_RESOURCE_LIST = 8,
            REG_FULL_RESOURCE_DESCRIPTOR = 9,
            REG_RESOURCE_REQUIREMENTS_LIST = 10,
        }
    }
}
