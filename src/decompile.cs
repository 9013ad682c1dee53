using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;

namespace de1c77
{
    using C1Function = C1.C1Function;
    using Constant = C1.Constant;
    using PCodeData = C1.PCodeData;
    using FuncParam = C1.FuncParam;
    using FuncParamKind = C1.FuncParamKind;
    using C1FunctionType = C1.C1FunctionType;
    using Asm = C1.Asm;
    using Types = C1.Types;

    class Decompile
    {
        static List<C1Function> Functions;
        static List<Constant> Constants;
        static Dictionary<int, PCodeData> PCode;
        static Control GlobalModule;
        static C1Function CurrentFunction;
        static Context C1Contexts;
        static int StartAddress;
        static int EndAddress;

        /// <summary>
        /// sA and eA are indexes into pCode, with eA exclusive. The result is the full text of
        /// the function, including its header and footer.
        /// </summary>
        public static StringBuilder Do(ref Context contexts, ref List<C1Function> functions, ref List<Constant> constants, ref Dictionary<int, PCodeData> pCode, int sA, int eA, C1Function currentFunction, Control globalModule)
        {
            C1Contexts = contexts;
            Functions = functions;
            Constants = constants;
            PCode = pCode;
            GlobalModule = globalModule;
            CurrentFunction = currentFunction;
            StartAddress = sA;
            EndAddress = eA;
            StringBuilder d = new StringBuilder();
            // The returned stack holds fragments in emission order with the last fragment on top,
            // so popping yields the text back to front.
            Stack<string> stack = DoDecompile();
            // A null stack produces an empty result with no header or footer.
            if (stack == null) return d;
            // The footer is appended while d is still empty; because every later piece is inserted
            // at position 0, it ends up as the last line.
            if (currentFunction.Type == C1FunctionType.Procedure) d.AppendLine("КонецПроцедуры");
            if (currentFunction.Type == C1FunctionType.Function) d.AppendLine("КонецФункции");
            // Indentation is worked out in reverse: starting from the end of the body, closing
            // keywords raise the level for the lines above them and opening keywords lower it
            // again. Module-level code starts at level 0 instead of 1.
            int tabs = 1;
            if (currentFunction.Type == C1FunctionType.Module) tabs = 0;
            while (stack.Count > 0)
            {
                string str = stack.Pop();
                int i = str.IndexOf(Environment.NewLine + "|");
                if (tabs > 0)
                    while (i >= 0)
                    {
                        for (int j = 0; j < tabs; j++)
                        {
                            str = str.Insert(i + Environment.NewLine.Length, "\t");
                        }
                        i = str.IndexOf(Environment.NewLine + "|");
                    }
                // Inserting at the front while popping from the top restores the original order of
                // the fragments.
                d.Insert(0, str);
                // An opening line (Попытка, loop or If header) and a middle line (Иначе,
                // ИначеЕсли, Исключение) lower the level before being indented, so they sit one
                // level out from the lines after them.
                if (str == "Попытка" + Environment.NewLine || str == "Исключение" + Environment.NewLine || str.StartsWith("Пока( ") || str.StartsWith("Для ") || str.StartsWith("Если( ") || str.StartsWith("ИначеЕсли( ") || str == "Иначе" + Environment.NewLine) tabs--;
                // Fragments that begin with "~" get no leading tabs; a level pushed below zero by
                // unbalanced keywords is clamped to 0 here.
                if (!str.StartsWith("~"))
                {
                    if (tabs < 0) tabs = 0;
                    for (int j = 0; j < tabs; j++)
                    {
                        d.Insert(0, '\t');
                    }
                }
                // Closing lines, and the middle lines again, raise the level after being placed,
                // so the lines above them are indented one step further. For example, КонецЕсли;
                // at level 1 leaves level 2 for the body, and the matching Если( header drops back
                // to 1.
                if (str == "Исключение" + Environment.NewLine || str == "КонецПопытки;" + Environment.NewLine || str == "КонецЦикла;" + Environment.NewLine || str == "КонецЕсли;" + Environment.NewLine || str.StartsWith("ИначеЕсли( ") || str == "Иначе" + Environment.NewLine) tabs++;
            }
            // Declarations are inserted ahead of the body but after the body has been built, so
            // they land between the header and the first statement.
            d.Insert(0, VarDescription(currentFunction));
            // Parameter list text: a routine without parameters gets "()". With a ByVal parameter
            // A whose default constant is 0 and an array parameter B, the loop builds "( Знач A=0,
            // B[], " and the trim gives "( Знач A=0, B[] )".
            string modificators = "()";
            if (currentFunction.NumOfParams > 0)
            {
                modificators = "( ";
                for (int i = 0; i < currentFunction.NumOfParams; i++)
                {
                    if (currentFunction.FuncParams[i].ByVal) modificators += "Знач ";
                    modificators += currentFunction.FuncParams[i].Name;
                    int x = currentFunction.FuncParams[i].IndexIfDefault;
                    if (x >= 0) modificators += "=" + Constants[x].Value;
                    if (currentFunction.FuncParams[i].Dim > 0) modificators += "[]";
                    modificators += ", ";
                }
                // Drops the trailing ", " left by the last iteration before closing the bracket.
                modificators = modificators.Substring(0, modificators.Length - 2) + " )";
            }
            if (currentFunction.Export) modificators += " Экспорт";
            modificators += Environment.NewLine;
            // Only procedures and functions get a header; module code is returned as plain
            // declarations plus body.
            if (currentFunction.Type == C1FunctionType.Procedure) d.Insert(0, "Процедура " + currentFunction.Name + modificators);
            if (currentFunction.Type == C1FunctionType.Function) d.Insert(0, "Функция " + currentFunction.Name + modificators);
            return d;
        }

        /// <summary>
        /// Builds the Перем declaration lines for the locals of func. When func.Num is 0 every
        /// local is declared with no indent; otherwise only array locals (Dim above 0) are
        /// declared, each indented by one tab.
        /// </summary>
        static string VarDescription(C1Function func)
        {
            string res = "";
            foreach (var item in func.FuncParams)
            {
                if (item.Kind == FuncParamKind.Loc)
                {
                    if (func.Num == 0 || item.Dim > 0)
                    {
                        string str = (func.Num > 0 ? "\t" : "") + "Перем " + item.Name;
                        // Arrays carry their size in the declaration, e.g. Dim 5 gives "Перем M[ 5
                        // ]".
                        if (item.Dim > 0 && item.Kind == FuncParamKind.Loc) str += "[ " + item.Dim + " ]";
                        if (item.Export) str += " Экспорт";
                        res += str + ";" + Environment.NewLine;
                    }
                }
            }
            // A blank line separates a non-empty declaration block from the code; with no
            // declarations the result is the empty string.
            return res + (res == "" ? "" : Environment.NewLine);
        }

        /// <summary>
        /// Returns the first index at or after p whose instruction is neither LINE nor NOP, used to
        /// find the real instruction a jump lands on.
        /// </summary>
        static int SkipFakeI(int p)
        {
            while (PCode[p].Instruction == Asm.LINE || PCode[p].Instruction == Asm.NOP) p++;
            return p;
        }

        /// <summary>
        /// Decides whether a conditional jump encodes an inline conditional expression rather than
        /// an If statement. offset is the index of the comparison or logic instruction and addr the
        /// address of the JZ that follows it. It simulates the stack of the branch up to the JZ
        /// target with empty strings and returns true only when exactly one value is left and no
        /// statement-like instruction (assignment, procedure call, return, try or raise) was met.
        /// </summary>
        static bool IsIfAsExpression(int addr, int offset)
        {
            Stack<string> stack = new Stack<string>();
            C1Function param;
            Stack<int> setID = new Stack<int>();
            int n;
            // Skips the JZ itself; its Param, the jump target, bounds the simulated branch.
            int i = offset + 1;
            int endifAddr = PCode[i].Param;
            i++;
            // The loop runs while instruction addresses stay at or below the jump target, so it
            // covers the branch that runs when the condition holds.
            while (PCode[i].Address <= endifAddr)
            {
                Asm Instruction = PCode[i].Instruction;
                int Param = PCode[i].Param;
                switch (Instruction)
                {
                    case Asm.NOP:
                    case Asm.LINE:
                    case Asm.PUSHOF:
                    case Asm.PUSHOBJPROP:
                    case Asm.SELOBJPROP:
                    case Asm.NEGVAL:
                    case Asm.AND:
                    case Asm.OR:
                    case Asm.NOT:
                    case Asm.JNZ:
                    case Asm.JZ:
                    case Asm.UNREF:
                        break;
                    // Instructions that do not consume a pending SETID clear it, so a stale id
                    // cannot redirect a later lookup.
                    case Asm.PUSHSTOF:
                        while (setID.Count > 0) setID.Pop();
                        stack.Pop();
                        stack.Push("");
                        break;
                    case Asm.CALLOBJPROC:
                    case Asm.RET:
                    case Asm.STOP:
                    case Asm.POP:
                    case Asm.ASSIGN:
                    case Asm.LOAD:
                    case Asm.INCR:
                    case Asm.DECR:
                    case Asm.JMPLBL:
                    case Asm.PUSHTRY:
                    case Asm.POPTRY:
                    case Asm.RAISE:
                        return false;
                    case Asm.JMP:
                        // A backward jump means a loop, which cannot be part of an expression.
                        if (PCode[i].Address > Param) return false;
                        // Converts the jump target address into an index, assuming index and
                        // address advance together from the JZ: with the JZ at address 100 and the
                        // comparison at index 39, a target of 110 gives 49, and the i++ below
                        // moves to index 50, the target itself.
                        i = Param - addr + offset;
                        break;
                    case Asm.PUSHDEFPARAM:
                        while (setID.Count > 0) setID.Pop();
                        stack.Pop();
                        stack.Push("");
                        break;
                    case Asm.PUSHCNTXDEFPARAM:
                        while (setID.Count > 0) setID.Pop();
                        stack.Pop();
                        stack.Push("");
                        break;
                    case Asm.PUSHST:
                        while (setID.Count > 0) setID.Pop();
                        stack.Push("");
                        break;
                    case Asm.PUSH:
                    case Asm.PUSHEMPTY:
                        stack.Push("");
                        break;
                    case Asm.PUSHCONST:
                        while (setID.Count > 0) setID.Pop();
                        // Integer constants keep their text because the PUSHREST... cases parse
                        // the value on top of the stack as an argument count; every other constant
                        // becomes an empty placeholder.
                        if (Constants[Param].Type == Types.Number)
                        {
                            int n1;
                            if (int.TryParse(Constants[Param].Value, out n1)) stack.Push(n1.ToString());
                            else
                                stack.Push("");
                        }
                        else stack.Push("");
                        break;
                    case Asm.PUSHCNTX:
                        param = GetPFromContextsByID(Param, ref setID);
                        stack.Push("");
                        break;
                    case Asm.PUSHWHOLECNTX:
                        while (setID.Count > 0) setID.Pop();
                        stack.Push("");
                        break;
                    case Asm.PUSHRESTDEFPARAMS:
                        while (setID.Count > 0) setID.Pop();
                        n = Int32.Parse(stack.Pop());
                        for (int x = 0; x < n; x++) stack.Push("");
                        break;
                    case Asm.PUSHRESTCNTXDEFPARAMS:
                        while (setID.Count > 0) setID.Pop();
                        n = Int32.Parse(stack.Pop());
                        for (int x = 0; x < n; x++) stack.Push("");
                        break;
                    case Asm.CALLCNTX:
                        param = GetMFromContextsByID(Param, ref setID);
                        // Calling a procedure yields no value, so the branch cannot be an
                        // expression; function calls consume their arguments and leave one
                        // placeholder result.
                        if (param.Type == C1FunctionType.Procedure) return false;
                        CreateFunctionParams(param, ref stack);
                        stack.Push("");
                        break;
                    case Asm.CALL:
                        param = GetFromFunctionsByID(Param, ref setID);
                        if (param.Type == C1FunctionType.Procedure) return false;
                        CreateFunctionParams(param, ref stack);
                        stack.Push("");
                        break;
                    case Asm.CALLOBJFUNC:
                        CreateFunctionParams(ref stack);
                        // CreateFunctionParams has already popped the argument count and
                        // arguments; popping and pushing back the object leaves it as the call's
                        // result.
                        stack.Push(stack.Pop());
                        break;
                    case Asm.BLTNF:
                        param = C1.BLTNF[Param];
                        if (param.Type == C1FunctionType.Procedure) return false;
                        CreateFunctionParams(param, ref stack);
                        stack.Push("");
                        break;
                    case Asm.SETID:
                        setID.Push(Param);
                        break;
                    case Asm.STORE:
                        stack.Push("");
                        break;
                    case Asm.CLEAR:
                        stack.Pop();
                        break;
                    case Asm.ADD:
                    case Asm.SUB:
                    case Asm.MUL:
                    case Asm.DIV:
                    case Asm.MOD:
                        stack.Pop();
                        stack.Pop();
                        stack.Push("");
                        break;
                    // Comparisons consume both operands and push nothing, because their result
                    // feeds a conditional jump rather than a value.
                    case Asm.EQ:
                    case Asm.NE:
                    case Asm.LT:
                    case Asm.LE:
                    case Asm.GT:
                    case Asm.GE:
                        stack.Pop();
                        stack.Pop();
                        break;
                    default:
                        throw new Exception("IsIfAsExpression(): неизвестный OPCODE.");
                }
                i++;
            }
            // More than one leftover value is reported in a message box with the JZ address, and
            // the method still answers false.
            if (stack.Count > 1) MessageBox.Show(string.Format("IsIfAsExpression(): stack.Count={0}, Адрес={1:D8}", stack.Count, addr), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return stack.Count == 1;
        }

        /// <summary>
        /// Tells whether the newest If just pushed belongs to an ИначеЕсли chain. Entries have the
        /// form "Иначе_X;КонецЕсли_Y"; with an outer "Иначе_120;КонецЕсли_200" and a newest
        /// "Иначе_150;КонецЕсли_200", the shared end address 200 returns true. Callers ensure at
        /// least two entries exist.
        /// </summary>
        static bool IsIfElse(Stack<string> ifStack)
        {
            string[] entries = ifStack.ToArray();
            // ToArray lists a Stack from top to bottom, so entries[0] is the most recently pushed
            // If.
            string[] newest = entries[0].Replace("Иначе_", "").Replace("КонецЕсли_", "").Split(';');
            for (int i = 1; i < entries.Length; i++)
            {
                string[] older = entries[i].Replace("Иначе_", "").Replace("КонецЕсли_", "").Split(';');
                if (newest[1] == older[1]) return true;
            }
            return false;
        }

        /// <summary>
        /// The address argument is accepted but not used; this wrapper and the two below only
        /// forward to the Stack methods.
        /// </summary>
        static void StackPush(Stack<string> stack, int addr, string what)
        {
            stack.Push(what);
        }
        static string StackPop(Stack<string> stack)
        {
            return stack.Pop();
        }
        static string StackPeek(Stack<string> stack)
        {
            return stack.Peek();
        }

        /// <summary>
        /// Interprets the instructions from StartAddress to EndAddress and returns the text
        /// fragments in emission order. Before each instruction it closes or splits any construct
        /// whose recorded address matches: labels, exception handlers, while loops, inline
        /// conditionals and If blocks. Then it interprets the instruction itself. It stops early at
        /// RET or STOP, and any exception is turned into an error comment fragment so the partial
        /// text is still returned.
        /// </summary>
        public static Stack<string> DoDecompile()
        {
            Stack<string> stack = new Stack<string>();
            C1Function param;
            FuncParam variable;
            int num;
            string operh, operl, _str;
            string str;
            PCodeData _pcodeData, _item;
            // Each entry is "Иначе_X;КонецЕсли_Y": the address where Иначе must be emitted and the
            // address where the block closes.
            Stack<string> ifStack = new Stack<string>();
            // Same layout with "?" prefixes, for conditions emitted as "?( cond, a, b )"
            // expressions.
            Stack<string> ifAsExpressionStack = new Stack<string>();
            // Each entry is "КонецЦикла_end;НачалоЦикла_start;kind", where kind is Пока or ДляПо.
            // ДляПо entries store -1 as the end, because For loops close on INCR or DECR, not on
            // an address.
            Stack<string> loopStack = new Stack<string>();
            // Addresses of the exception handlers of open Попытка blocks, innermost on top.
            Stack<int> tryStack = new Stack<int>();
            // Ids pushed by SETID that choose which table the next lookup reads; each Get* helper
            // pops one.
            Stack<int> setID = new Stack<int>();
            try
            {
                // The loop index doubles as the PCode key, while item.Address is compared with the
                // addresses recorded on the side stacks.
                for (int i = StartAddress; i < EndAddress; i++)
                {
                    PCodeData item = PCode[i];
                    if (setID.Count > 1) MessageBox.Show("DoDecompile(): setID.Count > 1");
                    // A label is emitted before the instruction at its address so that jumps to it
                    // have a target line.
                    if (CurrentFunction.Labels.Count > 0)
                        foreach (var lb in CurrentFunction.Labels)
                            if (lb.Address == item.Address) StackPush(stack, item.Address, lb.Name + ":" + Environment.NewLine);

                    // Reaching the recorded handler address of the innermost Попытка starts its
                    // Исключение part.
                    if (tryStack.Count > 0)
                        if (item.Address == tryStack.Peek()) { StackPush(stack, item.Address, "Исключение" + Environment.NewLine); tryStack.Pop(); }

                    // The instruction at a while loop's recorded end is not interpreted, since the
                    // loop is closed by the КонецЦикла line instead; only the innermost loop is
                    // checked.
                    if (loopStack.Count > 0)
                    {
                        string[] fields = loopStack.Peek().Split(';');
                        int loopEndAddress = Int32.Parse(fields[0].Replace("КонецЦикла_", ""));
                        if (item.Address == loopEndAddress && fields[2] == "Пока")
                        {
                            StackPush(stack, item.Address, "КонецЦикла;" + Environment.NewLine);
                            loopStack.Pop();
                            continue;
                        }
                    }

                    // At the else address the then-value on top is appended to the "?( cond, "
                    // fragment beneath it. At the end address the else-value is appended with "
                    // )", and any enclosing conditionals ending at or before this address are
                    // closed the same way, as nested ones can share an end.
                    if (ifAsExpressionStack.Count > 0)
                    {
                        string[] fields = ifAsExpressionStack.Peek().Split(';');
                        int elseAddress = Int32.Parse(fields[0].Replace("?Иначе_", ""));
                        int endIfAddress = Int32.Parse(fields[1].Replace("?КонецЕсли_", ""));
                        if (elseAddress == item.Address)
                        {
                            string arg1 = StackPop(stack);
                            StackPush(stack, item.Address, StackPop(stack) + arg1 + ", ");
                        }
                        if (endIfAddress == item.Address)
                        {
                            string arg = StackPop(stack);
                            StackPush(stack, item.Address, StackPop(stack) + arg + " )");
                            ifAsExpressionStack.Pop();
                            while (ifAsExpressionStack.Count > 0 && Int32.Parse(ifAsExpressionStack.Peek().Replace("?Иначе_", "").Replace("?КонецЕсли_", "").Split(';')[1]) <= item.Address)
                            {
                                ifAsExpressionStack.Pop();
                                arg = StackPop(stack);
                                StackPush(stack, item.Address, StackPop(stack) + arg + " )");
                            }
                        }
                    }

                    // Emits Иначе at the else address and КонецЕсли; at the end address. If the
                    // two addresses are equal there was no else branch and the Иначе just pushed
                    // is popped again.
                    if (ifStack.Count > 0)
                    {
                        string[] fields = ifStack.Peek().Split(';');
                        int elseAddress = Int32.Parse(fields[0].Replace("Иначе_", ""));
                        int endIfAddress = Int32.Parse(fields[1].Replace("КонецЕсли_", ""));
                        if (elseAddress == item.Address)
                        {
                            StackPush(stack, item.Address, "Иначе" + Environment.NewLine);
                        }
                        if (endIfAddress == item.Address)
                        {
                            if (elseAddress == endIfAddress) StackPop(stack);
                            StackPush(stack, item.Address, "КонецЕсли;" + Environment.NewLine);
                            // Outer entries of an ИначеЕсли chain that end at or before this
                            // address are removed, because the whole chain is closed by a single
                            // КонецЕсли.
                            ifStack.Pop();
                            while (ifStack.Count > 0 && Int32.Parse(ifStack.Peek().Replace("Иначе_", "").Replace("КонецЕсли_", "").Split(';')[1]) <= item.Address) ifStack.Pop();
                        }
                    }
                    switch (item.Instruction)
                    {
                        // A procedure call becomes a statement line unless the next instruction is
                        // STORE, in which case it stays a bare expression.
                        case Asm.CALL:
                            param = GetFromFunctionsByID(item.Param, ref setID);
                            str = CreateFunctionParams(param, ref stack);
                            if (param.Type == C1FunctionType.Procedure && PCode[i + 1].Instruction != Asm.STORE)
                            {
                                str += ";" + Environment.NewLine;
                            }
                            StackPush(stack, item.Address, param.Name + str);
                            break;
                        case Asm.CALLCNTX:
                            param = GetMFromContextsByID(item.Param, ref setID);
                            str = CreateFunctionParams(param, ref stack);
                            if (param.Type == C1FunctionType.Procedure) str += ";" + Environment.NewLine;
                            StackPush(stack, item.Address, param.Name + str);
                            break;
                        // Object method calls: CreateFunctionParams pops the count and arguments,
                        // then the object is popped and the method name is taken from the constant
                        // with its quotes stripped, e.g. "Obj.Method( a )".
                        case Asm.CALLOBJPROC:
                            str = CreateFunctionParams(ref stack);
                            StackPush(stack, item.Address, StackPop(stack) + "." + Constants[item.Param].Value.Replace("\"", "") + str);
                            break;
                        case Asm.CALLOBJFUNC:
                            str = CreateFunctionParams(ref stack);
                            StackPush(stack, item.Address, StackPop(stack) + "." + Constants[item.Param].Value.Replace("\"", "") + str);
                            break;
                        // Warns about constructs still open at the end of the routine, then
                        // returns immediately, so instructions after RET or STOP up to EndAddress
                        // are not processed.
                        case Asm.RET:
                        case Asm.STOP:
                            if (loopStack.Count > 0) MessageBox.Show("DoDecompile(): loopStack=" + loopStack.Count);
                            if (ifStack.Count > 0) MessageBox.Show("DoDecompile(): ifStack=" + ifStack.Count);
                            if (ifAsExpressionStack.Count > 0) MessageBox.Show("DoDecompile(): ifAsExpressionStack=" + ifAsExpressionStack.Count);
                            if (tryStack.Count > 0) MessageBox.Show("DoDecompile(): tryStack=" + tryStack.Count);
                            return stack;
                        case Asm.PUSH:
                            StackPush(stack, item.Address, CurrentFunction.FuncParams[item.Param].Name);
                            break;
                        case Asm.PUSHST:
                            variable = GetFromVarsByID(item.Param, ref setID);
                            StackPush(stack, item.Address, variable.Name);
                            break;
                        case Asm.PUSHOF:
                            StackPush(stack, item.Address, CurrentFunction.FuncParams[item.Param].Name + "[ " + StackPop(stack) + " ]");
                            break;
                        case Asm.PUSHSTOF:
                            variable = GetFromVarsByID(item.Param, ref setID);
                            StackPush(stack, item.Address, variable.Name + "[ " + StackPop(stack) + " ]");
                            break;
                        // Constants do not consume a SETID, so any pending id is cleared here.
                        case Asm.PUSHCONST:
                            while (setID.Count > 0) setID.Pop();
                            // Every newline inside a constant gets a "|" after it, the marker Do
                            // looks for when indenting continuation lines.
                            StackPush(stack, item.Address, Constants[item.Param].Value.Replace(Environment.NewLine, Environment.NewLine + "|"));
                            break;
                        case Asm.PUSHCNTX:
                            param = GetPFromContextsByID(item.Param, ref setID);
                            StackPush(stack, item.Address, param.Name);
                            break;
                        case Asm.PUSHOBJPROP:
                        case Asm.SELOBJPROP:
                            StackPush(stack, item.Address, StackPop(stack) + "." + Constants[item.Param].Value.Replace("\"", ""));
                            break;
                        case Asm.PUSHEMPTY:
                            StackPush(stack, item.Address, "");
                            break;
                        // Pops an argument count and pushes that many empty arguments, so omitted
                        // default arguments appear as blanks in the argument list.
                        case Asm.PUSHRESTDEFPARAMS:
                            while (setID.Count > 0) setID.Pop();
                            num = Int32.Parse(StackPop(stack));
                            for (int x = 0; x < num; x++) StackPush(stack, item.Address, "");
                            break;
                        // Replaces the value on top with an empty argument.
                        case Asm.PUSHDEFPARAM:
                            while (setID.Count > 0) setID.Pop();
                            StackPop(stack);
                            StackPush(stack, item.Address, "");
                            break;
                        case Asm.PUSHCNTXDEFPARAM:
                            while (setID.Count > 0) setID.Pop();
                            StackPop(stack);
                            StackPush(stack, item.Address, "");
                            break;
                        case Asm.PUSHRESTCNTXDEFPARAMS:
                            while (setID.Count > 0) setID.Pop();
                            num = Int32.Parse(StackPop(stack));
                            for (int x = 0; x < num; x++) StackPush(stack, item.Address, "");
                            break;
                        // Turns the expression on top into a statement, except right after INCR,
                        // whose loop end has already been emitted.
                        case Asm.POP:
                            if (PCode[i - 1].Instruction == Asm.INCR) break;
                            StackPush(stack, item.Address, StackPop(stack) + ";" + Environment.NewLine);
                            break;
                        case Asm.ASSIGN:
                            operh = StackPop(stack);
                            operl = StackPop(stack);
                            // Strips one outer pair of "( " and " )" added by the arithmetic case,
                            // so "x = ( a + b )" is written "x = a + b". The check only looks at
                            // the first and last characters.
                            if (operh.Length > 0 && operh[0] == '(' && operh[operh.Length - 1] == ')') operh = operh.Substring(2, operh.Length - 4);
                            StackPush(stack, item.Address, operl + " = " + operh + ";" + Environment.NewLine);
                            break;
                        case Asm.LOAD:
                            StackPop(stack);
                            break;
                        // Right after STORE the value is kept as an expression; otherwise the top
                        // becomes a statement unless it already ends with ";" and a newline.
                        case Asm.CLEAR:
                            if (PCode[i - 1].Instruction != Asm.STORE)
                            {
                                str = StackPop(stack);
                                if (!str.EndsWith(";" + Environment.NewLine)) StackPush(stack, item.Address, str + ";" + Environment.NewLine);
                                else StackPush(stack, item.Address, str);
                            }
                            break;
                        case Asm.ADD:
                        case Asm.SUB:
                        case Asm.MUL:
                        case Asm.DIV:
                        case Asm.MOD:
                            operh = StackPop(stack);
                            operl = StackPop(stack);
                            // Addition involving a string literal is written without brackets;
                            // every other arithmetic result is bracketed, using the operator text
                            // indexed by opcode.
                            if (item.Instruction == Asm.ADD && (operh.StartsWith("\"") || operl.StartsWith("\"")))
                                StackPush(stack, item.Address, operl + " + " + operh);
                            else
                                StackPush(stack, item.Address, "( " + operl + C1.ARITHMETICs[(int)item.Instruction] + operh + " )");
                            break;
                        case Asm.NEGVAL:
                            StackPush(stack, item.Address, "-" + StackPop(stack));
                            break;
                        // INCR and DECR end a For loop: the innermost loop entry must be ДляПо,
                        // otherwise an exception is thrown, and the top value is replaced by
                        // КонецЦикла;.
                        case Asm.INCR:
                        case Asm.DECR:
                            if (loopStack.Count == 0) throw new Exception("DoDecompile(): loopStack.Count == 0");
                            if (loopStack.Pop().Split(';')[2] == "ДляПо")
                            {
                                StackPop(stack);
                                StackPush(stack, item.Address, "КонецЦикла;" + Environment.NewLine);
                            }
                            else throw new Exception("DoDecompile(): несоответствие типа Цикла");
                            break;
                        // NOT rewrites the If text already on the stack; AND and OR strip the
                        // Если, Тогда and newline parts from both conditions and join them into
                        // one If line.
                        case Asm.AND:
                        case Asm.OR:
                        case Asm.NOT:
                            string[] arr = new string[2];
                            arr[0] = StackPop(stack);
                            if (item.Instruction == Asm.NOT)
                            {
                                StackPush(stack, item.Address, arr[0].Replace("Если( ", "Если( НЕ( ").Replace(" )Тогда", " ) )Тогда"));
                            }
                            else
                            {
                                arr[0] = arr[0].Replace("Если", "").Replace("Тогда", "").Replace(Environment.NewLine, "");
                                arr[1] = StackPop(stack).Replace("Если", "").Replace("Тогда", "").Replace(Environment.NewLine, "");
                                StackPush(stack, item.Address, "Если( " + arr[1] + C1.LOGICs[(int)item.Instruction] + arr[0] + " )Тогда" + Environment.NewLine);
                            }
                            _item = PCode[i + 1];
                            // A LINE right after the condition marks a while loop: the If text is
                            // replaced by a Пока header, and the loop end is the target of the
                            // jump two entries later minus one.
                            if (_item.Instruction == Asm.LINE)
                            {
                                StackPop(stack);
                                StackPush(stack, item.Address, "Пока( " + arr[1] + C1.LOGICs[(int)item.Instruction] + arr[0] + " )Цикл" + Environment.NewLine);
                                _item = PCode[i + 2];
                                loopStack.Push(string.Format("КонецЦикла_{0};НачалоЦикла_{1};Пока", _item.Param - 1, item.Address));
                            }
                            else
                            {
                                if (_item.Instruction == Asm.JZ)
                                {
                                    // The entry just below the JZ target is taken as the jump over
                                    // the else branch, and its Param as the end of the whole If.
                                    _pcodeData = PCode[_item.Param - 1];
                                    // An inline conditional keeps its condition as "?( cond, " and
                                    // waits for both branch values; otherwise an If block is
                                    // opened.
                                    if (IsIfAsExpression(_item.Address, i))
                                    {
                                        StackPush(stack, item.Address, StackPop(stack).Replace("Если", "?( ").Replace("Тогда" + Environment.NewLine, ", "));
                                        ifAsExpressionStack.Push("?Иначе_" + _item.Param + ";?КонецЕсли_" + _pcodeData.Param);
                                    }
                                    else
                                    {
                                        ifStack.Push("Иначе_" + _item.Param + ";КонецЕсли_" + _pcodeData.Param);
                                        // When the new If shares its end with an outer one, it
                                        // follows that If's Иначе: the Иначе line pushed at the
                                        // else address is dropped and the condition becomes an
                                        // ИначеЕсли line.
                                        if (ifStack.Count > 1 && IsIfElse(ifStack))
                                        {
                                            _str = StackPop(stack);
                                            if (StackPeek(stack).StartsWith("Иначе")) StackPop(stack);
                                            StackPush(stack, item.Address, "Иначе" + _str);
                                        }
                                    }
                                }
                            }
                            break;
                        case Asm.JMPLBL:
                            StackPush(stack, item.Address, "Перейти " + CurrentFunction.Labels[item.Param].Name + ";" + Environment.NewLine);
                            break;
                        case Asm.JMP:
                            if (loopStack.Count > 0)
                            {
                                string[] fields = loopStack.Peek().Split(';');
                                int loopEndAddress = Int32.Parse(fields[0].Replace("КонецЦикла_", ""));
                                switch (fields[2])
                                {
                                    // In a For loop, a jump whose target lies three entries after
                                    // an INCR or DECR leaves the loop and becomes Прервать, unless
                                    // a Возврат was just emitted; a jump landing right before the
                                    // INCR or DECR becomes Продолжить.
                                    case "ДляПо":
                                        if ((PCode[item.Param - 3].Instruction == Asm.INCR)
                                        || (PCode[item.Param - 3].Instruction == Asm.DECR))
                                            if (!stack.Peek().StartsWith("Возврат "))
                                                StackPush(stack, item.Address, "Прервать;" + Environment.NewLine);
                                        if (PCode[item.Param + 1].Instruction == Asm.INCR || PCode[item.Param + 1].Instruction == Asm.DECR)
                                            StackPush(stack, item.Address, "Продолжить;" + Environment.NewLine);
                                        break;
                                    case "Пока":
                                        // In a while loop, a jump to just past the loop end is
                                        // Прервать. A backward jump is Продолжить; the loop's own
                                        // closing jump never gets here, since its address is
                                        // skipped by the end-of-loop check above.
                                        if (item.Param - 1 == loopEndAddress)
                                            if (!stack.Peek().StartsWith("Возврат "))
                                                StackPush(stack, item.Address, "Прервать;" + Environment.NewLine);
                                        if (item.Address > item.Param)
                                            StackPush(stack, item.Address, "Продолжить;" + Environment.NewLine);
                                        break;
                                    default:
                                        throw new Exception("DoDecompile(): неизвестный тип Цикла");
                                }
                            }
                            break;
                        case Asm.EQ:
                        case Asm.NE:
                        case Asm.LT:
                        case Asm.LE:
                        case Asm.GT:
                        case Asm.GE:
                            operh = StackPop(stack);
                            operl = StackPop(stack);
                            // Comparisons first produce an If line from the two operands and the
                            // operator text indexed by opcode; the instructions that follow decide
                            // whether it becomes a loop, For header, inline conditional or If
                            // block.
                            StackPush(stack, item.Address, "Если( " + operl + C1.IFs[(int)item.Instruction] + operh + " )Тогда" + Environment.NewLine);
                            _item = PCode[i + 1];
                            if (_item.Instruction == Asm.LINE)
                            {
                                StackPop(stack);
                                StackPush(stack, item.Address, "Пока( " + operl + C1.IFs[(int)item.Instruction] + operh + " )Цикл" + Environment.NewLine);
                                _item = PCode[i + 2];
                                loopStack.Push(string.Format("КонецЦикла_{0};НачалоЦикла_{1};Пока", _item.Param - 1, item.Address));
                            }
                            else
                            {
                                if (_item.Instruction == Asm.JZ)
                                {
                                    // An INCR three entries before the JZ target marks a For loop,
                                    // whose increment sits just ahead of the jump back.
                                    _pcodeData = PCode[_item.Param - 3];
                                    if (_pcodeData.Instruction == Asm.INCR)
                                    {
                                        StackPop(stack);
                                        // Discards the If text, then takes the limit assignment
                                        // and the counter initialisation emitted just before. For
                                        // "Сч = 1;" and "Т = 10;" this yields "Для Сч = 1 По 10
                                        // Цикл".
                                        operh = StackPop(stack).Replace(Environment.NewLine, "").Replace(";", "");
                                        operl = StackPop(stack).Replace(Environment.NewLine, "").Replace(";", "");
                                        StackPush(stack, item.Address, "Для " + operl + " По " + operh.Substring(operh.IndexOf(" = ") + 3) + " Цикл" + Environment.NewLine);
                                        loopStack.Push(string.Format("КонецЦикла_{0};НачалоЦикла_{1};ДляПо", -1, item.Address));
                                    }
                                    else
                                    {
                                        _pcodeData = PCode[_item.Param - 1];
                                        if (IsIfAsExpression(_item.Address, i))
                                        {
                                            StackPush(stack, item.Address, StackPop(stack).Replace("Если", "?( ").Replace("Тогда" + Environment.NewLine, ", "));
                                            ifAsExpressionStack.Push("?Иначе_" + _item.Param + ";?КонецЕсли_" + _pcodeData.Param);
                                        }
                                        else
                                        {
                                            ifStack.Push("Иначе_" + _item.Param + ";КонецЕсли_" + _pcodeData.Param);
                                            if (ifStack.Count > 1 && IsIfElse(ifStack))
                                            {
                                                _str = StackPop(stack);
                                                if (StackPeek(stack).StartsWith("Иначе")) StackPop(stack);
                                                StackPush(stack, item.Address, "Иначе" + _str);
                                            }
                                        }
                                    }
                                }

                            }
                            break;
                        // Records the handler address so the Исключение line can be emitted when
                        // that address is reached.
                        case Asm.PUSHTRY:
                            StackPush(stack, item.Address, "Попытка" + Environment.NewLine);
                            tryStack.Push(item.Param);
                            break;
                        case Asm.POPTRY:
                            _item = PCode[i + 1];
                            // A POPTRY whose Param equals the current try depth and is followed by
                            // a JMP can encode a return from inside the try block; the jump target
                            // is followed past LINE and NOP.
                            if (item.Param == tryStack.Count && _item.Instruction == Asm.JMP)
                            {
                                int _i = SkipFakeI(_item.Param);
                                if (CurrentFunction.Type == C1FunctionType.Procedure)
                                {
                                    if (PCode[_i].Instruction == Asm.RET)
                                    {
                                        StackPush(stack, item.Address, "Возврат;" + Environment.NewLine);
                                    }
                                }
                                else if (CurrentFunction.Type == C1FunctionType.Function)
                                {
                                    // In a function, a LOAD then RET after the target means the
                                    // last assignment set the return value, so "x = expr;" is
                                    // rewritten as "Возврат expr;".
                                    if ((PCode[_i + 1].Instruction == Asm.LOAD) && (PCode[_i + 2].Instruction == Asm.RET))
                                    {
                                        str = StackPop(stack);
                                        if (str.IndexOf(" = ") >= 0) StackPush(stack, item.Address, "Возврат " + str.Substring(str.IndexOf(" = ") + 3));
                                        else StackPush(stack, item.Address, str);
                                    }
                                }
                            }
                            break;
                        case Asm.ENDTRY:
                            StackPush(stack, item.Address, "КонецПопытки;" + Environment.NewLine);
                            break;
                        case Asm.RAISE:
                            StackPush(stack, item.Address, "ВызватьИсключение;" + Environment.NewLine);
                            break;
                        case Asm.BLTNF:
                            param = C1.BLTNF[item.Param];
                            str = CreateFunctionParams(param, ref stack);
                            if (param.Type == C1FunctionType.Procedure) str += ";" + Environment.NewLine;
                            StackPush(stack, item.Address, param.Name + str);
                            break;
                        // The id applies to the very next lookup, which pops it.
                        case Asm.SETID:
                            setID.Push(item.Param);
                            break;
                        case Asm.NOP:
                        case Asm.LINE:
                        case Asm.STORE:
                        case Asm.JZ:
                        case Asm.UNREF:
                            break;
                        case Asm.PUSHWHOLECNTX:
                            while (setID.Count > 0) setID.Pop();
                            StackPush(stack, item.Address, "Контекст");
                            break;
                        default:
                            throw new Exception("DoDecompile(): неизвестный OPCODE -- " + ((int)item.Instruction).ToString("X2"));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a malformed stack, ends decoding; the message goes in as
                // a comment fragment, with newlines flattened, on top of the partial result.
                StackPush(stack, 0, Environment.NewLine + "// Ошибка: " + e.Message.Replace(Environment.NewLine, " ") + Environment.NewLine);
            }
            return stack;
        }

        /// <summary>
        /// Pops the arguments of a call to f and returns them as "( a, b, c )", or "()" when there
        /// are none. A parameter count of -1 means the count itself is taken from the top of the
        /// stack first.
        /// </summary>
        static string CreateFunctionParams(C1Function f, ref Stack<string> emuStack)
        {
            string functionParams = "()";
            int num = f.NumOfParams;
            if (num == -1) num = Int32.Parse(StackPop(emuStack));
            if (num > 0)
            {
                string[] Params = new string[num];

                // Arguments come off the stack last-first: with "a", "b", "c" on the stack (c on
                // top) Params becomes [c, b, a], and the loop below reads it backwards to give "(
                // a, b, c )".
                Params[0] = StackPop(emuStack);
                for (int x = 1; x < num; x++)
                    Params[x] = StackPop(emuStack);

                functionParams = "( " + Params[num - 1];
                for (int i = num - 2; i >= 0; i--)
                    functionParams = functionParams + ", " + Params[i];

                functionParams += " )";
            }
            return functionParams;
        }

        /// <summary>
        /// Same argument building for object calls, where the count is always popped from the stack
        /// first.
        /// </summary>
        static string CreateFunctionParams(ref Stack<string> emuStack)
        {
            string functionParams = "()";
            int num = Int32.Parse(StackPop(emuStack));

            if (num > 0)
            {
                string[] Params = new string[num];

                Params[0] = StackPop(emuStack);
                for (int x = 1; x < num; x++)
                    Params[x] = StackPop(emuStack);

                functionParams = "( " + Params[num - 1];
                for (int i = num - 2; i >= 0; i--)
                    functionParams = functionParams + ", " + Params[i];
                functionParams += " )";
            }
            return functionParams;
        }

        /// <summary>
        /// Looks up a variable by index. Without a pending id, or when the id is 0xffffff, the
        /// first entry of Functions is used; any other id selects the first entry of the global
        /// module's function list.
        /// </summary>
        static FuncParam GetFromVarsByID(int index, ref Stack<int> setID)
        {
            int num;
            if (setID.Count > 0)
            {
                num = setID.Pop();
                if (num == 0xffffff) return Functions[0].FuncParams[index];
                else return (GlobalModule as C1FunctionView).Functions[0].FuncParams[index];
            }
            return Functions[0].FuncParams[index];
        }

        /// <summary>
        /// Finds a routine by index, choosing between Functions and the global module's list by the
        /// same id rule as GetFromVarsByID.
        /// </summary>
        static C1Function GetFromFunctionsByID(int index, ref Stack<int> setID)
        {
            int num;
            if (setID.Count > 0)
            {
                num = setID.Pop();
                if (num == 0xffffff) return Functions[index];
                else return (GlobalModule as C1FunctionView).Functions[index];
            }
            return Functions[index];
        }

        /// <summary>
        /// Finds a context method by index; the id selects the row of C1Contexts.Methods, with row
        /// 0 used when there is no id or the id is 0xffffff. GetPFromContextsByID below does the
        /// same for Properties.
        /// </summary>
        static C1Function GetMFromContextsByID(int index, ref Stack<int> setID)
        {
            int num;
            if (setID.Count > 0)
            {
                num = setID.Pop();
                if (num == 0xffffff) return C1Contexts.Methods[0][index];
                else return C1Contexts.Methods[num][index];
            }
            return C1Contexts.Methods[0][index];
        }

        static C1Function GetPFromContextsByID(int index, ref Stack<int> setID)
        {
            int num;
            if (setID.Count > 0)
            {
                num = setID.Pop();
                if (num == 0xffffff) return C1Contexts.Properties[0][index];
                else return C1Contexts.Properties[num][index];
            }
            return C1Contexts.Properties[0][index];
        }
    }
}
