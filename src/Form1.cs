/*
 * Runs the main window of a checklist editor whose data is a checkable tree. The root node carries
 * the brain's name, and the nodes below it are neurons that can be added, renamed, checked, sorted
 * and deleted. Renaming goes through DoEdit, which opens the soft input panel and a text box whose
 * TextChanged handler writes straight into the selected node, holding any " [...]" suffix aside in
 * strTemp2. Loading, saving, completion labels, sorting and preferences are handed to the static
 * RegReader class, whose fields (lstName, SavePath, AutoLoadPath, ShowPercent, ShowFraction,
 * PromptDel and the registration flags) are the state every handler shares. Form1_Load runs first:
 * it settles registration, reads preferences, sets fonts and toolbar images, and may autoload the
 * last file. Node commands stay disabled until TreeView1_AfterSelect enables them for the chosen
 * node.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;

namespace Cortex
{
	public class Form1 : System.Windows.Forms.Form
	{
		
		#region Windows Form Designer generated code
		
		/// <summary>
		/// Each field below backs the property named in its AccessedThroughProperty attribute.
		/// InitializeComponent assigns through those properties, and the setters of the
		/// event-handling properties use that assignment to attach their handlers.
		/// </summary>
		[System.Runtime.CompilerServices.AccessedThroughProperty("MainMenu1")]
		private System.Windows.Forms.MainMenu _MainMenu1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem31")]
		private System.Windows.Forms.MenuItem _MenuItem31;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem30")]
		private System.Windows.Forms.MenuItem _MenuItem30;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem29")]
		private System.Windows.Forms.MenuItem _MenuItem29;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem1")]
		private System.Windows.Forms.MenuItem _MenuItem1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem2")]
		private System.Windows.Forms.MenuItem _MenuItem2;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem3")]
		private System.Windows.Forms.MenuItem _MenuItem3;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem4")]
		private System.Windows.Forms.MenuItem _MenuItem4;
		
		/// <summary>
		/// The checkable tree that holds the brain. Its root is Nodes[0], which most handlers pass
		/// on as the whole brain.
		/// </summary>
		[System.Runtime.CompilerServices.AccessedThroughProperty("TreeView1")]
		private System.Windows.Forms.TreeView _TreeView1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem5")]
		private System.Windows.Forms.MenuItem _MenuItem5;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("ToolBarButton1")]
		private System.Windows.Forms.ToolBarButton _ToolBarButton1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("Toolbar")]
		private System.Windows.Forms.ToolBar _Toolbar;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("ToolBarButton2")]
		private System.Windows.Forms.ToolBarButton _ToolBarButton2;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("imgToolbar")]
		private System.Windows.Forms.ImageList _imgToolbar;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("ToolBarButton3")]
		private System.Windows.Forms.ToolBarButton _ToolBarButton3;
		
		/// <summary>
		/// Single-line box used to rename the selected node. It stays hidden until the input panel
		/// opens.
		/// </summary>
		[System.Runtime.CompilerServices.AccessedThroughProperty("TextBox1")]
		private System.Windows.Forms.TextBox _TextBox1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem6")]
		private System.Windows.Forms.MenuItem _MenuItem6;
		
		/// <summary>
		/// Windows CE soft input panel. Its Enabled state drives the layout of the tree and the
		/// text box.
		/// </summary>
		[System.Runtime.CompilerServices.AccessedThroughProperty("InputPanel1")]
		private Microsoft.WindowsCE.Forms.InputPanel _InputPanel1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("ToolBarButton4")]
		private System.Windows.Forms.ToolBarButton _ToolBarButton4;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem7")]
		private System.Windows.Forms.MenuItem _MenuItem7;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem9")]
		private System.Windows.Forms.MenuItem _MenuItem9;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem10")]
		private System.Windows.Forms.MenuItem _MenuItem10;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem11")]
		private System.Windows.Forms.MenuItem _MenuItem11;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem12")]
		private System.Windows.Forms.MenuItem _MenuItem12;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem13")]
		private System.Windows.Forms.MenuItem _MenuItem13;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem14")]
		private System.Windows.Forms.MenuItem _MenuItem14;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem15")]
		private System.Windows.Forms.MenuItem _MenuItem15;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem16")]
		private System.Windows.Forms.MenuItem _MenuItem16;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("SaveFileDialog1")]
		private System.Windows.Forms.SaveFileDialog _SaveFileDialog1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("OpenFileDialog1")]
		private System.Windows.Forms.OpenFileDialog _OpenFileDialog1;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem8")]
		private System.Windows.Forms.MenuItem _MenuItem8;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont8")]
		private System.Windows.Forms.MenuItem _mnuFont8;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont7")]
		private System.Windows.Forms.MenuItem _mnuFont7;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont9")]
		private System.Windows.Forms.MenuItem _mnuFont9;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont10")]
		private System.Windows.Forms.MenuItem _mnuFont10;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont11")]
		private System.Windows.Forms.MenuItem _mnuFont11;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuIcons")]
		private System.Windows.Forms.MenuItem _mnuIcons;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFont12")]
		private System.Windows.Forms.MenuItem _mnuFont12;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuCheck100")]
		private System.Windows.Forms.MenuItem _mnuCheck100;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuPercent")]
		private System.Windows.Forms.MenuItem _mnuPercent;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem19")]
		private System.Windows.Forms.MenuItem _MenuItem19;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuDeletePrompt")]
		private System.Windows.Forms.MenuItem _mnuDeletePrompt;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem17")]
		private System.Windows.Forms.MenuItem _MenuItem17;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem18")]
		private System.Windows.Forms.MenuItem _MenuItem18;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem20")]
		private System.Windows.Forms.MenuItem _MenuItem20;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuFraction")]
		private System.Windows.Forms.MenuItem _mnuFraction;
		
		/// <summary>
		/// Two 16-by-16 images. The tree settings in InitializeComponent use index 0 for unselected
		/// nodes and index 1 for the selected node.
		/// </summary>
		[System.Runtime.CompilerServices.AccessedThroughProperty("NeuronList")]
		private System.Windows.Forms.ImageList _NeuronList;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuNone")]
		private System.Windows.Forms.MenuItem _mnuNone;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem23")]
		private System.Windows.Forms.MenuItem _MenuItem23;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuAutoLoad")]
		private System.Windows.Forms.MenuItem _mnuAutoLoad;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("mnuSave")]
		private System.Windows.Forms.MenuItem _mnuSave;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem21")]
		private System.Windows.Forms.MenuItem _MenuItem21;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem28")]
		private System.Windows.Forms.MenuItem _MenuItem28;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem22")]
		private System.Windows.Forms.MenuItem _MenuItem22;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem33")]
		private System.Windows.Forms.MenuItem _MenuItem33;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem24")]
		private System.Windows.Forms.MenuItem _MenuItem24;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem25")]
		private System.Windows.Forms.MenuItem _MenuItem25;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem26")]
		private System.Windows.Forms.MenuItem _MenuItem26;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem27")]
		private System.Windows.Forms.MenuItem _MenuItem27;
		
		[System.Runtime.CompilerServices.AccessedThroughProperty("MenuItem32")]
		private System.Windows.Forms.MenuItem _MenuItem32;
		
		/// <summary>
		/// Properties whose setters have only empty if blocks just store the control. They attach
		/// no handlers, so replacing such a control needs no unhooking.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem1
		{
			get
			{
				return _MenuItem1;
			}
			// Synchronized makes the setter lock the form instance, so two threads cannot swap the
			// control at the same moment.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem1 != null)
				{
					
				}
				_MenuItem1 = value;
				if (_MenuItem1 != null)
				{
					
				}
			}
		}
		internal virtual System.Windows.Forms.MenuItem MenuItem2
		{
			get
			{
				return _MenuItem2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem2 != null)
				{
					
				}
				_MenuItem2 = value;
				if (_MenuItem2 != null)
				{
					
				}
			}
		}
		internal virtual System.Windows.Forms.MenuItem MenuItem3
		{
			get
			{
				return _MenuItem3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem3 != null)
				{
					
				}
				_MenuItem3 = value;
				if (_MenuItem3 != null)
				{
					
				}
			}
		}
		internal virtual System.Windows.Forms.MenuItem MenuItem4
		{
			get
			{
				return _MenuItem4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem4 != null)
				{
					
				}
				_MenuItem4 = value;
				if (_MenuItem4 != null)
				{
					
				}
			}
		}
		/// <summary>
		/// Swapping the tree moves the check and select handlers. They are removed from the old
		/// control before the field changes and added to the new one, so each handler is attached
		/// to only one tree at a time and never twice.
		/// </summary>
		internal virtual System.Windows.Forms.TreeView TreeView1
		{
			get
			{
				return _TreeView1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_TreeView1 != null)
				{
					_TreeView1.AfterCheck -= TreeView1_AfterCheck;
					_TreeView1.AfterSelect -= TreeView1_AfterSelect;
				}
				_TreeView1 = value;
				if (_TreeView1 != null)
				{
					_TreeView1.AfterCheck += TreeView1_AfterCheck;
					_TreeView1.AfterSelect += TreeView1_AfterSelect;
				}
			}
		}
		/// <summary>
		/// The File menu's "New Brain..." item. Assigning it attaches MenuItem5_Click.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem5
		{
			get
			{
				return _MenuItem5;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem5 != null)
				{
					_MenuItem5.Click -= MenuItem5_Click;
				}
				_MenuItem5 = value;
				if (_MenuItem5 != null)
				{
					_MenuItem5.Click += MenuItem5_Click;
				}
			}
		}

		/// <summary>
		/// Holds the four top-level menus: File, Edit, Option and Help. The form shows it through
		/// its Menu property.
		/// </summary>
		internal virtual System.Windows.Forms.MainMenu MainMenu1
		{
			get
			{
				return _MainMenu1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MainMenu1 != null)
				{
					
				}
				_MainMenu1 = value;
				if (_MainMenu1 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// Load, Closing and Activated are hooked before InitializeComponent. The six fonts are
		/// made once here, so Form1_Load and the font menu items can switch sizes by reassigning a
		/// field instead of creating a new Font each time.
		/// </summary>
		public Form1()
		{
			Load += Form1_Load;
			Closing += Form1_Closing;
			Activated += Form1_Activated;
			Font7 = new Font("Times New Roman", 7, FontStyle.Regular);
			Font8 = new Font("Times New Roman", 8, FontStyle.Regular);
			Font9 = new Font("Times New Roman", 9, FontStyle.Regular);
			Font10 = new Font("Times New Roman", 10, FontStyle.Regular);
			Font11 = new Font("Times New Roman", 11, FontStyle.Regular);
			Font12 = new Font("Times New Roman", 12, FontStyle.Regular);
			InitializeComponent();
		}
		
		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
        
		/// <summary>
		/// Adds a sibling of the selected node. Its clicks reach ToolBar1_ButtonClick through the
		/// toolbar, not through a handler of its own.
		/// </summary>
		internal virtual System.Windows.Forms.ToolBarButton ToolBarButton1
		{
			get
			{
				return _ToolBarButton1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ToolBarButton1 != null)
				{
					
				}
				_ToolBarButton1 = value;
				if (_ToolBarButton1 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// One ButtonClick handler serves all four buttons. ToolBar1_ButtonClick tells them apart
		/// by comparing e.Button with each button field.
		/// </summary>
		internal virtual System.Windows.Forms.ToolBar Toolbar
		{
			get
			{
				return _Toolbar;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_Toolbar != null)
				{
					_Toolbar.ButtonClick -= ToolBar1_ButtonClick;
				}
				_Toolbar = value;
				if (_Toolbar != null)
				{
					_Toolbar.ButtonClick += ToolBar1_ButtonClick;
				}
			}
		}

		/// <summary>
		/// Adds a child under the selected node. Like every button, it is handled through the
		/// toolbar's single handler.
		/// </summary>
		internal virtual System.Windows.Forms.ToolBarButton ToolBarButton2
		{
			get
			{
				return _ToolBarButton2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ToolBarButton2 != null)
				{
					
				}
				_ToolBarButton2 = value;
				if (_ToolBarButton2 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// Starts empty. Form1_Load fills it with four icons from RegReader.GetIcon and then sets
		/// each button's image index.
		/// </summary>
		internal virtual System.Windows.Forms.ImageList imgToolbar
		{
			get
			{
				return _imgToolbar;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_imgToolbar != null)
				{
					
				}
				_imgToolbar = value;
				if (_imgToolbar != null)
				{
					
				}
			}
		}

		/// <summary>
		/// Deletes the selected node and everything under it.
		/// </summary>
		internal virtual System.Windows.Forms.ToolBarButton ToolBarButton3
		{
			get
			{
				return _ToolBarButton3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ToolBarButton3 != null)
				{
					
				}
				_ToolBarButton3 = value;
				if (_ToolBarButton3 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// Three handlers drive editing. TextChanged renames the node live, while Return in KeyDown
		/// or LostFocus closes the panel and refreshes completion labels.
		/// </summary>
		internal virtual System.Windows.Forms.TextBox TextBox1
		{
			get
			{
				return _TextBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_TextBox1 != null)
				{
					_TextBox1.KeyDown -= TextBox1_KeyDown;
					_TextBox1.LostFocus -= TextBox1_LostFocus;
					_TextBox1.TextChanged -= TextBox1_TextChanged;
				}
				_TextBox1 = value;
				if (_TextBox1 != null)
				{
					_TextBox1.KeyDown += TextBox1_KeyDown;
					_TextBox1.LostFocus += TextBox1_LostFocus;
					_TextBox1.TextChanged += TextBox1_TextChanged;
				}
			}
		}

		/// <summary>
		/// The "Edit Neuron..." item. Its handler only calls DoEdit.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem6
		{
			get
			{
				return _MenuItem6;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem6 != null)
				{
					_MenuItem6.Click -= MenuItem6_Click;
				}
				_MenuItem6 = value;
				if (_MenuItem6 != null)
				{
					_MenuItem6.Click += MenuItem6_Click;
				}
			}
		}

		/// <summary>
		/// EnabledChanged resizes the tree and shows or hides the text box whenever the panel opens
		/// or closes.
		/// </summary>
		internal virtual Microsoft.WindowsCE.Forms.InputPanel InputPanel1
		{
			get
			{
				return _InputPanel1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_InputPanel1 != null)
				{
					_InputPanel1.EnabledChanged -= InputPanel1_EnabledChanged;
				}
				_InputPanel1 = value;
				if (_InputPanel1 != null)
				{
					_InputPanel1.EnabledChanged += InputPanel1_EnabledChanged;
				}
			}
		}

		/// <summary>
		/// Opens the selected node for editing through DoEdit.
		/// </summary>
		internal virtual System.Windows.Forms.ToolBarButton ToolBarButton4
		{
			get
			{
				return _ToolBarButton4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ToolBarButton4 != null)
				{
					
				}
				_ToolBarButton4 = value;
				if (_ToolBarButton4 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// A "-" separator in the File menu.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem7
		{
			get
			{
				return _MenuItem7;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem7 != null)
				{
					
				}
				_MenuItem7 = value;
				if (_MenuItem7 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Save Brain as...". Form1_Load disables it, and creating or loading a brain enables it.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem9
		{
			get
			{
				return _MenuItem9;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem9 != null)
				{
					_MenuItem9.Click -= MenuItem9_Click;
				}
				_MenuItem9 = value;
				if (_MenuItem9 != null)
				{
					_MenuItem9.Click += MenuItem9_Click;
				}
			}
		}

		/// <summary>
		/// "Load Brain...", handled by MenuItem10_Click.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem10
		{
			get
			{
				return _MenuItem10;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem10 != null)
				{
					_MenuItem10.Click -= MenuItem10_Click;
				}
				_MenuItem10 = value;
				if (_MenuItem10 != null)
				{
					_MenuItem10.Click += MenuItem10_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem11
		{
			get
			{
				return _MenuItem11;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem11 != null)
				{
					
				}
				_MenuItem11 = value;
				if (_MenuItem11 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Add Neuron" adds a sibling of the selected node, the same steps as toolbar button one.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem12
		{
			get
			{
				return _MenuItem12;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem12 != null)
				{
					_MenuItem12.Click -= MenuItem12_Click;
				}
				_MenuItem12 = value;
				if (_MenuItem12 != null)
				{
					_MenuItem12.Click += MenuItem12_Click;
				}
			}
		}

		/// <summary>
		/// "Add Neuron Below" adds a child of the selected node, the same steps as toolbar button
		/// two.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem13
		{
			get
			{
				return _MenuItem13;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem13 != null)
				{
					_MenuItem13.Click -= MenuItem13_Click;
				}
				_MenuItem13 = value;
				if (_MenuItem13 != null)
				{
					_MenuItem13.Click += MenuItem13_Click;
				}
			}
		}

		/// <summary>
		/// The Help menu's "Help" item, which calls RegReader.ShowIEhelp.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem14
		{
			get
			{
				return _MenuItem14;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem14 != null)
				{
					_MenuItem14.Click -= MenuItem14_Click;
				}
				_MenuItem14 = value;
				if (_MenuItem14 != null)
				{
					_MenuItem14.Click += MenuItem14_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem15
		{
			get
			{
				return _MenuItem15;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem15 != null)
				{
					
				}
				_MenuItem15 = value;
				if (_MenuItem15 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "About Cortex" closes any open edit first and then shows the About dialog.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem16
		{
			get
			{
				return _MenuItem16;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem16 != null)
				{
					_MenuItem16.Click -= MenuItem16_Click;
				}
				_MenuItem16 = value;
				if (_MenuItem16 != null)
				{
					_MenuItem16.Click += MenuItem16_Click;
				}
			}
		}

		/// <summary>
		/// Starts with the file name "doc1". MenuItem9_Click sets the .cor filter before each show.
		/// </summary>
		internal virtual System.Windows.Forms.SaveFileDialog SaveFileDialog1
		{
			get
			{
				return _SaveFileDialog1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_SaveFileDialog1 != null)
				{
					
				}
				_SaveFileDialog1 = value;
				if (_SaveFileDialog1 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// MenuItem10_Click sets its .cor filter before showing it.
		/// </summary>
		internal virtual System.Windows.Forms.OpenFileDialog OpenFileDialog1
		{
			get
			{
				return _OpenFileDialog1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_OpenFileDialog1 != null)
				{
					
				}
				_OpenFileDialog1 = value;
				if (_OpenFileDialog1 != null)
				{
					
				}
			}
		}
				
		/// <summary>
		/// The "Font Size" submenu, which holds the six size items from 7 to 12.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem8
		{
			get
			{
				return _MenuItem8;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem8 != null)
				{
					
				}
				_MenuItem8 = value;
				if (_MenuItem8 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// The six mnuFont items act as one radio group. Each Click handler checks its own item,
		/// clears the other five, and applies the matching Font field to both the tree and the text
		/// box.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuFont8
		{
			get
			{
				return _mnuFont8;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont8 != null)
				{
					_mnuFont8.Click -= mnuFont8_Click;
				}
				_mnuFont8 = value;
				if (_mnuFont8 != null)
				{
					_mnuFont8.Click += mnuFont8_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFont7
		{
			get
			{
				return _mnuFont7;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont7 != null)
				{
					_mnuFont7.Click -= mnuFont7_Click;
				}
				_mnuFont7 = value;
				if (_mnuFont7 != null)
				{
					_mnuFont7.Click += mnuFont7_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFont9
		{
			get
			{
				return _mnuFont9;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont9 != null)
				{
					_mnuFont9.Click -= mnuFont9_Click;
				}
				_mnuFont9 = value;
				if (_mnuFont9 != null)
				{
					_mnuFont9.Click += mnuFont9_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFont10
		{
			get
			{
				return _mnuFont10;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont10 != null)
				{
					_mnuFont10.Click -= mnuFont10_Click;
				}
				_mnuFont10 = value;
				if (_mnuFont10 != null)
				{
					_mnuFont10.Click += mnuFont10_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFont11
		{
			get
			{
				return _mnuFont11;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont11 != null)
				{
					_mnuFont11.Click -= mnuFont11_Click;
				}
				_mnuFont11 = value;
				if (_mnuFont11 != null)
				{
					_mnuFont11.Click += mnuFont11_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFont12
		{
			get
			{
				return _mnuFont12;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFont12 != null)
				{
					_mnuFont12.Click -= mnuFont12_Click;
				}
				_mnuFont12 = value;
				if (_mnuFont12 != null)
				{
					_mnuFont12.Click += mnuFont12_Click;
				}
			}
		}

		/// <summary>
		/// "AutoCheck if Complete" toggles RegReader.Check100. This form only stores the flag;
		/// nothing here reads it.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuCheck100
		{
			get
			{
				return _mnuCheck100;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuCheck100 != null)
				{
					_mnuCheck100.Click -= mnuCheck100_Click;
				}
				_mnuCheck100 = value;
				if (_mnuCheck100 != null)
				{
					_mnuCheck100.Click += mnuCheck100_Click;
				}
			}
		}

		/// <summary>
		/// With mnuFraction and mnuNone, forms the "Show Completion" radio group. Exactly one of
		/// the three is checked after any of their clicks.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuPercent
		{
			get
			{
				return _mnuPercent;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuPercent != null)
				{
					_mnuPercent.Click -= mnuPercent_Click;
				}
				_mnuPercent = value;
				if (_mnuPercent != null)
				{
					_mnuPercent.Click += mnuPercent_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem19
		{
			get
			{
				return _MenuItem19;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem19 != null)
				{
					
				}
				_MenuItem19 = value;
				if (_MenuItem19 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Prompt Before Delete" toggles RegReader.PromptDel, which both delete paths read.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuDeletePrompt
		{
			get
			{
				return _mnuDeletePrompt;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuDeletePrompt != null)
				{
					_mnuDeletePrompt.Click -= mnuDeletePrompt_Click;
				}
				_mnuDeletePrompt = value;
				if (_mnuDeletePrompt != null)
				{
					_mnuDeletePrompt.Click += mnuDeletePrompt_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem17
		{
			get
			{
				return _MenuItem17;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem17 != null)
				{
					
				}
				_MenuItem17 = value;
				if (_MenuItem17 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// Toolbar button three and this item run the same delete steps.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem18
		{
			get
			{
				return _MenuItem18;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem18 != null)
				{
					// This is the Delete Neuron item. Its handler is MenuItem18_Click_1.
					_MenuItem18.Click -= MenuItem18_Click_1;
				}
				_MenuItem18 = value;
				if (_MenuItem18 != null)
				{
					_MenuItem18.Click += MenuItem18_Click_1;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem20
		{
			get
			{
				return _MenuItem20;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem20 != null)
				{
					
				}
				_MenuItem20 = value;
				if (_MenuItem20 != null)
				{
					
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuFraction
		{
			get
			{
				return _mnuFraction;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuFraction != null)
				{
					_mnuFraction.Click -= mnuFraction_Click;
				}
				_mnuFraction = value;
				if (_mnuFraction != null)
				{
					_mnuFraction.Click += mnuFraction_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem mnuNone
		{
			get
			{
				return _mnuNone;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuNone != null)
				{
					_mnuNone.Click -= mnuNone_Click;
				}
				_mnuNone = value;
				if (_mnuNone != null)
				{
					_mnuNone.Click += mnuNone_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem23
		{
			get
			{
				return _MenuItem23;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem23 != null)
				{
					
				}
				_MenuItem23 = value;
				if (_MenuItem23 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Autoload Last Brain" toggles RegReader.AutoLoad, which Form1_Load reads on the next
		/// start.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuAutoLoad
		{
			get
			{
				return _mnuAutoLoad;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuAutoLoad != null)
				{
					_mnuAutoLoad.Click -= mnuAutoLoad_Click;
				}
				_mnuAutoLoad = value;
				if (_mnuAutoLoad != null)
				{
					_mnuAutoLoad.Click += mnuAutoLoad_Click;
				}
			}
		}

		/// <summary>
		/// "Save Brain" writes to the current path without a dialog. It is disabled until a brain
		/// is created or loaded.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuSave
		{
			get
			{
				return _mnuSave;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuSave != null)
				{
					_mnuSave.Click -= mnuSave_Click;
				}
				_mnuSave = value;
				if (_mnuSave != null)
				{
					_mnuSave.Click += mnuSave_Click;
				}
			}
		}

		/// <summary>
		/// The "Sort Selected Neuron" submenu. AfterSelect enables it only while the selected node
		/// has children.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem21
		{
			get
			{
				return _MenuItem21;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem21 != null)
				{
					
				}
				_MenuItem21 = value;
				if (_MenuItem21 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// A..Z sort applied to the selected node.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem22
		{
			get
			{
				return _MenuItem22;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem22 != null)
				{
					_MenuItem22.Click -= MenuItem22_Click;
				}
				_MenuItem22 = value;
				if (_MenuItem22 != null)
				{
					_MenuItem22.Click += MenuItem22_Click;
				}
			}
		}

		/// <summary>
		/// The "Sort Brain" submenu. AfterSelect enables it for any selection.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem24
		{
			get
			{
				return _MenuItem24;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem24 != null)
				{
					
				}
				_MenuItem24 = value;
				if (_MenuItem24 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// A..Z sort applied to the root.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem25
		{
			get
			{
				return _MenuItem25;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem25 != null)
				{
					_MenuItem25.Click -= MenuItem25_Click;
				}
				_MenuItem25 = value;
				if (_MenuItem25 != null)
				{
					_MenuItem25.Click += MenuItem25_Click;
				}
			}
		}

		/// <summary>
		/// Z..A sort applied to the selected node.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem26
		{
			get
			{
				return _MenuItem26;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem26 != null)
				{
					_MenuItem26.Click -= MenuItem26_Click;
				}
				_MenuItem26 = value;
				if (_MenuItem26 != null)
				{
					_MenuItem26.Click += MenuItem26_Click;
				}
			}
		}

		/// <summary>
		/// Z..A sort applied to the root.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem27
		{
			get
			{
				return _MenuItem27;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem27 != null)
				{
					_MenuItem27.Click -= MenuItem27_Click;
				}
				_MenuItem27 = value;
				if (_MenuItem27 != null)
				{
					_MenuItem27.Click += MenuItem27_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem28
		{
			get
			{
				return _MenuItem28;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem28 != null)
				{
					
				}
				_MenuItem28 = value;
				if (_MenuItem28 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Checked (Asc)" applied to the selected node.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem29
		{
			get
			{
				return _MenuItem29;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem29 != null)
				{
					_MenuItem29.Click -= MenuItem29_Click;
				}
				_MenuItem29 = value;
				if (_MenuItem29 != null)
				{
					_MenuItem29.Click += MenuItem29_Click;
				}
			}
		}

		/// <summary>
		/// "Checked (Desc)" applied to the selected node.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem30
		{
			get
			{
				return _MenuItem30;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem30 != null)
				{
					_MenuItem30.Click -= MenuItem30_Click;
				}
				_MenuItem30 = value;
				if (_MenuItem30 != null)
				{
					_MenuItem30.Click += MenuItem30_Click;
				}
			}
		}

		internal virtual System.Windows.Forms.MenuItem MenuItem31
		{
			get
			{
				return _MenuItem31;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem31 != null)
				{
					
				}
				_MenuItem31 = value;
				if (_MenuItem31 != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Checked (Asc)" applied to the root.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem32
		{
			get
			{
				return _MenuItem32;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem32 != null)
				{
					_MenuItem32.Click -= MenuItem32_Click;
				}
				_MenuItem32 = value;
				if (_MenuItem32 != null)
				{
					_MenuItem32.Click += MenuItem32_Click;
				}
			}
		}

		/// <summary>
		/// "Checked (Desc)" applied to the root.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem33
		{
			get
			{
				return _MenuItem33;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_MenuItem33 != null)
				{
					_MenuItem33.Click -= MenuItem33_Click;
				}
				_MenuItem33 = value;
				if (_MenuItem33 != null)
				{
					_MenuItem33.Click += MenuItem33_Click;
				}
			}
		}

		/// <summary>
		/// Also assigned to TreeView1.ImageList whenever icons are turned on, and detached when
		/// they are off.
		/// </summary>
		internal virtual System.Windows.Forms.ImageList NeuronList
		{
			get
			{
				return _NeuronList;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_NeuronList != null)
				{
					
				}
				_NeuronList = value;
				if (_NeuronList != null)
				{
					
				}
			}
		}

		/// <summary>
		/// "Show Neuron Icons" toggles RegReader.ShowIcons and attaches or detaches NeuronList.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem mnuIcons
		{
			get
			{
				return _mnuIcons;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_mnuIcons != null)
				{
					_mnuIcons.Click -= mnuIcons_Click;
				}
				_mnuIcons = value;
				if (_mnuIcons != null)
				{
					_mnuIcons.Click += mnuIcons_Click;
				}
			}
		}

		/// <summary>
		/// Builds the File, Edit, Option and Help menus, where items with the text "-" are
		/// separators. It also sets up the checkbox tree with its two-image list, the bottom-docked
		/// toolbar and the hidden edit box. The toolbar buttons are added in the order 1, 2, 4, 3,
		/// so Buttons[2] is ToolBarButton4 and Buttons[3] is ToolBarButton3; Form1_Load's image
		/// indexes depend on that order. Each control is assigned through its property, which is
		/// what attaches the event handlers.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.MainMenu1 = new System.Windows.Forms.MainMenu();
			this.MenuItem1 = new System.Windows.Forms.MenuItem();
			this.MenuItem5 = new System.Windows.Forms.MenuItem();
			this.MenuItem7 = new System.Windows.Forms.MenuItem();
			this.mnuSave = new System.Windows.Forms.MenuItem();
			this.MenuItem9 = new System.Windows.Forms.MenuItem();
			this.MenuItem10 = new System.Windows.Forms.MenuItem();
			this.MenuItem2 = new System.Windows.Forms.MenuItem();
			this.MenuItem21 = new System.Windows.Forms.MenuItem();
			this.MenuItem22 = new System.Windows.Forms.MenuItem();
			this.MenuItem26 = new System.Windows.Forms.MenuItem();
			this.MenuItem28 = new System.Windows.Forms.MenuItem();
			this.MenuItem29 = new System.Windows.Forms.MenuItem();
			this.MenuItem30 = new System.Windows.Forms.MenuItem();
			this.MenuItem24 = new System.Windows.Forms.MenuItem();
			this.MenuItem25 = new System.Windows.Forms.MenuItem();
			this.MenuItem27 = new System.Windows.Forms.MenuItem();
			this.MenuItem31 = new System.Windows.Forms.MenuItem();
			this.MenuItem32 = new System.Windows.Forms.MenuItem();
			this.MenuItem33 = new System.Windows.Forms.MenuItem();
			this.MenuItem17 = new System.Windows.Forms.MenuItem();
			this.MenuItem12 = new System.Windows.Forms.MenuItem();
			this.MenuItem13 = new System.Windows.Forms.MenuItem();
			this.MenuItem11 = new System.Windows.Forms.MenuItem();
			this.MenuItem6 = new System.Windows.Forms.MenuItem();
			this.MenuItem18 = new System.Windows.Forms.MenuItem();
			this.MenuItem3 = new System.Windows.Forms.MenuItem();
			this.MenuItem8 = new System.Windows.Forms.MenuItem();
			this.mnuFont7 = new System.Windows.Forms.MenuItem();
			this.mnuFont8 = new System.Windows.Forms.MenuItem();
			this.mnuFont9 = new System.Windows.Forms.MenuItem();
			this.mnuFont10 = new System.Windows.Forms.MenuItem();
			this.mnuFont11 = new System.Windows.Forms.MenuItem();
			this.mnuFont12 = new System.Windows.Forms.MenuItem();
			this.MenuItem19 = new System.Windows.Forms.MenuItem();
			this.MenuItem20 = new System.Windows.Forms.MenuItem();
			this.mnuPercent = new System.Windows.Forms.MenuItem();
			this.mnuFraction = new System.Windows.Forms.MenuItem();
			this.mnuNone = new System.Windows.Forms.MenuItem();
			this.MenuItem23 = new System.Windows.Forms.MenuItem();
			this.mnuIcons = new System.Windows.Forms.MenuItem();
			this.mnuCheck100 = new System.Windows.Forms.MenuItem();
			this.mnuDeletePrompt = new System.Windows.Forms.MenuItem();
			this.mnuAutoLoad = new System.Windows.Forms.MenuItem();
			this.MenuItem4 = new System.Windows.Forms.MenuItem();
			this.MenuItem14 = new System.Windows.Forms.MenuItem();
			this.MenuItem15 = new System.Windows.Forms.MenuItem();
			this.MenuItem16 = new System.Windows.Forms.MenuItem();
			this.TreeView1 = new System.Windows.Forms.TreeView();
			this.NeuronList = new System.Windows.Forms.ImageList();
			this.Toolbar = new System.Windows.Forms.ToolBar();
			this.ToolBarButton1 = new System.Windows.Forms.ToolBarButton();
			this.ToolBarButton2 = new System.Windows.Forms.ToolBarButton();
			this.ToolBarButton4 = new System.Windows.Forms.ToolBarButton();
			this.ToolBarButton3 = new System.Windows.Forms.ToolBarButton();
			this.imgToolbar = new System.Windows.Forms.ImageList();
			this.TextBox1 = new System.Windows.Forms.TextBox();
			this.InputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
			this.SaveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.OpenFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.MainMenu1.MenuItems.Add(this.MenuItem1);
			this.MainMenu1.MenuItems.Add(this.MenuItem2);
			this.MainMenu1.MenuItems.Add(this.MenuItem3);
			this.MainMenu1.MenuItems.Add(this.MenuItem4);
			this.MenuItem1.MenuItems.Add(this.MenuItem5);
			this.MenuItem1.MenuItems.Add(this.MenuItem7);
			this.MenuItem1.MenuItems.Add(this.mnuSave);
			this.MenuItem1.MenuItems.Add(this.MenuItem9);
			this.MenuItem1.MenuItems.Add(this.MenuItem10);
			this.MenuItem1.Text = "File";
			this.MenuItem5.Text = "New Brain...";
			this.MenuItem7.Text = "-";
			this.mnuSave.Text = "Save Brain";
			this.MenuItem9.Text = "Save Brain as...";
			this.MenuItem10.Text = "Load Brain...";
			this.MenuItem2.MenuItems.Add(this.MenuItem21);
			this.MenuItem2.MenuItems.Add(this.MenuItem24);
			this.MenuItem2.MenuItems.Add(this.MenuItem17);
			this.MenuItem2.MenuItems.Add(this.MenuItem12);
			this.MenuItem2.MenuItems.Add(this.MenuItem13);
			this.MenuItem2.MenuItems.Add(this.MenuItem11);
			this.MenuItem2.MenuItems.Add(this.MenuItem6);
			this.MenuItem2.MenuItems.Add(this.MenuItem18);
			this.MenuItem2.Text = "Edit";
			this.MenuItem21.MenuItems.Add(this.MenuItem22);
			this.MenuItem21.MenuItems.Add(this.MenuItem26);
			this.MenuItem21.MenuItems.Add(this.MenuItem28);
			this.MenuItem21.MenuItems.Add(this.MenuItem29);
			this.MenuItem21.MenuItems.Add(this.MenuItem30);
			this.MenuItem21.Text = "Sort Selected Neuron";
			this.MenuItem22.Text = "A..Z";
			this.MenuItem26.Text = "Z..A";
			this.MenuItem28.Text = "-";
			this.MenuItem29.Text = "Checked (Asc)";
			this.MenuItem30.Text = "Checked (Desc)";
			this.MenuItem24.MenuItems.Add(this.MenuItem25);
			this.MenuItem24.MenuItems.Add(this.MenuItem27);
			this.MenuItem24.MenuItems.Add(this.MenuItem31);
			this.MenuItem24.MenuItems.Add(this.MenuItem32);
			this.MenuItem24.MenuItems.Add(this.MenuItem33);
			this.MenuItem24.Text = "Sort Brain";
			this.MenuItem25.Text = "A..Z";
			this.MenuItem27.Text = "Z..A";
			this.MenuItem31.Text = "-";
			this.MenuItem32.Text = "Checked (Asc)";
			this.MenuItem33.Text = "Checked (Desc)";
			this.MenuItem17.Text = "-";
			this.MenuItem12.Text = "Add Neuron";
			this.MenuItem13.Text = "Add Neuron Below";
			this.MenuItem11.Text = "-";
			this.MenuItem6.Text = "Edit Neuron...";
			this.MenuItem18.Text = "Delete Neuron";
			this.MenuItem3.MenuItems.Add(this.MenuItem8);
			this.MenuItem3.MenuItems.Add(this.MenuItem19);
			this.MenuItem3.MenuItems.Add(this.MenuItem20);
			this.MenuItem3.MenuItems.Add(this.MenuItem23);
			this.MenuItem3.MenuItems.Add(this.mnuIcons);
			this.MenuItem3.MenuItems.Add(this.mnuCheck100);
			this.MenuItem3.MenuItems.Add(this.mnuDeletePrompt);
			this.MenuItem3.MenuItems.Add(this.mnuAutoLoad);
			this.MenuItem3.Text = "Option";
			this.MenuItem8.MenuItems.Add(this.mnuFont7);
			this.MenuItem8.MenuItems.Add(this.mnuFont8);
			this.MenuItem8.MenuItems.Add(this.mnuFont9);
			this.MenuItem8.MenuItems.Add(this.mnuFont10);
			this.MenuItem8.MenuItems.Add(this.mnuFont11);
			this.MenuItem8.MenuItems.Add(this.mnuFont12);
			this.MenuItem8.Text = "Font Size";
			this.mnuFont7.Text = "7";
			this.mnuFont8.Text = "8";
			this.mnuFont9.Text = "9";
			this.mnuFont10.Text = "10";
			this.mnuFont11.Text = "11";
			this.mnuFont12.Text = "12";
			this.MenuItem19.Text = "-";
			this.MenuItem20.MenuItems.Add(this.mnuPercent);
			this.MenuItem20.MenuItems.Add(this.mnuFraction);
			this.MenuItem20.MenuItems.Add(this.mnuNone);
			this.MenuItem20.Text = "Show Completion";
			this.mnuPercent.Text = "As %";
			this.mnuFraction.Text = "As Fraction";
			this.mnuNone.Text = "None";
			this.MenuItem23.Text = "-";
			this.mnuIcons.Text = "Show Neuron Icons";
			this.mnuCheck100.Text = "AutoCheck if Complete";
			this.mnuDeletePrompt.Text = "Prompt Before Delete";
			this.mnuAutoLoad.Text = "Autoload Last Brain";
			this.MenuItem4.MenuItems.Add(this.MenuItem14);
			this.MenuItem4.MenuItems.Add(this.MenuItem15);
			this.MenuItem4.MenuItems.Add(this.MenuItem16);
			this.MenuItem4.Text = "Help";
			this.MenuItem14.Text = "Help";
			this.MenuItem15.Text = "-";
			this.MenuItem16.Text = "About Cortex";
			this.TreeView1.CheckBoxes = true;
			this.TreeView1.ImageList = this.NeuronList;
			this.TreeView1.Location = new System.Drawing.Point(-1, 0);
			this.TreeView1.ImageIndex = 0;
			this.TreeView1.SelectedImageIndex = 1;
			this.TreeView1.ShowRootLines = false;
			this.TreeView1.Size = new System.Drawing.Size(242, 269);
			this.NeuronList.Images.Add((System.Drawing.Image)(resources.GetObject("resource")));
			this.NeuronList.Images.Add((System.Drawing.Image)(resources.GetObject("resource1")));
			this.NeuronList.ImageSize = new System.Drawing.Size(16, 16);
			this.Toolbar.Buttons.Add(this.ToolBarButton1);
			this.Toolbar.Buttons.Add(this.ToolBarButton2);
			this.Toolbar.Buttons.Add(this.ToolBarButton4);
			this.Toolbar.Buttons.Add(this.ToolBarButton3);
			this.Toolbar.ImageList = this.imgToolbar;
			this.Toolbar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.imgToolbar.ImageSize = new System.Drawing.Size(16, 16);
			this.TextBox1.Font = new System.Drawing.Font("Times New Roman", 9f, System.Drawing.FontStyle.Regular);
			this.TextBox1.Location = new System.Drawing.Point(0, 272);
			this.TextBox1.Size = new System.Drawing.Size(240, 21);
			this.TextBox1.Text = "";
			this.TextBox1.Visible = false;
			this.SaveFileDialog1.FileName = "doc1";
			this.ClientSize = new System.Drawing.Size(250, 337);
			this.Controls.Add(this.TextBox1);
			this.Controls.Add(this.TreeView1);
			this.Controls.Add(this.Toolbar);
			this.Menu = this.MainMenu1;
			this.Text = "Cortex";
		}
		#endregion
		#region Upgrade Support
		/// <summary>
		/// The visible desktop rectangle last read from the input panel. Each layout handler
		/// refreshes it before use.
		/// </summary>
		private Rectangle rctScreen;
		/// <summary>
		/// Fonts 7 to 12 hold the sizes the font menu offers. FontSize values "7" to "12" in
		/// Form1_Load pick among them.
		/// </summary>
		private Font Font7;
		private Font Font8;
		private Font Font9;
		private Font Font10;
		private Font Font11;
		private Font Font12;
		/// <summary>
		/// The part of a node's text from " [" onward, held aside during an edit. TextChanged
		/// appends it, so a completion label survives renaming.
		/// </summary>
		private string strTemp2;
		
		/// <summary>
		/// Creates a new brain. On a non-empty name it replaces the tree with a single root, writes
		/// that root to disk at once, remembers the file for autoload, and disables node commands
		/// until a node is selected.
		/// </summary>
		private void MenuItem5_Click(object sender, System.EventArgs e)
		{
			frmNew frmNew = new frmNew();
			// The dialog reports the new name back through RegReader.lstName.
			string strOldName = RegReader.lstName;
			frmNew.ShowDialog();
			frmNew.Dispose();
			// Nothing happens unless lstName is non-empty when the dialog closes. A cancel or an
			// empty name leaves "", and the open brain gets its name back.
			if (RegReader.lstName != "")
			{
				// Clears the tree held by Startup.frmMain before a one-node tree with the new name
				// as root is added.
				Startup.frmMain.TreeView1.Nodes.Clear();
				this.TreeView1.Nodes.Add(RegReader.lstName);
				MenuItem9.Enabled = true;
				mnuSave.Enabled = true;
				// BuildArrayFromTree must run first, because it fills RegReader.TreeArray, which
				// WriteArrayToFile writes. With SavePath "\My Documents\" and name "Shop", the
				// file is "\My Documents\Shop.cor".
				RegReader.BuildArrayFromTree();
				RegReader.WriteArrayToFile(RegReader.TreeArray, RegReader.SavePath + RegReader.lstName + ".cor");
				// Recording the path lets the next start reload this brain when autoload is on.
				RegReader.AutoLoadPath = RegReader.SavePath + RegReader.lstName + ".cor";
				// The new root is not selected, so node commands stay off until AfterSelect runs.
				ToolBarButton1.Enabled = false;
				ToolBarButton2.Enabled = false;
				ToolBarButton3.Enabled = false;
				ToolBarButton4.Enabled = false;
				MenuItem12.Enabled = false;
				MenuItem13.Enabled = false;
				MenuItem6.Enabled = false;
				MenuItem18.Enabled = false;
				MenuItem21.Enabled = false;
				MenuItem24.Enabled = false;
				// Saves the preferences, now holding the new AutoLoadPath.
				RegReader.WritePrefs();
			}
			else
			{
				RegReader.lstName = strOldName;
			}
			// The input panel is closed whatever the dialog's outcome.
			InputPanel1.Enabled = false;
		}
		/// <summary>
		/// Dispatches toolbar clicks. Button one adds a sibling, button two adds a child, button
		/// three deletes, and button four edits. These are the same steps as MenuItem12,
		/// MenuItem13, MenuItem18 and MenuItem6.
		/// </summary>
		private void ToolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button == ToolBarButton1)
			{
				// Demo limit. When CoolBeans is false and the root already has more than 9
				// descendants, counted at every depth by GetNodeCount(true), the click does
				// nothing. With 9 descendants the add goes through and makes 10; the next add is
				// refused.
				if (RegReader.CoolBeans == false & TreeView1.Nodes[0].GetNodeCount(true) > 9)
				{
				}
				else
				{
					System.Windows.Forms.TreeNode tmpNode = new System.Windows.Forms.TreeNode();
					// Cleared so the new node's text gets no suffix left over from an earlier
					// edit.
					strTemp2 = "";
					// The new node starts with the text "<Enter Text>", which DoEdit selects so
					// the first keystroke replaces it.
					tmpNode.Nodes.Add("<Enter Text>");
					// Button one places the new node under the selected node's parent, so it
					// becomes a sibling.
					System.Windows.Forms.TreeNode n = TreeView1.SelectedNode.Parent;
					n.Nodes.Add(tmpNode.Nodes[0]);
					TreeView1.SelectedNode = tmpNode.Nodes[0];
					DoEdit();
				}
			}
			if (e.Button == ToolBarButton2)
			{
				if (RegReader.CoolBeans == false & TreeView1.Nodes[0].GetNodeCount(true) > 9)
				{
				}
				else
				{
					System.Windows.Forms.TreeNode tmpNode = new System.Windows.Forms.TreeNode();
					strTemp2 = "";
					tmpNode.Nodes.Add("<Enter Text>");
					// Button two places the new node under the selected node itself, so it becomes
					// a child.
					System.Windows.Forms.TreeNode n = TreeView1.SelectedNode;
					n.Nodes.Add(tmpNode.Nodes[0]);
					TreeView1.SelectedNode = tmpNode.Nodes[0];
					DoEdit();
				}
			}
			if (e.Button == ToolBarButton3)
			{
				// PromptDel decides whether a Yes/No box is shown. Any answer other than Yes keeps
				// the node.
				if (RegReader.PromptDel)
				{
					if (Interaction.MsgBox("Are you sure you want to delete node \"" + TreeView1.SelectedNode.Text + "\"" + ", and all contained nodes?", MsgBoxStyle.YesNo, "Confirm Delete") == MsgBoxResult.Yes)
					{
						TreeView1.SelectedNode.Remove();
					}
				}
				else
				{
					TreeView1.SelectedNode.Remove();
				}
				// Counts change after a removal, so completion labels are rebuilt from the root
				// when either display is on.
				if (RegReader.ShowPercent | RegReader.ShowFraction)
				{
					RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
				}
			}
			if (e.Button == ToolBarButton4)
			{
				// Button four only opens the selected node for editing.
				DoEdit();
			}
		}
		/// <summary>
		/// Startup order: registration state, then preferences, then fonts, icons, save path,
		/// toolbar images and disabled commands, and last an optional autoload of the previous
		/// brain.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// An empty user ID, an empty short user name, or a stored value whose first five
			// characters differ from GetUserValue each lead to demo mode: CoolBeans false, CoolVal
			// "00000" and CoolName "N/A". CoolBeans is what the add commands test.
			if (RegReader.GetUserID() == "")
			{
				RegReader.CoolVal = "00000";
				RegReader.CoolBeans = false;
				RegReader.CoolName = "N/A";
				Interaction.MsgBox("You must enter a user name under 'Settings/Owner Information' before this software can be registered.", MsgBoxStyle.Information, "Notice");
				Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
			}
			else if (RegReader.GetUserNameShort() == "")
			{
				RegReader.CoolVal = "00000";
				RegReader.CoolBeans = false;
				RegReader.CoolName = "N/A";
				Interaction.MsgBox("You must enter a user name under 'Settings/Owner Information' before this software can be registered.", MsgBoxStyle.Information, "Notice");
				Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
			}
			else
			{
				// Only the first five characters of the stored value are compared, and
				// Substring(0, 5) needs at least five characters in the string.
				string strTemp = RegReader.ReadFileValue();
				if (strTemp.Substring(0, 5) == RegReader.GetUserValue())
				{
					// A match records the user's short name and value and lifts the node limit.
					RegReader.CoolName = RegReader.GetUserNameShort();
					RegReader.CoolVal = RegReader.GetUserValue();
					RegReader.CoolBeans = true;
				}
				else
				{
					RegReader.CoolName = "N/A";
					RegReader.CoolVal = "00000";
					RegReader.CoolBeans = false;
					Interaction.MsgBox("This software is not registered and is running in DEMO mode!  NOTE : The demo version is restricted to 10 neuron nodes per brain file.", MsgBoxStyle.Exclamation, "UNREGISTERED!");
				}
			}
			// Must come before the lines below, which read FontSize and ShowIcons from the
			// preferences it loads.
			RegReader.ReadPrefs();
			// FontSize is a string. Any value other than "7" to "12" leaves the tree's and the
			// box's fonts as InitializeComponent set them.
			if (RegReader.FontSize == "7")
			{
				TreeView1.Font = Font7;
			}
			if (RegReader.FontSize == "8")
			{
				TreeView1.Font = Font8;
			}
			if (RegReader.FontSize == "9")
			{
				TreeView1.Font = Font9;
			}
			if (RegReader.FontSize == "10")
			{
				TreeView1.Font = Font10;
			}
			if (RegReader.FontSize == "11")
			{
				TreeView1.Font = Font11;
			}
			if (RegReader.FontSize == "12")
			{
				TreeView1.Font = Font12;
			}
			// The text box gets the same size as the tree, so the edited text matches the node.
			if (RegReader.FontSize == "7")
			{
				TextBox1.Font = Font7;
			}
			if (RegReader.FontSize == "8")
			{
				TextBox1.Font = Font8;
			}
			if (RegReader.FontSize == "9")
			{
				TextBox1.Font = Font9;
			}
			if (RegReader.FontSize == "10")
			{
				TextBox1.Font = Font10;
			}
			if (RegReader.FontSize == "11")
			{
				TextBox1.Font = Font11;
			}
			if (RegReader.FontSize == "12")
			{
				TextBox1.Font = Font12;
			}
			// Detaching the image list hides node icons, and attaching NeuronList shows them.
			if (RegReader.ShowIcons)
			{
				TreeView1.ImageList = this.NeuronList;
			}
			else
			{
				TreeView1.ImageList = null;
			}
			// "Save Brain as..." needs a brain, so it stays off until one is created or loaded.
			MenuItem9.Enabled = false;
			// The default folder keeps a trailing backslash, so other code can join SavePath,
			// lstName and ".cor" by plain concatenation.
			RegReader.SavePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
			// Images are added in order, so icon1 to icon4 take indexes 0 to 3.
			imgToolbar.Images.Add(RegReader.GetIcon("icon1"));
			imgToolbar.Images.Add(RegReader.GetIcon("icon2"));
			imgToolbar.Images.Add(RegReader.GetIcon("icon3"));
			imgToolbar.Images.Add(RegReader.GetIcon("icon4"));
			// Because Buttons[2] is ToolBarButton4 and Buttons[3] is ToolBarButton3, indexes 3 and
			// 2 give each button the icon matching its name's number: ToolBarButton3 gets icon3
			// and ToolBarButton4 gets icon4.
			Toolbar.Buttons[0].ImageIndex = 0;
			Toolbar.Buttons[1].ImageIndex = 1;
			Toolbar.Buttons[2].ImageIndex = 3;
			Toolbar.Buttons[3].ImageIndex = 2;
			// No node is selected at start, so every node command is off until AfterSelect.
			this.ToolBarButton1.Enabled = false;
			this.ToolBarButton2.Enabled = false;
			ToolBarButton3.Enabled = false;
			ToolBarButton4.Enabled = false;
			MenuItem12.Enabled = false;
			MenuItem13.Enabled = false;
			MenuItem6.Enabled = false;
			MenuItem18.Enabled = false;
			MenuItem21.Enabled = false;
			MenuItem24.Enabled = false;
			mnuSave.Enabled = false;
			// Autoload needs both the option and a remembered path. A path whose file no longer
			// exists is skipped without a message.
			if (RegReader.AutoLoad & RegReader.AutoLoadPath != "")
			{
				if (File.Exists(RegReader.AutoLoadPath))
				{
					// After this read, the code treats Startup.frmMain.TreeView1.Nodes[0] as the
					// loaded root.
					RegReader.ReadFileToArray(RegReader.AutoLoadPath);
					int i = 0;
					// Scans from the end for the last backslash or slash. On a match, i is its
					// 1-based position. If there is none, the loop ends with i = 0.
					for (i = Strings.Len(RegReader.AutoLoadPath); i >= 1; i += -1)
					{
						if (Strings.Mid(RegReader.AutoLoadPath, i, 1) == @"\" | Strings.Mid(RegReader.AutoLoadPath, i, 1) == "/")
						{
							break;
						}
					}
					// The name is what follows the last backslash or slash, minus the final four
					// characters, which are taken to be the ".cor" extension. For "\My
					// Documents\Shop.cor" (22 characters, last backslash at 14), the name is
					// Mid(path, 15, 4) = "Shop" and SavePath is "\My Documents\". If the name part
					// is shorter than four characters, the length is negative and Mid throws.
					RegReader.lstName = Strings.Mid(RegReader.AutoLoadPath, i + 1, Strings.Len(RegReader.AutoLoadPath) - i - 4);
					RegReader.SavePath = Strings.Mid(RegReader.AutoLoadPath, 1, i);
					// Enabled here because a brain is now open.
					MenuItem9.Enabled = true;
					// Neither flag set strips completion labels. Either flag set calls DoPercents,
					// which leaves the choice of percent or fraction to RegReader.
					if (RegReader.ShowPercent == false)
					{
						if (RegReader.ShowFraction == false)
						{
							RegReader.RemovePercents(Startup.frmMain.TreeView1.Nodes[0]);
						}
						else
						{
							RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
						}
					}
					else
					{
						RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
					}
					mnuSave.Enabled = true;
				}
			}
		}
		/// <summary>
		/// "Edit Neuron..." and toolbar button four share DoEdit.
		/// </summary>
		private void MenuItem6_Click(object sender, System.EventArgs e)
		{
			DoEdit();
		}
		
		
		
		/// <summary>
		/// Runs on every change, including DoEdit's own assignment. When "Milk [1/3]" is opened,
		/// the box shows "Milk" and strTemp2 holds " [1/3]"; typing "Milks" sets the node to "Milks
		/// [1/3]".
		/// </summary>
		private void TextBox1_TextChanged(object sender, System.EventArgs e)
		{
			TreeView1.SelectedNode.Text = TextBox1.Text + strTemp2;
		}
		
		
		/// <summary>
		/// Lays out the tree for the panel's new state. rctScreen is read again in both branches
		/// because VisibleDesktop depends on whether the panel is open.
		/// </summary>
		private void InputPanel1_EnabledChanged(object sender, System.EventArgs e)
		{
			if (InputPanel1.Enabled)
			{
				rctScreen = InputPanel1.VisibleDesktop;
				// With the panel open, the tree spans the visible desktop height plus one pixel.
				TreeView1.Height = rctScreen.Height + 1;
			}
			else
			{
				rctScreen = InputPanel1.VisibleDesktop;
				// With the panel closed, 26 pixels less. A visible height of 294 gives 294 + 1 -
				// 26 = 269.
				TreeView1.Height = rctScreen.Height + 1 - 26;
			}
			// The text box is within reach only while the panel is open, as on the device.
			TextBox1.Visible = InputPanel1.Enabled;
			// A closed panel parks the hidden box at the bottom edge of the visible area.
			if (InputPanel1.Enabled == false)
			{
				TextBox1.Top = rctScreen.Height;
			}
		}
		/// <summary>
		/// Calls Startup.KillCrap and then ends the application. The handler saves nothing itself.
		/// </summary>
		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Startup.KillCrap();
			Application.Exit();
		}
		
		
		/// <summary>
		/// Sets which commands apply to the new selection. Every branch enables Sort Brain and
		/// enables Sort Selected Neuron only when the node has children.
		/// </summary>
		private void TreeView1_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// A node counts as the root when its text equals the root's text, so a node with the
			// same text as the root gets the root's restricted commands.
			if (TreeView1.SelectedNode.Text == TreeView1.Nodes[0].Text)
			{
				// The root can only receive children: sibling, edit and delete are off for it.
				ToolBarButton1.Enabled = false;
				ToolBarButton2.Enabled = true;
				ToolBarButton3.Enabled = false;
				ToolBarButton4.Enabled = false;
				MenuItem12.Enabled = false;
				MenuItem13.Enabled = true;
				MenuItem6.Enabled = false;
				MenuItem18.Enabled = false;
				if (TreeView1.SelectedNode.Nodes.Count > 0)
				{
					MenuItem21.Enabled = true;
				}
				else
				{
					MenuItem21.Enabled = false;
				}
				MenuItem24.Enabled = true;
			}
			else
			{
				// Any other node enables all add, edit and delete commands.
				ToolBarButton1.Enabled = true;
				ToolBarButton2.Enabled = true;
				ToolBarButton3.Enabled = true;
				ToolBarButton4.Enabled = true;
				MenuItem12.Enabled = true;
				MenuItem13.Enabled = true;
				MenuItem6.Enabled = true;
				MenuItem18.Enabled = true;
				if (TreeView1.SelectedNode.Nodes.Count > 0)
				{
					MenuItem21.Enabled = true;
				}
				else
				{
					MenuItem21.Enabled = false;
				}
				MenuItem24.Enabled = true;
			}
			
		}
		
		
		/// <summary>
		/// Ends an edit when focus leaves the box.
		/// </summary>
		private void TextBox1_LostFocus(object sender, System.EventArgs e)
		{
			// Setting Enabled false also runs InputPanel1_EnabledChanged, and the box is then
			// moved to the bottom of the visible area.
			if (InputPanel1.Enabled == true)
			{
				InputPanel1.Enabled = false;
				rctScreen = InputPanel1.VisibleDesktop;
				TextBox1.Top = rctScreen.Height;
			}
			// About calls this with no brain open too, and then there is no tree to count.
			if ((RegReader.ShowPercent | RegReader.ShowFraction) && RegReader.lstName != "")
			{
				RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
		}
		
		/// <summary>
		/// Return ends an edit the same way as losing focus, but it rebuilds labels whenever either
		/// display is on.
		/// </summary>
		private void TextBox1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Other keys pass through untouched.
			if (e.KeyCode == Keys.Return)
			{
				if (InputPanel1.Enabled == true)
				{
					InputPanel1.Enabled = false;
					rctScreen = InputPanel1.VisibleDesktop;
					TextBox1.Top = rctScreen.Height;
				}
				if (RegReader.ShowPercent | RegReader.ShowFraction)
				{
					RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
				}
			}
			
		}
		/// <summary>
		/// Opens the selected node for editing. It splits off a " [...]" label so only the name is
		/// shown, opens the input panel, places the box just above the panel and shortens the tree
		/// to match, then focuses the box and selects all its text. It always returns null.
		/// </summary>
		private object DoEdit()
		{
			string strTemp1;
			// InStr is 1-based and compares case-insensitively. For "Milk [1/3]" it returns 5;
			// with no " [" it returns 0.
			int i = Strings.InStr(TreeView1.SelectedNode.Text, " [", CompareMethod.Text);
			if (i == 0)
			{
				// strTemp2 is cleared first: setting Text raises TextChanged, which appends it.
				strTemp2 = "";
				TextBox1.Text = TreeView1.SelectedNode.Text;
			}
			else
			{
				// Everything before the space. With i = 5 that is Mid(text, 1, 4) = "Milk".
				strTemp1 = Strings.Mid(TreeView1.SelectedNode.Text, 1, i - 1);
				// From the space to the end. The length Len(text) is more than enough, so Mid
				// returns the rest: " [1/3]".
				strTemp2 = Strings.Mid(TreeView1.SelectedNode.Text, i, Strings.Len(TreeView1.SelectedNode.Text));
				// strTemp2 is set before this assignment so that TextChanged keeps the label on
				// the node.
				TextBox1.Text = strTemp1;
				
			}
			
			// The panel is opened before rctScreen is read, so VisibleDesktop already reflects its
			// space.
			if (InputPanel1.Enabled == false)
			{
				InputPanel1.Enabled = true;
			}
			rctScreen = InputPanel1.VisibleDesktop;
			// A visible height of 200 and a box height of 21 put the box at 180 and make the tree
			// 181 tall, leaving the box just below the tree.
			TextBox1.Top = rctScreen.Height - TextBox1.Height + 1;
			TreeView1.Height = rctScreen.Height - TextBox1.Height + 2;
			// Focus before SelectAll, so the first keystroke replaces the whole name, such as
			// "<Enter Text>" on a new node.
			TextBox1.Focus();
			TextBox1.SelectAll();
			return null;
		}
		
		/// <summary>
		/// Loads a chosen .cor file, takes its name and folder from the path, refreshes completion
		/// labels per the current display option, and records the file for autoload.
		/// </summary>
		private void MenuItem10_Click(object sender, System.EventArgs e)
		{

			OpenFileDialog1.Filter = "Cortex Files|*.cor";
			// On Cancel the dialog keeps its last file name, so only its result is checked.
			if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
			{
				// After this read, the code below treats Nodes[0] as the loaded root.
				RegReader.ReadFileToArray(OpenFileDialog1.FileName);
				int i = 0;
				for (i = Strings.Len(OpenFileDialog1.FileName); i >= 1; i += -1)
				{
					if (Strings.Mid(OpenFileDialog1.FileName, i, 1) == @"\" | Strings.Mid(OpenFileDialog1.FileName, i, 1) == "/")
					{
						break;
					}
				}
				// Same split as at autoload. lstName is the file name without its four-character
				// extension, and SavePath keeps the trailing backslash or slash.
				RegReader.lstName = Strings.Mid(OpenFileDialog1.FileName, i + 1, Strings.Len(OpenFileDialog1.FileName) - i - 4);
				RegReader.SavePath = Strings.Mid(OpenFileDialog1.FileName, 1, i);
				MenuItem9.Enabled = true;
				// Rebuilt from its parts, so the next start can reload this file when autoload is
				// on.
				RegReader.AutoLoadPath = RegReader.SavePath + RegReader.lstName + ".cor";
				if (RegReader.ShowPercent == false)
				{
					if (RegReader.ShowFraction == false)
					{
						RegReader.RemovePercents(Startup.frmMain.TreeView1.Nodes[0]);
					}
					else
					{
						RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
					}
				}
				else
				{
					RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
				}
				// The selection went with the old tree. Selecting the new root makes the node
				// commands act on the loaded tree.
				TreeView1.SelectedNode = TreeView1.Nodes[0];
				// Saving is enabled now that lstName and SavePath name a file.
				mnuSave.Enabled = true;
				// Stores the preferences after AutoLoadPath has changed.
				RegReader.WritePrefs();
			}
		}
		
		private void MenuItem16_Click(object sender, System.EventArgs e)
		{
			// Runs the end-of-edit steps first, so an open edit box and panel are closed before
			// the dialog.
			TextBox1_LostFocus(null, null);
			About About = new About();
			About.ShowDialog();
			About.Dispose();
		}
		
		private void MenuItem14_Click(object sender, System.EventArgs e)
		{
			// RegReader.ShowIEhelp opens the help.
			RegReader.ShowIEhelp();
		}
		
		/// <summary>
		/// Writes the tree to a newly chosen file. It takes lstName and SavePath from the path,
		/// renames the root to the new name while keeping any completion label, builds and writes
		/// the array, and records the file for autoload.
		/// </summary>
		private void MenuItem9_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog1.Filter = "Cortex Files|*.cor";
			// On Cancel the dialog keeps its last file name ("doc1" at first), so only its result
			// is checked.
			if (SaveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				int i = 0;
				for (i = Strings.Len(SaveFileDialog1.FileName); i >= 1; i += -1)
				{
					if (Strings.Mid(SaveFileDialog1.FileName, i, 1) == @"\" | Strings.Mid(SaveFileDialog1.FileName, i, 1) == "/")
					{
						break;
					}
				}
				// The same split as on load. "\Storage\Trip.cor" gives lstName "Trip" and SavePath
				// "\Storage\".
				RegReader.lstName = Strings.Mid(SaveFileDialog1.FileName, i + 1, Strings.Len(SaveFileDialog1.FileName) - i - 4);
				RegReader.SavePath = Strings.Mid(SaveFileDialog1.FileName, 1, i);
				// Looks for a completion label on the root, so that the rename keeps it.
				int j = Strings.InStr(TreeView1.Nodes[0].Text, " [", CompareMethod.Text);
				if (j == 0)
				{
					TreeView1.Nodes[0].Text = RegReader.lstName;
				}
				else
				{
					// With a root of "Shop [2/5]" the kept part is " [2/5]", and the root becomes
					// "Trip [2/5]".
					string strTemp1 = Strings.Mid(TreeView1.Nodes[0].Text, j, Strings.Len(TreeView1.Nodes[0].Text));
					TreeView1.Nodes[0].Text = RegReader.lstName + strTemp1;
				}
				// The root is renamed before the array is built, so the file holds the new name.
				RegReader.BuildArrayFromTree();
				// Writes to the name exactly as chosen in the dialog.
				RegReader.WriteArrayToFile(RegReader.TreeArray, SaveFileDialog1.FileName);
				RegReader.AutoLoadPath = RegReader.SavePath + RegReader.lstName + ".cor";
				RegReader.WritePrefs();
			}
		}
		/// <summary>
		/// Size 7 in the font radio group. It applies Font7 to the tree and box and saves
		/// preferences.
		/// </summary>
		private void mnuFont7_Click(object sender, System.EventArgs e)
		{
			mnuFont7.Checked = true;
			TreeView1.Font = Font7;
			TextBox1.Font = Font7;
			mnuFont8.Checked = false;
			mnuFont9.Checked = false;
			mnuFont10.Checked = false;
			mnuFont11.Checked = false;
			mnuFont12.Checked = false;
			RegReader.WritePrefs();
		}
		/// <summary>
		/// Size 8 in the font radio group.
		/// </summary>
		private void mnuFont8_Click(object sender, System.EventArgs e)
		{
			mnuFont8.Checked = true;
			TreeView1.Font = Font8;
			TextBox1.Font = Font8;
			mnuFont7.Checked = false;
			mnuFont9.Checked = false;
			mnuFont10.Checked = false;
			mnuFont11.Checked = false;
			mnuFont12.Checked = false;
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Size 9 in the font radio group.
		/// </summary>
		private void mnuFont9_Click(object sender, System.EventArgs e)
		{
			mnuFont9.Checked = true;
			TreeView1.Font = Font9;
			TextBox1.Font = Font9;
			mnuFont8.Checked = false;
			mnuFont7.Checked = false;
			mnuFont10.Checked = false;
			mnuFont11.Checked = false;
			mnuFont12.Checked = false;
			RegReader.WritePrefs();
		}
		/// <summary>
		/// Size 10 in the font radio group.
		/// </summary>
		private void mnuFont10_Click(object sender, System.EventArgs e)
		{
			mnuFont10.Checked = true;
			TreeView1.Font = Font10;
			TextBox1.Font = Font10;
			mnuFont8.Checked = false;
			mnuFont9.Checked = false;
			mnuFont7.Checked = false;
			mnuFont11.Checked = false;
			mnuFont12.Checked = false;
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Size 12 in the font radio group.
		/// </summary>
		private void mnuFont12_Click(object sender, System.EventArgs e)
		{
			mnuFont12.Checked = true;
			TreeView1.Font = Font12;
			TextBox1.Font = Font12;
			mnuFont8.Checked = false;
			mnuFont9.Checked = false;
			mnuFont10.Checked = false;
			mnuFont11.Checked = false;
			mnuFont7.Checked = false;
			RegReader.WritePrefs();
		}
		/// <summary>
		/// Size 11 in the font radio group.
		/// </summary>
		private void mnuFont11_Click(object sender, System.EventArgs e)
		{
			mnuFont11.Checked = true;
			TreeView1.Font = Font11;
			TextBox1.Font = Font11;
			mnuFont8.Checked = false;
			mnuFont9.Checked = false;
			mnuFont10.Checked = false;
			mnuFont12.Checked = false;
			mnuFont7.Checked = false;
			RegReader.WritePrefs();
		}

		/// <summary>
		/// Any checkbox change can alter completion, so labels are rebuilt from the root whenever
		/// either display is on.
		/// </summary>
		private void TreeView1_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (RegReader.ShowPercent | RegReader.ShowFraction)
			{
				RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
		}
		
		/// <summary>
		/// "Add Neuron", the same steps and demo limit as toolbar button one: a sibling named
		/// "&lt;Enter Text&gt;" opened for editing.
		/// </summary>
		private void MenuItem12_Click(object sender, System.EventArgs e)
		{
			if (RegReader.CoolBeans == false & TreeView1.Nodes[0].GetNodeCount(true) > 9)
			{
			}
			else
			{
				System.Windows.Forms.TreeNode tmpNode = new System.Windows.Forms.TreeNode();
				strTemp2 = "";
				tmpNode.Nodes.Add("<Enter Text>");
				System.Windows.Forms.TreeNode n = TreeView1.SelectedNode.Parent;
				n.Nodes.Add(tmpNode.Nodes[0]);
				TreeView1.SelectedNode = tmpNode.Nodes[0];
				DoEdit();
			}
		}
		
		/// <summary>
		/// Flips the item's check mark and RegReader.Check100 together, then saves preferences.
		/// </summary>
		private void mnuCheck100_Click(object sender, System.EventArgs e)
		{
			if (mnuCheck100.Checked)
			{
				mnuCheck100.Checked = false;
				RegReader.Check100 = false;
			}
			else
			{
				mnuCheck100.Checked = true;
				RegReader.Check100 = true;
			}
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Flips the check mark and RegReader.PromptDel together. The next delete reads the new
		/// value.
		/// </summary>
		private void mnuDeletePrompt_Click(object sender, System.EventArgs e)
		{
			if (mnuDeletePrompt.Checked)
			{
				mnuDeletePrompt.Checked = false;
				RegReader.PromptDel = false;
			}
			else
			{
				mnuDeletePrompt.Checked = true;
				RegReader.PromptDel = true;
			}
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// "Add Neuron Below", the same steps and demo limit as toolbar button two: a child named
		/// "&lt;Enter Text&gt;" opened for editing.
		/// </summary>
		private void MenuItem13_Click(object sender, System.EventArgs e)
		{
			if (RegReader.CoolBeans == false & TreeView1.Nodes[0].GetNodeCount(true) > 9)
			{
			}
			else
			{
				System.Windows.Forms.TreeNode tmpNode = new System.Windows.Forms.TreeNode();
				strTemp2 = "";
				tmpNode.Nodes.Add("<Enter Text>");
				System.Windows.Forms.TreeNode n = TreeView1.SelectedNode;
				n.Nodes.Add(tmpNode.Nodes[0]);
				TreeView1.SelectedNode = tmpNode.Nodes[0];
				DoEdit();
			}
		}

		/// <summary>
		/// "Delete Neuron" removes the selected node with all its descendants, after a Yes when
		/// PromptDel is on, and then rebuilds labels if a display is on.
		/// </summary>
		private void MenuItem18_Click_1(object sender, System.EventArgs e)
		{
			if (RegReader.PromptDel)
			{
				if (Interaction.MsgBox("Are you sure you want to delete node \"" + TreeView1.SelectedNode.Text + "\"" + ", and all contained nodes?", MsgBoxStyle.YesNo, "Confirm Delete") == MsgBoxResult.Yes)
				{
					TreeView1.SelectedNode.Remove();
				}
			}
			else
			{
				TreeView1.SelectedNode.Remove();
			}
			if (RegReader.ShowPercent | RegReader.ShowFraction)
			{
				RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
		}
		
		/// <summary>
		/// Percent, fraction and none form one radio group: each sets both flags and all three
		/// check marks.
		/// </summary>
		private void mnuPercent_Click(object sender, System.EventArgs e)
		{
			mnuPercent.Checked = true;
			mnuFraction.Checked = false;
			mnuNone.Checked = false;
			RegReader.ShowPercent = true;
			RegReader.ShowFraction = false;
			// Labels are rebuilt only while a brain is open, that is, while lstName is non-empty.
			if (RegReader.lstName != "")
			{
				RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
			RegReader.WritePrefs();
		}

		
		/// <summary>
		/// Fraction mode. DoPercents is called as for percent, with ShowFraction now the flag that
		/// is set.
		/// </summary>
		private void mnuFraction_Click(object sender, System.EventArgs e)
		{
			mnuPercent.Checked = false;
			mnuFraction.Checked = true;
			mnuNone.Checked = false;
			RegReader.ShowPercent = false;
			RegReader.ShowFraction = true;
			if (RegReader.lstName != "")
			{
				RegReader.DoPercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Clearing both flags turns labels off. RemovePercents strips the existing ones from an
		/// open brain.
		/// </summary>
		private void mnuNone_Click(object sender, System.EventArgs e)
		{
			mnuPercent.Checked = false;
			mnuFraction.Checked = false;
			mnuNone.Checked = true;
			RegReader.ShowPercent = false;
			RegReader.ShowFraction = false;
			if (RegReader.lstName != "")
			{
				RegReader.RemovePercents(Startup.frmMain.TreeView1.Nodes[0]);
			}
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Flips the check mark and RegReader.AutoLoad together. The flag takes effect at the next
		/// Form1_Load.
		/// </summary>
		private void mnuAutoLoad_Click(object sender, System.EventArgs e)
		{
			if (mnuAutoLoad.Checked)
			{
				mnuAutoLoad.Checked = false;
				RegReader.AutoLoad = false;
			}
			else
			{
				mnuAutoLoad.Checked = true;
				RegReader.AutoLoad = true;
			}
			RegReader.WritePrefs();
		}
		
		/// <summary>
		/// Saves to SavePath + lstName + ".cor" without a dialog. It does nothing while lstName is
		/// empty.
		/// </summary>
		private void mnuSave_Click(object sender, System.EventArgs e)
		{
			if (RegReader.lstName != "")
			{
				RegReader.BuildArrayFromTree();
				RegReader.WriteArrayToFile(RegReader.TreeArray, RegReader.SavePath + RegReader.lstName + ".cor");
			}
		}
		
		/// <summary>
		/// A..Z on the selected node.
		/// </summary>
		private void MenuItem22_Click(object sender, System.EventArgs e)
		{
			RegReader.SortAZEntire(TreeView1.SelectedNode);
		}
		
		/// <summary>
		/// Z..A on the selected node.
		/// </summary>
		private void MenuItem26_Click(object sender, System.EventArgs e)
		{
			RegReader.SortZAEntire(TreeView1.SelectedNode);
		}
		
		/// <summary>
		/// A..Z on the root, so it covers the whole brain.
		/// </summary>
		private void MenuItem25_Click(object sender, System.EventArgs e)
		{
			RegReader.SortAZEntire(TreeView1.Nodes[0]);
		}
		
		/// <summary>
		/// Z..A on the root.
		/// </summary>
		private void MenuItem27_Click(object sender, System.EventArgs e)
		{
			RegReader.SortZAEntire(TreeView1.Nodes[0]);
		}
		
		/// <summary>
		/// "Checked (Asc)" on the selected node.
		/// </summary>
		private void MenuItem29_Click(object sender, System.EventArgs e)
		{
			RegReader.SortCheckUpEntire(TreeView1.SelectedNode);
		}
		
		/// <summary>
		/// "Checked (Asc)" on the root.
		/// </summary>
		private void MenuItem32_Click(object sender, System.EventArgs e)
		{
			RegReader.SortCheckUpEntire(TreeView1.Nodes[0]);
		}
		/// <summary>
		/// "Checked (Desc)" on the root.
		/// </summary>
		private void MenuItem33_Click(object sender, System.EventArgs e)
		{
			RegReader.SortCheckDownEntire(TreeView1.Nodes[0]);
		}
		
		/// <summary>
		/// "Checked (Desc)" on the selected node.
		/// </summary>
		private void MenuItem30_Click(object sender, System.EventArgs e)
		{
			RegReader.SortCheckDownEntire(TreeView1.SelectedNode);
		}
		
		/// <summary>
		/// The check mark, RegReader.ShowIcons and the tree's image list change together, then
		/// preferences are saved.
		/// </summary>
		private void mnuIcons_Click(object sender, System.EventArgs e)
		{
			if (mnuIcons.Checked)
			{
				mnuIcons.Checked = false;
				RegReader.ShowIcons = false;
				TreeView1.ImageList = null;
			}
			else
			{
				mnuIcons.Checked = true;
				RegReader.ShowIcons = true;
				TreeView1.ImageList = this.NeuronList;
			}
			RegReader.WritePrefs();
			
		}
		/// <summary>
		/// Runs each time the form becomes active, including the first show and the return from a
		/// dialog. It lays out the tree as for a closed panel and parks the box at the bottom of
		/// the visible area, the same figures as the closed branch of InputPanel1_EnabledChanged.
		/// </summary>
		private void Form1_Activated(System.Object sender, System.EventArgs e)
		{
			rctScreen = InputPanel1.VisibleDesktop;
			TreeView1.Height = rctScreen.Height + 1 - 26;
			TextBox1.Top = rctScreen.Height;
		}
#endregion
	}
	
}
