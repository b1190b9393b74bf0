/*
 * Scans a directory tree on a background thread for .cpp files holding bug patch blocks, lists
 * those blocks by bug number, previews the selected one and writes the checked ones into one
 * output file. The root comes from the -dir argument, and the form's Load event starts the worker.
 * The worker fills a SortedList keyed by bug number and posts status text and the final list
 * refresh back to the UI thread through BeginInvoke. The checked list is filled in the
 * SortedList's order, so a list index is used directly as a SortedList index when previewing and
 * saving.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;

namespace PatchSelector
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// One patch block found in a source file: its bug number and every line kept for it,
		/// including comment lines just before its start marker.
		/// </summary>
		public class Patch
		{
			public int			   m_bugNumber;
			public ArrayList	   m_lines;
		}

		private String			   m_option_rootDir;

		/// <summary>
		/// Keyed by int bug number, so items come out in ascending bug order; a later block with
		/// the same number replaces the earlier one, even across files.
		/// </summary>
		private SortedList		   m_patches;

		private Thread			   m_worker;
		public  delegate void	   SingleCallback();
		/// <summary>
		/// Root directories the worker scans; ParseDir sets it to exactly one entry.
		/// </summary>
		private ArrayList		   m_workerRoot;

		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem_File;
		private System.Windows.Forms.MenuItem menuItem_File_Save;
		private System.Windows.Forms.MenuItem menuItem_File_Exit;
		private System.Windows.Forms.StatusBarPanel statusBarPanel_Directory;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckedListBox checkedListBoxBugs;
		private System.Windows.Forms.RichTextBox richTextBoxBug;
		private System.Windows.Forms.Label label2;
		private System.ComponentModel.IContainer components = null;

		public MainForm(String[] args)
		{
			InitializeComponent();

			// Options are lower-cased before comparing, so "-DIR" also works; "-dir" without a
			// following value counts as unknown.
			for(int i = 0; i < args.Length; i++)
			{
				String opt = args[i].ToLower();
				if(opt == "-dir" && i + 1 < args.Length)
				{
					m_option_rootDir = args[++i];
				}
				else
				{
					MessageBox.Show(String.Format(
						"Unknown option: {0}\n" +
											"\n" +
											"Valid options:\n" +
											"\n" +
											"   -dir <dir> : Scan the directory and its children.\n",

											args[i]), "Usage");
					// Stops parsing at the first bad option; the usage box shows but the form is
					// still built and run.
					return;
				}
			}
		}

		protected override void Dispose( bool disposing )
		{
            // Stops a scan still running before the form's components go away; the worker clears
            // this field itself when it finishes.
            if(m_worker != null)
            {
                m_worker.Abort();
                m_worker.Join();
                m_worker = null;
            }

            if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.statusBarPanel_Directory = new System.Windows.Forms.StatusBarPanel();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem_File = new System.Windows.Forms.MenuItem();
			this.menuItem_File_Save = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem_File_Exit = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.checkedListBoxBugs = new System.Windows.Forms.CheckedListBox();
			this.richTextBoxBug = new System.Windows.Forms.RichTextBox();
			this.label2 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel_Directory)).BeginInit();
			this.SuspendLayout();
			// 
			// statusBar1
			// 
			this.statusBar1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right);
			this.statusBar1.Dock = System.Windows.Forms.DockStyle.None;
			this.statusBar1.Location = new System.Drawing.Point(0, 395);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																						  this.statusBarPanel_Directory});
			this.statusBar1.ShowPanels = true;
			this.statusBar1.Size = new System.Drawing.Size(728, 22);
			this.statusBar1.TabIndex = 1;
			// 
			// statusBarPanel_Directory
			// 
			this.statusBarPanel_Directory.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.statusBarPanel_Directory.Width = 712;
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.Filter = "Patch file|*.cpp";
			this.saveFileDialog1.Title = "Save patch to a file";
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem_File});
			// 
			// menuItem_File
			// 
			this.menuItem_File.Index = 0;
			this.menuItem_File.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.menuItem_File_Save,
																						  this.menuItem3,
																						  this.menuItem_File_Exit});
			this.menuItem_File.Text = "&File";
			// 
			// menuItem_File_Save
			// 
			this.menuItem_File_Save.Index = 0;
			this.menuItem_File_Save.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.menuItem_File_Save.Text = "&Save Patch";
			this.menuItem_File_Save.Click += new System.EventHandler(this.menuItem_File_Save_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// menuItem_File_Exit
			// 
			this.menuItem_File_Exit.Index = 2;
			this.menuItem_File_Exit.Text = "E&xit";
			this.menuItem_File_Exit.Click += new System.EventHandler(this.menuItem_File_Exit_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.TabIndex = 3;
			this.label1.Text = "Patches for bugs:";
			// 
			// checkedListBoxBugs
			// 
			this.checkedListBoxBugs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.checkedListBoxBugs.IntegralHeight = false;
			this.checkedListBoxBugs.Location = new System.Drawing.Point(8, 32);
			this.checkedListBoxBugs.Name = "checkedListBoxBugs";
			this.checkedListBoxBugs.Size = new System.Drawing.Size(240, 352);
			this.checkedListBoxBugs.TabIndex = 4;
			this.checkedListBoxBugs.SelectedValueChanged += new System.EventHandler(this.checkedListBoxBugs_SelectedValueChanged);
			// 
			// richTextBoxBug
			// 
			this.richTextBoxBug.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.richTextBoxBug.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.richTextBoxBug.Location = new System.Drawing.Point(264, 32);
			this.richTextBoxBug.Name = "richTextBoxBug";
			this.richTextBoxBug.Size = new System.Drawing.Size(448, 352);
			this.richTextBoxBug.TabIndex = 5;
			this.richTextBoxBug.Text = "";
			this.richTextBoxBug.WordWrap = false;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(264, 8);
			this.label2.Name = "label2";
			this.label2.TabIndex = 6;
			this.label2.Text = "Code Preview";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(728, 417);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.label2,
																		  this.richTextBoxBug,
																		  this.checkedListBoxBugs,
																		  this.label1,
																		  this.statusBar1});
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "SPOT Log Viewer";
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel_Directory)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main(String[] args) 
		{
			Application.Run(new MainForm(args));
		}

		/// <summary>
		/// Starts the scan of one root on a new thread and returns at once; the results reach the
		/// list only through ParseDirDone.
		/// </summary>
		private void ParseDir(String dir)
		{
			try
			{
                m_workerRoot          = new ArrayList();
                m_workerRoot.Add(dir);
				m_worker              = new Thread(new ThreadStart(this.ParseDirWorker));
				m_worker.Start();
			}
			catch
			{
			}
		}

		private void ParseDirDone()
		{
			checkedListBoxBugs.Items.Clear();
			// Runs on the UI thread; each entry's position equals its patch's index in m_patches,
			// which preview and save rely on.
			foreach(Patch patch in m_patches.Values)
			{
				checkedListBoxBugs.Items.Add(String.Format("Bug {0}", patch.m_bugNumber));
			}
		}

		/// <summary>
		/// An exception from any directory, such as one that cannot be listed, abandons the rest of
		/// the scan; ParseDirDone is still posted so the list shows whatever was found.
		/// </summary>
		private void ParseDirWorker()
		{
			try
			{
				m_patches							  = new SortedList();
				foreach(String dir in m_workerRoot)
				{
					this.ParseDirRecurse(new DirectoryInfo(dir));
				}
				this.BeginInvoke(new SingleCallback(delegate { statusBarPanel_Directory.Text = "Done"; }));
			}
			catch
			{
			}

			m_worker = null;

			this.BeginInvoke(new SingleCallback(this.ParseDirDone));
		}
		private void ParseDirRecurse(DirectoryInfo di)
		{
			this.BeginInvoke(new SingleCallback(delegate { statusBarPanel_Directory.Text = String.Format("Checking directory {0}", di.FullName); }));
			// The extension test is case-sensitive, so ".CPP" files are skipped.
			foreach(FileInfo fi in di.GetFiles())
			{
				if(fi.Extension == ".cpp")
				{
					this.ProcessFile(fi);
				}
			}

			foreach(DirectoryInfo childDI in di.GetDirectories())
			{
				this.ParseDirRecurse(childDI);
			}
		}

		void ProcessFile(FileInfo fi)
		{
			// Takes the bug number from lines like "#if PATCH_BUG_42 == PATCH_BUG_DEFINEPATCH";
			// with no digits TryParse fails and leaves 0.
			Regex rx		  = new Regex(@"\#if PATCH_BUG_([0-9]*) == PATCH_BUG_DEFINEPATCH", RegexOptions.IgnoreCase);
			this.BeginInvoke(new SingleCallback(delegate { statusBarPanel_Directory.Text = String.Format("Checking file {0}", fi.FullName); }));

			try
			{
				// Opened with FileShare.ReadWrite so files held open by other programs can still
				// be read.
				StreamReader reader				  = new StreamReader(File.Open(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
				String		 line;
				ArrayList	 lines				  = new ArrayList();
				bool		 isPatch			  = false;
				bool		 isEndOfPatch		  = false;
				int			 bugNumber			  = 0;

				// At the end of the file, one empty line stores a patch that ends on its last line.
				while((line = reader.ReadLine() ?? (isEndOfPatch && !isPatch ? "" : null)) != null)
				{
					if(line.StartsWith("// START OF PATCH "))
					{
						isPatch				  = true;
					}

					if(line.StartsWith("// END OF PATCH "))
					{
						isPatch				  = false;
						// A block whose #if gave no bug number (0) is never marked finished, so
						// its lines are discarded.
						if(bugNumber != 0)
						{
							isEndOfPatch	  = true;
						}
					}

					bool isComment			  = line.StartsWith("//");
					if(rx.IsMatch(line))
					{
						int.TryParse(rx.Match(line).Groups[1].Value, out bugNumber);
					}

					// Comment lines outside a block are kept too, so "// Bug" lines above the
					// start marker travel with the patch.
					if(isPatch || isComment)
					{
						lines.Add(line);
					}
					else
					{
						// The block is stored at the first code line after its end marker.
						// Example: "// Bug 42", START, "#if PATCH_BUG_42 ...", "x;", "#endif",
						// END, then "int y;" stores six lines under 42.
						if(isEndOfPatch && !isComment)
						{
							Patch patch			  = new Patch();
							patch.m_bugNumber	  = bugNumber;
							patch.m_lines		  = lines;
							lines				  = new ArrayList();
							m_patches[bugNumber]	  = patch;
							isEndOfPatch		  = false;
							bugNumber			  = 0;
						}
						else if(!isComment)
						{
							// Code outside a block drops comments gathered so far, so only
							// comments directly above a block stay attached.
							lines.Clear();
						}
					}
				}
				reader.Close();
			}
			catch
			{
			}
		}

		private void GeneratePatch(String file)
		{
			try
			{
				StreamWriter writer					  = new StreamWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None));
				foreach(int checkedIndex in checkedListBoxBugs.CheckedIndices)
				{
					Patch patch						  = (Patch)m_patches.GetByIndex(checkedIndex);
					String[] lines					  = (String[])patch.m_lines.ToArray(typeof(String));
					int start						  = 0;
					int end							  = lines.Length;
					ArrayList properBugList			  = new ArrayList();

					// Collects "// Bug" header lines up to the first preprocessor line; start ends
					// just past it, so the #if is left out.
					while(start < end)
					{
						String line					  = lines[start];
						if(line.StartsWith("// Bug"))
						{
							properBugList.Add(line);
						}

						if(line.StartsWith("#"))
						{
							start++;
							break;
						}

						start++;
					}

					// Walks back to the last preprocessor line and stops on it, leaving the #endif
					// and end marker out; in the six-line example only "x;" is written.
					while(end > start)
					{
						end--;

						if(lines[end].StartsWith("#"))
						{
							break;
						}
					}
					
					// Without a "// Bug" header line, a default one is made from the bug number.
					if(properBugList.Count == 0)
					{
						properBugList.Add(String.Format("// Bug {0}", patch.m_bugNumber));
					}

					writer.WriteLine("");
					writer.WriteLine("//////////////////////////////////////////////////////////////////////");
					writer.WriteLine("//");
					foreach(String s in properBugList)
					{
						writer.WriteLine("{0}", s);
					}
					writer.WriteLine("//");

					for(int j = start; j < end; j++)
					{
						writer.WriteLine("{0}", lines[j]);
					}
				}
				writer.WriteLine("");
				writer.WriteLine("//////////////////////////////////////////////////////////////////////");
				writer.WriteLine("");
				writer.WriteLine("extern \"C\" {");
				writer.WriteLine("void Patch_Installer()");
				writer.WriteLine("{");
				foreach(int checkedIndex in checkedListBoxBugs.CheckedIndices)
				{
					Patch patch						  = (Patch)m_patches.GetByIndex(checkedIndex);
					foreach(String line in patch.m_lines)
					{
						if(line.StartsWith("//PATCH_INSTALLER"))
						{
							// "//PATCH_INSTALLER_Foo()" becomes "    PATCH_INSTALLER_Foo();"
							// inside Patch_Installer, one call per marked line of each checked
							// patch.
							writer.WriteLine("    {0};", line.Substring(2));
						}
					}
				}
				writer.WriteLine("}");
				writer.WriteLine("}");
				writer.Close();
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Save Patch");
			}
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			if(m_option_rootDir != null)
			{
				ParseDir(m_option_rootDir);
			}
		}

		private void menuItem_File_Save_Click(object sender, System.EventArgs e)
		{
			if(saveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				GeneratePatch(saveFileDialog1.FileName);
			}
		}

		private void menuItem_File_Exit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void checkedListBoxBugs_SelectedValueChanged(object sender, System.EventArgs e)
		{
			int selectedIndex = checkedListBoxBugs.SelectedIndex;
			if(selectedIndex >= 0)
			{
				// The preview shows every stored line, markers and #if lines included, unlike the
				// trimmed body written on save.
				Patch patch = (Patch)m_patches.GetByIndex(selectedIndex);
				richTextBoxBug.Clear();
				foreach(String line in patch.m_lines)
				{
					richTextBoxBug.AppendText(String.Format("{0}\n", line));
				}
			}
		}
	}
}
