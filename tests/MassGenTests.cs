/*
 * Tests a generator that reads an XML decision-engine script of tools, masslets and rules, then
 * writes a C source file named massware.c. Most tests write a script into a fresh temporary
 * directory, parse it, generate the C file and read it back. They then cut out one case of the
 * generated message handler so that each assertion checks only that branch. Other tests launch the
 * built program through dotnet to check its exit code and output files. The last test drives the
 * expression parser directly over a variable table it builds itself.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MassGen.Tests
{
    public class MassGenTests
    {
        // Two tools' notify variables, two masslets, three rules; the third has a reactive actuator.
        private const string Script = @"<DecisionEngine>
<MassTools><component><name>TEMP_PID</name><comId>140</comId><alias>temp</alias>
  <param><name>period</name><paramId>1</paramId><value>1024</value></param>
  <interf><name>start</name><intfId>11</intfId><itype>Start</itype></interf>
  <interf><name>reading</name><intfId>12</intfId><itype>Notify</itype></interf>
  <interf><name>humid</name><intfId>13</intfId><itype>Notify</itype></interf>
</component></MassTools>
<Masslets><component><name>FILTER_PID</name><comId>150</comId><alias>filter</alias>
  <param><name>window</name><paramId>2</paramId><value>4</value></param>
  <interf><name>in</name><intfId>21</intfId><itype>Input</itype></interf>
  <interf><name>out</name><intfId>22</intfId><itype>Output</itype></interf>
  <interf><name>start</name><intfId>23</intfId><itype>Start</itype></interf>
</component><component><name>AVG_PID</name><comId>160</comId><alias>avg</alias>
  <interf><name>in</name><intfId>31</intfId><itype>Input</itype></interf>
  <interf><name>out</name><intfId>32</intfId><itype>Output</itype></interf>
</component></Masslets>
<Rules>
<rule><condition><operation><otype>or</otype>
  <lhs><operation><otype>And</otype>
    <lhs><operation><otype>GT</otype><lhs><expr>temp.reading * 2</expr></lhs><rhs><expr>10</expr></rhs></operation></lhs>
    <rhs><operation><otype>LT</otype><lhs><expr>temp.humid</expr></lhs><rhs><expr>5</expr></rhs></operation></rhs>
  </operation></lhs>
  <rhs><operation><otype>EQ</otype><lhs><expr>temp.reading</expr></lhs><rhs><expr>3</expr></rhs></operation></rhs>
</operation></condition>
<Actuator><atype>proActive</atype><SetParam>filter.window=8;</SetParam>
  <SetArch>MASSWARE.IN->filter.in; filter.out->avg.in; avg.out->MASSWARE.OUT(7)</SetArch></Actuator></rule>
<rule><condition><operation><otype>ge</otype><lhs><expr>temp.humid</expr></lhs><rhs><expr>7</expr></rhs></operation></condition>
<Actuator><atype>proActive</atype><SetParam>filter.window=2</SetParam></Actuator></rule>
<rule><condition><operation><otype>LE</otype><lhs><expr>temp.reading</expr></lhs><rhs><expr>2</expr></rhs></operation></condition>
<Actuator><atype>proActive</atype></Actuator>
<Actuator><atype>reActive</atype><SetParam>filter.window=16</SetParam><SetArch>avg.out->filter.in</SetArch></Actuator></rule>
</Rules></DecisionEngine>";

        /// <summary>
        /// Each call makes a new uniquely named temp subdirectory, so separate tests never
        /// overwrite each other's script.xml or massware.c.
        /// </summary>
        private static string WriteScript(string script)
        {
            string dir = Directory.CreateTempSubdirectory("massgen").FullName;
            string path = Path.Combine(dir, "script.xml");
            File.WriteAllText(path, script);
            return path;
        }

        /// <summary>
        /// Parse and then Generate run on the same parser instance, and the C file is written
        /// beside the script so each test reads back only its own output.
        /// </summary>
        private static string Generate(string script)
        {
            string path = WriteScript(script);
            MassParser parser = new MassParser();
            parser.Parse(path);
            string output = Path.Combine(Path.GetDirectoryName(path), "massware.c");
            parser.Generate(output);
            return File.ReadAllText(output);
        }

        // The lines of one case of the message handler, up to its closing break.
        private static string Case(string code, string label)
        {
            // Case labels carry two spaces of indent and their bodies four, so the slice runs from
            // the label up to, but not including, the first four-space break after it.
            int start = code.IndexOf("  case " + label + ":");
            // Without this check a missing label would give a start of -1 and fail inside
            // Substring with no hint of which label was absent.
            Assert.True(start >= 0, label + " is missing");
            return code.Substring(start, code.IndexOf("    break;", start) - start);
        }

        private static Process RunProgram(string workDir, params string[] args)
        {
            // ArgumentList passes each argument separately, so temp paths containing spaces need
            // no quoting; the program is the MassGen.dll sitting beside the test assembly.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MassGen.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            Process process = Process.Start(info);
            // Standard error is drained before waiting, while standard output is left unread so
            // callers can inspect it after exit.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process;
        }

        [Fact]
        public void NoArgumentPrintsUsageAndExits1()
        {
            // No arguments at all must print a single usage line and exit with code 1.
            Process process = RunProgram(Path.GetTempPath());
            string line = process.StandardOutput.ReadToEnd().Trim();
            Assert.StartsWith("Usage: ", line);
            Assert.EndsWith("InputXMLScript", line);
            Assert.Equal(1, process.ExitCode);
        }

        [Fact]
        public void DeclaresComponentsVariablesAndStartsThem()
        {
            string code = Generate(Script);
            // Component names map to their comId, and alias_name maps to the paramId or intfId.
            // Notify interfaces get message types counted from MOD_MSG_START + 50 in script order,
            // so reading gets +50 and humid gets +51.
            foreach (string define in new[] { "TEMP_PID     (140)", "FILTER_PID     (150)", "AVG_PID     (160)",
                "temp_period     (1)", "temp_start     (11)", "temp_reading     (12)", "temp_humid     (13)",
                "filter_window     (2)", "filter_in     (21)", "filter_out     (22)", "filter_start     (23)", "avg_in     (31)", "avg_out     (32)",
                "MASS_MSG_temp_reading     (MOD_MSG_START + 50)", "MASS_MSG_temp_humid     (MOD_MSG_START + 51)" })
                Assert.Contains("\n#define " + define + "\n", code);
            // Each Notify interface becomes a uint32_t state field named MASS_VAR_alias_name,
            // which the rule cases read through s->.
            Assert.Contains("\n  uint32_t MASS_VAR_temp_reading;\n", code);
            Assert.Contains("\n  uint32_t MASS_VAR_temp_humid;\n", code);

            string timeout = Case(code, "MSG_TIMER_TIMEOUT");
            Assert.Contains("\n    sys_post_value(TEMP_PID, temp_period, ehtonl((uint32_t)1024), 0);\n", timeout);
            Assert.Contains("\n    sys_post_value(FILTER_PID, filter_window, ehtonl((uint32_t)4), 0);\n", timeout);
            // The 8 comes from the first rule's proactive SetParam filter.window=8. The following
            // dest_addr of 7 comes from MASSWARE.OUT(7) in the same actuator.
            Assert.Contains("\n    sys_post_value(FILTER_PID, filter_window, ehtonl((uint32_t)8), 0);\n    s->dest_addr = 7;\n", timeout);
            // Every notify variable is subscribed by posting to its owner's interface with its own
            // MASS_MSG type.
            Assert.Contains("\n    pdmsg->msg_type = MASS_MSG_temp_reading;\n    sys_post(TEMP_PID, temp_reading, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", timeout);
            Assert.Contains("\n    pdmsg->msg_type = MASS_MSG_temp_humid;\n    sys_post(TEMP_PID, temp_humid, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", timeout);
            // Start interfaces exist only on TEMP_PID and FILTER_PID, so only those two components
            // are posted a start value.
            Assert.Contains("\n    sys_post_value(TEMP_PID, temp_start, 0x00ffff00, 0);\n", timeout);
            Assert.Contains("\n    sys_post_value(FILTER_PID, filter_start, 0x00ffff00, 0);\n", timeout);

            // Adds a Notify interface to the avg masslet to show that masslet notify interfaces
            // are subscribed the same way as tool ones.
            string masslet = Script.Replace("<interf><name>in</name><intfId>31</intfId>", "<interf><name>alarm</name><intfId>33</intfId><itype>Notify</itype></interf><interf><name>in</name><intfId>31</intfId>");
            // Cuts the whole Rules element, from its opening tag up to the closing DecisionEngine
            // tag, so the timeout case is built with no rules at all.
            string noRules = Case(Generate(masslet.Remove(masslet.IndexOf("<Rules>"), masslet.IndexOf("</DecisionEngine>") - masslet.IndexOf("<Rules>"))), "MSG_TIMER_TIMEOUT");
            Assert.Contains("\n    pdmsg->msg_type = MASS_MSG_avg_alarm;\n    sys_post(AVG_PID, avg_alarm, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", noRules);
            Assert.Contains("\n    sys_post_value(TEMP_PID, temp_start, 0x00ffff00, 0);\n", noRules);
        }

        [Fact]
        public void RulesBecomeOneChainInEachVariablesCase()
        {
            string code = Generate(Script);
            // The handler stores the incoming value and then tests the rules in script order as
            // one if / else if chain. Only rules that read temp.reading appear here, so rule 1,
            // which reads only humid, is absent. Each branch returns early when its rule is
            // already active and otherwise records its index.
            string reading = Case(code, "MASS_MSG_temp_reading");
            // Spaces inside expr are dropped: temp.reading * 2 becomes s->MASS_VAR_temp_reading*2.
            // The operation names or, And, GT, LT and EQ are accepted in mixed case.
            Assert.Contains("\n    s->MASS_VAR_temp_reading = ehtonl(*((uint32_t*)(msg->data)));\n"
                + "    if ((((s->MASS_VAR_temp_reading*2) > (10)) && ((s->MASS_VAR_temp_humid) < (5))) || ((s->MASS_VAR_temp_reading) == (3))) {\n"
                + "      if (0 == s->activeIdx) return SOS_OK;\n      s->activeIdx = 0;\n", reading);
            Assert.Contains("\n    else if ((s->MASS_VAR_temp_reading) <= (2)) {\n      if (2 == s->activeIdx) return SOS_OK;\n      s->activeIdx = 2;\n", reading);
            Assert.DoesNotContain("s->activeIdx = 1;", reading);

            // The humid case chains rules 0 and 1, because rule 2 reads only temp.reading.
            string humid = Case(code, "MASS_MSG_temp_humid");
            Assert.Contains("\n    if ((((s->MASS_VAR_temp_reading*2) > (10)) && ((s->MASS_VAR_temp_humid) < (5))) || ((s->MASS_VAR_temp_reading) == (3))) {\n", humid);
            Assert.Contains("\n    else if ((s->MASS_VAR_temp_humid) >= (7)) {\n      if (1 == s->activeIdx) return SOS_OK;\n", humid);
            Assert.DoesNotContain("s->activeIdx = 2;", humid);
        }

        [Fact]
        public void ActuatorSetsParamsAndWiresConnections()
        {
            // Each SetArch link becomes a sys_post from the sender's pid and interface, naming the
            // receiver in dst_mod_id and msg_type. MASSWARE.IN and MASSWARE.OUT map to the agent
            // pid with the DATA_INPUT and DATA_OUTPUT types.
            string rule = Case(Generate(Script), "MASS_MSG_temp_reading");
            Assert.Contains("\n      pdmsg->dst_mod_id = FILTER_PID;\n      pdmsg->msg_type = filter_in;\n"
                + "      sys_post(MASSWARE_AGENT_PID, MASS_MSG_DATA_INPUT, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", rule);
            Assert.Contains("\n      pdmsg->dst_mod_id = AVG_PID;\n      pdmsg->msg_type = avg_in;\n"
                + "      sys_post(FILTER_PID, filter_out, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", rule);
            Assert.Contains("\n      pdmsg->dst_mod_id = MASSWARE_AGENT_PID;\n      pdmsg->msg_type = MASS_MSG_DATA_OUTPUT;\n"
                + "      sys_post(AVG_PID, avg_out, msg_size, (void*)pdmsg, SOS_MSG_RELEASE);\n", rule);
            // The six-space indent places these lines inside rule 0's branch, not in the timeout
            // case.
            Assert.Contains("\n      sys_post_value(FILTER_PID, filter_window, ehtonl((uint32_t)8), 0);\n      s->dest_addr = 7;\n", rule);
        }

        [Fact]
        public void ReactiveActuatorBecomesTheSyncPacket()
        {
            string code = Generate(Script);
            string init = Case(code, "MSG_INIT");
            // act_num counts the reactive actuators; the script has one.
            Assert.Contains("\n    *(s->sync_pkt + len) = 1;\n    len += 1;  // for SyncRequest.act_num\n", init);
            // act_index 2 is the zero-based index of the third rule, which holds the reactive
            // actuator. Its single SetParam and single SetArch then follow as counted lists of
            // ParamSetting and ArchSetting.
            Assert.Contains("\n    *(s->sync_pkt + len) = 2;\n    len += 1;  // for ActuatorMeta.act_index\n"
                + "    *(s->sync_pkt + len) = 1;\n    len += 1;  // for ActuatorMeta.param_num\n"
                + "    paramList = (ParamSetting *)(s->sync_pkt + len);\n"
                + "    paramList[0].component_pid = FILTER_PID;\n    paramList[0].component_msg_type = filter_window;\n    paramList[0].value = 16;\n"
                + "    len += (sizeof(ParamSetting) * 1);  // for ActuatorMeta.param_list\n"
                + "    *(s->sync_pkt + len) = 1;\n    len += 1;  // for ActuatorMeta.conn_num\n"
                + "    archList = (ArchSetting *)(s->sync_pkt + len);\n"
                + "    archList[0].sender_pid = AVG_PID;\n    archList[0].sender_msg_type = avg_out;\n"
                + "    archList[0].recver_pid = FILTER_PID;\n    archList[0].recver_msg_type = filter_in;\n"
                + "    len += (sizeof(ArchSetting) * 1);  // for ActuatorMeta.conn_list\n", init);
            // sync_pkt_len is summed separately from the same sizes, and the check below refuses
            // to send when the two totals differ.
            Assert.Contains("\n    s->sync_pkt_len += (sizeof(ArchSetting) * 1);  // for ActuatorMeta.conn_list\n", init);
            Assert.Contains("\n    if (len != s->sync_pkt_len) break;\n", init);
            Assert.Contains("\n    sys_post_net(MASSWARE_AGENT_PID, MASS_MSG_SYNC_REQUEST, s->sync_pkt_len, (void*)s->sync_pkt, 0, s->dest_addr);\n", init);
            // A SYNC_REASK message resends the same packet, inside a nested block.
            Assert.Contains("\n      sys_post_net(MASSWARE_AGENT_PID, MASS_MSG_SYNC_REQUEST, s->sync_pkt_len, (void*)s->sync_pkt, 0, s->dest_addr);\n", Case(code, "MASS_MSG_SYNC_REASK"));
            Assert.Contains("\n    sys_timer_start(SYNC_REQUEST_TID, SYNC_TIMER_INTERVAL, TIMER_ONE_SHOT);\n", init);

            // Removes only the reactive actuator, from its tag up to the rule's close, leaving
            // rule 2 with its proactive one.
            int reactive = Script.IndexOf("<Actuator><atype>reActive");
            string noReactive = Case(Generate(Script.Remove(reactive, Script.IndexOf("</rule>", reactive) - reactive)), "MSG_INIT");
            // With no reactive actuator nothing is added to the packet length, yet the sync timer
            // is still started.
            Assert.DoesNotContain("sync_pkt_len +=", noReactive);
            Assert.Contains("\n    sys_timer_start(SYNC_REQUEST_TID, SYNC_TIMER_INTERVAL, TIMER_ONE_SHOT);\n", noReactive);
        }

        /// <summary>
        /// Each row alters one substring of the valid script, and Parse must then throw an
        /// Exception whose message matches exactly, spelling included. NE, a greater-than sign
        /// inside expr, and an undeclared temp.level are all refused. Assert.Throws passes only
        /// when the exception's type is exactly Exception, not a subclass.
        /// </summary>
        [Theory]
        [InlineData("<itype>Input</itype>", "<itype>Inbox</itype>", "no such interface type!")]
        [InlineData("<otype>ge</otype>", "<otype>NE</otype>", "no such operation type!")]
        [InlineData("<atype>reActive</atype>", "<atype>passive</atype>", "no such architecture type!")]
        [InlineData("filter.window=2", "filtre.window=2", "component name error in the parameter setting!")]
        [InlineData("filter.window=2", "filter.size=2", "parameter name error in the parameter setting!")]
        [InlineData("filter.out->avg.in", "filter.out->mean.in", "component name error in the archtecture setting!")]
        [InlineData("MASSWARE.IN->filter.in", "MASSWARE.IN->filter.inn", "interface name error in the architecture setting!")]
        [InlineData("MASSWARE.IN->", "MASSWARE.X->", "no such input interface in MassWare!")]
        [InlineData("MASSWARE.OUT(7)", "MASSWARE.X", "no such output interface in MassWare!")]
        [InlineData("temp.reading * 2", "temp.reading > 2", "unknown character used in the condition setting!")]
        [InlineData("temp.reading * 2", "temp.level * 2", "unknown variable used in the condition setting!")]
        public void BadScriptIsRefused(string find, string replace, string message)
        {
            string path = WriteScript(Script.Replace(find, replace));
            Exception error = Assert.Throws<Exception>(() => new MassParser().Parse(path));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void RefusedScriptLeavesNoOutput()
        {
            // A refused script must give a nonzero exit code and leave no massware.c in the
            // script's directory, which is also the working directory.
            string path = WriteScript(Script.Replace("<atype>reActive</atype>", "<atype>passive</atype>"));
            string dir = Path.GetDirectoryName(path);
            Assert.NotEqual(0, RunProgram(dir, path).ExitCode);
            Assert.False(File.Exists(Path.Combine(dir, "massware.c")));
        }

        [Fact]
        public void ParseByReplaceSubstitutesAndCountsOncePerRule()
        {
            // The table is keyed alias_name. temp_hum is a prefix of temp_humid, and the expected
            // output shows that temp.humid still resolves to the longer name.
            Hashtable variables = new Hashtable();
            foreach (string name in new[] { "temp_reading", "temp_humid", "temp_hum" })
            {
                MassVariable massvar = new MassVariable();
                massvar.variable = "MASS_VAR_" + name;
                variables.Add(name, massvar);
            }
            ExprParser parser = new ExprParser(variables);
            // The index set here is the rule number that the parser records in inRules for every
            // variable it meets.
            parser.SetIndex(3);

            // ParseByReplace keeps spaces and numbers such as 2.5 as written, and swaps each
            // dotted name for s->MASS_VAR_alias_name.
            Assert.Equal("s->MASS_VAR_temp_reading * 2.5 + s->MASS_VAR_temp_humid - s->MASS_VAR_temp_reading",
                parser.ParseByReplace("temp.reading * 2.5 + temp.humid - temp.reading"));
            MassVariable reading = (MassVariable)variables["temp_reading"];
            Assert.True(reading.inRules[3]);
            // temp.reading appears twice in rule 3 but is counted once, so refRuleNum is 1.
            Assert.Equal(1, reading.refRuleNum);

            parser.SetIndex(4);
            // Parse under rule 4, again with temp.reading twice, raises the count by exactly one,
            // to 2.
            parser.Parse("temp.reading + temp.reading");
            Assert.Equal(2, reading.refRuleNum);
        }
    }
}
