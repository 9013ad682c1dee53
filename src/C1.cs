using System.Collections.Generic;
using System.Xml.Serialization;

namespace de1c77
{
    /// <summary>
    /// The model of a compiled module: its functions, constants and p-code, and the tables that
    /// the listing and the decompiler look opcodes up in.
    /// </summary>
    public class C1
    {
        /// <summary>
        /// The opcodes, numbered from 0. Disasm prints the number as two hex digits.
        /// </summary>
        public enum Asm
        {
            NOP, LINE, SETID, CALL, CALLCNTX, CALLOBJPROC, CALLOBJFUNC, RET, STOP,
            PUSH, PUSHST, PUSHOF, PUSHSTOF, PUSHCONST, PUSHCNTX, PUSHCNTXOF, PUSHPARAM, PUSHOBJPROP, SELOBJPROP,
            PUSHWHOLECNTX, PUSHEMPTY, PUSHEMPTYARR, PUSHDEFPARAM, PUSHCNTXDEFPARAM, PUSHRESTDEFPARAMS, PUSHRESTCNTXDEFPARAMS,
            POP, ASSIGN, LOAD, STORE, CLEAR, ADD, SUB, MUL, DIV, MOD, NEGVAL, INCR, DECR, AND, OR, NOT,
            JMPLBL, JMP, JNZ, JZ, EQ, NE, LT, LE, GT, GE, UNREF, PUSHTRY, POPTRY, ENDTRY, RAISE, BLTNF
        }

        public enum Types { Number, String, Date }

        public enum C1FunctionType { Module, Procedure, Function }

        public enum FuncParamKind { Param, Loc }

        /// <summary>
        /// Value is the literal as source text: a string keeps its quotes.
        /// </summary>
        public class Constant
        {
            public Types Type;
            public string Value;
        }

        /// <summary>
        /// Param has 24 bits: SETID 0xffffff means this module.
        /// </summary>
        public class PCodeData
        {
            [XmlAttribute] public int Address;
            [XmlAttribute] public Asm Instruction;
            [XmlAttribute] public int Param;
        }

        /// <summary>
        /// IndexIfDefault is an index into Constants; -1 means no default.
        /// </summary>
        public class FuncParam
        {
            public string Name;
            public FuncParamKind Kind;
            public bool ByVal;
            public int IndexIfDefault = -1;
            public int Dim;
            public bool Export;
        }

        public class C1Label
        {
            public string Name;
            public int Address;
        }

        /// <summary>
        /// NumOfParams -1 means the count is pushed on the stack. FuncParams holds the parameters
        /// first, then the locals; for the module itself (Num 0) they are the module's variables.
        /// </summary>
        public class C1Function
        {
            public int Num;
            public string Name;
            public C1FunctionType Type;
            public int NumOfParams;
            public bool Export;
            public int Address;
            public List<FuncParam> FuncParams = new List<FuncParam>();
            public List<C1Label> Labels = new List<C1Label>();
        }

        /// <summary>
        /// The builtin functions, filled when a module file is loaded.
        /// </summary>
        public static List<C1Function> BLTNF = new List<C1Function>();

        public static Dictionary<int, string> IFs = new Dictionary<int, string>
        {
            { (int)Asm.EQ, " = " }, { (int)Asm.NE, " <> " }, { (int)Asm.LT, " < " },
            { (int)Asm.LE, " <= " }, { (int)Asm.GT, " > " }, { (int)Asm.GE, " >= " }
        };

        public static Dictionary<int, string> ARITHMETICs = new Dictionary<int, string>
        {
            { (int)Asm.ADD, " + " }, { (int)Asm.SUB, " - " }, { (int)Asm.MUL, " * " }, { (int)Asm.DIV, " / " }, { (int)Asm.MOD, " % " }
        };

        public static Dictionary<int, string> LOGICs = new Dictionary<int, string>
        {
            { (int)Asm.AND, " И " }, { (int)Asm.OR, " ИЛИ " }
        };
    }
}
