/*
 * Shows a small borderless dialog that asks for a name and hands it back through the static
 * RegReader.lstName before closing. On load it enables the soft input panel and focuses the text
 * box. Paint draws a one-pixel black frame, because the form itself has no border. OK checks
 * whether a .cor file with that name already exists under RegReader.SavePath and asks before
 * accepting it. Cancel stores an empty string, so callers should read RegReader.lstName after the
 * form closes, keeping in mind that OK with an empty text box also stores an empty string.
 */
namespace Cortex {
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using System.IO;

    public class frmNew : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label _Label1;
        private System.Windows.Forms.TextBox _TextBox1;
        private System.Windows.Forms.PictureBox _PictureBox1;
        private Microsoft.WindowsCE.Forms.InputPanel _InputPanel1;
        private System.Windows.Forms.Button _Button2;
        private System.Windows.Forms.Button _Button1;
        private System.Windows.Forms.MainMenu _MainMenu1;
        /// <summary>
        /// Owned by the form: created in the constructor, used by every Paint, and released in
        /// Dispose.
        /// </summary>
        private Pen blackPen;
        internal virtual System.Windows.Forms.TextBox TextBox1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._TextBox1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                this._TextBox1 = value;
            }
        }
        
        /// <summary>
        /// The pen is created and the Load and Paint handlers are attached before
        /// InitializeComponent, so they are all in place before the form is first shown or painted.
        /// </summary>
        public frmNew() {
            this.Load += new System.EventHandler(this.frmNew_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.frmNew_Paint);
            this.blackPen = new Pen(Color.Black);
            this.InitializeComponent();
        }
        
        /// <summary>
        /// The pen is disposed only on an explicit Dispose (disposing is true); finalizer calls
        /// skip the managed resource and go straight to the base class.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                this.blackPen.Dispose();
            }
            base.Dispose(disposing);
        }
        
        internal virtual System.Windows.Forms.Button Button1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._Button1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // Moving the Click handler from the old button to the new one is what wires
                // Button1_Click when InitializeComponent assigns Button1. Without it, OK would do
                // nothing, and reassigning the button would leave a stale handler on the old
                // instance.
                if ((this._Button1 != null)) {
                    this._Button1.Click -= new System.EventHandler(this.Button1_Click);
                }
                this._Button1 = value;
                if ((this._Button1 != null)) {
                    this._Button1.Click += new System.EventHandler(this.Button1_Click);
                }
            }
        }
        
        internal virtual Microsoft.WindowsCE.Forms.InputPanel InputPanel1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._InputPanel1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                this._InputPanel1 = value;
            }
        }
        
        internal virtual System.Windows.Forms.MainMenu MainMenu1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._MainMenu1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                this._MainMenu1 = value;
            }
        }
        
        internal virtual System.Windows.Forms.Label Label1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._Label1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                this._Label1 = value;
            }
        }
        
        internal virtual System.Windows.Forms.Button Button2 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._Button2;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // Same handler swap as Button1, here tying the Cancel button to Button2_Click.
                if ((this._Button2 != null)) {
                    this._Button2.Click -= new System.EventHandler(this.Button2_Click);
                }
                this._Button2 = value;
                if ((this._Button2 != null)) {
                    this._Button2.Click += new System.EventHandler(this.Button2_Click);
                }
            }
        }
        
        internal virtual System.Windows.Forms.PictureBox PictureBox1 {
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            get {
                return this._PictureBox1;
            }
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                this._PictureBox1 = value;
            }
        }
        
        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmNew));
            this.TextBox1 = new System.Windows.Forms.TextBox();
            this.Button1 = new System.Windows.Forms.Button();
            this.InputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            this.MainMenu1 = new System.Windows.Forms.MainMenu();
            this.Label1 = new System.Windows.Forms.Label();
            this.Button2 = new System.Windows.Forms.Button();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            // 
            // TextBox1
            // 
            this.TextBox1.Location = new System.Drawing.Point(8, 32);
            this.TextBox1.Size = new System.Drawing.Size(192, 22);
            this.TextBox1.Text = "";
            // 
            // Button1
            // 
            this.Button1.Location = new System.Drawing.Point(88, 80);
            this.Button1.Size = new System.Drawing.Size(48, 24);
            this.Button1.Text = "Ok";
            // 
            // Label1
            // 
            this.Label1.Font = new System.Drawing.Font("Arial Narrow", 9F, System.Drawing.FontStyle.Bold);
            this.Label1.ForeColor = System.Drawing.Color.Black;
            this.Label1.Location = new System.Drawing.Point(8, 8);
            this.Label1.Size = new System.Drawing.Size(192, 16);
            this.Label1.Text = "Please enter a new brain name ";
            // 
            // Button2
            // 
            this.Button2.Location = new System.Drawing.Point(144, 80);
            this.Button2.Size = new System.Drawing.Size(56, 24);
            this.Button2.Text = "Cancel";
            // 
            // PictureBox1
            // 
            this.PictureBox1.Image = (System.Drawing.Image)(resources.GetObject("PictureBox1.Image"));
            this.PictureBox1.Location = new System.Drawing.Point(8, 64);
            this.PictureBox1.Size = new System.Drawing.Size(70, 43);
            // 
            // frmNew
            // 
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ClientSize = new System.Drawing.Size(210, 112);
            this.Controls.Add(this.PictureBox1);
            this.Controls.Add(this.Button2);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.TextBox1);
            this.Location = new System.Drawing.Point(15, 80);
            this.Menu = this.MainMenu1;
            this.Text = "Cortex";
        }
        
        /// <summary>
        /// Runs once when the form is first shown, after InitializeComponent has created the input
        /// panel and text box.
        /// </summary>
        private void frmNew_Load(object sender, System.EventArgs e) {
            // Turn on ths input panel for pen user inputs
            //
            InputPanel1.Enabled = true;
            // Put the focus on the text box so the user can type right away.
            TextBox1.Focus();
        }


	 private void frmNew_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {  

		// Width - 1 and Height - 1 are used because DrawRectangle covers width + 1 pixels. On a
		// 210-pixel-wide form the right edge then lands at x = 209, the last visible column,
		// instead of falling just outside it.
		e.Graphics.DrawRectangle(blackPen, 0, 0, this.Width - 1, this.Height - 1);
	 }

	 // Button: OK
	 //
	 private void Button1_Click(object sender, System.EventArgs e) {
        // The name is used exactly as typed and only checked for existence here; no file is
        // created. For input "test" the path checked is SavePath + "test.cor", where New Brain
        // writes it.
        if (File.Exists(RegReader.SavePath + TextBox1.Text + ".cor")) {
            // If the user answers No, nothing is stored and the form stays open, so the name can
            // be edited and OK pressed again.
            if (Microsoft.VisualBasic.Interaction.MsgBox("A file with that name already exists.  Do you want to overwrite it?", Microsoft.VisualBasic.MsgBoxStyle.YesNo, "File Exists!") == Microsoft.VisualBasic.MsgBoxResult.Yes) {
                // The text is stored untrimmed and unvalidated, so spaces or characters that are
                // invalid in file names reach the caller as typed.
                RegReader.lstName = TextBox1.Text;
                Close();
            } 
        } else {
            // When no file exists, the name is accepted without a prompt.
            RegReader.lstName = TextBox1.Text;
            Close();
        }
	 }  

	 // Cancel: Return empty
	 //
      private void Button2_Click(object sender, System.EventArgs e) {
         // An empty string is the only cancel signal the caller receives. OK on an empty text box
         // produces the same value, unless a file named just ".cor" exists and the overwrite is
         // declined.
         RegReader.lstName = "";
         Close();
      }  
    }
}
