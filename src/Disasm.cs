/*
 * Turns a run of decoded p-code instructions into a readable text listing, and offers a helper
 * that collects cross-reference strings. Do walks consecutive integer keys of the PCode
 * dictionary. For each instruction it writes a fixed-layout prefix with the address, opcode and
 * operand, adds a mnemonic picked by a switch on the opcode, and ends the line with a break. The
 * LINE, JMP, JNZ, JZ and PUSHTRY operands are zero-padded to eight decimal digits, while other
 * operands are plain decimal after a "#". AddToXRefs builds comma-terminated hex entries per key
 * in a dictionary the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static de1c77.C1;

namespace de1c77
{
    /// <summary>
    /// Has only static methods and no fields, so each call works only on the arguments passed in.
    /// </summary>
    class Disasm
    {
        /// <summary>
        /// Returns the listing for keys sA up to but not including eA. Functions[funcNum] is read
        /// first, so funcNum must be a valid index, or the List indexer throws before any output is
        /// built.
        /// </summary>
        public static StringBuilder Do(ref List<C1Function> Functions, ref List<Constant> Constants, ref Dictionary<int, PCodeData> PCode, int sA, int eA, int funcNum)
        {
            C1Function cFunc = Functions[funcNum];

            StringBuilder sbCode = new StringBuilder();

            // Keys are visited one by one, so every integer in [sA, eA) must be present in PCode.
            // A gap makes the Dictionary indexer throw KeyNotFoundException, and no partial
            // listing is returned. For example, sA = 10 and eA = 13 read keys 10, 11 and 12.
            for (int n = sA; n < eA; n++)
            {
                PCodeData oData = PCode[n];

                // The prefix holds the address as eight decimal digits, the opcode as two hex
                // digits and the operand as six hex digits, followed by a tab before the mnemonic.
                // Address 12, opcode 0x05 and operand 255 give "00000012: [05 0000FF]\t". The
                // widths are minimums, so a larger value prints in full and shifts the columns.
                sbCode.AppendFormat("{0:D8}: [{1:X2} {2:X6}]\t", oData.Address, (int)oData.Instruction, oData.Param);

                switch (oData.Instruction)
                {
                    case Asm.NOP:
                        sbCode.Append("NOP");
                        break;
                    case Asm.LINE:
                        sbCode.Append("LINE " + oData.Param.ToString("D8"));
                        break;
                    case Asm.SETID:
                        sbCode.Append("SETID #" + oData.Param);
                        break;
                    case Asm.CALL:
                        sbCode.Append("CALL #" + oData.Param);
                        break;
                    case Asm.CALLCNTX:
                        sbCode.Append("CALLCNTX #" + oData.Param);
                        break;
                    case Asm.CALLOBJPROC:
                        sbCode.Append("CALLOBJPROC #" + oData.Param);
                        break;
                    case Asm.CALLOBJFUNC:
                        sbCode.Append("CALLOBJFUNC #" + oData.Param);
                        break;
                    case Asm.RET:
                        sbCode.Append("RET");
                        break;
                    case Asm.STOP:
                        sbCode.Append("STOP");
                        break;
                    case Asm.PUSH:
                        sbCode.Append("PUSH #" + oData.Param);
                        break;
                    case Asm.PUSHST:
                        sbCode.Append("PUSHST #" + oData.Param);
                        break;
                    case Asm.PUSHOF:
                        sbCode.Append("PUSHOF #" + oData.Param);
                        break;
                    case Asm.PUSHSTOF:
                        sbCode.Append("PUSHSTOF #" + oData.Param);
                        break;
                    case Asm.PUSHCONST:
                        sbCode.Append("PUSHCONST #" + oData.Param);
                        break;
                    case Asm.PUSHCNTX:
                        sbCode.Append("PUSHCNTX #" + oData.Param);
                        break;
                    case Asm.PUSHCNTXOF:
                        sbCode.Append("PUSHCNTXOF #" + oData.Param);
                        break;
                    case Asm.PUSHPARAM:
                        sbCode.Append("PUSHPARAM #" + oData.Param);
                        break;
                    case Asm.PUSHOBJPROP:
                        sbCode.Append("PUSHOBJPROP #" + oData.Param);
                        break;
                    case Asm.SELOBJPROP:
                        sbCode.Append("SELOBJPROP #" + oData.Param);
                        break;
                    case Asm.PUSHWHOLECNTX:
                        sbCode.Append("PUSHWHOLECNTX");
                        break;
                    case Asm.PUSHEMPTY:
                        sbCode.Append("PUSHEMPTY");
                        break;
                    case Asm.PUSHEMPTYARR:
                        sbCode.Append("PUSHEMPTYARR");
                        break;
                    case Asm.PUSHDEFPARAM:
                        sbCode.Append("PUSHDEFPARAM #" + oData.Param);
                        break;
                    case Asm.PUSHCNTXDEFPARAM:
                        sbCode.Append("PUSHCNTXDEFPARAM #" + oData.Param);
                        break;
                    case Asm.PUSHRESTDEFPARAMS:
                        sbCode.Append("PUSHRESTDEFPARAMS #" + oData.Param);
                        break;
                    case Asm.PUSHRESTCNTXDEFPARAMS:
                        sbCode.Append("PUSHRESTCNTXDEFPARAMS #" + oData.Param);
                        break;
                    case Asm.POP:
                        sbCode.Append("POP");
                        break;
                    case Asm.ASSIGN:
                        sbCode.Append("ASSIGN #" + oData.Param);
                        break;
                    case Asm.LOAD:
                        sbCode.Append("LOAD");
                        break;
                    case Asm.STORE:
                        sbCode.Append("STORE");
                        break;
                    case Asm.CLEAR:
                        sbCode.Append("CLEAR");
                        break;
                    case Asm.ADD:
                        sbCode.Append("ADD");
                        break;
                    case Asm.SUB:
                        sbCode.Append("SUB");
                        break;
                    case Asm.MUL:
                        sbCode.Append("MUL");
                        break;
                    case Asm.DIV:
                        sbCode.Append("DIV");
                        break;
                    case Asm.MOD:
                        sbCode.Append("MOD");
                        break;
                    case Asm.NEGVAL:
                        sbCode.Append("NEGVAL");
                        break;
                    case Asm.INCR:
                        sbCode.Append("INCR");
                        break;
                    case Asm.DECR:
                        sbCode.Append("DECR");
                        break;
                    case Asm.AND:
                        sbCode.Append("AND");
                        break;
                    case Asm.OR:
                        sbCode.Append("OR");
                        break;
                    case Asm.NOT:
                        sbCode.Append("NOT");
                        break;

                    case Asm.JMPLBL:
                        sbCode.Append("JMPLBL #" + oData.Param);
                        break;
                    case Asm.JMP:
                        // Jump operands use the same eight-digit decimal form as the address
                        // column, so an operand can be searched for as text against the start of
                        // other lines.
                        sbCode.Append("JMP " + oData.Param.ToString("D8"));
                        break;
                    case Asm.JNZ:
                        sbCode.Append("JNZ " + oData.Param.ToString("D8"));
                        break;
                    case Asm.JZ:
                        sbCode.Append("JZ " + oData.Param.ToString("D8"));
                        break;

                    case Asm.EQ:
                        sbCode.Append("EQ");
                        break;
                    case Asm.NE:
                        sbCode.Append("NE");
                        break;
                    case Asm.LT:
                        sbCode.Append("LT");
                        break;
                    case Asm.LE:
                        sbCode.Append("LE");
                        break;
                    case Asm.GT:
                        sbCode.Append("GT");
                        break;
                    case Asm.GE:
                        sbCode.Append("GE");
                        break;

                    case Asm.UNREF:
                        sbCode.Append("UNREF");
                        break;

                    case Asm.PUSHTRY:
                        // The operand appears in the same D8 form, wrapped in parentheses. For
                        // example, Param 120 gives "PUSHTRY (CATCH 00000120)".
                        sbCode.Append("PUSHTRY (CATCH " + oData.Param.ToString("D8") + ")");
                        break;
                    case Asm.POPTRY:
                        sbCode.Append("POPTRY #" + oData.Param);
                        break;
                    case Asm.ENDTRY:
                        sbCode.Append("ENDTRY");
                        break;
                    case Asm.RAISE:
                        sbCode.Append("RAISE");
                        break;

                    case Asm.BLTNF:
                        sbCode.Append("BLTNF #" + oData.Param);
                        break;


                    // An opcode with no case still gets its line, with "???" after the prefix. The
                    // raw opcode byte stays visible in the prefix, and the walk carries on instead
                    // of stopping.
                    default:
                        sbCode.Append("???");
                        break;
                }
                // Every instruction ends with a line break, the last one included. The return
                // statement relies on this to strip exactly one trailing break.
                sbCode.AppendLine();
            }
            // Drops the final line break that AppendLine added after the last instruction, so the
            // listing doesn't end with a blank line. That break is Environment.NewLine: "\r\n" on
            // Windows, "\n" under Mono. If sA >= eA nothing was appended and the length is 0, so
            // Remove is called with a negative index and throws ArgumentOutOfRangeException.
            return sbCode.Remove(sbCode.Length - Environment.NewLine.Length, Environment.NewLine.Length);
        }

        /// <summary>
        /// Appends value as six hex digits plus a comma to the string stored under key, creating
        /// the entry on first use. Adding 0x10 and then 0x2A under key 5 leaves "000010,00002A,".
        /// The trailing comma stays, so splitting on commas yields an empty last item. Duplicate
        /// values are appended again, not filtered.
        /// </summary>
        private static void AddToXRefs(ref Dictionary<int, string> xRef, int key, int value)
        {
            // The ContainsKey check is needed because Add throws ArgumentException on an existing
            // key, and += on a missing key throws KeyNotFoundException.
            if (xRef.ContainsKey(key))
                xRef[key] += value.ToString("X6") + ",";
            else
                xRef.Add(key, value.ToString("X6") + ",");
        }
    }
}
