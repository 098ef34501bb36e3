/*
 * Describes one component: its name, id and alias plus named parameters and interfaces, each
 * interface typed as START, NOTIFY, INPUT or OUTPUT. Both tables are keyed by the item's name, so
 * adding a second item with the same name, or one with a null name, makes Hashtable.Add throw; the
 * structs are stored as boxed copies.
 */
using System.Collections;

namespace MassGen
{
    public class MassComponent
    {
        public struct CompIntf
        {
            public string name;
            public string intfId;
            public enum ITYPE
            {
                START,
                NOTIFY,
                INPUT,
                OUTPUT
            };
            public ITYPE itype;
        };
        public struct CompParam
        {
            public string name;
            public string paramId;
            public string value;
        };

        public MassComponent()
        {
            paramlist = new Hashtable();
            intflist = new Hashtable();
        }
        public void AddParameter( CompParam param )
        {
            paramlist.Add(param.name, param);
        }
        public void AddInterface( CompIntf intf)
        {
            intflist.Add(intf.name, intf);
        }

        public string name;
        public string comId;
        public string alias;
        public Hashtable paramlist;
        public Hashtable intflist;
    }
}
