using System.Collections.Generic;

namespace de1c77
{
    /// <summary>
    /// The root of a module file, the program's XML form of a compiled module.
    /// </summary>
    public class C1Module
    {
        public List<C1.C1Function> Functions = new List<C1.C1Function>();
        public List<C1.Constant> Constants = new List<C1.Constant>();
        public Context Contexts = new Context();
        public List<C1.C1Function> Builtins = new List<C1.C1Function>();
        public List<C1.PCodeData> Code = new List<C1.PCodeData>();
    }
}
