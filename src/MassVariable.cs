namespace MassGen
{
    public class MassVariable
    {
        public MassVariable()
        {
            // One flag per rule index; a rule index of MAXRULENUM or more throws when a condition
            // marks this variable.
            inRules = new bool[MAXRULENUM];
            for (int i = 0; i < MAXRULENUM; i++)
                inRules[i] = false;
            refRuleNum = 0;
        }

        public const int MASSMSGDIFF = 50;  // make it same as 'massconfig.h'
        /// <summary>
        /// Also bounds ExprParser.mRuleIdx, which indexes inRules directly without a range check.
        /// </summary>
        public const int MAXRULENUM = 10;   // max rules per massscript.

        public string toolAlias;        // be waiting variable
        public string toolName;         // component that declared the notify interface
        public string toolMessage;      // toolAlias_messagename
        public string notifyMessage;    // .input_notifyMsgType.xpathvalue
        public string msgId;            // MASS_FILTER_ID_tid_messagename
        public string variable;         // tid_messagename_xpath
        public bool[] inRules;          // is the variable used in any of the rules?
        /// <summary>
        /// Parse and ParseByReplace raise this once per rule, however often the rule uses the
        /// variable.
        /// </summary>
        public int refRuleNum;          // result[i] is rule[i], variable is refereneced or not
    }
}
