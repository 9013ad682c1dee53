using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace de1c77
{
    /// <summary>
    /// One module file: the list of its functions, and the decompiled text and the listing of the
    /// selected one.
    /// </summary>
    public class C1FunctionView : UserControl
    {
        public List<C1.C1Function> Functions;
        public List<C1.Constant> Constants;
        public Dictionary<int, C1.PCodeData> PCode;
        public Context Contexts;
        /// <summary>
        /// The view of the global module, whose names SETID references resolve to.
        /// </summary>
        public Control GlobalModule;
        public readonly TextBox SourceText = NewTextBox();
        public readonly TextBox CodeText = NewTextBox();

        public C1FunctionView(string path)
        {
            C1Module module;
            using (var stream = File.OpenRead(path))
                module = (C1Module)new XmlSerializer(typeof(C1Module)).Deserialize(stream);
            Functions = module.Functions;
            Constants = module.Constants;
            Contexts = module.Contexts;
            PCode = module.Code.ToDictionary(data => data.Address);
            C1.BLTNF = module.Builtins;

            var list = new ListBox { Dock = DockStyle.Left, Width = 200 };
            list.Items.AddRange(Functions.Select(f => (object)f.Name).ToArray());
            list.SelectedIndexChanged += (sender, e) => ShowFunction(list.SelectedIndex);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add("Текст");
            tabs.TabPages[0].Controls.Add(SourceText);
            tabs.TabPages.Add("P-код");
            tabs.TabPages[1].Controls.Add(CodeText);
            Controls.Add(tabs);
            Controls.Add(list);
        }

        static TextBox NewTextBox()
        {
            return new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Shows function n: its code runs from its Address up to the next higher Address among
        /// Functions, or to the end of the code.
        /// </summary>
        public void ShowFunction(int n)
        {
            int sA = Functions[n].Address;
            int eA = Functions.Select(f => f.Address).Where(a => a > sA).DefaultIfEmpty(PCode.Count).Min();
            SourceText.Text = Decompile.Do(ref Contexts, ref Functions, ref Constants, ref PCode, sA, eA, Functions[n], GlobalModule).ToString();
            CodeText.Text = Disasm.Do(ref Functions, ref Constants, ref PCode, sA, eA, n).ToString();
        }
    }
}
