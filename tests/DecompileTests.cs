using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using static de1c77.C1;

// Decompile keeps its state in static fields, and C1.BLTNF is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace de1c77.Tests
{
    public class DecompileTests
    {
        /// <summary>
        /// Resolved four directories above the test output directory, so it depends on where the
        /// build puts the test assembly.
        /// </summary>
        static readonly string Examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples");

        static string Lines(params string[] lines)
        {
            // Every expected line, the last one included, ends in a newline, so Lines("a", "b") is
            // "a", newline, "b", newline.
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        /// <summary>
        /// Writes the module, with code given as "OPCODE param" lines at addresses from 0, to a
        /// module file and opens it as the only module of a MainForm.
        /// </summary>
        static C1FunctionView Open(C1Module module, params string[] code)
        {
            for (int a = 0; a < code.Length; a++)
            {
                // A missing param reads as 0, so "RET" and "RET 0" build the same instruction; an
                // unknown opcode name makes Enum.Parse throw.
                string[] parts = code[a].Split(' ');
                module.Code.Add(new PCodeData { Address = a, Instruction = (Asm)Enum.Parse(typeof(Asm), parts[0]), Param = parts.Length > 1 ? int.Parse(parts[1]) : 0 });
            }
            string path = Path.GetTempFileName();
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(C1Module)).Serialize(stream, module);
            // A fresh MainForm makes this view its own global module, and loading replaces
            // C1.BLTNF with the module's Builtins, which are empty unless a test fills them.
            var view = new MainForm(new string[0]).Open(path);
            // The view has read the whole file in its constructor, so the file can be deleted at
            // once.
            File.Delete(path);
            return view;
        }

        static string Source(C1FunctionView view, int n)
        {
            // The index is a position in Functions, not Num; the code shown runs from that
            // function's Address to the next higher Address, or to the end of the code.
            view.ShowFunction(n);
            return view.SourceText.Text;
        }

        static C1Function Procedure(int address, params string[] parameters)
        {
            // Each parameter keeps the FuncParam defaults: kind Param, not ByVal, no default
            // (IndexIfDefault -1) and no Dim; tests change these afterwards.
            var function = new C1Function { Num = 1, Name = "П", Type = C1FunctionType.Procedure, NumOfParams = parameters.Length, Address = address };
            foreach (var name in parameters) function.FuncParams.Add(new FuncParam { Name = name });
            return function;
        }

        /// <summary>
        /// A constant as source text: a quoted one is a string, any other a number.
        /// </summary>
        static Constant Literal(string value)
        {
            return new Constant { Type = value.StartsWith("\"") ? Types.String : Types.Number, Value = value };
        }

        [Fact]
        public void DecompilesAFunctionThatUsesTheGlobalModule()
        {
            // global.xml is opened first, so it is the global module that ГлобСумма and
            // ГлобСчетчик in function 1 of module.xml resolve against.
            var form = new MainForm(new[] { Path.Combine(Examples, "global.xml") });
            var view = form.Open(Path.Combine(Examples, "module.xml"));

            Assert.Equal(Lines(
                "Процедура Обработать( Знач Предел, Режим=1 ) Экспорт",
                "\tПерем Буфер[ 10 ];",
                "",
                "\tДля Инд = 1 По Предел Цикл",
                "\t\tЕсли( Инд = Режим )Тогда",
                "\t\t\tПродолжить;",
                "\t\tКонецЕсли;",
                "\t\tЕсли( Инд > 5 )Тогда",
                "\t\t\tПрервать;",
                "\t\tКонецЕсли;",
                "\t\tБуфер[ Инд ] = ГлобСумма( Инд, ГлобСчетчик );",
                "\tКонецЦикла;",
                "\tПока( Предел > 0 )Цикл",
                "\t\tПредел = Предел - 1;",
                "\tКонецЦикла;",
                "КонецПроцедуры"), Source(view, 1));
        }

        [Fact]
        public void ListsTheModuleBodyToItsLastInstruction()
        {
            var form = new MainForm(new[] { Path.Combine(Examples, "global.xml") });
            var view = form.Open(Path.Combine(Examples, "module.xml"));

            // The module body is function 0. Each line gives the address in eight decimal digits,
            // then the opcode in two hex digits and the param in six, then the mnemonic; no
            // newline follows the last line.
            view.ShowFunction(0);

            Assert.Equal(string.Join(Environment.NewLine,
                "00000097: [01 000024]\tLINE 00000036",
                "00000098: [0A 000001]\tPUSHST #1",
                "00000099: [0D 000008]\tPUSHCONST #8",
                "00000100: [39 000002]\tBLTNF #2",
                "00000101: [1B 000000]\tASSIGN #0",
                "00000102: [01 000025]\tLINE 00000037",
                "00000103: [0D 000009]\tPUSHCONST #9",
                "00000104: [0D 00000A]\tPUSHCONST #10",
                "00000105: [03 000001]\tCALL #1",
                "00000106: [07 000000]\tRET"), view.CodeText.Text);
        }

        [Fact]
        public void IndentsNestedBlocksByDepth()
        {
            // Б and Предел follow parameter А, so PUSH 0, 1 and 2 push А, Б and Предел; constants
            // 0, 1 and 2 are the literals 1, 2 and 0.
            var module = new C1Module { Functions = { Procedure(0, "А") }, Constants = { Literal("1"), Literal("2"), Literal("0") } };
            module.Functions[0].FuncParams.Add(new FuncParam { Name = "Б", Kind = FuncParamKind.Loc });
            module.Functions[0].FuncParams.Add(new FuncParam { Name = "Предел", Kind = FuncParamKind.Loc });
            // Addresses 0-5 set Б = 1 and Предел = А. Then 6-9 test Б <= Предел and leave for 48,
            // while 43-47 increment Б and jump back to 6, giving one Для loop over А. Пока spans
            // 10-42. Если's JZ 28 and JZ 36 start the ИначеЕсли and Иначе branches, and each JMP
            // 41 reaches their common end. PUSHTRY 25 names RAISE as the handler, which JMP 26
            // skips after POPTRY.
            var view = Open(module,
                "PUSH 1", "PUSHCONST 0", "ASSIGN", "PUSH 2", "PUSH 0", "ASSIGN",
                /* 6: Для */ "PUSH 1", "PUSH 2", "LE", "JZ 48",
                /* 10: Пока */ "PUSH 0", "PUSH 1", "GT", "LINE", "JZ 43",
                /* 15: Если */ "PUSH 0", "PUSHCONST 0", "EQ", "JZ 28",
                /* 19: Попытка */ "PUSHTRY 25", "PUSH 0", "PUSHCONST 2", "ASSIGN", "POPTRY 1", "JMP 26",
                /* 25 */ "RAISE", "ENDTRY", "JMP 41",
                /* 28: ИначеЕсли */ "PUSH 0", "PUSHCONST 1", "EQ", "JZ 36", "PUSH 0", "PUSHCONST 0", "ASSIGN", "JMP 41",
                /* 36: Иначе */ "PUSH 0", "PUSH 0", "PUSHCONST 0", "SUB", "ASSIGN",
                /* 41 */ "LINE", "JMP 10",
                /* 43 */ "LINE", "PUSH 1", "INCR", "POP", "JMP 6",
                /* 48 */ "RET");

            // Each block adds one tab to the lines inside it, reaching five for the body of
            // Попытка.
            Assert.Equal(Lines(
                "Процедура П( А )",
                "\tДля Б = 1 По А Цикл",
                "\t\tПока( А > Б )Цикл",
                "\t\t\tЕсли( А = 1 )Тогда",
                "\t\t\t\tПопытка",
                "\t\t\t\t\tА = 0;",
                "\t\t\t\tИсключение",
                "\t\t\t\t\tВызватьИсключение;",
                "\t\t\t\tКонецПопытки;",
                "\t\t\tИначеЕсли( А = 2 )Тогда",
                "\t\t\t\tА = 1;",
                "\t\t\tИначе",
                "\t\t\t\tА = А - 1;",
                "\t\t\tКонецЕсли;",
                "\t\tКонецЦикла;",
                "\tКонецЦикла;",
                "КонецПроцедуры"), Source(view, 0));
        }

        [Fact]
        public void RebuildsAConditionalValueAsInlineIf()
        {
            // An inline if in the else part of another ends where it ends: both close at once.
            var module = new C1Module { Functions = { Procedure(0, "А", "Б") },
                Constants = { Literal("0"), Literal("\"Да\""), Literal("\"Минус\""), Literal("\"Ноль\"") } };
            // PUSH 1 pushes the target Б. JZ 7 leads to the second condition and JZ 13 to its else
            // value, while each JMP 14 goes to the ASSIGN that consumes the whole value.
            var view = Open(module,
                "PUSH 1", "PUSH 0", "PUSHCONST 0", "GT", "JZ 7", "PUSHCONST 1", "JMP 14",
                /* 7 */ "PUSH 0", "PUSHCONST 0", "LT", "JZ 13", "PUSHCONST 2", "JMP 14",
                /* 13 */ "PUSHCONST 3",
                /* 14 */ "ASSIGN", "RET");

            Assert.Equal(Lines(
                "Процедура П( А, Б )",
                "\tБ = ?( ( А > 0 ), \"Да\", ?( ( А < 0 ), \"Минус\", \"Ноль\" ) );",
                "КонецПроцедуры"), Source(view, 0));
        }

        [Fact]
        public void CountsAnArrayItemAndAnOmittedArgumentAsOneValueOfAnInlineIf()
        {
            // A miscount reaches a modal error box, so the text is awaited on another thread.
            var module = new C1Module { Functions = { new C1Function { Name = "Модуль", Address = 24 }, Procedure(0, "А", "Б"),
                new C1Function { Num = 2, Name = "Ф", Type = C1FunctionType.Function, NumOfParams = 2, Address = 23 } },
                Constants = { Literal("0"), Literal("1") } };
            // Массив is module variable 0 with Dim 3; PUSHSTOF 0 at 6 with the index 1 pushed at 5
            // must count as a single value, Массив[ 1 ].
            module.Functions[0].FuncParams.Add(new FuncParam { Name = "Массив", Kind = FuncParamKind.Loc, Dim = 3 });
            // П runs from 0 to 22, since Ф starts at 23 and the module at 24. PUSHDEFPARAM 0 at 16
            // is the omitted first argument, shown as the empty slot in Ф( , 1 ).
            var view = Open(module,
                "PUSH 1", "PUSH 0", "PUSHCONST 0", "GT", "JZ 8", "PUSHCONST 1", "PUSHSTOF 0", "JMP 9", "PUSHCONST 0", "ASSIGN",
                /* 10 */ "PUSH 1", "PUSH 0", "PUSHCONST 0", "GT", "JZ 20", "PUSHCONST 0", "PUSHDEFPARAM 0", "PUSHCONST 1", "CALL 2", "JMP 21",
                /* 20 */ "PUSHCONST 0", "ASSIGN", "RET", "RET", "RET");
            string text = null;
            // IsBackground lets the test run end even if this thread stays blocked, and Join turns
            // a hang into a failure after ten seconds.
            var thread = new Thread(() => text = Source(view, 1)) { IsBackground = true };
            thread.Start();

            Assert.True(thread.Join(TimeSpan.FromSeconds(10)));
            Assert.Equal(Lines(
                "Процедура П( А, Б )",
                "\tБ = ?( ( А > 0 ), Массив[ 1 ], 0 );",
                "\tБ = ?( ( А > 0 ), Ф( , 1 ), 0 );",
                "КонецПроцедуры"), text);
        }

        [Fact]
        public void PutsLabelsAtTheLineStartAndJumpsToThemByIndex()
        {
            var module = new C1Module { Functions = { Procedure(0, "А") }, Constants = { Literal("0"), Literal("1") } };
            // Labels are numbered by their place in the function's Labels list, so JMPLBL 1 at 9
            // names ~Снова.
            module.Functions[0].Labels.Add(new C1Label { Name = "~Начало", Address = 0 });
            module.Functions[0].Labels.Add(new C1Label { Name = "~Снова", Address = 4 });
            // JZ 11 and JMP 11 both reach RET, which closes the Если; label lines get no indent
            // while the code around them keeps its depth.
            var view = Open(module,
                "PUSH 0", "PUSHCONST 0", "GT", "JZ 11",
                /* 4 */ "PUSH 0", "PUSH 0", "PUSHCONST 1", "SUB", "ASSIGN", "JMPLBL 1", "JMP 11",
                /* 11 */ "RET");

            Assert.Equal(Lines(
                "Процедура П( А )",
                "~Начало:",
                "\tЕсли( А > 0 )Тогда",
                "~Снова:",
                "\t\tА = А - 1;",
                "\t\tПерейти ~Снова;",
                "\tКонецЕсли;",
                "КонецПроцедуры"), Source(view, 0));
        }

        [Fact]
        public void WritesTheHeaderFromTheParametersAndTheType()
        {
            // With code RET, RET, П covers only address 0, and Ф, at 1, runs to the end of the
            // code.
            var module = new C1Module { Functions = { Procedure(0, "А", "Б", "В"), new C1Function { Num = 2, Name = "Ф", Type = C1FunctionType.Function, Address = 1 } },
                Constants = { Literal("\"Нет\"") } };
            module.Functions[0].Export = true;
            module.Functions[0].FuncParams[0].ByVal = true;
            module.Functions[0].FuncParams[1].IndexIfDefault = 0;
            module.Functions[0].FuncParams[2].Dim = 1;
            var view = Open(module, "RET", "RET");

            // ByVal prints as Знач, a default as = followed by the constant's text, and any Dim as
            // empty brackets.
            Assert.Equal(Lines("Процедура П( Знач А, Б=\"Нет\", В[] ) Экспорт", "КонецПроцедуры"), Source(view, 0));
            Assert.Equal(Lines("Функция Ф()", "КонецФункции"), Source(view, 1));
        }

        [Fact]
        public void DeclaresEveryModuleVariableButOnlyTheArrayLocalsOfAProcedure()
        {
            // The module's Address 1 is above П's 0, so П covers only address 0.
            var module = new C1Module { Functions = { new C1Function { Name = "Модуль", Address = 1 }, Procedure(0, "Параметр") } };
            module.Functions[0].FuncParams.Add(new FuncParam { Name = "А", Kind = FuncParamKind.Loc });
            module.Functions[0].FuncParams.Add(new FuncParam { Name = "Б", Kind = FuncParamKind.Loc, Dim = 3, Export = true });
            module.Functions[1].FuncParams[0].Dim = 2;
            module.Functions[1].FuncParams.Add(new FuncParam { Name = "В", Kind = FuncParamKind.Loc });
            module.Functions[1].FuncParams.Add(new FuncParam { Name = "Г", Kind = FuncParamKind.Loc, Dim = 5 });
            var view = Open(module, "RET", "RET");

            // Every module variable is declared, with its size and Export, and an empty line
            // follows the declarations.
            Assert.Equal(Lines("Перем А;", "Перем Б[ 3 ] Экспорт;", ""), Source(view, 0));
            // Only the array local Г is declared; В is left out, and parameter Параметр shows
            // brackets without its size.
            Assert.Equal(Lines("Процедура П( Параметр[] )", "\tПерем Г[ 5 ];", "", "КонецПроцедуры"), Source(view, 1));
        }

        [Fact]
        public void LeavesAnErrorCommentWhereTheCodeCannotBeRebuilt()
        {
            // Both procedures are named П. INCR with no open loop stops the first one. In the
            // second, JNZ at 2 is opcode 44, printed as 2C, and is reported as unknown. Each
            // result keeps the header, an indented empty line and the error comment before the
            // closing line.
            var module = new C1Module { Functions = { Procedure(0), Procedure(2) } };
            var view = Open(module, "INCR", "RET", "JNZ 0", "RET");

            Assert.Equal(Lines("Процедура П()", "\t", "// Ошибка: DoDecompile(): loopStack.Count == 0", "КонецПроцедуры"), Source(view, 0));
            Assert.Equal(Lines("Процедура П()", "\t", "// Ошибка: DoDecompile(): неизвестный OPCODE -- 2C", "КонецПроцедуры"), Source(view, 1));
        }
    }
}
