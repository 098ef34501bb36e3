namespace MassGen
{
    public class MassRule
    {
        public MassRule()
        {
            ract = null;
            index = 0;
        }

        public int index;
        public MassCondition cond;  // if this is null, then it is a default rule
        public MassActuator pact; // proactive: run on the node when the rule fires
        /// <summary>
        /// pact and ract are separate so a rule can carry both a proactive and a reactive actuator;
        /// ract stays null when unset.
        /// </summary>
        public MassActuator ract; // reactive: sent in the sync packet
    }
}
