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
        public MassActuator pact; // priority  6: inactuator
        /// <summary>
        /// pact and ract are separate so a rule can carry both a priority and a recurrent actuator;
        /// ract stays null when unset.
        /// </summary>
        public MassActuator ract; // recurrent 5: nextram   4: actuator    3: recurrent inactuator
    }
}
