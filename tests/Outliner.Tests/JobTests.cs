// One test per job of the outliner's menus and toolbar, run through Form1 as a user would.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Cortex;
using Xunit;

namespace Outliner.Tests
{
    /// <summary>
    /// Each test builds its own App; the tests share Options.dat and the documents folder, which
    /// only a fresh App clears.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheDemoNoticesAndWritesDefaultPrefs()
        {
            using var app = new App();
            // The two start-up notices are answered by the default OK, since no reply was queued.
            Assert.Equal(new[] { "Notice", "UNREGISTERED!" }, app.Seen);
            Assert.False(RegReader.CoolBeans);
            Assert.False(File.Exists(Path.Combine(App.ExeDir, "Reg.dat")));
            // Default prefs: field 0 is 0, as percent display is off, field 3 is 1, as delete
            // prompts are on, field 4 is font size 9, field 6 is an empty autoload path, and field
            // 7 is 1, as icons are on.
            Assert.Equal("0,0,0,1,9,0,,1", App.Prefs);
            Assert.False(app.Form.TextBox1.Visible);
        }

        [Fact]
        public void NewBrainWritesItsRootToTheDocumentsFolder()
        {
            using var app = App.WithBrain("Shop");
            Assert.Equal("Shop", App.Dump(app.Root));
            // A .cor line is depth|ticked|text|expanded; a root with no children is saved
            // unexpanded.
            Assert.Equal(new[] { "header", "0|0|Shop|0" }, File.ReadAllLines(App.Cor("Shop")));
        }

        [Fact]
        public void NewBrainCancelsAndAsksBeforeOverwriting()
        {
            using var app = App.WithBrain("Shop");
            app.Form.TreeView1.SelectedNode = app.Root;
            app.Form.MenuItem13.PerformClick();
            app.Enter("Milk");
            // Answered in order: the name prompt, No to "File Exists!", then Cancel on the next
            // dialog, so the current brain is kept.
            app.Answer(App.Type("Shop"), App.Reply(DialogResult.No), App.Press("Cancel"));
            app.Form.MenuItem5.PerformClick();
            Assert.Contains("File Exists!", app.Seen);
            Assert.Equal("Shop(Milk)", App.Dump(app.Root));
            app.Form.mnuSave.PerformClick();
            // Adding Milk expanded the root, so its line ends in 1.
            Assert.Equal(new[] { "header", "0|0|Shop|1", "1|0|Milk|0" }, File.ReadAllLines(App.Cor("Shop")));
            // Yes to the overwrite question replaces the brain with an empty root.
            app.Answer(App.Type("Shop"), App.Reply(DialogResult.Yes));
            app.Form.MenuItem5.PerformClick();
            Assert.Equal("Shop", App.Dump(app.Root));
        }

        [Fact]
        public void AddEditAndDeleteFromMenuAndToolbar()
        {
            using var app = App.WithBrain("Shop");
            var form = app.Form;
            form.TreeView1.SelectedNode = app.Root;
            // MenuItem12 adds a sibling, so it is off while the root is selected; MenuItem13 adds
            // a child.
            Assert.False(form.MenuItem12.Enabled);
            form.MenuItem13.PerformClick();
            app.Enter("Milk");
            form.MenuItem12.PerformClick();
            app.Enter("Eggs");
            // Toolbar 2 adds a child (Brown under Eggs) and Toolbar 1 a sibling (White beside
            // Brown).
            app.Toolbar(2);
            app.Enter("Brown");
            app.Toolbar(1);
            app.Enter("White");
            Assert.Equal("Shop(Milk,Eggs(Brown,White))", App.Dump(app.Root));
            Assert.False(form.TextBox1.Visible);

            form.mnuFraction.PerformClick();
            // With fraction display on, the count is part of the node's text, so Node must be
            // given "Eggs [0/2]".
            form.TreeView1.SelectedNode = app.Node("Eggs [0/2]");
            form.MenuItem6.PerformClick();
            Assert.Equal("Eggs", form.TextBox1.Text);
            Assert.True(form.TextBox1.Visible);
            app.Enter("Bread");
            app.Toolbar(4);
            app.Enter("Rolls");
            // Shop counts all four nodes below it, not only its children; Toolbar 4 edits, so
            // Rolls replaces Bread.
            Assert.Equal("Shop [0/4](Milk,Rolls [0/2](Brown,White))", App.Dump(app.Root));

            form.TreeView1.SelectedNode = app.Node("Brown");
            app.Answer(App.Reply(DialogResult.No));
            app.Toolbar(3);
            app.Answer(App.Reply(DialogResult.Yes));
            form.MenuItem18.PerformClick();
            // The first three titles are the two notices and the name prompt; No to the first
            // delete kept Brown, and Yes to the second removed it.
            Assert.Equal(new[] { "Confirm Delete", "Confirm Delete" }, app.Seen.Skip(3));
            form.mnuDeletePrompt.PerformClick();
            form.TreeView1.SelectedNode = app.Node("Milk");
            form.MenuItem18.PerformClick();
            // With the delete prompt turned off, deleting Milk opens no dialog, so Seen stays at
            // 5.
            Assert.Equal(5, app.Seen.Count);
            Assert.Equal("Shop [0/2](Rolls [0/1](White))", App.Dump(app.Root));
        }

        [Fact]
        public void DemoModeAddsNoEleventhNeuron()
        {
            using var app = App.WithBrain("Shop");
            for (int i = 1; i <= 10; i++)
            {
                app.Form.TreeView1.SelectedNode = app.Root;
                app.Form.MenuItem13.PerformClick();
                app.Enter("Item" + i);
            }
            app.Form.TreeView1.SelectedNode = app.Root;
            app.Form.MenuItem13.PerformClick();
            app.Toolbar(2);
            app.Form.TreeView1.SelectedNode = app.Node("Item1");
            app.Form.MenuItem12.PerformClick();
            // After ten children, further add-child and add-sibling clicks add nothing and open no
            // editor; GetNodeCount(true) counts every node under the root.
            Assert.Equal(10, app.Root.GetNodeCount(true));
            Assert.False(app.Form.TextBox1.Visible);
        }

        [Fact]
        public void SaveSaveAsAndLoadKeepTheBrain()
        {
            using var app = App.WithBrain("Shop");
            app.Form.TreeView1.SelectedNode = app.Root;
            app.Form.MenuItem13.PerformClick();
            app.Enter("Milk");
            app.Node("Milk").Checked = true;
            app.Root.Expand();
            app.Form.mnuSave.PerformClick();
            // Milk's tick is saved as 1 in the second field; Root.Expand makes the root's last
            // field 1.
            Assert.Equal(new[] { "header", "0|0|Shop|1", "1|1|Milk|0" }, File.ReadAllLines(App.Cor("Shop")));

            // Save As writes the root with the new file name, Trip, in place of Shop.
            var trip = new[] { "header", "0|0|Trip|1", "1|1|Milk|0" };
            app.Answer(App.Pick(app.Form.SaveFileDialog1, App.Cor("Trip")));
            app.Form.MenuItem9.PerformClick();
            Assert.Equal(trip, File.ReadAllLines(App.Cor("Trip")));

            // The name prompt of MenuItem5 gets "Other" and the Save As dialog of MenuItem9 is
            // cancelled, so Trip.cor keeps its contents.
            app.Answer(App.Type("Other"), App.Reply(DialogResult.Cancel));
            app.Form.MenuItem5.PerformClick();
            app.Form.MenuItem9.PerformClick();
            Assert.Equal("Other", App.Dump(app.Root));
            Assert.Equal(trip, File.ReadAllLines(App.Cor("Trip")));
            app.Answer(App.Pick(app.Form.OpenFileDialog1, App.Cor("Trip")));
            app.Form.MenuItem10.PerformClick();
            // Milk of the replaced tree was selected: Add now goes into the loaded tree.
            app.Form.MenuItem13.PerformClick();
            app.Enter("Eggs");
            // Cancelling the open dialog leaves the loaded tree in place.
            app.Answer(App.Reply(DialogResult.Cancel));
            app.Form.MenuItem10.PerformClick();
            Assert.Equal("Trip(Milk+,Eggs)", App.Dump(app.Root));
            // The name and autoload path come from the last file loaded or saved as.
            Assert.Equal("Trip", RegReader.lstName);
            Assert.True(File.Exists(RegReader.AutoLoadPath));
        }

        [Fact]
        public void CorRoundTripKeepsDepthTicksAndExpansion()
        {
            using var app = new App();
            // Covers depth 3, ticks on several levels, and text holding " | ", which must survive
            // both load and save.
            var nodes = new[] { "0|0|R|1", "1|1|A|1", "2|0|A1|0", "3|1|A1x|0", "1|0|B|1", "2|1|B1 | B2|0" };
            app.Load("R", nodes);
            Assert.Equal("R(A+(A1(A1x+)),B(B1 | B2+))", App.Dump(app.Root));
            app.Form.mnuSave.PerformClick();
            Assert.Equal(new[] { "header" }.Concat(nodes), File.ReadAllLines(App.Cor("R")));
        }

        [Theory]
        [InlineData("MenuItem25", false, "R(a,b(x,y+),c+)")]
        [InlineData("MenuItem27", false, "R(c+,b(y+,x),a)")]
        [InlineData("MenuItem32", false, "R(c+,a,b(y+,x))")]
        [InlineData("MenuItem33", false, "R(a,b(x,y+),c+)")]
        [InlineData("MenuItem22", true, "R(b(x,y+),c+,a)")]
        [InlineData("MenuItem26", true, "R(b(y+,x),c+,a)")]
        [InlineData("MenuItem29", true, "R(b(y+,x),c+,a)")]
        [InlineData("MenuItem30", true, "R(b(x,y+),c+,a)")]
        public void SortsOrderEveryLevelAndKeepTicksAndExpansion(string item, bool selectedOnly, string expected)
        {
            using var app = new App();
            // The tree is R(b(y+,x),c+,a); rows with selectedOnly false sort every level, and
            // those with it true sort only b's children.
            app.Load("R", "0|0|R|1", "1|0|b|1", "2|1|y|0", "2|0|x|0", "1|1|c|0", "1|0|a|0");
            app.Form.TreeView1.SelectedNode = selectedOnly ? app.Node("b") : app.Root;
            app.Menu(item).PerformClick();
            Assert.Equal(expected, App.Dump(app.Root));
            // Sorting must keep b expanded, so the sort cannot rebuild nodes unexpanded.
            Assert.True(app.Node("b").IsExpanded);
        }

        [Fact]
        public void CompletionShowsAsPercentFractionOrNothing()
        {
            using var app = new App();
            app.Load("R", "0|0|R|1", "1|0|A|1", "2|1|a1|0", "2|0|a2|0", "1|0|B|1", "2|0|b1|0");
            app.Form.mnuPercent.PerformClick();
            // Each node counts ticks among all its descendants: R has 1 of 5 (a1), so 20%; A has 1
            // of 2, so 50%.
            Assert.Equal("R [20%](A [50%](a1+,a2),B [0%](b1))", App.Dump(app.Root));
            app.Node("b1").Checked = true;
            Assert.Equal("R [40%](A [50%](a1+,a2),B [100%](b1+))", App.Dump(app.Root));
            app.Form.mnuFraction.PerformClick();
            Assert.Equal("R [2/5](A [1/2](a1+,a2),B [1/1](b1+))", App.Dump(app.Root));
            app.Form.mnuNone.PerformClick();
            Assert.Equal("R(A(a1+,a2),B(b1+))", App.Dump(app.Root));
            // Loading stored the file path in field 6 of the prefs, and choosing None put field 0
            // back to 0.
            Assert.Equal("0,0,0,1,9,0," + RegReader.AutoLoadPath + ",1", App.Prefs);
        }

        [Fact]
        public void AutoCheckTicksANeuronOnceAllBelowItAreTicked()
        {
            using var app = new App();
            app.Form.mnuFraction.PerformClick();
            app.Load("R", "0|0|R|1", "1|0|A|1", "2|1|a1|0", "2|0|a2|0", "1|0|B|1", "2|0|b1|0");
            app.Form.mnuCheck100.PerformClick();
            app.Node("b1").Checked = true;
            // With auto-check on, ticking b1 ticks B too, so R counts b1, B and a1 for 3/5.
            Assert.Equal("R [3/5](A [1/2](a1+,a2),B [1/1]+(b1+))", App.Dump(app.Root));
            app.Node("a2").Checked = true;
            // Ticking a2 fills A, which then fills R, so all five ticks show and R itself is
            // ticked.
            Assert.Equal("R [5/5]+(A [2/2]+(a1+,a2+),B [1/1]+(b1+))", App.Dump(app.Root));
        }

        [Theory]
        [InlineData("mnuFont7", 7)]
        [InlineData("mnuFont8", 8)]
        [InlineData("mnuFont9", 9)]
        [InlineData("mnuFont10", 10)]
        [InlineData("mnuFont11", 11)]
        [InlineData("mnuFont12", 12)]
        public void FontSizeAppliesAndIsSaved(string item, int size)
        {
            using var app = new App();
            app.Menu(item).PerformClick();
            Assert.Equal(size, app.Form.TreeView1.Font.Size);
            // Field 4 of Options.dat is the font size.
            Assert.Equal(size.ToString(), App.Prefs.Split(',')[4]);
        }

        [Fact]
        public void NeuronIconsTurnOffAndOn()
        {
            using var app = new App();
            app.Form.mnuIcons.PerformClick();
            // With icons off the tree has no ImageList, and the last prefs field is 0.
            Assert.Null(app.Form.TreeView1.ImageList);
            Assert.EndsWith(",0", App.Prefs);
            app.Form.mnuIcons.PerformClick();
            Assert.Equal(0, app.Form.TreeView1.ImageIndex);
            // Turning icons back on restores a two-image list with image 0 as the default.
            Assert.Equal(2, app.Form.TreeView1.ImageList.Images.Count);
        }

        [Fact]
        public void PrefsSurviveARestart()
        {
            using (var app = new App())
            {
                app.Form.mnuPercent.PerformClick();
                app.Form.mnuCheck100.PerformClick();
                app.Form.mnuDeletePrompt.PerformClick();
                app.Form.mnuFont12.PerformClick();
                app.Form.mnuIcons.PerformClick();
            }
            // Percent sets field 0 and auto-check sets field 2 to 1, the prompt toggle sets field
            // 3 to 0, the font makes field 4 12, and icons off make field 7 0.
            Assert.Equal("1,0,1,0,12,0,,0", App.Prefs);
            using var restarted = new App(restart: true);
            var form = restarted.Form;
            Assert.True(form.mnuPercent.Checked && form.mnuCheck100.Checked && form.mnuFont12.Checked);
            Assert.False(form.mnuDeletePrompt.Checked || form.mnuIcons.Checked || form.mnuAutoLoad.Checked);
            Assert.Equal(12, form.TreeView1.Font.Size);
            Assert.Null(form.TreeView1.ImageList);
        }

        [Fact]
        public void AutoloadOpensTheLastBrainOnRestart()
        {
            using (var app = App.WithBrain("Shop"))
            {
                app.Form.mnuAutoLoad.PerformClick();
                // The name holds ", " although the prefs are comma-separated; the restart must
                // still load it.
                app.Load("Trip, May", "0|0|Trip, May|1", "1|1|Milk|0");
            }
            using (var restarted = new App(restart: true))
            {
                Assert.Equal("Trip, May(Milk+)", App.Dump(restarted.Root));
                Assert.Equal("Trip, May", RegReader.lstName);
                Assert.True(restarted.Form.mnuSave.Enabled && restarted.Form.mnuIcons.Checked);
                // Save As after an autoload also moves the autoload path, so the next restart
                // opens Away.
                restarted.Answer(App.Pick(restarted.Form.SaveFileDialog1, App.Cor("Away")));
                restarted.Form.MenuItem9.PerformClick();
            }
            using var again = new App(restart: true);
            Assert.Equal("Away(Milk+)", App.Dump(again.Root));
        }

        [Fact]
        public void HelpOpensTheHelpPageInABrowser()
        {
            string bin = Path.Combine(Path.GetTempPath(), "cortex-browser-" + Process.GetCurrentProcess().Id);
            string opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            using var app = new App();
            app.Form.MenuItem14.PerformClick();
            // The launch may finish after the click returns, so the file is polled for up to 50 ×
            // 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
            Assert.Equal(Path.Combine(App.ExeDir, "Help.htm"), File.ReadAllText(opened).Trim());
            Assert.True(File.Exists(Path.Combine(App.ExeDir, "Help.htm")));
            Directory.Delete(bin, true);
        }

        [Fact]
        public void AboutShowsTheDemoRegistration()
        {
            using var app = new App();
            app.Form.mnuPercent.PerformClick();
            string shown = null;
            // The About dialog's control texts are joined with "|" before it is closed with its OK
            // button.
            app.Answer(f => { shown = string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text)); App.Press("OK")(f); });
            app.Form.MenuItem16.PerformClick();
            Assert.Equal("About Cortex", app.Seen.Last());
            // The demo build shows "N/A" in the About dialog.
            Assert.Contains("N/A", shown);
        }

        [Fact]
        public void ClosingTheWindowDisposesIt()
        {
            using var app = new App();
            app.Form.Close();
            // Close on a non-modal shown form disposes it, so the later Dispose of App skips the
            // form.
            Assert.True(app.Form.IsDisposed);
        }
    }
}
