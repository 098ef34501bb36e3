/*
 * Holds an actuator's destination and, in the order added, its ActParam and ActArch entries; the
 * constructor starts both lists empty and destination as "", so neither is null.
 */
using System.Collections.Generic;

namespace MassGen
{
    public class MassActuator
    {
        public MassActuator()
        {
            paramList = new List<ActParam>();
            archList = new List<ActArch>();
            destination = "";
        }
        public void AddParam(ActParam param)
        {
            paramList.Add(param);
        }
        public void AddArch(ActArch arch)
        {
            archList.Add(arch);
        }

        public string destination;
        public List<ActParam> paramList = null;
        public List<ActArch> archList = null;
    }
}
