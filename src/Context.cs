using System.Collections.Generic;

namespace de1c77
{
    /// <summary>
    /// The members of the contexts that a module runs in. The outer index is the context (the
    /// SETID value; 0 when there is none or it is 0xffffff), the inner one the member.
    /// </summary>
    public class Context
    {
        public List<List<C1.C1Function>> Methods = new List<List<C1.C1Function>>();
        public List<List<C1.C1Function>> Properties = new List<List<C1.C1Function>>();
    }
}
