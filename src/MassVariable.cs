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

        public string toolAlias;        // alias of the component that declared the notify interface
        public string toolName;         // name of that component
        public string toolMessage;      // toolAlias_messagename
        public string notifyMessage;    // MASS_MSG_toolMessage
        public string msgId;            // MOD_MSG_START + message number
        public string variable;         // MASS_VAR_toolMessage, the field in app_state_t
        public bool[] inRules;          // inRules[i]: is the variable used in rule i?
        /// <summary>
        /// Parse and ParseByReplace raise this once per rule, however often the rule uses the
        /// variable.
        /// </summary>
        public int refRuleNum;          // number of rules that use the variable
    }
}
