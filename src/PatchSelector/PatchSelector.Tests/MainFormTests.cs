/*
 * Drives MainForm end to end against a throwaway source tree that the constructor builds and
 * Dispose deletes. Open starts a form on that directory and pumps messages until the bug list
 * fills, so each test sees a finished scan. MessageBoxCaption runs an action while a timer closes
 * and records the first window that is not a MainForm, so modal messages can be checked without
 * blocking. The tree holds two patches the tests expect to be listed, bugs 7 and 42, beside decoys
 * they expect to be skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PatchSelector.Tests
{
	// Every test that opens a form stays in this one class, so xunit never runs two at once.
	public class MainFormTests : IDisposable
	{
		/// <summary>
		/// xunit builds a new instance for each test, so the Guid gives every test its own tree.
		/// </summary>
		private String			   m_dir = Path.Combine(Path.GetTempPath(), "PatchSelectorTests-" + Guid.NewGuid());
		/// <summary>
		/// One complete patch, written into two files and reused as the expected preview text.
		/// </summary>
		private String[]		   m_bug42 = {
			"// Bug 42: crash on an empty list",
			"// START OF PATCH 42",
			"#if PATCH_BUG_42 == PATCH_BUG_DEFINEPATCH",
			"void Fix42() { }",
			"//PATCH_INSTALLER_42()",
			"#endif",
			"// END OF PATCH 42" };

		public MainFormTests()
		{
			// As under the .NET debugger: a control touched from the scan's worker thread throws.
			Control.CheckForIllegalCrossThreadCalls = true;
			Directory.CreateDirectory(Path.Combine(m_dir, "sub"));
			// Patch 99 has no #if line, and the tests expect it not to be listed.
			File.WriteAllText(Path.Combine(m_dir, "a.cpp"), "#include \"a.h\"\n" + String.Join("\n", m_bug42) + "\n" + String.Join("\n",
				"int a;",
				"// START OF PATCH 99",
				"void NotAPatch() { }",
				"// END OF PATCH 99",
				"int b;"));
			// Bug 42 again, and a marker with no number, must not cost the rest of the file; bug 7 ends it.
			File.WriteAllText(Path.Combine(m_dir, "sub", "b.cpp"), String.Join("\n", m_bug42) + "\n" + String.Join("\n",
				"int x;",
				"// START OF PATCH 1",
				"#if PATCH_BUG_ == PATCH_BUG_DEFINEPATCH",
				"#endif",
				"// END OF PATCH 1",
				"int y;",
				"// START OF PATCH 7",
				"#if PATCH_BUG_7 == PATCH_BUG_DEFINEPATCH",
				"void Fix7() { }",
				"//PATCH_INSTALLER_7()",
				"#endif",
				"// END OF PATCH 7"));
			// Bug 5 never appears in the expected list, so this header's patch must be skipped.
			File.WriteAllText(Path.Combine(m_dir, "sub", "c.h"), String.Join("\n",
				"// START OF PATCH 5",
				"#if PATCH_BUG_5 == PATCH_BUG_DEFINEPATCH",
				"#endif",
				"// END OF PATCH 5",
				"int d;"));
		}

		public void Dispose()
		{
			Directory.Delete(m_dir, true);
		}

		private MainForm Open()
		{
			MainForm form				  = new MainForm(new String[] { "-DIR", m_dir });
			form.Show();
			DateTime limit				  = DateTime.Now.AddSeconds(20);
			// The deadline stops a stalled scan from hanging the run; the form is returned anyway,
			// and the assertions then fail.
			while(Bugs(form).Items.Count == 0 && DateTime.Now < limit)
			{
				Application.DoEvents();
			}
			return form;
		}

		private static CheckedListBox Bugs(MainForm form)
		{
			return (CheckedListBox)form.Controls["checkedListBoxBugs"];
		}

		private static String MessageBoxCaption(Action action)
		{
			String caption				  = null;
			// This timer ticks on the test thread, which keeps running while a modal message box
			// pumps messages inside action, so the tick can close it; caption stays null if no
			// other window opens.
			Timer timer					  = new Timer();
			timer.Interval				  = 200;
			timer.Tick					 += delegate
			{
				foreach(Form open in Application.OpenForms)
				{
					if(!(open is MainForm))
					{
						caption			  = open.Text;
						open.Close();
						return;
					}
				}
			};
			timer.Start();
			action();
			timer.Stop();
			return caption;
		}

		[Fact]
		public void ScanListsEveryCppPatchInBugOrder()
		{
			using(MainForm form = Open())
			{
				// Bug 7 comes before Bug 42, so the list is ordered by number, not by text.
				Assert.Equal(new Object[] { "Bug 7", "Bug 42" }, Bugs(form).Items.Cast<Object>());
				Assert.Equal("Done", ((StatusBar)form.Controls["statusBar1"]).Panels[0].Text);
				// The scan has closed every file it read.
				File.Open(Path.Combine(m_dir, "a.cpp"), FileMode.Open, FileAccess.Write, FileShare.None).Close();
			}
		}

		[Theory]
		[InlineData("-bogus")]
		[InlineData("-dir")]
		public void UnknownOptionShowsUsage(String option)
		{
			Assert.Equal("Usage", MessageBoxCaption(delegate { new MainForm(new String[] { option }).Dispose(); }));
		}

		[Fact]
		public void SelectingABugPreviewsItsLines()
		{
			using(MainForm form = Open())
			{
				Bugs(form).SelectedIndex = 1;
				Assert.Equal(String.Join("\n", m_bug42) + "\n", form.Controls["richTextBoxBug"].Text);
			}
		}

		[Fact]
		public void SaveWritesCheckedPatchesAndTheirInstaller()
		{
			String file					  = Path.Combine(m_dir, "patch.cpp");
			using(MainForm form = Open())
			{
				Bugs(form).SetItemChecked(0, true);
				Bugs(form).SetItemChecked(1, true);
				// GeneratePatch is private, so reflection reaches it; the second call targets a
				// missing directory and should report a Save Patch message.
				MethodInfo generatePatch	  = typeof(MainForm).GetMethod("GeneratePatch", BindingFlags.Instance | BindingFlags.NonPublic);
				generatePatch.Invoke(form, new Object[] { file });
				Assert.Equal("Save Patch", MessageBoxCaption(delegate { generatePatch.Invoke(form, new Object[] { Path.Combine(m_dir, "missing", "patch.cpp") }); }));
			}
			String rule					  = "//////////////////////////////////////////////////////////////////////";
			// Each checked patch gets a banner holding its comment line, or Bug N when it has
			// none, then its body without the marker and #if lines; an installer calling each
			// PATCH_INSTALLER in bug order follows.
			Assert.Equal(new String[] {
				"", rule, "//", "// Bug 7", "//",
				"void Fix7() { }", "//PATCH_INSTALLER_7()",
				"", rule, "//", "// Bug 42: crash on an empty list", "//",
				"void Fix42() { }", "//PATCH_INSTALLER_42()",
				"", rule, "",
				"extern \"C\" {", "void Patch_Installer()", "{",
				"    PATCH_INSTALLER_7();", "    PATCH_INSTALLER_42();",
				"}", "}" }, File.ReadAllLines(file));
		}

		[Fact]
		public void FileExitClosesTheForm()
		{
			MainForm form				  = Open();
			MenuItem exit				  = form.Menu.MenuItems[0].MenuItems[2];
			Assert.Equal("E&xit", exit.Text);
			exit.PerformClick();
			Assert.True(form.IsDisposed);
		}
	}
}
