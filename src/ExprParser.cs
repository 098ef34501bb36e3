/*
 * Turns a condition expression into C text in which each known variable name becomes "s->" plus
 * that variable's field name, and records which rules use each variable. Parse walks the string
 * one character at a time, splitting it into names, numbers and one-character operators, dropping
 * whitespace and throwing on an unknown name or character. ParseByReplace instead rewrites the
 * whole string with regular expressions, one table key at a time, and leaves unknown text as
 * written. Both share the variable table given to the constructor and mark usage against mRuleIdx,
 * so SetIndex should be called before a rule's text is parsed.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace MassGen
{
    public class ExprParser
    {
        /// <summary>
        /// JUNK is any single character that is not a letter, digit, '.' or one of the six operator
        /// symbols; Parse throws on it.
        /// </summary>
        private enum TOKENTYPE
        {
            VARIABLE, 
            NUMBER,
            ADD, SUB, MUL, DIV, 
            LPAR, RPAR,
            JUNK
        }

        private Hashtable tbToken = null;
        /// <summary>
        /// Keys are names with '.' already turned into '_'; the values are MassVariable objects
        /// whose inRules and refRuleNum both parse methods change.
        /// </summary>
        private Hashtable tbVariables = null;

        /// <summary>
        /// Slot in each MassVariable.inRules to mark; it must stay below that array's length
        /// (MAXRULENUM, 10) or marking a used variable throws.
        /// </summary>
        public int mRuleIdx;

        public ExprParser(Hashtable tbVar)
        {
            tbVariables = tbVar;
  
            tbToken = new Hashtable();
            tbToken.Add("+", TOKENTYPE.ADD);
            tbToken.Add("-", TOKENTYPE.SUB);
            tbToken.Add("*", TOKENTYPE.MUL);
            tbToken.Add("/", TOKENTYPE.DIV);
            tbToken.Add("(", TOKENTYPE.LPAR);
            tbToken.Add(")", TOKENTYPE.RPAR);
        }

        public void SetIndex(int idx)
        {
            mRuleIdx = idx;
        }

        public string Parse(string strexpr)
        {
            string parseResult = "";

            int i = 0;
            char c = strexpr[i++];
            // '\0' stands for end of input: every read past the last character yields it, which
            // ends this loop.
            while (c != '\0')
            {
                // trim spaces
                while (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                    c = (i < strexpr.Length) ? strexpr[i++] : '\0';
                if (c == '\0')
                    break;

                // 1. get token string
                char first_char;
                string strtmp = "";
                first_char = c;
                // A name starts with a letter and may go on with letters, digits, '.' and '_'; the
                // loop leaves c on the first character after it, which the next pass reads.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    // get variable string
                    do
                    {
                        strtmp += c;
                        if (i < strexpr.Length)
                            c = strexpr[i++];
                        else
                        {   // we are at the end of the string
                            c = '\0';
                            break;
                        }
                    }
                    while ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_');
                    //contain '.' and '_' as well
                }
                else if ((c >= '0' && c <= '9') || c == '.')
                {
                    // get number string
                    do
                    {
                        strtmp += c;
                        if (i < strexpr.Length)
                            c = strexpr[i++];
                        else
                        {   // we are at the end of the string
                            c = '\0';
                            break;                            
                        }
                    }
                    while ((c >= '0' && c <= '9') || c == '.');
                }
                else
                {
                    // token, action = ADD, SUB, MUL, DIV, LPAR, RPAR
                    strtmp += c;
                    if (i < strexpr.Length)
                        c = strexpr[i++];
                    else
                        c = '\0';
                }

                TOKENTYPE state;
                // 2. get token type
                if ((first_char >= 'A' && first_char <= 'Z') || (first_char >= 'a' && first_char <= 'z'))
                {
                    // tbToken holds only symbols, so a token that starts with a letter always ends
                    // up VARIABLE here.
                    if (tbToken.ContainsKey(strtmp))
                        state = (TOKENTYPE)tbToken[strtmp];
                    else
                        state = TOKENTYPE.VARIABLE;
                }
                else if ((first_char >= '0' && first_char <= '9') || first_char == '.')
                {
                    state = TOKENTYPE.NUMBER;
                }
                else
                {
                    if (tbToken.ContainsKey(strtmp))
                        state = (TOKENTYPE)tbToken[strtmp];
                    else
                        state = TOKENTYPE.JUNK;
                }

                // 3. post parse strtmp, make it compatible with the 'ss'
                if (TOKENTYPE.VARIABLE == state)
                {
                    // strings
                    strtmp = strtmp.Replace('.', '_');
                  
                    // An unknown name is refused, so it never leaves an operator without its operand.
                    if (tbVariables.ContainsKey(strtmp))
                    {
                        MassVariable massvar = (MassVariable)tbVariables[strtmp];
                        parseResult += "s->" + massvar.variable;

                        // Counted once per rule, as in ParseByReplace.
                        if (massvar.inRules[mRuleIdx] == false)
                        {
                            massvar.inRules[mRuleIdx] = true;
                            massvar.refRuleNum++;
                        }
                    }
                    else
                        throw new Exception("unknown variable used in the condition setting!");
                }
                else if (TOKENTYPE.JUNK == state)
                {
                    throw new Exception("unknown character used in the condition setting!");
                }
                else
                {
                    // numerical values and operations
                    parseResult += strtmp;
                }
            }

            // Tokens are joined with no spaces: with key "a_b" holding a variable whose field is
            // "V", "a.b + 2" gives "s->V+2".
            return parseResult;
        }

        public string ParseByReplace(string strexpr)
        {
            string strresult = strexpr;
            // Keys come in Hashtable order, which is not specified; the lookarounds below stop a
            // later key from matching text put in for an earlier one.
            IDictionaryEnumerator iter = tbVariables.GetEnumerator();
            while (iter.MoveNext())
            {
                // Each pass first turns a '.' that follows a letter-started name into '_', so "x.y
                // > 1.5" reads "x_y > 1.5"; the number keeps its dot because no letter starts its
                // run.
                string key = (string)iter.Key;
                MassVariable massvar = (MassVariable)iter.Value;

                // make the key compatible with variable string in strexpr; a '.' in a number stays
                strresult = Regex.Replace(strresult, @"(?<=[A-Za-z][\w.]*)\.", "_");

                // Only a whole name matches: not part of a longer name, nor the "s->" text put in
                // for an earlier key.
                Regex name = new Regex(@"(?<!\w|->)" + Regex.Escape(key) + @"(?!\w|->)");
                // With keys "a" and "ab", "ab+a" has only its last "a" replaced; since "s" in
                // "s->" is followed by "->", a key "s" never matches that prefix.
                if (name.IsMatch(strresult))
                {
                    strresult = name.Replace(strresult, "s->" + massvar.variable);
                    // Counted once per rule, as in Parse.
                    if (massvar.inRules[mRuleIdx] == false)
                    {
                        massvar.inRules[mRuleIdx] = true;
                        massvar.refRuleNum++;
                    }
                }
            }
            // Unlike Parse, names not in the table and any other characters stay as written, and
            // spacing is kept.
            return strresult;
        }
    }
}
