/*
 * Compiles an XML decision-engine script into the C source of an agent module: Parse fills three
 * hashtables and a rule list from the XML, and Generate walks them to write the C file. Parse
 * reads the MassTools, Masslets and Rules sections in that order through one shared XmlTextReader,
 * so both component tables and the notify-variable table are complete before any rule expression
 * is parsed against them. ParseComponent prefixes every parameter and interface name with the
 * component alias and turns each Notify interface into a variable with its own message id.
 * Generate must run after Parse; its helpers all write through one shared StreamWriter, emitting
 * defines, a state struct, one message-handler switch whose event cases come from the rules, and a
 * footer.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

namespace MassGen
{
    /// <summary>
    /// One parameter assignment taken from an actuator's SetParam text, later emitted as a
    /// sys_post_value call in the generated C.
    /// </summary>
    public struct ActParam
    {
        /// <summary>
        /// The masslet's name, not its alias, because the name is the symbol the generated C
        /// defines as the component id.
        /// </summary>
        public string compnName;
        /// <summary>
        /// The alias-prefixed parameter name, such as m1_rate, which is also a #define emitted for
        /// that masslet.
        /// </summary>
        public string paramName;
        /// <summary>
        /// The right-hand text of the assignment, copied into the C source unchanged.
        /// </summary>
        public string paramValue;
    }

    /// <summary>
    /// One connection taken from an actuator's SetArch text: the out pair names the sending
    /// component and interface, the in pair the receiving one, and either component may be the
    /// literal MASSWARE_AGENT_PID when the agent itself is an end.
    /// </summary>
    public struct ActArch
    {
        public string outCompnName;
        public string outIntfName;
        public string inCompnName;
        /// <summary>
        /// For arcs into the agent this first holds the raw text after the dot; ParseActuator then
        /// checks it and replaces it with MASS_MSG_DATA_OUTPUT.
        /// </summary>
        public string inIntfName;
    }

    /// <summary>
    /// All parse results live in instance fields and are never cleared, so a second Parse on the
    /// same instance adds to the existing tables and a repeated alias or notify name then makes
    /// Hashtable.Add throw ArgumentException.
    /// </summary>
    class MassParser
    {
        /// <summary>
        /// Offset of the first notify message id; each Notify interface takes the current counter
        /// and advances it, giving base, base plus one and so on in parse order.
        /// </summary>
        private const int MASS_MSG_BASE = MassVariable.MASSMSGDIFF;

        /// <summary>
        /// Measurement tools keyed by alias. They get defines, default parameters and start posts
        /// and can own notify variables, but SetParam and SetArch never look them up, so actuators
        /// can only address masslets.
        /// </summary>
        private Hashtable mMassTools = null;
        /// <summary>
        /// Masslets keyed by alias; this is the only table ParseSetParam and ParseSetArch resolve
        /// component names against.
        /// </summary>
        private Hashtable mMasslets = null;
        /// <summary>
        /// Notify variables keyed by alias-prefixed interface name, e.g. alias t1 with interface
        /// temp gives key t1_temp. The same table is handed to ExprParser, so rule expressions see
        /// variables from both component sections.
        /// </summary>
        private Hashtable mVariables = null;
        /// <summary>
        /// Rules in document order; each rule's index equals its position, and the generated code
        /// uses that number as the active rule id.
        /// </summary>
        private List<MassRule> mMassRules = null;

        /// <summary>
        /// Created only when a Rules section exists.
        /// </summary>
        private ExprParser m_exprParser = null;

        /// <summary>
        /// Set by Parse and used by every Parse helper; each helper consumes its elements in a
        /// fixed order and leaves the reader on the node after them for the next helper.
        /// </summary>
        private XmlTextReader m_xReader = null;
        /// <summary>
        /// Set by Generate; every Generate helper writes through it, so they only work while
        /// Generate is running.
        /// </summary>
        private StreamWriter m_sWriter = null;

        /// <summary>
        /// Running notify message counter, advanced once per Notify interface across tools and
        /// masslets together.
        /// </summary>
        private int mMassMsgIdx = MASS_MSG_BASE;

        private const string SPACE2 = "  ";
        private const string SPACE4 = "    ";
        private const string SPACE6 = "      ";
        private const string SPACE8 = "        ";
        private const string SPACE10 = "          ";

        public MassParser()
        {
            mMassTools = new Hashtable();
            mMasslets = new Hashtable();
            mVariables = new Hashtable();
            mMassRules = new List<MassRule>();
        }

        /// <summary>
        /// A missing section is skipped, but sections that are present must come in the order
        /// tools, masslets, rules. A section step returns false only when the reader is not on an
        /// element, and Parse then returns at once without reading the closing DecisionEngine tag
        /// or closing the reader.
        /// </summary>
        public void Parse(string filename)
        {
            m_xReader = new XmlTextReader(filename);
            // With whitespace nodes suppressed, the reader lands directly on the next element
            // after each end tag, which the loops that test m_xReader.Name rely on.
            m_xReader.WhitespaceHandling = WhitespaceHandling.None;
            
            // read toplevel tag "DecisionEngine"
            if (m_xReader.MoveToContent() == XmlNodeType.Element)
                m_xReader.ReadStartElement("DecisionEngine");

            if (!ParseMassTools())
                return;

            if (!ParseMasslets())
                return;
            
            if (!ParseRules())
                return;

            // Reaching here means all three steps returned true; the closing tag must now be
            // DecisionEngine or ReadEndElement throws XmlException.
            m_xReader.ReadEndElement();
            m_xReader.Close();
        }

        /// <summary>
        /// Returns true without reading anything when the current element is not MassTools, leaving
        /// the reader in place for the masslet step. Each component child is added under its alias.
        /// </summary>
        private bool ParseMassTools()
        {
            // read tag "MassTools"
            if (m_xReader.MoveToContent() != XmlNodeType.Element)
                return false;

            if (m_xReader.Name != "MassTools")
                return true;

            m_xReader.ReadStartElement("MassTools");

            // read sub-tags: "component"
            while ("component" == m_xReader.Name)
            {
                MassComponent comp = this.ParseComponent();
                // A duplicate alias makes Hashtable.Add throw ArgumentException, which ends the
                // whole parse.
                mMassTools.Add(comp.alias, comp);
            }

            m_xReader.ReadEndElement();

            return true;
        }

        /// <summary>
        /// Same shape as ParseMassTools but fills the masslet table, the only one actuator text can
        /// name components from.
        /// </summary>
        private bool ParseMasslets()
        {
            // read tag "Masslets"
            if (m_xReader.MoveToContent() != XmlNodeType.Element)
                return false;

            if (m_xReader.Name != "Masslets")
                return true;

            m_xReader.ReadStartElement("Masslets");

            // read sub-tags: "component"
            while ("component" == m_xReader.Name)
            {
                MassComponent comp = this.ParseComponent();
                mMasslets.Add(comp.alias, comp);
            }

            m_xReader.ReadEndElement();

            return true;
        }

        /// <summary>
        /// Rules are numbered from zero in document order; the loop ends at the first child not
        /// named rule, after which the closing Rules tag is expected.
        /// </summary>
        private bool ParseRules()
        {
            // read tag "Rules"
            if (m_xReader.MoveToContent() != XmlNodeType.Element)
                return false;

            if (m_xReader.Name != "Rules")
                return true;

            // Built here, after both component sections, because its variable table must already
            // hold every notify variable a condition may name.
            m_exprParser = new ExprParser(mVariables);
            int index = 0;

            m_xReader.ReadStartElement("Rules");

            // read sub-tags: "rule"
            while ("rule" == m_xReader.Name)
            {
                // The expression parser is told which rule it is working on before that rule's
                // expressions are parsed; rule.index receives the same number afterwards.
                m_exprParser.SetIndex(index);
                MassRule rule = this.ParseSingleRule();
                rule.index = index;

                mMassRules.Add(rule);
                index++;
            }

            m_xReader.ReadEndElement();
            
            return true;
        }

        /// <summary>
        /// Child elements must appear in the fixed order name, comId, alias, then any param
        /// elements, then any interf elements; ReadStartElement throws XmlException on any other
        /// order. All texts are trimmed, and name and comId become a #define pair in the output.
        /// </summary>
        private MassComponent ParseComponent()
        {
            // read tag "component"
            m_xReader.ReadStartElement("component");

            MassComponent comp = new MassComponent();

            // read sub-tag "name"
            m_xReader.ReadStartElement("name");
            comp.name = m_xReader.ReadString().Trim();
            m_xReader.ReadEndElement();

            // read sub-tag "comId"
            m_xReader.ReadStartElement("comId");
            comp.comId = m_xReader.ReadString().Trim();
            m_xReader.ReadEndElement();

            // read sub-tag "alias"
            m_xReader.ReadStartElement("alias");
            comp.alias = m_xReader.ReadString().Trim();
            m_xReader.ReadEndElement();
            
            // read sub-tags: "param"
            while ("param" == m_xReader.Name)
            {
                // read tag "param"
                m_xReader.ReadStartElement("param");

                // read subsub-tag "name"
                m_xReader.ReadStartElement("name");
                MassComponent.CompParam param;
                // Prefixing with the alias keeps names distinct across components in the generated
                // defines: alias m1 with parameter rate gives m1_rate, the same key ParseSetParam
                // later looks up.
                param.name = comp.alias + '_' + m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                // read subsub-tag "paramId"
                m_xReader.ReadStartElement("paramId");
                param.paramId = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                // read subsub-tag "value"
                m_xReader.ReadStartElement("value");
                param.value = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                // Closes the param element before the next sibling is tested.
                m_xReader.ReadEndElement();

                comp.AddParameter(param);
            }

            // read sub-tags: "interf"
            while ("interf" == m_xReader.Name)
            {
                // read tag "interf"
                m_xReader.ReadStartElement("interf");

                // read subsub-tag "name" 
                m_xReader.ReadStartElement("name");
                MassComponent.CompIntf intf;
                // Interface names get the same alias prefix as parameters, e.g. m1 with out gives
                // m1_out.
                intf.name = comp.alias + '_' + m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                // read subsub-tag "intfId"
                m_xReader.ReadStartElement("intfId");
                intf.intfId = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                // read subsub-tag "itype"
                m_xReader.ReadStartElement("itype");
                string itype = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                m_xReader.ReadEndElement();

                // The itype text is compared case-sensitively; anything other than Start, Notify,
                // Input or Output throws.
                if ("Start" == itype)
                    intf.itype = MassComponent.CompIntf.ITYPE.START;
                else if ("Notify" == itype)
                {
                    intf.itype = MassComponent.CompIntf.ITYPE.NOTIFY;

                    // notify variable created by the notify interface
                    MassVariable var = new MassVariable();
                    var.toolAlias = comp.alias;
                    var.toolName = comp.name;
                    var.toolMessage = intf.name;
                    var.notifyMessage = "MASS_MSG_" + intf.name;
                    // Example: with the counter at base B, the first Notify interface gets the
                    // text MOD_MSG_START + B and the next MOD_MSG_START + B+1; the text is emitted
                    // as a C expression in a #define.
                    var.msgId = "MOD_MSG_START + " + (mMassMsgIdx++);
                    var.variable = "MASS_VAR_" + intf.name;
                    
                    // Keyed by the prefixed interface name; a repeat of the same name throws
                    // ArgumentException.
                    mVariables.Add(intf.name, var);
                }
                else if ("Input" == itype)
                    intf.itype = MassComponent.CompIntf.ITYPE.INPUT;
                else if ("Output" == itype)
                    intf.itype = MassComponent.CompIntf.ITYPE.OUTPUT;
                else
                    throw new Exception("no such interface type!");

                comp.AddInterface(intf);
            }

            // Closes the component element; any child left after the interf elements makes this
            // throw.
            m_xReader.ReadEndElement();

            return comp;
        }

        /// <summary>
        /// A rule holds a condition, then a proactive actuator that must be present, then an
        /// optional second Actuator that becomes the reactive one. In generation only pact is
        /// emitted in the event cases, while ract is used only in the sync packet built at init.
        /// </summary>
        private MassRule ParseSingleRule()
        {
            MassRule rule = new MassRule();

            m_xReader.ReadStartElement("rule");

            rule.cond = this.ParseCondition();
            rule.pact = this.ParseActuator();

            // When no second Actuator follows, ract keeps the value MassRule gives it;
            // GenerateSyncPacket treats null as no reactive actuator.
            if (m_xReader.Name == "Actuator")
                rule.ract = this.ParseActuator();              

            m_xReader.ReadEndElement();

            return rule;
        }

        /// <summary>
        /// The condition must wrap exactly one top-level operation; nested logic lives inside it.
        /// </summary>
        private MassCondition ParseCondition()
        {
            m_xReader.ReadStartElement("condition");

            MassCondition cond = this.ParseOperation();
            
            m_xReader.ReadEndElement();
        
            return cond;
        }

        /// <summary>
        /// Builds a tree recursively: each operation has an otype, then lhs and rhs, and each side
        /// is either a nested operation or an expr string translated by the expression parser. A
        /// translated expr with text T is stored as (T), and BuildExpression runs only after both
        /// sides are filled.
        /// </summary>
        private MassCondition ParseOperation()
        {
            MassCondition op = new MassCondition();

            m_xReader.ReadStartElement("operation");

            m_xReader.ReadStartElement("otype");
            // Uppercasing makes the operator match regardless of case, so and, And and AND all
            // give AND.
            string optype = m_xReader.ReadString().Trim().ToUpper();
            m_xReader.ReadEndElement();

            if ("AND" == optype)
                op.optype = MassCondition.OTYPE.AND;
            else if ("OR" == optype)
                op.optype = MassCondition.OTYPE.OR;
            else if ("GT" == optype)
                op.optype = MassCondition.OTYPE.GT;
            else if ("GE" == optype)
                op.optype = MassCondition.OTYPE.GE;
            else if ("EQ" == optype)
                op.optype = MassCondition.OTYPE.EQ;
            else if ("LT" == optype)
                op.optype = MassCondition.OTYPE.LT;
            else if ("LE" == optype)
                op.optype = MassCondition.OTYPE.LE;
            else
                throw new Exception("no such operation type!");

            // parse lhs
            m_xReader.ReadStartElement("lhs");
            // Steps from inside lhs onto its child so Name reports operation or expr; with
            // neither, no side value is stored and the next ReadEndElement expects the closing lhs
            // tag.
            m_xReader.MoveToContent();
            if ("operation" == m_xReader.Name)
            {
                op.lhs = this.ParseOperation();
            }
            else if ("expr" == m_xReader.Name)
            {
                m_xReader.ReadStartElement("expr");
                string lhstr = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                op.lhstr = "(" + m_exprParser.Parse(lhstr) + ")";
            }
            m_xReader.ReadEndElement();

            // parse rhs
            m_xReader.ReadStartElement("rhs");
            m_xReader.MoveToContent();
            // Same handling as lhs, filling rhs or rhstr.
            if ("operation" == m_xReader.Name)
            {
                op.rhs = this.ParseOperation();
            }
            else if ("expr" == m_xReader.Name)
            {
                m_xReader.ReadStartElement("expr");
                string rhstr = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();

                op.rhstr = "(" + m_exprParser.Parse(rhstr) + ")";
            }
            m_xReader.ReadEndElement();

            // Closes the operation element itself, after its closing rhs tag was read.
            m_xReader.ReadEndElement();
            op.BuildExpression();

            return op;
        }

        /// <summary>
        /// Reads atype, then an optional SetParam text block, then an optional SetArch text block,
        /// in that order; each block is semicolon-separated text parsed into a list. Anything not
        /// present keeps the value MassActuator starts with.
        /// </summary>
        private MassActuator ParseActuator()
        {
            // read tag "Actuator" 
            m_xReader.ReadStartElement("Actuator");

            MassActuator act = new MassActuator();

            //parse Architecture type
            m_xReader.ReadStartElement("atype");
            string Strtype = m_xReader.ReadString().Trim();
            m_xReader.ReadEndElement();
            int type;
            // The atype text must be exactly proActive or reActive, case-sensitive; anything else
            // throws.
            if ("proActive" == Strtype)
                type = 0;
            else if ("reActive" == Strtype)
                type = 1;
            else
                throw new Exception("no such architecture type!");

            //parse tag "SetParam"
            string strParam = "";
            // The reader sits on the element after the atype end tag, so testing Name tells
            // whether SetParam is present.
            if (m_xReader.Name == "SetParam") {
                m_xReader.ReadStartElement("SetParam");
                strParam = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();
                act.paramList = this.ParseSetParam(strParam);            
            }

            //parse tag "SetArch"
            string strArch;
            if (m_xReader.Name == "SetArch") { 
                m_xReader.ReadStartElement("SetArch");
                strArch = m_xReader.ReadString().Trim();
                m_xReader.ReadEndElement();
                act.archList = this.ParseSetArch(strArch);
                
                // update output interface for MASSWARE (fake component)
                for(int i = 0; i < act.archList.Count; i ++)
                {
                    if("MASSWARE_AGENT_PID" == act.archList[i].inCompnName)
                    {
                        ActArch tmp = act.archList[i];
                        string oifName = tmp.inIntfName;
                        if(oifName.StartsWith("OUT"))
                        {
                            // For OUT(5), idx1 is 3 and idx2 is 5, so Substring(4, 1) yields 5;
                            // without both parentheses in that order the destination is left
                            // unchanged.
                            int idx1 = oifName.IndexOf('(');
                            int idx2 = oifName.IndexOf(')');

                            tmp.inIntfName = "MASS_MSG_DATA_OUTPUT";
                            // ActArch is a struct, so tmp is a copy; storing it back is what makes
                            // the new interface name stick in the list.
                            act.archList[i] = tmp;

                            // With several arcs into the agent, the last one carrying a
                            // destination wins.
                            if(idx1 > 0 && idx2 > idx1)
                                act.destination = oifName.Substring(idx1+1, idx2-idx1-1);
                        }
                        else throw new Exception("no such output interface in MassWare!");
                    }                    
                }

            }

            // Closes the Actuator element; the caller then checks for a second Actuator.
            m_xReader.ReadEndElement();
            return act;
        }

        /// <summary>
        /// Text form is alias.param = value entries separated by semicolons, e.g. m1.rate = 10
        /// gives compnName set to m1's name, paramName m1_rate and paramValue 10. Entries that are
        /// empty after trimming, such as after a trailing semicolon, are skipped.
        /// </summary>
        private List<ActParam> ParseSetParam(string strParam)
        {
            List<ActParam> paramList = new List<ActParam>();

            string[] ListParam = strParam.Split(';');
            foreach (string g in ListParam)
            {
                string p = g.Trim(new char[] { '\r', '\n', ' ', '\t' });
                if (p.Length > 0)
                {
                    // A segment without '=' or without '.' makes the later index access throw
                    // IndexOutOfRangeException; text after a second '=' is dropped.
                    string[] p1 = p.Split('=');
                    string[] p11 = p1[0].Split('.');
                    ActParam param;
                    // The alias must belong to a masslet; a tool alias or an unknown one throws
                    // here.
                    if (mMasslets.ContainsKey(p11[0].Trim()))
                    {
                        MassComponent masslet = (MassComponent)mMasslets[p11[0].Trim()];
                        param.compnName = masslet.name;
                        string sparam = masslet.alias + '_' + p11[1].Trim();
                        // The prefixed name must match a param declared for that masslet, so only
                        // declared parameters can be set.
                        if (masslet.paramlist.ContainsKey(sparam))
                            param.paramName = sparam;
                        else
                            throw new Exception("parameter name error in the parameter setting!");

                        // The value is not checked; it goes into the generated C as typed.
                        param.paramValue = p1[1].Trim();
                    }
                    else
                        throw new Exception("component name error in the parameter setting!");

                    paramList.Add(param);
                }
            }

            return paramList;
        }

        /// <summary>
        /// Text form is source.intf -&gt; target.intf entries separated by semicolons. The agent
        /// can be the source, the target, or neither, and each case fills the four names
        /// differently; every other component must be a masslet with that interface declared.
        /// </summary>
        private List<ActArch> ParseSetArch(string strArch)
        {
            List<ActArch> archList = new List<ActArch>();

            string[] ListArch = strArch.Split(';');
            string[] Sep = new string[] { "->" };
            foreach (string g in ListArch)
            {
                string p = g.Trim(new char[] { '\r', '\n', ' ', '\t' });
                if (p.Length > 0)
                {
                    // Splits on the two-character arrow; an entry without it has one part, and
                    // reading p1[1] throws IndexOutOfRangeException.
                    string[] p1 = p.Split(Sep, StringSplitOptions.None);
                    string[] p11 = p1[0].Split('.');
                    string[] p12 = p1[1].Split('.');
                    ActArch arch;
                    // Agent as sender: only MASSWARE.IN is accepted and becomes
                    // MASS_MSG_DATA_INPUT, feeding a masslet interface.
                    if (p11[0].Trim() == "MASSWARE")
                    {
                        arch.outCompnName = "MASSWARE_AGENT_PID";
                        if (p11[1].Trim() == "IN")
                            arch.outIntfName = "MASS_MSG_DATA_INPUT";
                        else
                            throw new Exception("no such input interface in MassWare!");

                        if (mMasslets.ContainsKey(p12[0].Trim()))
                        {
                            MassComponent inMasslet = (MassComponent)mMasslets[p12[0].Trim()];
                            arch.inCompnName = inMasslet.name;
                            string inIntf = inMasslet.alias + '_' + p12[1].Trim();
                            if (inMasslet.intflist.ContainsKey(inIntf))
                                arch.inIntfName = inIntf;
                            else
                                throw new Exception("interface name error in the architecture setting!");
                        }
                        else
                            throw new Exception("component name error in the archtecture setting!");
                    }
                    else if (p12[0].Trim() == "MASSWARE")
                    {
                        arch.inCompnName = "MASSWARE_AGENT_PID";
                        arch.inIntfName = p12[1].Trim();
                        if (mMasslets.ContainsKey(p11[0].Trim()))
                        {
                            MassComponent outMasslet = (MassComponent)mMasslets[p11[0].Trim()];
                            arch.outCompnName = outMasslet.name;
                            string outIntf = outMasslet.alias + '_' + p11[1].Trim();
                            if (outMasslet.intflist.ContainsKey(outIntf))
                                arch.outIntfName = outIntf;
                            else
                                throw new Exception("interface name error in the architecture setting!");
                        }
                        else
                            throw new Exception("component name error in the archtecture setting!");
                    }
                    else
                    {
                        // Both ends are masslets, e.g. m1.out -> m2.in gives m1's name with m1_out
                        // as sender and m2's name with m2_in as receiver.
                        if (mMasslets.ContainsKey(p11[0].Trim()) == true && mMasslets.ContainsKey(p12[0].Trim()) == true)
                        {
                            MassComponent outMasslet = (MassComponent)mMasslets[p11[0].Trim()];
                            MassComponent inMasslet = (MassComponent)mMasslets[p12[0].Trim()];
                            arch.outCompnName = outMasslet.name;
                            arch.inCompnName = inMasslet.name;
                            string outIntf = outMasslet.alias + '_' + p11[1].Trim();
                            string inIntf = inMasslet.alias + '_' + p12[1].Trim();
                            if (outMasslet.intflist.ContainsKey(outIntf) == true && inMasslet.intflist.ContainsKey(inIntf) == true)
                            {
                                arch.outIntfName = outIntf;
                                arch.inIntfName = inIntf;
                            }
                            else
                                throw new Exception("interface name error in the architecture setting!");
                        }
                        else
                            throw new Exception("component name error in the archtecture setting!");
                    }

                    // Entries keep their text order, which is the order GenerateActuator and
                    // GenerateSyncPacket emit them in.
                    archList.Add(arch);
                }
            }

            return archList;
        }

        /// <summary>
        /// Must run after Parse, because every section reads the parsed tables. FileMode.Create
        /// truncates an existing file, and the sections are written in the order the C source
        /// needs: defines and module header before the handler, footer last.
        /// </summary>
        public void Generate(string filename)
        {
            FileStream fw = new FileStream(filename, FileMode.Create, FileAccess.Write);
            m_sWriter = new StreamWriter(fw);

            this.GenerateHeader();
            this.GenerateDefine();
            this.GenerateMsgHandler();
            this.GenerateFooter();

            m_sWriter.Flush();
            m_sWriter.Close();
            fw.Close();
        }

        private void GenerateHeader()
        {   
            m_sWriter.WriteLine("/* massware.c */");    
            m_sWriter.WriteLine("/* warning: this file is automatically generated, please do not modify it */");
            m_sWriter.WriteLine("/* author: Alex Sample */");
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("#include <sys_module.h>");
            m_sWriter.WriteLine("#include <led_dbg.h>");
            m_sWriter.WriteLine("#include \"massware.h\"");
            m_sWriter.WriteLine();

        }

        /// <summary>
        /// For each tool, then each masslet, writes the component define, then its parameter and
        /// interface defines, then one define per notify message. Hashtable enumeration does not
        /// follow insertion order, so the order of these defines and of the per-variable struct
        /// fields is not the document order.
        /// </summary>
        private void GenerateDefine()
        {   
            // write toolset component id and  parameter id and interface id definition 
            IDictionaryEnumerator it = mMassTools.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;
                m_sWriter.WriteLine("#define " + mt.name + "     (" + mt.comId + ")");
                
                IDictionaryEnumerator pi = mt.paramlist.GetEnumerator();
                while(pi.MoveNext())
                {
                    MassComponent.CompParam p = (MassComponent.CompParam) pi.Value;
                    m_sWriter.WriteLine("#define " + p.name + "     (" + p.paramId + ")");
                }

                IDictionaryEnumerator ii = mt.intflist.GetEnumerator();
                while(ii.MoveNext())
                {
                    MassComponent.CompIntf itf = (MassComponent.CompIntf) ii.Value;
                    m_sWriter.WriteLine("#define " + itf.name + "     (" + itf.intfId + ")");
                }
            }

            // write masslet component id and parameter id and interface id definition
            it = mMasslets.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;
                m_sWriter.WriteLine("#define " + mt.name + "     (" + mt.comId + ")");

                IDictionaryEnumerator pi = mt.paramlist.GetEnumerator();
                while(pi.MoveNext())
                {
                    MassComponent.CompParam p = (MassComponent.CompParam) pi.Value;
                    m_sWriter.WriteLine("#define " + p.name + "     (" + p.paramId + ")");
                }

                IDictionaryEnumerator ii = mt.intflist.GetEnumerator();
                while(ii.MoveNext())
                {
                    MassComponent.CompIntf itf = (MassComponent.CompIntf) ii.Value;
                    m_sWriter.WriteLine("#define " + itf.name + "     (" + itf.intfId + ")");
                }
            }

            // write notify variable and message id
            IDictionaryEnumerator vi = mVariables.GetEnumerator();
            while(vi.MoveNext())
            {
                MassVariable v = (MassVariable) vi.Value;
                m_sWriter.WriteLine("#define " + v.notifyMessage + "     (" + v.msgId + ")");
            }
            
            m_sWriter.WriteLine();
            // Both defines are used by the sys_timer_start line GenerateSyncPacket writes at the
            // end of the init case.
            m_sWriter.WriteLine("#define SYNC_TIMER_INTERVAL" + "\t  " + "512L // ");
            m_sWriter.WriteLine("#define SYNC_REQUEST_TID" + "      " + "0"); 
            m_sWriter.WriteLine();

            // Agent state: activeIdx holds the index of the rule whose actuator was last applied,
            // dest_addr the network target for data, and sync_pkt with its length the buffer built
            // at init. Each notify variable adds one uint32_t field.
            m_sWriter.WriteLine("typedef struct {"); 
            m_sWriter.WriteLine("  uint8_t pid;");
            m_sWriter.WriteLine("  uint8_t state;");
            m_sWriter.WriteLine("  uint8_t activeIdx;");
            
            vi = mVariables.GetEnumerator();
            while(vi.MoveNext())
            {
                MassVariable v = (MassVariable) vi.Value;
                m_sWriter.WriteLine("  uint32_t " + v.variable + ";");
            }

            m_sWriter.WriteLine("  uint16_t dest_addr;");
            m_sWriter.WriteLine("  uint16_t sync_pkt_len;");
            m_sWriter.WriteLine("  uint8_t* sync_pkt;");

            m_sWriter.WriteLine("} app_state_t;");
            m_sWriter.WriteLine();

            // The handler is prototyped here because the module header below names it before its
            // definition is written.
            m_sWriter.WriteLine("static int8_t massware_msg_handler(void *start, Message *e);");
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("static const mod_header_t mod_header SOS_MODULE_HEADER = {");
            m_sWriter.WriteLine("  .mod_id         = MASSWARE_AGENT_PID,");
            m_sWriter.WriteLine("  .state_size     = sizeof(app_state_t),");
            m_sWriter.WriteLine("  .num_sub_func   = 0,");
            m_sWriter.WriteLine("  .num_prov_func  = 0,");
            m_sWriter.WriteLine("  .platform_type  = HW_TYPE /* or PLATFORM_ANY */,");
            m_sWriter.WriteLine("  .processor_type = MCU_TYPE,");
            m_sWriter.WriteLine("  .code_id        = ehtons(MASSWARE_AGENT_PID),");
            m_sWriter.WriteLine("  .module_handler = massware_msg_handler,");
            m_sWriter.WriteLine("};");
            m_sWriter.WriteLine();
        }

        /// <summary>
        /// The case writers run in a fixed order, and GenerateEndCase must come last because it
        /// writes the default label that closes the case list.
        /// </summary>
        private void GenerateMsgHandler()
        {   
            m_sWriter.WriteLine("static int8_t massware_msg_handler(void *state, Message *msg)");
            m_sWriter.WriteLine("{");
            m_sWriter.WriteLine("  app_state_t *s = (app_state_t*)state;");
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("  switch (msg->type){");

            this.GenerateInitCase();
            this.GenerateTimeoutCase();
            this.GenerateEventCases();
            this.GenerateDataProcCases();
            this.GenerateSyncProcCases();
            this.GenerateParamSetCases();
            this.GenerateEndCase();

            m_sWriter.WriteLine("  }");
            m_sWriter.WriteLine("  return SOS_OK;");
            m_sWriter.WriteLine("}");
            m_sWriter.WriteLine();
        }

        private void GenerateFooter()
        {   
            m_sWriter.WriteLine("#ifndef _MODULE_");
            m_sWriter.WriteLine("mod_header_ptr massware_get_header()");
            m_sWriter.WriteLine("{");
            m_sWriter.WriteLine("  return sos_get_header_address(mod_header);");
            m_sWriter.WriteLine("}");
            m_sWriter.WriteLine("#endif");
        }

        /// <summary>
        /// Resets every state field and every notify variable to zero, then writes the sync packet
        /// code inside this case, so any break that code emits leaves MSG_INIT early.
        /// </summary>
        private void GenerateInitCase()
        {
            m_sWriter.WriteLine("  case MSG_INIT:");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    s->pid = msg->did;");
            m_sWriter.WriteLine("    s->state = 0;");
            m_sWriter.WriteLine("    s->activeIdx = 0;");
            m_sWriter.WriteLine("    s->dest_addr = BCAST_ADDRESS;"); 
            m_sWriter.WriteLine("    s->sync_pkt_len = 0;"); 
            m_sWriter.WriteLine("    s->sync_pkt = NULL;");

            IDictionaryEnumerator en = mVariables.GetEnumerator();
            while(en.MoveNext())
            {
                MassVariable var = (MassVariable) en.Value;
                m_sWriter.WriteLine("    s->" + var.variable + " = 0;");
            }

            m_sWriter.WriteLine();
            m_sWriter.WriteLine("    //set synchronization packet");
            this.GenerateSyncPacket();
            m_sWriter.WriteLine();

            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");
        }

        /// <summary>
        /// Runs when the timer started at init fires. msg_size and pdmsg are declared once before
        /// the connection and subscription code because those emitted lines reuse both names.
        /// </summary>
        private void GenerateTimeoutCase()
        {
            m_sWriter.WriteLine("  case MSG_TIMER_TIMEOUT:");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    //set default parameters for all components");
            this.GenerateDefaultParam();
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("    uint8_t msg_size = sizeof(PostDestMsg);");
            m_sWriter.WriteLine("    PostDestMsg* pdmsg;");
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("    //set default (the first rule) connections");
            // Only rule 0's proactive actuator is used as the startup wiring; a script without
            // rules has none.
            if (mMassRules.Count > 0)
                this.GenerateActuator(mMassRules[0].pact, true);
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("    //subscribe to measurement tools");
            this.GenerateToolSubscribe();
            m_sWriter.WriteLine();
            m_sWriter.WriteLine("    //start measurement tools and application");
            this.GenerateDefaultStart();
            m_sWriter.WriteLine("    break;"); 
            m_sWriter.WriteLine("  }");
        }

        /// <summary>
        /// Writes one case per notify message: the handler stores the payload in its variable, then
        /// evaluates as an if/else-if chain the rules that use that variable.
        /// </summary>
        private void GenerateEventCases()
        {
            IDictionaryEnumerator en = mVariables.GetEnumerator();
            while(en.MoveNext())
            {
                MassVariable var = (MassVariable) en.Value;
                m_sWriter.WriteLine("  case " + var.notifyMessage + ":");
                m_sWriter.WriteLine("  {");
                m_sWriter.WriteLine("    uint8_t msg_size = sizeof(PostDestMsg);");
                m_sWriter.WriteLine("    PostDestMsg* pdmsg;");
                m_sWriter.WriteLine();
                // The first four payload bytes are read as a uint32_t and passed through ehtonl
                // before storing.
                m_sWriter.WriteLine("    s->" + var.variable + " = ehtonl(*((uint32_t*)(msg->data)));");                    
                // The loop emits rules flagged in inRules, in index order, and stops once
                // refRuleNum of them are out; e.g. inRules of false, true, true, true with
                // refRuleNum 2 emits rule 1 with if and rule 2 with else if, and never reaches
                // rule 3.
                int conditioned = 0;
                bool bFirst = true;
                for(int i = 0; i < var.inRules.Length; i ++)
                {
                    if(conditioned == var.refRuleNum) break;

                    if(var.inRules[i])
                    {
                        this.GenerateRule(mMassRules[i], bFirst);
                        bFirst = false;
                        conditioned++;
                    }

                }                    
                m_sWriter.WriteLine("    break;");                  
                m_sWriter.WriteLine("  }");
            }

        }
        
        /// <summary>
        /// The data output case copies the payload behind a one-byte active rule index: a 4-byte
        /// payload becomes a 5-byte packet of activeIdx followed by the four bytes, sent to
        /// dest_addr.
        /// </summary>
        private void GenerateDataProcCases()
        {   
            m_sWriter.WriteLine("  case MASS_MSG_DATA_OUTPUT: ");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    uint16_t i, len = msg->len;");
            m_sWriter.WriteLine("    uint8_t* data = (uint8_t*)(msg->data);");
            m_sWriter.WriteLine("    uint8_t* pkt = (uint8_t*)sys_malloc(len + 1);");
            m_sWriter.WriteLine("    *pkt = s->activeIdx;");
            m_sWriter.WriteLine("    for (i = 0; i < len; i++)");
            m_sWriter.WriteLine("      pkt[i + 1] = data[i];");
            m_sWriter.WriteLine();
            // SOS_MSG_RELEASE hands the allocated packet to the send call, so the handler does not
            // free it.
            m_sWriter.WriteLine("    sys_post_net(MASSWARE_AGENT_PID, MASS_MSG_DATA_INPUT, len + 1, (void*)pkt, SOS_MSG_RELEASE, s->dest_addr);");
            m_sWriter.WriteLine("    break;");                
            m_sWriter.WriteLine("  }");
            m_sWriter.WriteLine("  case MASS_MSG_DATA_INPUT: ");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    // if this id is based station, send to upper application");
            m_sWriter.WriteLine("    // otherwise forward it to the next hop");

            m_sWriter.WriteLine("    uint16_t my_id = sys_id();");
            m_sWriter.WriteLine("    if (my_id == msg->daddr) {");
            m_sWriter.WriteLine("      // send to upper app");
            m_sWriter.WriteLine("    }");
            m_sWriter.WriteLine("    else {");
            m_sWriter.WriteLine("      // forward it");
            m_sWriter.WriteLine("    }");
            m_sWriter.WriteLine("    break;");               
            m_sWriter.WriteLine("  }");
        
        }
    
        private void GenerateSyncProcCases()
        {           
            m_sWriter.WriteLine("  case MASS_MSG_SYNC_REQUEST: ");
            m_sWriter.WriteLine("  {");

            m_sWriter.WriteLine("    uint16_t my_id = sys_id();");
            m_sWriter.WriteLine("    if (my_id == msg->daddr) {");
            m_sWriter.WriteLine("      // send to upper app");
            m_sWriter.WriteLine("    }");
            m_sWriter.WriteLine("    else {");
            m_sWriter.WriteLine("      // forward it");
            m_sWriter.WriteLine("    }");
            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");
            m_sWriter.WriteLine("  case MASS_MSG_SYNC_REPLY: ");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    // used to confirm that the based station received my sync request message");
            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");
            m_sWriter.WriteLine("  case MASS_MSG_SYNC_REASK: ");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    // check the original sender's address");
            // A reask makes the asking node the new destination and resends the stored sync packet
            // to it, if one was built.
            m_sWriter.WriteLine("    s->dest_addr = msg->saddr;");
            m_sWriter.WriteLine("    if (s->sync_pkt_len > 0 && s->sync_pkt != NULL)");
            m_sWriter.WriteLine("      sys_post_net(MASSWARE_AGENT_PID, MASS_MSG_SYNC_REQUEST, s->sync_pkt_len, (void*)s->sync_pkt, 0, s->dest_addr);");
            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");
           
        }

        private void GenerateParamSetCases()
        {
            m_sWriter.WriteLine("  case MASS_MSG_SET_DESTINATION: ");
            m_sWriter.WriteLine("  {");
            // The 16-bit payload is converted with ehtons and becomes the address for later data
            // and sync sends.
            m_sWriter.WriteLine("    s->dest_addr = ehtons(*(uint16_t*)(msg->data));");
            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");

        }

        /// <summary>
        /// Frees the sync buffer at module shutdown and resets its length and pointer; the default
        /// label written here rejects any other message type with -EINVAL.
        /// </summary>
        private void GenerateEndCase()
        {
            m_sWriter.WriteLine("  case MSG_FINAL: ");
            m_sWriter.WriteLine("  {");
            m_sWriter.WriteLine("    if (s->sync_pkt_len > 0 && s->sync_pkt != NULL) {");
            m_sWriter.WriteLine("      sys_free(s->sync_pkt);");
            m_sWriter.WriteLine("      s->sync_pkt_len = 0;");
            m_sWriter.WriteLine("      s->sync_pkt = NULL;");
            m_sWriter.WriteLine("    }");
            m_sWriter.WriteLine("    break;");
            m_sWriter.WriteLine("  }");
            m_sWriter.WriteLine("  default: return -EINVAL;");

        }

        /// <summary>
        /// Writes C that builds the sync packet from every reactive actuator. Layout: one act_num
        /// byte, then per reactive rule an act_index byte, a param_num byte, param_num ParamSetting
        /// entries, a conn_num byte and conn_num ArchSetting entries. The C#-side loops first emit
        /// code that sums the length, then code that fills the buffer.
        /// </summary>
        private void GenerateSyncPacket()
        {
            int act_num = 0;
            
            // check whether exist reactive rule
            bool reactive = false;
            int i = 0;
            // Only checks whether any rule has a reactive actuator; i is reused later as the entry
            // counter.
            for(; i < mMassRules.Count; i++)
            {
                if(mMassRules[i].ract != null) 
                {
                    reactive = true;
                    break;
                }
            }

            // Without any reactive actuator no sync packet is built, so sync_pkt stays NULL with
            // length zero; the timer whose timeout starts the components is started either way.
            if(reactive) // exist reactive rule -> generate sync msg
            {
                m_sWriter.WriteLine("    ParamSetting * paramList;");
                m_sWriter.WriteLine("    ArchSetting * archList;");
                m_sWriter.WriteLine();

                // Example: one reactive rule with 2 params and 1 connection gives 1 + 1 + 1 +
                // 2*sizeof(ParamSetting) + 1 + sizeof(ArchSetting) bytes.
                m_sWriter.WriteLine("    s->sync_pkt_len += 1;  // for SyncRequest.act_num");
                foreach(MassRule rule in mMassRules)
                {
                    if(rule.ract != null)
                    {
                        m_sWriter.WriteLine("    s->sync_pkt_len += 1;  // for ActuatorMeta.act_index");
                        m_sWriter.WriteLine("    s->sync_pkt_len += 1;  // for ActuatorMeta.param_num");
                        if(rule.ract.paramList.Count > 0)
                            m_sWriter.WriteLine("    s->sync_pkt_len += (sizeof(ParamSetting) * " + rule.ract.paramList.Count.ToString() + ");  // for ActuatorMeta.param_list");
                        m_sWriter.WriteLine("    s->sync_pkt_len += 1;  // for ActuatorMeta.conn_num");
                        if(rule.ract.archList.Count > 0)
                            m_sWriter.WriteLine("    s->sync_pkt_len += (sizeof(ArchSetting) * " + rule.ract.archList.Count.ToString() + ");  // for ActuatorMeta.conn_list");   
                        // Counted here so the generated code can write the number of reactive
                        // actuators as a constant.
                        act_num ++;

                    }
                }

                m_sWriter.WriteLine();
                m_sWriter.WriteLine("    s->sync_pkt = (uint8_t*)sys_malloc(s->sync_pkt_len);");
                // This break, like the length check below, leaves the init case before the
                // sys_timer_start line written at the end of this method.
                m_sWriter.WriteLine("    if (NULL == s->sync_pkt) break;");
                m_sWriter.WriteLine();
                m_sWriter.WriteLine("    uint16_t len = 0;");
                m_sWriter.WriteLine();
                m_sWriter.WriteLine("    *(s->sync_pkt + len) = " + act_num.ToString() + ";");
                m_sWriter.WriteLine("    len += 1;  // for SyncRequest.act_num");
                    
                foreach(MassRule rule in mMassRules)
                {
                    if(rule.ract != null)
                    {   
                        m_sWriter.WriteLine();
                        // The rule's index is written so a receiver can tell which rule each block
                        // belongs to; counts are written as single bytes.
                        m_sWriter.WriteLine("    *(s->sync_pkt + len) = " + rule.index + ";");
                        m_sWriter.WriteLine("    len += 1;  // for ActuatorMeta.act_index");
                        m_sWriter.WriteLine("    *(s->sync_pkt + len) = " + rule.ract.paramList.Count + ";");
                        m_sWriter.WriteLine("    len += 1;  // for ActuatorMeta.param_num");

                        if(rule.ract.paramList.Count > 0)
                        {
                            // The ParamSetting array overlays the buffer at the current offset;
                            // each entry gets the component define, parameter define and raw
                            // value.
                            m_sWriter.WriteLine("    paramList = (ParamSetting *)(s->sync_pkt + len);");
                            for(i = 0; i < rule.ract.paramList.Count; i++)
                            {
                                ActParam param = rule.ract.paramList[i];
                                m_sWriter.WriteLine("    paramList[" + i + "].component_pid = " + param.compnName + ";");
                                m_sWriter.WriteLine("    paramList[" + i + "].component_msg_type = " + param.paramName + ";");
                                m_sWriter.WriteLine("    paramList[" + i + "].value = " + param.paramValue + ";");
                            }
                            m_sWriter.WriteLine("    len += (sizeof(ParamSetting) * " + rule.ract.paramList.Count.ToString() + ");  // for ActuatorMeta.param_list");
        
                        }
                        m_sWriter.WriteLine("    *(s->sync_pkt + len) = " + rule.ract.archList.Count + ";");
                        m_sWriter.WriteLine("    len += 1;  // for ActuatorMeta.conn_num");

                        if(rule.ract.archList.Count > 0)
                        {
                            // ArchSetting entries overlay the buffer the same way, with sender and
                            // receiver ids and message types taken from the parsed arcs.
                            m_sWriter.WriteLine("    archList = (ArchSetting *)(s->sync_pkt + len);");
                            for(i = 0; i < rule.ract.archList.Count; i++)
                            {
                                ActArch arch = rule.ract.archList[i];
                                m_sWriter.WriteLine("    archList[" + i + "].sender_pid = " + arch.outCompnName + ";");
                                m_sWriter.WriteLine("    archList[" + i + "].sender_msg_type = " + arch.outIntfName + ";");
                                m_sWriter.WriteLine("    archList[" + i + "].recver_pid = " + arch.inCompnName + ";");
                                m_sWriter.WriteLine("    archList[" + i + "].recver_msg_type = " + arch.inIntfName + ";");
                            }
                            m_sWriter.WriteLine("    len += (sizeof(ArchSetting) * " + rule.ract.archList.Count.ToString() + ");  // for ActuatorMeta.conn_list");
                        }

                    }

                }

                m_sWriter.WriteLine();
                // The fill offset must equal the length summed earlier; on a mismatch the packet
                // is not sent.
                m_sWriter.WriteLine("    if (len != s->sync_pkt_len) break;");
                m_sWriter.WriteLine();
                // The buffer is posted without SOS_MSG_RELEASE, so it stays the agent's: the reask
                // case sends it again and the final case frees it.
                m_sWriter.WriteLine("    sys_post_net(MASSWARE_AGENT_PID, MASS_MSG_SYNC_REQUEST, s->sync_pkt_len, (void*)s->sync_pkt, 0, s->dest_addr);");
              
            }
            // Written whether or not a sync packet exists, so the timeout case always runs.
            m_sWriter.WriteLine("    sys_timer_start(SYNC_REQUEST_TID, SYNC_TIMER_INTERVAL, TIMER_ONE_SHOT);");
        }

        /// <summary>
        /// For each tool, then each masslet, writes one sys_post_value per declared parameter
        /// carrying the default value from the XML, cast to uint32_t and passed through ehtonl.
        /// </summary>
        private void GenerateDefaultParam()
        {
            IDictionaryEnumerator it = mMassTools.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;

                // set default parameters
                IDictionaryEnumerator pi = mt.paramlist.GetEnumerator();
                while(pi.MoveNext())
                {
                    MassComponent.CompParam p = (MassComponent.CompParam) pi.Value;
                    m_sWriter.WriteLine("    sys_post_value(" + mt.name + ", " + p.name + ", ehtonl((uint32_t)" + p.value + "), 0);");
                }
            }

            it = mMasslets.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;

                // set default parameters
                IDictionaryEnumerator pi = mt.paramlist.GetEnumerator();
                while(pi.MoveNext())
                {
                    MassComponent.CompParam p = (MassComponent.CompParam) pi.Value;
                    m_sWriter.WriteLine("    sys_post_value(" + mt.name + ", " + p.name + ", ehtonl((uint32_t)" + p.value + "), 0);");
                }
            }
        }
        
        /// <summary>
        /// Posts the fixed value written here to every Start interface of every tool, then every
        /// masslet; interfaces of other types get nothing.
        /// </summary>
        private void GenerateDefaultStart()
        {
            IDictionaryEnumerator it = mMassTools.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;

                // start masstools by sending start notification
                IDictionaryEnumerator ii = mt.intflist.GetEnumerator();
                while(ii.MoveNext())
                {
                    MassComponent.CompIntf itf = (MassComponent.CompIntf) ii.Value;
                    if(MassComponent.CompIntf.ITYPE.START == itf.itype)
                    {
                        m_sWriter.WriteLine("    sys_post_value(" + mt.name + ", " + itf.name + ", 0x00ffff00, 0);");
                    }
                }
            }

            it = mMasslets.GetEnumerator();
            while(it.MoveNext())
            {
                MassComponent mt = (MassComponent) it.Value;

                // start masslets by sending start notification
                IDictionaryEnumerator ii = mt.intflist.GetEnumerator();
                while(ii.MoveNext())
                {
                    MassComponent.CompIntf itf = (MassComponent.CompIntf) ii.Value;
                    if(MassComponent.CompIntf.ITYPE.START == itf.itype)
                    {
                        m_sWriter.WriteLine("    sys_post_value(" + mt.name + ", " + itf.name + ", 0x00ffff00, 0);");
                    }
                }
            }
        }
        
        private void GenerateToolSubscribe()
        {
            string space = SPACE4;

            IDictionaryEnumerator vi = mVariables.GetEnumerator();
            while(vi.MoveNext())
            {
                MassVariable v = (MassVariable) vi.Value;
                // Each subscription allocates its own PostDestMsg, and posting it with
                // SOS_MSG_RELEASE hands that buffer to the send call.
                m_sWriter.WriteLine(space + "pdmsg = (PostDestMsg*)sys_malloc(msg_size);");
                m_sWriter.WriteLine(space + "pdmsg->dst_mod_id = MASSWARE_AGENT_PID;");
                m_sWriter.WriteLine(space + "pdmsg->msg_type = " + v.notifyMessage + ";");
                // Each subscription asks the component that declared the notify interface, tool
                // or masslet, to send its notify message back to the agent.
                m_sWriter.WriteLine(space + "sys_post(" + v.toolName + ", " + v.toolMessage + ", msg_size, (void*)pdmsg, SOS_MSG_RELEASE);");
            }
        
        }

        /// <summary>
        /// The first rule in a case opens the chain with if, later ones continue it with else if,
        /// so only the first true condition in index order runs.
        /// </summary>
        private void GenerateRule(MassRule rule, bool bFirst)
        {
            if(bFirst)
                m_sWriter.WriteLine("    if "+ rule.cond.expr + " {");
            else
                m_sWriter.WriteLine("    else if "+ rule.cond.expr + " {");
            
            // If the matching rule is already active, the handler returns at once and the actuator
            // is not applied again; e.g. with activeIdx 2 and rule 2 true again, nothing is
            // re-sent.
            m_sWriter.WriteLine("      if (" + rule.index + " == s->activeIdx) return SOS_OK;");
            m_sWriter.WriteLine("      s->activeIdx = " + rule.index + ";");
            m_sWriter.WriteLine();

            this.GenerateActuator(rule.pact, false);
            
            m_sWriter.WriteLine("    }");
            
        }

        /// <summary>
        /// Writes connections first, then parameter posts, then a destination change, all from the
        /// parsed actuator.
        /// </summary>
        private void GenerateActuator(MassActuator act, bool bDefault)
        {
            // bDefault only picks the indentation: four spaces for the default connections at the
            // top of the timer case, six inside a rule's if block.
            string space = (bDefault == true) ? SPACE4 : SPACE6;
            
            foreach(ActArch arch in act.archList)
            {
                // For arc m1.out -> m2.in this allocates a PostDestMsg naming m2 and m2_in and
                // posts it to m1 on m1_out, so the sender learns where to send.
                m_sWriter.WriteLine(space + "pdmsg = (PostDestMsg*)sys_malloc(msg_size);");
                m_sWriter.WriteLine(space + "pdmsg->dst_mod_id = " + arch.inCompnName + ";");
                m_sWriter.WriteLine(space + "pdmsg->msg_type = " + arch.inIntfName + ";");
                m_sWriter.WriteLine(space + "sys_post(" + arch.outCompnName + ", " + arch.outIntfName + ", msg_size, (void*)pdmsg, SOS_MSG_RELEASE);");
                m_sWriter.WriteLine();
            }

            foreach(ActParam param in act.paramList)
            {
                m_sWriter.WriteLine(space + "sys_post_value(" + param.compnName + ", " + param.paramName + ", ehtonl((uint32_t)" + param.paramValue + "), 0);");
            }

            // Only ParseActuator sets a destination, from an arc into the agent with a
            // parenthesised OUT target.
            if(act.destination != "")
                m_sWriter.WriteLine(space + "s->dest_addr = " + act.destination + ";");
        
        }        
    }

}
