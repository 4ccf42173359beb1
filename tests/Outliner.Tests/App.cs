// Starts the outliner's main form the way Startup does and plays its user: answers each dialog
// it opens, clicks menu items and toolbar buttons, and types into the in-place editor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Cortex;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Outliner.Tests
{
    /// <summary>
    /// Drives one Form1 through a WinForms Timer that polls for dialogs; tests enqueue replies with
    /// Answer before the click that opens dialogs, and Dispose stops the timer and closes the form.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// The folder of the assembly holding Form1, where Options.dat and Help.htm are read.
        /// </summary>
        public static readonly string ExeDir = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        public static readonly string Docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Titles of the dialogs answered, in the order they appeared; tests compare it against
        /// expected sequences.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        public readonly Form1 Form;
        /// <summary>
        /// Replies in FIFO order, one per new dialog; when it is empty a dialog is answered with
        /// OK.
        /// </summary>
        readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        /// <summary>
        /// The tick fires on the UI thread, so it still runs while a modal dialog's own message
        /// loop blocks a PerformClick call.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 50 };
        /// <summary>
        /// The dialog whose reply is pending, so later ticks before BeginInvoke runs do not answer
        /// it a second time.
        /// </summary>
        Form last;

        /// <summary>A fresh start has no Options.dat and no brains; a restart keeps both.</summary>
        public App(bool restart = false)
        {
            // A restart keeps Options.dat and the .cor files, so prefs and autoload written by an
            // earlier App can be checked.
            if (!restart)
            {
                // A fresh start deletes the brains in the documents folder: only a scratch HOME.
                if (!Docs.StartsWith(Path.GetTempPath()))
                    throw new InvalidOperationException("Run the outliner tests through tests/run-all.sh, which sets a scratch HOME.");
                // File.Delete does nothing when the file is missing, so a first run with no
                // Options.dat is fine.
                File.Delete(Path.Combine(ExeDir, "Options.dat"));
                foreach (string cor in Directory.GetFiles(Docs, "*.cor")) File.Delete(cor);
            }
            // RegReader's statics start as in a new process.
            foreach (var field in typeof(RegReader).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsLiteral) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            // Reruns the static constructor after the fields were zeroed, so field initializers
            // and static-constructor code run again as at first load.
            typeof(RegReader).TypeInitializer?.Invoke(null, null);
            // The timer starts before Form1 is built and shown, so notices shown during start-up
            // get answered too.
            timer.Tick += (s, e) => AnswerTopDialog();
            timer.Start();
            Form = Startup.frmMain = new Form1();
            Form.Show();
            // Lets the messages queued by Show run before the test starts clicking.
            Application.DoEvents();
        }

        /// <summary>
        /// Opens a fresh App and clicks MenuItem5 (new brain), answering its name prompt with the
        /// given name and the "Ok" button.
        /// </summary>
        public static App WithBrain(string name)
        {
            var app = new App();
            app.Answer(Type(name));
            app.Form.MenuItem5.PerformClick();
            return app;
        }

        /// <summary>
        /// Path of a brain file in the documents folder, e.g. Cor("Shop") is Docs/Shop.cor.
        /// </summary>
        public static string Cor(string name) => Path.Combine(Docs, name + ".cor");
        public static string Prefs => File.ReadAllText(Path.Combine(ExeDir, "Options.dat")).Trim();
        /// <summary>
        /// The brain's top node; tests assume the tree holds exactly one root.
        /// </summary>
        public TreeNode Root => Form.TreeView1.Nodes[0];

        /// <summary>
        /// Call this before the click that opens the dialogs; replies are used in the order they
        /// are given.
        /// </summary>
        public void Answer(params Action<Form>[] replies)
        {
            foreach (var reply in replies) answers.Enqueue(reply);
        }

        // The reply runs after the tick returns, so a dialog it opens gets its own answer.
        void AnswerTopDialog()
        {
            // OpenForms lists forms in the order they opened, so the last visible one other than
            // the main form is the newest dialog.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
            if (top == null || top == last) return;
            last = top;
            Seen.Add(top.Text);
            var reply = answers.Count > 0 ? answers.Dequeue() : Reply(DialogResult.OK);
            // Clearing last after the reply means that if the dialog is still open, the next tick
            // treats it as new and answers it again from the queue.
            top.BeginInvoke((Action)(() => { reply(top); last = null; }));
        }

        /// <summary>
        /// Setting DialogResult on a modal form closes it with that result.
        /// </summary>
        public static Action<Form> Reply(DialogResult result) => f => f.DialogResult = result;
        /// <summary>
        /// First throws when no button has exactly this text, so a mistyped caption fails the test.
        /// </summary>
        public static Action<Form> Press(string text) => f => f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        public static Action<Form> Type(string text, string button = "Ok") => f =>
        {
            f.Controls.OfType<TextBox>().First().Text = text;
            Press(button)(f);
        };
        /// <summary>
        /// The form argument is unused; the file name is written into the dialog object's private
        /// fields, found by reflection on its base type, and its open/save button is clicked.
        /// </summary>
        public static Action<Form> Pick(FileDialog dialog, string path) => f =>
        {
            Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
            Field<Button>(dialog, "openSaveButton").PerformClick();
        };

        /// <summary>
        /// Writes a .cor file with a "header" line and then the given node lines, then opens it
        /// through MenuItem10 and the open dialog.
        /// </summary>
        public void Load(string name, params string[] nodes)
        {
            File.WriteAllLines(Cor(name), new[] { "header" }.Concat(nodes));
            Answer(Pick(Form.OpenFileDialog1, Cor(name)));
            Form.MenuItem10.PerformClick();
        }

        /// <summary>
        /// Looks up a non-public instance property of Form1 by name, so Theory rows can pass menu
        /// items as strings.
        /// </summary>
        public MenuItem Menu(string name) =>
            (MenuItem)typeof(Form1).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void Toolbar(int number)
        {
            // Numbers are 1-based: Toolbar(1) is ToolBarButton1; 0 or above 4 throws.
            var button = new[] { Form.ToolBarButton1, Form.ToolBarButton2, Form.ToolBarButton3, Form.ToolBarButton4 }[number - 1];
            // Calls the toolbar's protected OnButtonClick directly, as a click would.
            Raise(Form.Toolbar, "OnButtonClick", new ToolBarButtonClickEventArgs(button));
        }

        /// <summary>Types into the in-place editor and presses Return.</summary>
        public void Enter(string text)
        {
            Form.TextBox1.Text = text;
            // Return is sent through the textbox's OnKeyDown, which is where the editor commits
            // the text.
            Raise(Form.TextBox1, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }

        public TreeNode Node(string text) => Find(Root, text);

        /// <summary>
        /// Preorder depth-first search; returns the first node whose shown text matches exactly, or
        /// null.
        /// </summary>
        static TreeNode Find(TreeNode node, string text) =>
            node.Text == text ? node : node.Nodes.Cast<TreeNode>().Select(n => Find(n, text)).FirstOrDefault(n => n != null);

        /// <summary>The tree as text, "+" marking a ticked node: "Shop(Milk+,Eggs)".</summary>
        public static string Dump(TreeNode n) =>
            n.Text + (n.Checked ? "+" : "") + (n.Nodes.Count == 0 ? "" : "(" + string.Join(",", n.Nodes.Cast<TreeNode>().Select(Dump)) + ")");

        /// <summary>
        /// The method is picked by name and by the exact runtime type of args, so protected
        /// overloads taking other argument types are not chosen.
        /// </summary>
        static void Raise(object target, string method, EventArgs args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null).Invoke(target, new object[] { args });

        /// <summary>
        /// Reads the field from the base type, e.g. FileDialog for an OpenFileDialog, since that is
        /// where Pick's fields are looked up.
        /// </summary>
        static T Field<T>(object target, string name) =>
            (T)target.GetType().BaseType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public void Dispose()
        {
            // The timer goes first so no tick tries to answer a dialog while the form is being
            // torn down.
            timer.Dispose();
            if (!Form.IsDisposed) Form.Dispose();
            Application.DoEvents();
        }
    }
}
