/*
 * The start and the one window. MainForm shows every text of Localization in three columns: this
 * PC's inventory, the packages chosen for a new archive, and the packages of an opened archive.
 * Scan, Build and Apply run off the UI thread with the window disabled meanwhile; an error shows
 * the exception's own message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelleRo
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}

	sealed class MainForm : Form
	{
		readonly Label help = new Label { Dock = DockStyle.Top, Height = 40 }, languageLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left },
			hint = new Label { Dock = DockStyle.Bottom, AutoSize = true }, status = new Label { Dock = DockStyle.Bottom, Height = 24 };
		readonly ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		readonly GroupBox pc = new GroupBox(), chosen = new GroupBox(), opened = new GroupBox();
		readonly Button scan = new Button(), saveKbs = new Button(), catalog = new Button(), add = new Button(),
			remove = new Button(), create = new Button(), open = new Button(), run = new Button();
		readonly TextBox summary = new TextBox { Dock = DockStyle.Top, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		readonly ListBox kbList = new ListBox { Dock = DockStyle.Fill }, packageList = new ListBox { Dock = DockStyle.Fill },
			archiveList = new ListBox { Dock = DockStyle.Fill };
		/// <summary>
		/// The latest scan, which Save KB list, Create ZIP and Run use.
		/// </summary>
		Inventory inventory;
		/// <summary>
		/// Kept as a function, so that a change of language redoes the status line too.
		/// </summary>
		Func<string> statusText;

		internal MainForm()
		{
			ClientSize = new Size(1100, 620);
			var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			top.Controls.Add(languageLabel);
			top.Controls.Add(language);
			var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
			for(int i = 0; i < 3; i++) columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
			columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			columns.Controls.Add(Column(pc, new[] { scan, saveKbs, catalog }, kbList, summary), 0, 0);
			columns.Controls.Add(Column(chosen, new[] { add, remove, create }, packageList), 1, 0);
			columns.Controls.Add(Column(opened, new[] { open, run }, archiveList, hint), 2, 0);
			// Docking runs from the last control added to the first, so the columns fill what the
			// status line, the language row and the help line leave.
			Controls.Add(columns);
			Controls.Add(help);
			Controls.Add(top);
			Controls.Add(status);

			language.Items.AddRange(Localization.Codes);
			language.SelectedItem = Localization.Codes.Contains(Localization.Current) ? Localization.Current : "en";
			language.SelectedIndexChanged += delegate { Localization.Current = (string)language.SelectedItem; ApplyTexts(); };
			scan.Click += OnScan;
			Shown += OnScan;
			saveKbs.Click += OnSaveKbs;
			catalog.Click += OnCatalog;
			add.Click += OnAdd;
			remove.Click += delegate { if(packageList.SelectedIndex >= 0) packageList.Items.RemoveAt(packageList.SelectedIndex); };
			create.Click += OnCreate;
			open.Click += OnOpen;
			run.Click += OnRun;
			ApplyTexts();
		}

		/// <summary>
		/// The content's first control fills what is left under the row of buttons.
		/// </summary>
		static GroupBox Column(GroupBox group, Button[] buttons, params Control[] content)
		{
			group.Dock = DockStyle.Fill;
			foreach(Control control in content) group.Controls.Add(control);
			var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			foreach(Button button in buttons)
			{
				button.AutoSize = true;
				row.Controls.Add(button);
			}
			group.Controls.Add(row);
			return group;
		}

		/// <summary>
		/// Sets every text of the window from Localization, the summary and the status line included.
		/// </summary>
		void ApplyTexts()
		{
			Text = Localization.Get(24);
			help.Text = Localization.Get(37);
			languageLabel.Text = Localization.Get(25);
			pc.Text = Localization.Get(6);
			chosen.Text = Localization.Get(7);
			opened.Text = Localization.Get(8);
			scan.Text = Localization.Get(0);
			saveKbs.Text = Localization.Get(40);
			catalog.Text = Localization.Get(1);
			add.Text = Localization.Get(2);
			remove.Text = Localization.Get(36);
			create.Text = Localization.Get(3);
			open.Text = Localization.Get(4);
			run.Text = Localization.Get(5);
			hint.Text = Localization.Get(38);
			summary.Text = inventory == null ? "" : inventory.Summary();
			Status(statusText);
		}

		void Status(Func<string> text)
		{
			statusText = text;
			status.Text = text == null ? "" : text();
		}

		void Fail(Exception ex)
		{
			Status(null);
			MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Runs work off the UI thread with the window disabled until it ends.
		/// </summary>
		async Task<T> OffThread<T>(Func<T> work)
		{
			Enabled = false;
			try { return await Task.Run(work); }
			finally { Enabled = true; }
		}

		/// <summary>
		/// The status line for an installer's exit code, or for 1223 when elevation was refused.
		/// </summary>
		internal static string ExitMessage(int code)
		{
			switch(code)
			{
				case 0: return Localization.Get(20);
				case 3010: case 1641: return Localization.Get(21);
				case 0x240006: case unchecked((int)0x80240017): case 1642: return Localization.Get(22);
				case 1223: return Localization.Get(19);
				default: return Localization.Get(23) + code;
			}
		}

		async void OnScan(object sender, EventArgs e)
		{
			Status(() => Localization.Get(10));
			try
			{
				inventory = await OffThread(Inventory.Scan);
				Status(null);
				summary.Text = inventory.Summary();
				kbList.Items.Clear();
				kbList.Items.AddRange(inventory.Kbs);
			}
			catch(Exception ex) { Fail(ex); }
		}

		void OnSaveKbs(object sender, EventArgs e)
		{
			using(var dialog = new SaveFileDialog { Filter = "*.txt|*.txt", DefaultExt = "txt" })
			{
				if(dialog.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					string[] kbs = inventory.Kbs;
					File.WriteAllLines(dialog.FileName, kbs);
					Status(() => Localization.Get(41) + kbs.Length);
				}
				catch(Exception ex) { Fail(ex); }
			}
		}

		void OnCatalog(object sender, EventArgs e)
		{
			if(kbList.SelectedItem == null)
			{
				MessageBox.Show(this, Localization.Get(9), Text);
				return;
			}
			try { Process.Start("https://www.catalog.update.microsoft.com/Search.aspx?q=" + kbList.SelectedItem); }
			catch(Exception ex) { Fail(ex); }
		}

		void OnAdd(object sender, EventArgs e)
		{
			using(var dialog = new OpenFileDialog { Multiselect = true, Title = Localization.Get(35), Filter = "*.msu;*.msp;*.exe|*.msu;*.msp;*.exe" })
			{
				if(dialog.ShowDialog(this) != DialogResult.OK) return;
				var refused = dialog.FileNames.Where(file => !UpdateArchive.IsPackage(Path.GetFileName(file))).ToArray();
				foreach(string file in dialog.FileNames.Except(refused))
					if(!packageList.Items.Contains(file)) packageList.Items.Add(file);
				if(refused.Length > 0)
					MessageBox.Show(this, Localization.Get(26) + string.Join(", ", refused.Select(Path.GetFileName)), Text,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		async void OnCreate(object sender, EventArgs e)
		{
			using(var dialog = new SaveFileDialog { Filter = "*.zip|*.zip", DefaultExt = "zip", OverwritePrompt = false })
			{
				if(dialog.ShowDialog(this) != DialogResult.OK) return;
				string target = dialog.FileName;
				string[] paths = packageList.Items.Cast<string>().ToArray();
				Inventory source = inventory;
				Status(() => Localization.Get(18));
				try
				{
					int count = await OffThread(() => UpdateArchive.Build(target, paths, source));
					Status(() => Localization.Get(11) + count);
				}
				catch(Exception ex) { Fail(ex); }
			}
		}

		void OnOpen(object sender, EventArgs e)
		{
			using(var dialog = new OpenFileDialog { Filter = "*.zip|*.zip" })
			{
				if(dialog.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					ArchiveItem[] items = UpdateArchive.Read(dialog.FileName);
					archiveList.Items.Clear();
					archiveList.Items.AddRange(items);
					Status(() => Localization.Get(12) + items.Length);
				}
				catch(Exception ex) { Fail(ex); }
			}
		}

		async void OnRun(object sender, EventArgs e)
		{
			ArchiveItem item = archiveList.SelectedItem as ArchiveItem;
			if(item == null)
			{
				MessageBox.Show(this, Localization.Get(13), Text);
				return;
			}
			if(MessageBox.Show(this, Localization.Get(14) + item.Name, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
			{
				Status(() => Localization.Get(19));
				return;
			}
			Inventory target = inventory;
			Status(() => Localization.Get(18));
			try
			{
				int code = await OffThread(() => Installer.Apply(item, target));
				Status(() => ExitMessage(code));
			}
			catch(Win32Exception ex) when(ex.NativeErrorCode == 1223) { Status(() => ExitMessage(1223)); }
			catch(Exception ex) { Fail(ex); }
		}
	}
}
