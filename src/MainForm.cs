/*
 * Hosts one tab per module file in a window with a File menu, opening the command-line paths first
 * and then any file picked in the open dialog. Open builds each view and gives it the first view
 * ever opened as its global module. SETID names in every later module therefore resolve against
 * that first file.
 */
using System.IO;
using System.Windows.Forms;

namespace de1c77
{
    /// <summary>
    /// One tab a module file. The first module opened is the global module of every view.
    /// </summary>
    public class MainForm : Form
    {
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        C1FunctionView globalModule;

        public MainForm(string[] args)
        {
            Text = "de1c77";
            Width = 900;
            Height = 600;
            var file = new ToolStripMenuItem("Файл");
            file.DropDownItems.Add("Открыть...", null, (sender, e) =>
            {
                using (var dialog = new OpenFileDialog())
                    if (dialog.ShowDialog() == DialogResult.OK) Open(dialog.FileName);
            });
            var menu = new MenuStrip();
            menu.Items.Add(file);
            Controls.Add(tabs);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Opening can throw on a missing or malformed file, and here that happens before the
            // form is shown.
            foreach (var path in args) Open(path);
        }

        public C1FunctionView Open(string path)
        {
            var view = new C1FunctionView(path) { Dock = DockStyle.Fill };
            // Only the first call sets this, so the order of the paths decides which module is
            // global; the first view also points at itself.
            if (globalModule == null) globalModule = view;
            view.GlobalModule = globalModule;
            var page = new TabPage(Path.GetFileName(path));
            page.Controls.Add(view);
            tabs.TabPages.Add(page);
            return view;
        }
    }
}
