/*
 * Exercises the config wizards' file utilities against templates built fresh for each test. The
 * constructor reads setting names from sysCfg.xml and writes the same settings twice: as an XML
 * template for CfgXmlUtils and as a padded "name:value" text template for CfgTxtUtils. Dispose
 * deletes the folder. Each test edits a template or a copy of it, saves, and then opens a new
 * reader, so the assertions check what reached the disk rather than what sits in memory. The last
 * test runs ExcelHelper's export and import of an account sheet in both workbook formats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.SS.UserModel;
using SolmeRo.Config;
using SolmeRo.DssKey;
using Xunit;

namespace SolmeRo.Tests
{
    /// <summary>
    /// The config wizards' file work below the screens, with the settings sysCfg.xml names.
    /// </summary>
    public class ConfigFileTests : IDisposable
    {
        /// <summary>
        /// Per-test folder holding both templates and every copy; Dispose removes it with
        /// everything inside.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Source of the setting names the templates and assertions use; it is only read, never
        /// saved.
        /// </summary>
        private readonly CfgXmlUtils sys;
        /// <summary>
        /// The two template paths are rewritten in place by several tests, so no test may rely on
        /// another's edits.
        /// </summary>
        private readonly string xmlTemplate;
        private readonly string txtTemplate;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and
        /// untouched templates.
        /// </summary>
        public ConfigFileTests()
        {
            // Must run before anything reads Environment.CurrentDirectory, because both the
            // cfgtests folder and the relative path _sys/sysCfg.xml are resolved from the current
            // directory.
            Program.EnterWorkingFolder();
            // The "N" format gives 32 hex digits with no hyphens, so runs and tests never share a
            // folder.
            dir = Path.Combine(Environment.CurrentDirectory, "cfgtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            sys = new CfgXmlUtils("_sys/sysCfg.xml");
            xmlTemplate = Path.Combine(dir, "Template.xml");
            txtTemplate = Path.Combine(dir, "Template.txt");
            File.WriteAllText(xmlTemplate, XmlTemplate());
            File.WriteAllLines(txtTemplate, TxtTemplate());
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Line(string name, string value)
        {
            return name.PadRight(24) + ":" + value;
        }

        /// <summary>
        /// The account entry holds every field sysCfg.xml names, all "x" but the two enables,
        /// which start opposite to what the test's row gives them.
        /// </summary>
        private string AccountValue(ConfigItem item)
        {
            // Matches on item.Name, while the element names come from item.NameInConfig. Because
            // the account test expects "1" and "0" for these two fields, its pass shows both were
            // rewritten and not left over from the template.
            return item.Name == "EnableMwi" ? "0" : item.Name == "EnableHotline" ? "1" : "x";
        }

        private string XmlTemplate()
        {
            StringBuilder account = new StringBuilder();
            // One element per account item, in sysCfg.xml order; an item whose NameInConfig is
            // Phone_Number would give <Phone_Number>x</Phone_Number>.
            foreach (ConfigItem item in sys.GetXmlNode("Common/Account").ItemList)
                account.AppendFormat("<{0}>{1}</{0}>", item.NameInConfig, AccountValue(item));
            // The fourth dial plan entry has no ID element but still holds a rule, so the first
            // read of the rules returns four.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Config>"
                + "<PHONE_CONFIG_MODULE><Language>0</Language><Select_Your_Tone></Select_Your_Tone>"
                + "<Menu_Password>123</Menu_Password></PHONE_CONFIG_MODULE>"
                + "<TIME_CONFIG_MODULE><Time_Zone>12</Time_Zone></TIME_CONFIG_MODULE>"
                + "<NET_CONFIG_MODULE><WAN_Mode>DHCP</WAN_Mode><WAN_IP>0.0.0.0</WAN_IP>"
                + "<WAN_Subnet_Mask>255.255.0.0</WAN_Subnet_Mask><WAN_Gateway>0.0.0.0</WAN_Gateway>"
                + "<Primary_DNS>0.0.0.0</Primary_DNS><Secondary_DNS>0.0.0.0</Secondary_DNS><Enable_DHCP>1</Enable_DHCP>"
                + "<Enable_LAN_Bridge>0</Enable_LAN_Bridge><Enable_NAT>0</Enable_NAT></NET_CONFIG_MODULE>"
                + "<MMI_CONFIG_MODULE><MMI_Account_Entry><Account1_ID>Account1</Account1_ID><Account1_Name>admin</Account1_Name>"
                + "<Account1_Password>admin</Account1_Password><Account1_Level>10</Account1_Level></MMI_Account_Entry></MMI_CONFIG_MODULE>"
                + "<SIP_CONFIG_MODULE><SIP_Account_List><SIP_Account_Entry>" + account
                + "</SIP_Account_Entry></SIP_Account_List></SIP_CONFIG_MODULE>"
                + "<DIALPLAN_CONFIG_MODULE><Dial_Plan_List>"
                + "<Dial_Plan_Entry><ID>Item1</ID><Rule>old1</Rule></Dial_Plan_Entry>"
                + "<Dial_Plan_Entry><ID>Item2</ID><Rule>old2</Rule></Dial_Plan_Entry>"
                + "<Dial_Plan_Entry><ID>Item3</ID><Rule>old3</Rule></Dial_Plan_Entry>"
                + "<Dial_Plan_Entry><Rule>old4</Rule></Dial_Plan_Entry>"
                + "</Dial_Plan_List></DIALPLAN_CONFIG_MODULE></Config>";
        }

        /// <summary>
        /// Text form of the same settings: module headers in angle brackets with spaces in their
        /// names, one padded line per setting.
        /// </summary>
        private List<string> TxtTemplate()
        {
            List<string> lines = new List<string>
            {
                "<PHONE CONFIG MODULE>", Line("Language", "English"), Line("Select Your Tone", "0"),
                Line("Menu Password", "123"),
                "<TIME CONFIG MODULE>", Line("Time Zone", "12"),
                "<NET CONFIG MODULE>", Line("WAN Mode", "DHCP"), Line("WAN IP", "0.0.0.0"),
                Line("WAN Subnet Mask", "255.255.0.0"), Line("WAN Gateway", "0.0.0.0"), Line("Primary DNS", "0.0.0.0"),
                Line("Secondary DNS", "0.0.0.0"), Line("Enable DHCP", "1"), Line("Enable LAN Bridge", "0"),
                Line("Enable NAT", "0"),
                "<MMI CONFIG MODULE>", Line("Account1 ID", "Account1"), Line("Account1 Name", "admin"),
                Line("Account1 Password", "admin"), Line("Account1 Level", "10"),
                "<SIP CONFIG MODULE>",
            };
            // Account lines carry the prefix "SIP1 " with underscores turned into spaces; an item
            // named Phone_Number in config becomes "SIP1 Phone Number".
            foreach (ConfigItem item in sys.GetXmlNode("Common/Account").ItemList)
                lines.Add(Line("SIP1 " + item.NameInConfig.Replace('_', ' '), AccountValue(item)));
            // The function key block sits between the "--Function Key--:" tag and the end header,
            // two keys of three lines each. Save Time's value contains colons of its own.
            lines.AddRange(new[]
            {
                "<DIALPLAN CONFIG MODULE>", Line("Item1 Rule", "old1"), Line("Item2 Rule", "old2"), Line("Item3 Rule", "old3"),
                "<DSSKEY CONFIG MODULE>", "--Function Key--:",
                Line("Fkey1 Type", "1"), Line("Fkey1 Title", "Boss"), Line("Fkey1 Value", "1001@1/bc"),
                Line("Fkey2 Type", "2"), Line("Fkey2 Title", ""), Line("Fkey2 Value", "SIP2"),
                "<END CONFIG MODULE>", Line("Save Time", "08:30:00"),
            });
            return lines;
        }

        [Fact]
        public void LanguageTimeZoneAndToneWrittenAndReadBack()
        {
            ConfigNode lang = sys.GetXmlNode("X4/Language");
            ConfigNode zone = sys.GetXmlNode("Common/TimeZone");
            ConfigNode tone = sys.GetXmlNode("Common/Tone");
            // Picks are by list position; the read-back values asserted below pin the IdInPhone of
            // these positions.
            ConfigItem chinese = lang.ItemList[1];
            // Single throws unless exactly one time zone has this description.
            ConfigItem gmt8 = zone.ItemList.Single(i => i.Description == "GMT+08:00");
            ConfigItem uk = tone.ItemList[2];

            CfgXmlUtils xml = new CfgXmlUtils(xmlTemplate);
            Assert.True(xml.ModifyNodeValue(lang.NameInConfig, chinese.IdInPhone.ToString()));
            Assert.True(xml.ModifyNodeValue(zone.NameInConfig, gmt8.IdInPhone.ToString()));
            Assert.True(xml.ModifyNodeValue(tone.NameInConfig, uk.IdInPhone.ToString()));
            // The instance is replaced right after saving, so the three checks below read the
            // written file.
            xml.FormatAndSave();
            xml = new CfgXmlUtils(xmlTemplate);
            Assert.Equal("1", xml.GetXmlNode(lang.NameInConfig).Value);
            Assert.Equal("20", xml.GetXmlNode(zone.NameInConfig).Value);
            Assert.Equal("2", xml.GetXmlNode(tone.NameInConfig).Value);

            CfgTxtUtils txt = new CfgTxtUtils(txtTemplate);
            Assert.False(txt.IsNewPlatform(XmlNodes.StrNetModule));
            // parseValue turns a config name into its text key with spaces; a name it does not
            // match, as the next assertion shows, comes back unchanged, trailing space included.
            Assert.Equal("Select Your Tone", txt.parseValue(tone.NameInConfig));
            Assert.Equal("Default Language ", txt.parseValue("Default Language "));
            Assert.Equal("English", txt.getValue(txt.parseValue(lang.NameInConfig)));
            Assert.True(txt.modifyLine(txt.parseValue(lang.NameInConfig), chinese.IdInPhone.ToString()));
            Assert.True(txt.modifyLine(txt.parseValue(zone.NameInConfig), gmt8.IdInPhone.ToString()));
            Assert.True(txt.modifyLine(txt.parseValue(tone.NameInConfig), uk.IdInPhone.ToString()));
            // The old platform has no "Default Language" line.
            Assert.False(txt.modifyLine("Default Language ", "Chinese"));
            // Overwrites the text template itself; the checks after it read it back from disk.
            txt.save(txtTemplate);

            string[] lines = File.ReadAllLines(txtTemplate);
            // Comparing whole Line output shows each value was replaced in place and the padding
            // kept.
            Assert.Contains(Line("Language", "1"), lines);
            Assert.Contains(Line("Time Zone", "20"), lines);
            Assert.Contains(Line("Select Your Tone", "2"), lines);
            // A value keeps its own colons.
            Assert.Equal("08:30:00", new CfgTxtUtils(txtTemplate).getValue("Save Time"));

            // The new platform names its modules with underscores and its language "Default Language".
            File.WriteAllLines(txtTemplate, new[] { "<NET_CONFIG_MODULE>", Line("Default Language", "English"), Line("Location", "3") });
            txt = new CfgTxtUtils(txtTemplate);
            Assert.True(txt.IsNewPlatform(XmlNodes.StrNetModule));
            Assert.Equal("English", txt.getValue("Default Language "));
            // Location is the third line, after the header and Default Language, so its position
            // is above zero. A key that is absent gives -1.
            Assert.True(txt.getPosition("Location") > 0);
            Assert.Equal(-1, txt.getPosition("Time Zone"));
        }

        [Fact]
        public void AccountRowAndIpWrittenIntoCopiesOfEachTemplate()
        {
            ConfigNode accountNode = sys.GetXmlNode("Common/Account");
            // Path of the WAN IP setting in XML, and, through parseValue, the source of its text
            // key.
            string ipKey = sys.GetXmlNode("Common/Network/WAN_IP").NameInConfig;
            Account row = new Account
            {
                FileName = "row1", DisplayName = "Ann", SipAccount = "2001", SipPasswd = "pw", SipServer = "sip.example",
                SipPort = "5060", BackUpSipServer = "bak.example", BackUpSipSrvPort = "5062", LocalDomain = "dom",
                Ip = Program.PhoneIp, HotLineNum = "", MwiNum = "*97",
            };

            // Each format is edited in its own copy, so the last assertion can check that the text
            // template still holds its old IP.
            string xmlFile = Path.Combine(dir, "row1.cfg");
            File.Copy(xmlTemplate, xmlFile);
            CfgXmlUtils xml = new CfgXmlUtils(xmlFile);
            Assert.True(xml.ModifyAccountNodeValue(accountNode, row, 0));
            xml.FormatAndSave();
            // The account and the IP go through separate load, edit and save rounds.
            xml = new CfgXmlUtils(xmlFile);
            Assert.True(xml.ModifyNodeValue(ipKey, row.Ip));
            xml.FormatAndSave();

            string txtFile = Path.Combine(dir, "row2.cfg");
            File.Copy(txtTemplate, txtFile);
            // Set only before the text pass; the XML pass runs with the row's defaults.
            row.EnableMwi = 0;
            row.EnableHotLine = 1;
            CfgTxtUtils txt = new CfgTxtUtils(txtFile);
            // "SIP1" must match the prefix the text template's account lines carry.
            new AdvanceCfg().modifyAccountValue(txt, accountNode, row, "SIP1");
            txt.save(txtFile);
            txt = new CfgTxtUtils(txtFile);
            Assert.True(txt.modifyLine(txt.parseValue(ipKey), row.Ip));
            txt.save(txtFile);

            xml = new CfgXmlUtils(xmlFile);
            txt = new CfgTxtUtils(txtFile);
            string entry = accountNode.NameInConfig + "/";
            // Register_User and Proxy_User both expect the SIP account, and Proxy_Addr expects the
            // SIP server, so one row value feeds several fields.
            var expected = new Dictionary<string, string>
            {
                { "Phone_Number", "2001" }, { "Display_Name", "Ann" }, { "Register_Addr", "sip.example" },
                { "Register_Port", "5060" }, { "Register_User", "2001" }, { "Register_Pswd", "pw" }, { "Enable_Reg", "1" },
                { "Proxy_Addr", "sip.example" }, { "Proxy_User", "2001" }, { "BakProxy_Addr", "bak.example" },
                { "BakProxy_Port", "5062" }, { "Local_Domain", "dom" }, { "MWI_Num", "*97" }, { "Enable_MWI", "1" },
                { "Hotline_Num", "" }, { "Enable_Hotline", "0" },
            };
            foreach (var field in expected)
            {
                // GetNodeValue's result is cast to string and a null made "", so an empty
                // Hotline_Num element still equals the expected "".
                Assert.Equal(field.Value, (string)xml.GetNodeValue(entry + field.Key) ?? "");
                // The text key is "SIP1 " plus the spaced form of the XML field name, the same
                // shape the template builds.
                Assert.Equal(field.Value, txt.getValue("SIP1 " + txt.parseValue(field.Key)));
            }
            Assert.Equal(Program.PhoneIp, xml.GetXmlNode(ipKey).Value);
            Assert.Equal(Program.PhoneIp, txt.getValue("WAN IP"));
            Assert.Equal("0.0.0.0", new CfgTxtUtils(txtTemplate).getValue("WAN IP"));
        }

        /// <summary>
        /// The items as ProvisionAdvancePage builds them from sysCfg.xml: network, MMI account and
        /// dial plan.
        /// </summary>
        private List<CommCfgItem> AdvancedItems()
        {
            // MMI paths are the entry path plus the child name, "/" between them.
            string mmi = sys.GetXmlNode("Common/MMIAccount/MMIAccountEntry").NameInConfig + "/";
            // Every value differs from the template's, so each assertion after an apply proves a
            // write happened: DHCP to STATIC, 1 to 0, admin to boss, 123 to 4321.
            return new List<CommCfgItem>
            {
                new CommCfgItem { XmlPath = sys.GetXmlNode("Common/Network/WAN_Mode").NameInConfig, Value = "STATIC" },
                new CommCfgItem { XmlPath = sys.GetXmlNode("Common/Network/Enable_DHCP").NameInConfig, Value = "0" },
                new CommCfgItem { XmlPath = sys.GetXmlNode("Common/Network/WAN_Gateway").NameInConfig, Value = "10.77.0.1" },
                new CommCfgItem { XmlPath = sys.GetXmlNode("Common/Network/Enable_NAT").NameInConfig, Value = "1" },
                new CommCfgItem { XmlPath = mmi + sys.GetXmlNode("Common/MMIAccount/Name").NameInConfig, Value = "boss" },
                new CommCfgItem { XmlPath = sys.GetXmlNode("Common/PhoneAccount/MenuPwd").NameInConfig, Value = "4321" },
            };
        }

        /// <summary>
        /// IDs come from list position, so Rules("9xx", "0xx") gives Item1 and Item2, and Rules()
        /// gives an empty list.
        /// </summary>
        private List<DialPlanCfgItem> Rules(params string[] rules)
        {
            List<DialPlanCfgItem> items = new List<DialPlanCfgItem>();
            for (int i = 0; i < rules.Length; i++)
            {
                items.Add(new DialPlanCfgItem
                {
                    Rule = rules[i],
                    Parent = sys.GetXmlNode("Common/DialPlan/DialPlanParent").NameInConfig,
                    ListPath = sys.GetXmlNode("Common/DialPlan/DialPlanList").NameInConfig,
                    ListName = sys.GetXmlNode("Common/DialPlan/DialPlanList").Value,
                    ListEntryName = sys.GetXmlNode("Common/DialPlan/DialPlanListEntry").Value,
                    IdName = sys.GetXmlNode("Common/DialPlan/DialPlanListID").NameInConfig,
                    IdVal = "Item" + (i + 1),
                    RuleName = sys.GetXmlNode("Common/DialPlan/DialPlanListRule").NameInConfig,
                });
            }
            return items;
        }

        [Fact]
        public void AdvancedSettingsAndDialPlanReplaceTheOldOnes()
        {
            string entryPath = sys.GetXmlNode("Common/DialPlan/DialPlanListEntry").NameInConfig;
            string rule = sys.GetXmlNode("Common/DialPlan/DialPlanListRule").NameInConfig;

            CfgXmlUtils xml = new CfgXmlUtils(xmlTemplate);
            // This overload returns the rule of every entry, the one without an ID included.
            Assert.Equal(new[] { "old1", "old2", "old3", "old4" }, xml.GetXmlNode(entryPath, rule));
            AdvanceCfg adv = new AdvanceCfg { TemplateFilePath = xmlTemplate };
            // Nothing saves here; the reopen below shows the apply calls themselves write the file
            // at TemplateFilePath.
            adv.ApplyCommCfg2File(AdvancedItems(), xml);
            adv.ApplyDialPlanCfg2File(true, Rules("9xx", "0xx"), entryPath, xml);
            xml = new CfgXmlUtils(xmlTemplate);
            // The four old entries are gone, not merged: exactly the two new rules remain.
            Assert.Equal(new[] { "9xx", "0xx" }, xml.GetXmlNode(entryPath, rule));
            Assert.Equal("STATIC", xml.GetXmlNode("NET_CONFIG_MODULE/WAN_Mode").Value);
            Assert.Equal("0", xml.GetXmlNode("NET_CONFIG_MODULE/Enable_DHCP").Value);
            Assert.Equal("boss", xml.GetNodeValue("MMI_CONFIG_MODULE/MMI_Account_Entry/Account1_Name"));
            Assert.Equal("4321", xml.GetNodeValue("PHONE_CONFIG_MODULE/Menu_Password"));

            CfgTxtUtils txt = new CfgTxtUtils(txtTemplate);
            // getModuleProperty maps each ID to its properties, here Item2's Rule.
            Assert.Equal("old2", txt.getModuleProperty("Item")["Item2"]["Rule"]);
            Assert.Equal("admin", txt.getValue("Account1 Name"));
            adv = new AdvanceCfg { TemplateFilePath = txtTemplate };
            adv.ApplyAccountCfgFile(AdvancedItems(), txt);
            // Set before the dial plan apply on the text file; the XML call instead takes its flag
            // as the first argument.
            adv.DialPlanModify = true;
            adv.ApplyDialPlanCfgFile(Rules("9xx", "0xx"), txt);

            txt = new CfgTxtUtils(txtTemplate);
            Assert.Equal("STATIC", txt.getValue("WAN Mode"));
            Assert.Equal("0", txt.getValue("Enable DHCP"));
            Assert.Equal("boss", txt.getValue("Account1 Name"));
            Assert.Equal("4321", txt.getValue("Menu Password"));
            var rules = txt.getModuleProperty("Item");
            Assert.Equal(new[] { "Item1", "Item2" }, rules.Keys);
            Assert.Equal(new[] { "9xx", "0xx" }, rules.Values.Select(p => p["Rule"]));
            // New rules go directly under the dial plan header, and the function key header
            // follows at header + 3. The three old rule lines are therefore removed, not just
            // overwritten.
            int header = txt.getPosition("<DIALPLAN CONFIG MODULE>");
            Assert.Equal(header + 1, txt.getPosition("Item1 Rule"));
            Assert.Equal(header + 3, txt.getPosition("<DSSKEY CONFIG MODULE>"));

            // With no rules left, a new list goes under the module header.
            adv.ApplyDialPlanCfgFile(Rules(), txt);
            adv.ApplyDialPlanCfgFile(Rules("5xx"), txt);
            txt = new CfgTxtUtils(txtTemplate);
            Assert.Equal(header + 1, txt.getPosition(Line("Item1 Rule", "5xx")));
            // Exactly one line starting with "Item" is left, so no old rule survived.
            Assert.Equal(1, txt.AmountStartWith("Item"));

            // A text device file under an XML template, as Finish meets it, is left as it is.
            string text = File.ReadAllText(txtTemplate);
            // The file's text is read before and after, so any rewrite at all, even of whitespace,
            // would fail the check.
            new AdvanceCfg().ApplyCommCfg2File(AdvancedItems(), new CfgXmlUtils(txtTemplate));
            Assert.Equal(text, File.ReadAllText(txtTemplate));
        }

        [Fact]
        public void FunctionKeysReadAndTheirBlockReplaced()
        {
            CfgTxtUtils txt = new CfgTxtUtils(txtTemplate);
            // Lines starting with the prefix are grouped per key into records with Id, Type, Title
            // and Value.
            List<FunctionKey> keys = txt.getProperty("Fkey");
            Assert.Equal(new[] { "Fkey1", "Fkey2" }, keys.Select(k => k.Id));
            Assert.Equal(new[] { "1", "Boss", "1001@1/bc" }, new[] { keys[0].Type, keys[0].Title, keys[0].Value });
            // An empty Title stays "", not null.
            Assert.Equal(new[] { "2", "", "SIP2" }, new[] { keys[1].Type, keys[1].Title, keys[1].Value });

            // As ProvisionAdvancePage.saveFunKeyXml does, with the lines funKeyToLines gives.
            List<string> lines = new List<string>();
            // Three keys where the template holds two, so the block grows by three lines.
            for (int n = 1; n <= 3; n++)
            {
                lines.Add(txt.generateLine("Fkey" + n + " Type", "3"));
                lines.Add(txt.generateLine("Fkey" + n + " Title", "T" + n));
                lines.Add(txt.generateLine("Fkey" + n + " Value", "F_DND"));
            }
            // generateLine gives the same padded text as Line.
            Assert.Equal(Line("Fkey3 Value", "F_DND"), lines[8]);
            string tag = "--Function Key--";
            // Counts the six lines starting with "Fkey" and removes them from just below the tag,
            // leaving the tag and what follows in place.
            txt.delRange(txt.getPosition(tag) + 1, txt.AmountStartWith("Fkey"));
            // Inserts the nine new lines at that same spot.
            txt.addRange(txt.getPosition(tag) + 1, lines);
            txt.save(txtTemplate);

            txt = new CfgTxtUtils(txtTemplate);
            keys = txt.getProperty("Fkey");
            Assert.Equal(new[] { "Fkey1", "Fkey2", "Fkey3" }, keys.Select(k => k.Id));
            Assert.All(keys, k => Assert.Equal("F_DND", k.Value));
            // Nine key lines follow the tag, so the end header lands at tag + 10 with no leftover
            // old line in between.
            Assert.Equal(txt.getPosition(tag) + 10, txt.getPosition("<END CONFIG MODULE>"));
            // The setting after the block keeps its value, colons included.
            Assert.Equal("08:30:00", txt.getValue("Save Time"));

            // The new platform numbers each block's keys from 1 again; each block gives its keys.
            File.WriteAllLines(txtTemplate, new[]
            {
                "<NET_CONFIG_MODULE>", "--Dsskey Config1--:", Line("Fkey1 Type", "2"), Line("Fkey1 Value", "SIP1"),
                "--Dsskey Config2--:", Line("Fkey1 Type", "2"), Line("Fkey1 Value", "SIP2"),
            });
            // Both blocks hold an Fkey1, and both come back in file order rather than one
            // replacing the other.
            keys = new CfgTxtUtils(txtTemplate).getProperty("Fkey");
            Assert.Equal(new[] { "SIP1", "SIP2" }, keys.Select(k => k.Value));
        }

        [Fact]
        public void ExcelSheetFilledInImportsAsAccounts()
        {
            ExcelHelper excel = new ExcelHelper();
            // The header row must hold these names in this order.
            string[] columns =
            {
                "FileName", "DisplayName", "SipAccount", "SipPasswd", "SipServer", "SipPort",
                "BackUpSipServer", "BackUpSipSrvPort", "LocalDomain", "Ip", "HotLineNum", "MwiNum",
            };
            // The same round trip is run for each workbook format.
            foreach (string ext in new[] { ".xlsx", ".xls" })
            {
                string file = Path.Combine(dir, "accounts" + ext);
                Assert.True(excel.ExportExcel(file));

                IWorkbook book;
                using (FileStream stream = File.OpenRead(file))
                    book = WorkbookFactory.Create(stream);
                // NPOI reads .xls as HSSFWorkbook and .xlsx as XSSFWorkbook, so this checks the
                // export chose the format from the extension.
                Assert.Equal(ext == ".xls" ? "HSSFWorkbook" : "XSSFWorkbook", book.GetType().Name);
                ISheet sheet = book.GetSheetAt(0);
                Assert.Equal(columns, sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
                // Only some cells are filled; the rest stay missing, not empty strings.
                IRow row = sheet.CreateRow(1);
                row.CreateCell(0).SetCellValue("desk1");
                row.CreateCell(2).SetCellValue("2001");
                // A numeric cell; the import must give back the string "5060".
                row.CreateCell(5).SetCellValue(5060);
                row.CreateCell(9).SetCellValue(Program.PhoneIp);
                row.CreateCell(11).SetCellValue("*97");
                // Row 2 is never created, leaving a gap before a row that has only a file name.
                sheet.CreateRow(3).CreateCell(0).SetCellValue("desk2");
                using (FileStream stream = File.Create(file))
                    book.Write(stream);

                DataTable data = excel.ImportExcel(file);
                Assert.Empty(excel.getRepData(data));
                List<Account> accounts = excel.toAccountList(data);
                // The gap row is skipped, leaving two accounts.
                Assert.Equal(new[] { "desk1", "desk2" }, accounts.Select(a => a.FileName));
                Assert.Equal("2001", accounts[0].SipAccount);
                Assert.Equal("5060", accounts[0].SipPort);
                Assert.Equal(Program.PhoneIp, accounts[0].Ip);
                Assert.Equal("*97", accounts[0].MwiNum);
                // desk1 has a SIP account and desk2 has none; the assertions expect EnableReg to
                // follow that difference.
                Assert.True(accounts[0].EnableReg);
                Assert.False(accounts[1].EnableReg);

                // Two more desk1 rows give three in all, and the duplicate is reported once.
                data.Rows.Add("desk1");
                data.Rows.Add("desk1");
                Assert.Equal(new[] { "desk1" }, excel.getRepData(data));
            }
            // A file that does not exist makes ImportExcel return null rather than throw.
            Assert.Null(excel.ImportExcel(Path.Combine(dir, "missing.xlsx")));
        }
    }
}
