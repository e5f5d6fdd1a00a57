/*
 * Loads one XML config file into memory, reads and edits it through XPath lookups under its root
 * element, and writes it back to the same path. If the first load fails, the constructor has
 * XMLRepair rewrite known text in the file on disk and tries once more. If that also fails,
 * rootNode stays null: most readers then return null, false or an empty list, and the function-key
 * methods, which have no try block, throw. Most edit methods change only the in-memory document,
 * so their callers must call Save or FormatAndSave afterwards. FormatAndSave also reverses the
 * repair text on disk when a repair was made at load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace SolmeRo.Config
{
    public class CfgXmlUtils
    {

        private XmlDocument xmlDoc = null;
        private XmlElement rootNode = null;
        /// <summary>
        /// Created only when the first load fails. FormatAndSave uses it to undo the repair, and it
        /// stays null otherwise.
        /// </summary>
        private XMLRepair xmlRepair = null;
        /// <summary>
        /// Path used for loading and for every save, and each save overwrites the file.
        /// </summary>
        private String xmlFile = null;

        /// <summary>
        /// Loads the file. On any load error it runs RepairXML, which rewrites the file on disk,
        /// and then loads a second time.
        /// </summary>
        public CfgXmlUtils(String file)
        {
            xmlFile = file;
            xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.Load(xmlFile);
            }
            catch
            {
                xmlDoc = null;
                xmlRepair = new XMLRepair(xmlFile);
                // When RepairXML returns false, xmlDoc stays null, so the check below leaves
                // rootNode null.
                if (true == xmlRepair.RepairXML())
                {
                    try
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.Load(xmlFile);
                    }
                    catch
                    {
                        xmlDoc = null;
                        return;
                    }
                }
            }

            if (xmlDoc != null)
                rootNode = xmlDoc.DocumentElement;
        }

        /// <summary>
        /// Returns text only for a node with exactly one child node. For example,
        /// &lt;A&gt;5&lt;/A&gt; gives "5", and &lt;A&gt;&lt;B&gt;x&lt;/B&gt;&lt;/A&gt; gives "x"
        /// because InnerText joins all descendant text. A missing node, an empty element or one
        /// with two or more children gives null.
        /// </summary>
        public object GetNodeValue(String xpath)
        {
            if (rootNode == null)
                return null;

            XmlNode xn = rootNode.SelectSingleNode(xpath);

            if (xn != null && xn.ChildNodes != null && xn.ChildNodes.Count == 1)
            {
                return xn.InnerText;
            }

            return null;
        }

        /********************************************************
        * @fn getXmlNode
        * @brief get specified node structure, return list by config item, the num of 
        * item is child node count
        * it's a one-dimensional linked list
        * 
        * @param: nodePath is the absolute path of a node, join by '/'
        *         eg: SIP_Reg/SIP_Acct_List/SIP_Acct_Entry_0
        *
        * @return ConfigNode 
        *********************************************************/
        public ConfigNode GetXmlNode(String nodePath)
        {
            // A null rootNode, or an idInPhone attribute that int.Parse rejects, throws inside
            // this try, and the empty catch turns either into a null result.
            try
            {
                XmlNode xn = rootNode.SelectSingleNode(nodePath);

                if (xn == null)
                {
                    return null;
                }

                ConfigNode node = new ConfigNode();

                if (xn.Attributes != null)
                {
                    if (xn.Attributes["nameInConfig"] != null)
                    {
                        node.NameInConfig = xn.Attributes["nameInConfig"].Value;
                    }
                }

                node.Name = xn.Name;

                if (xn.ChildNodes != null)
                {
                    if (xn.ChildNodes.Count >= 1)
                    {
                        node.ItemList = new List<ConfigItem>();

                        // Child nodes include text nodes. A leaf element such as <A>5</A> yields
                        // one item named "#text" with Description "5", and because a text node has
                        // no attributes, its attribute fields are left unset.
                        foreach (XmlNode childNode in xn.ChildNodes)
                        {
                            ConfigItem item = new ConfigItem();

                            if (childNode.Attributes != null)
                            {
                                if (childNode.Attributes["idInPhone"] != null)
                                {
                                    item.IdInPhone = int.Parse(childNode.Attributes["idInPhone"].Value);
                                }
                            }

                            if (childNode.Attributes != null)
                            {
                                if (childNode.Attributes["nameInConfig"] != null)
                                {
                                    item.NameInConfig = childNode.Attributes["nameInConfig"].Value;
                                }
                            }

                            if (childNode.Attributes != null)
                            {
                                if (childNode.Attributes["stringInPhone"] != null)
                                {
                                    item.StringInPhone = childNode.Attributes["stringInPhone"].Value;
                                }
                            }

                            if (childNode.Attributes != null)
                            {
                                if (childNode.Attributes["version"] != null)
                                {
                                    item.ModelVersion = childNode.Attributes["version"].Value;
                                }
                            }

                            item.Name = childNode.Name;
                            item.Description = childNode.InnerText;

                            node.ItemList.Add(item);
                        }
                    }

                    // Value is filled only for a single child, so an element holding several items
                    // has no Value and one holding a single child element gets that child's text.
                    if (xn.ChildNodes.Count == 1)
                    {
                        node.Value = xn.InnerText;
                    }
                }

                return node;
            }
            catch
            {
            }

            return null;
        }

        /*
         * get node value and return to a value list
         */

        public List<String> GetXmlNode(String nodePath, String itemName)
        {
            // Never returns null: a null rootNode or any other error leaves whatever was collected
            // so far.
            List<String> valList = new List<string>();
            try
            {
                XmlNodeList xnList = rootNode.SelectNodes(nodePath);
                if (xnList != null)
                {
                    foreach (XmlNode xn in xnList)
                    {
                        if (xn.ChildNodes != null)
                        {
                            // With several children, each child named itemName adds its own text.
                            // For example, <E><Id>1</Id><Rule>x</Rule></E> with itemName "Rule"
                            // adds "x".
                            if (xn.ChildNodes.Count > 1)
                            {
                                foreach (XmlNode node in xn.ChildNodes)
                                {
                                    if (node.Name.Equals(itemName))
                                    {
                                        valList.Add(node.InnerText);
                                    }
                                }
                            }

                            if (xn.ChildNodes.Count == 1)
                            {
                                // With a single child, the parent's InnerText is added, which
                                // equals that child's text.
                                if (xn.ChildNodes[0].Name.Equals(itemName))
                                {
                                    valList.Add(xn.InnerText);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return valList;
        }

        /*
         * get account node from the config and modify the config
         */
        public bool ModifyAccountNodeValue(ConfigNode configItem, Account account, int line)
        {
            try
            {
                // configItem.NameInConfig is used as an XPath and line picks a zero-based match.
                // The XmlNodeList indexer gives null when line is past the end, which returns
                // false.
                XmlNodeList xnList = rootNode.SelectNodes(configItem.NameInConfig);
                if (xnList != null)
                {
                    XmlNode xn = xnList[line];

                    if (xn == null || xn.ChildNodes == null)
                        return false;

                    // The break at the end of this loop means the body runs at most once, and only
                    // when the entry has at least one child node. The items are applied to the
                    // entry itself, not to each child.
                    foreach (XmlNode node in xn.ChildNodes)
                    {
                        foreach (ConfigItem item in configItem.ItemList)
                        {
                            // xn[name] returns the first child element with that name. For the
                            // cases without a null check, a missing element throws and the catch
                            // returns false, and writes made before it stay in the document.
                            switch (item.Name)   //match a string
                            {
                                // Several items take the same account field: PhoneNumber, RegUser
                                // and ProxyUser all get SipAccount, and SipAddr and ProxyAddr both
                                // get SipServer.
                                case "PhoneNumber":
                                    xn[item.NameInConfig].InnerText = account.SipAccount;
                                    break;
                                case "DisplayName":
                                    xn[item.NameInConfig].InnerText = account.DisplayName;
                                    break;
                                case "SipAddr":
                                    xn[item.NameInConfig].InnerText = account.SipServer;
                                    break;
                                case "SipPort":
                                    xn[item.NameInConfig].InnerText = account.SipPort;
                                    break;
                                case "RegUser":
                                    xn[item.NameInConfig].InnerText = account.SipAccount;
                                    break;
                                case "RegPwd":
                                    xn[item.NameInConfig].InnerText = account.SipPasswd;
                                    break;
                                case "EnableReg":
                                    xn[item.NameInConfig].InnerText = Convert.ToInt32(account.EnableReg).ToString();
                                    break;
                                case "ProxyAddr":
                                    xn[item.NameInConfig].InnerText = account.SipServer;
                                    break;
                                case "ProxyPort":
                                    xn[item.NameInConfig].InnerText = account.SipPort;
                                    break;
                                case "ProxyUser":
                                    xn[item.NameInConfig].InnerText = account.SipAccount;
                                    break;
                                case "ProxyPwd":
                                    xn[item.NameInConfig].InnerText = account.SipPasswd;
                                    break;
                                case "BakProxyAddr":
                                    xn[item.NameInConfig].InnerText = account.BackUpSipServer;
                                    break;
                                case "BakProxyPort":
                                    xn[item.NameInConfig].InnerText = account.BackUpSipSrvPort;
                                    break;
                                case "LocalDomain":
                                    xn[item.NameInConfig].InnerText = account.LocalDomain;
                                    break;
                                // When the entry has no such element, the value goes to the
                                // same-numbered SIP_Line_List entry instead.
                                case "MWINum":
                                    if (xn[item.NameInConfig] == null)
                                    {
                                        modifyNode4SpecialModel(line, item.NameInConfig, account.MwiNum);
                                    }
                                    else
                                    {
                                        xn[item.NameInConfig].InnerText = account.MwiNum;
                                    }

                                    // Sets EnableMwi from whether MwiNum is non-empty. The
                                    // EnableMwi case writes this updated value only if MWINum
                                    // comes before it in ItemList; otherwise it writes the value
                                    // the account already had.
                                    if (account.MwiNum != null && account.MwiNum.Length > 0)
                                        account.EnableMwi = 1;
                                    else
                                        account.EnableMwi = 0;
                                    break;
                                case "EnableMwi":
                                    if (xn[item.NameInConfig] == null)
                                    {
                                        modifyNode4SpecialModel(line, item.NameInConfig, account.EnableMwi.ToString());
                                    }
                                    else
                                    {
                                        xn[item.NameInConfig].InnerText = account.EnableMwi.ToString();
                                    }
                                    break;
                                case "Hotline":
                                    if (xn[item.NameInConfig] == null)
                                    {
                                        modifyNode4SpecialModel(line, item.NameInConfig, account.HotLineNum);
                                    }
                                    else
                                    {
                                        xn[item.NameInConfig].InnerText = account.HotLineNum;
                                    }

                                    // Same rule as for MWI: a non-empty HotLineNum gives 1, and an
                                    // empty or null one gives 0. EnableHotline sees this only when
                                    // it comes later in ItemList.
                                    if (account.HotLineNum != null && account.HotLineNum.Length > 0)
                                        account.EnableHotLine = 1;
                                    else
                                        account.EnableHotLine = 0;
                                    break;
                                case "EnableHotline":
                                    if (xn[item.NameInConfig] == null)
                                    {
                                        modifyNode4SpecialModel(line, item.NameInConfig, account.EnableHotLine.ToString());
                                    }
                                    else
                                    {
                                        xn[item.NameInConfig].InnerText = account.EnableHotLine.ToString();
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    }
                }
            }
            catch
            {
                return false;
            }
            // Also reached when the entry has no child nodes and nothing was written.
            return true;
        }

        /*
         * for special model, such as X4 and X5, because sip_line_list is not 
         * same as sip_reg and sip_proxy, so cannot be modified with function 
         * above.
         */
        public void modifyNode4SpecialModel(int line, String path, String value)
        {
            String LIST_PATH = "EUI_CONFIG_MODULE/SIP_Line_List/SIP_Line_List_Entry";
            try
            {
                XmlNodeList xnList = rootNode.SelectNodes(LIST_PATH);
                if (xnList != null)
                {
                    XmlNode xn = xnList[line];

                    if (xn == null || xn.ChildNodes == null)
                        return;

                    if (xn[path] == null)
                        return;


                    xn[path].InnerText = value;
                }
            }
            catch
            {
            }
        }

        /*
         * modify xml node value
         */

        public bool ModifyNodeValue(String node, String value)
        {
            try
            {
                // An existing node is overwritten only when it has at most one child. Assigning
                // InnerText replaces that child, even an element, with text. A node with two or
                // more children is left as it is, and the method still returns true.
                XmlNode xn = rootNode.SelectSingleNode(node);

                if (xn == null)
                {
                    // For a missing node, the path is walked one '/' segment at a time from the
                    // root. Each middle segment reuses the first existing child with that name or
                    // creates one, and the last segment is always created and given the value. For
                    // example, "A/B/C" where only A exists reuses A, creates B under it and
                    // appends <C>value</C> to B.
                    String tmpNode = node;
                    String tmpNodeStr = null;
                    String nodeName = null;
                    XmlNode createNode = null;
                    XmlNode lastNode = rootNode;
                    int index = -1;
                    //Create the new node, and 'go' down the tree level by level

                    while (true)
                    {
                        index = tmpNode.IndexOf('/');
                        if (-1 != index)
                        {
                            nodeName = tmpNode.Substring(0, index); //node name
                            tmpNode = tmpNode.Substring(index + 1); //remaining items
                        }
                        else
                        {
                            nodeName = tmpNode;
                            createNode = xmlDoc.CreateNode(XmlNodeType.Element, nodeName, null);
                            createNode.InnerText = value;
                            lastNode.AppendChild(createNode);     //final attach
                            break;
                        }

                        createNode = lastNode.SelectSingleNode(nodeName);
                        if (createNode == null)
                        {
                            createNode = xmlDoc.CreateNode(XmlNodeType.Element, nodeName, null);
                            lastNode.AppendChild(createNode);
                        }

                        if (tmpNodeStr == null)
                            tmpNodeStr = nodeName;
                        else
                            tmpNodeStr = tmpNodeStr + '/' + nodeName;

                        // The parent for the next step is found again from the root by the path
                        // built so far, which gives the first match in document order.
                        lastNode = rootNode.SelectSingleNode(tmpNodeStr);
                    }
                }
                /* elements that have several children can't be changed */
                else if (xn != null && xn.ChildNodes != null && xn.ChildNodes.Count <= 1)
                {
                    xn.InnerText = value;
                }
            }
            catch
            {
                // Reached when rootNode is null or a segment is not a valid XPath or element name.
                // Nodes created before the error stay in the document.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes each element on its own line with no indent and CRLF line breaks, then puts the
        /// repair text back.
        /// </summary>
        public void FormatAndSave()
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.Indent = true;
            settings.IndentChars = string.Empty;
            settings.NewLineHandling = NewLineHandling.Replace;
            settings.NewLineChars = "\r\n";

            // A file that did not load, such as a text config, is left as it is.
            if (xmlDoc == null)
                return;
            using (XmlWriter xmlWriter = XmlWriter.Create(xmlFile, settings))
            {
                xmlDoc.Save(xmlWriter);
            }
            try
            {
                // When the first load succeeded, xmlRepair is null and this call throws. The catch
                // absorbs that, so only files repaired at load get the reverse replacement.
                xmlRepair.RestoreFile();
            }
            catch
            { }
        }

        /// <summary>
        /// Same as FormatAndSave but with the default indent and without the reverse repair step.
        /// </summary>
        public void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings();

            settings.Indent = true;
            settings.NewLineHandling = NewLineHandling.Replace;
            settings.NewLineChars = "\r\n";
            if (xmlDoc == null)
                return;
            using (XmlWriter xmlWriter = XmlWriter.Create(xmlFile, settings))
            {
                xmlDoc.Save(xmlWriter);
            }
        }

        /// <summary>
        /// Removes every node matching the XPath, then saves with FormatAndSave even when nothing
        /// matched or the removal failed.
        /// </summary>
        public void DeleteChildNode(String node)
        {
            try
            {
                XmlNodeList nodeList = rootNode.SelectNodes(node);
                if (nodeList != null)
                {
                    foreach (XmlNode xn in nodeList)
                    {
                        xn.ParentNode.RemoveChild(xn);
                    }
                }
            }
            catch
            { }

            FormatAndSave();
        }
        public void AddDialPlanChildNode(DialPlanCfgItem cfgItem)
        {
            try
            {
                // If the list element is missing it is created under cfgItem.Parent. When Parent
                // is also missing, nothing is added.
                XmlNode xn = rootNode.SelectSingleNode(cfgItem.ListPath);

                if (xn == null)
                {
                    XmlNode createNode = xmlDoc.CreateNode(XmlNodeType.Element, cfgItem.ListName, null);
                    XmlNode lastNode = rootNode.SelectSingleNode(cfgItem.Parent);
                    if (lastNode == null)
                        return;
                    lastNode.AppendChild(createNode);
                }

                // Each entry holds two child elements, id then rule, named by cfgItem and filled
                // with IdVal and mRuleVal.
                XmlNode addNode = xmlDoc.CreateNode(XmlNodeType.Element, cfgItem.ListEntryName, null);
                XmlNode idNode = xmlDoc.CreateNode(XmlNodeType.Element, cfgItem.IdName, null);
                XmlNode ruleNode = xmlDoc.CreateNode(XmlNodeType.Element, cfgItem.RuleName, null);
                idNode.InnerText = cfgItem.IdVal;
                ruleNode.InnerText = cfgItem.mRuleVal;
                addNode.AppendChild(idNode);
                addNode.AppendChild(ruleNode);

                /* add into xmlfile */
                XmlNode node = rootNode.SelectSingleNode(cfgItem.ListPath);
                if (node != null)
                {
                    node.AppendChild(addNode);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the root's Model element from li and saves. RemoveAll clears both the children
        /// and the attributes of an existing Model.
        /// </summary>
        public void modifyModelNode4SysCfg(List<ConfigItem> li)
        {
            try
            {
                XmlNode xn = rootNode.SelectSingleNode("Model"); //check the node exist or not

                if (xn == null)
                {
                    XmlNode createNode = xmlDoc.CreateNode(XmlNodeType.Element, "Model", null);
                    XmlNode lastNode = rootNode;
                    lastNode.AppendChild(createNode);
                    xn = rootNode.SelectSingleNode("Model");
                }
                else
                {
                    xn.RemoveAll();
                }

                // Each item becomes an element whose name and text are its Description, with a
                // version attribute from ModelVersion. For example, Description "X4" gives <X4
                // version="...">X4</X4>. A Description that isn't a valid element name throws, and
                // Save is then skipped.
                foreach (var e in li)
                {
                    XmlNode xnode = xmlDoc.CreateNode(XmlNodeType.Element, e.Description, null);
                    xnode.InnerText = e.Description;
                    XmlAttribute xa = xmlDoc.CreateAttribute("version");
                    xa.InnerText = e.ModelVersion;
                    xnode.Attributes.Append(xa);
                    xn.AppendChild(xnode);
                }
                Save();
            }
            catch { }
        }

        /// <summary>
        /// Removes the first Model child named by item.Description and saves. A missing node leaves
        /// both the document and the file unchanged.
        /// </summary>
        public void removeModelNode4SysCfg(ConfigItem item)
        {
            try
            {
                XmlNode xn = rootNode.SelectSingleNode("Model/" + item.Description);

                if (xn == null)
                {
                    return;
                }

                xn.ParentNode.RemoveChild(xn);
                Save();
            }
            catch
            { }
        }


        /***********************************************
         * @fn getFunctionKeyEntry
         * @return return xml_node list 
         *        FunctionKey {id value type}
         ***********************************************/
        public List<SolmeRo.DssKey.FunctionKey> getFunctionKeyEntry(String nodePath)
        {

            // nodePath is taken as a tag name, not an XPath. GetElementsByTagName matches elements
            // with that name at any depth below the root. A null rootNode throws to the caller.
            SolmeRo.DssKey.FunctionKeyHelper funHelper = new SolmeRo.DssKey.FunctionKeyHelper();

            List<SolmeRo.DssKey.FunctionKey> FunKeyList = new List<SolmeRo.DssKey.FunctionKey>();
            XmlNodeList funKeyXmlNodeList = rootNode.GetElementsByTagName(nodePath);
            if (funKeyXmlNodeList != null)
            {
                foreach (XmlNode xn in funKeyXmlNodeList)
                {
                    SolmeRo.DssKey.FunctionKey node = new SolmeRo.DssKey.FunctionKey();
                    if (xn.ChildNodes != null)
                    {
                        // ID, Type, Value and Title are copied by child name, and a later
                        // duplicate overwrites an earlier one. Other children are ignored.
                        foreach (XmlNode chdNode in xn.ChildNodes)
                        {
                            switch (chdNode.Name)
                            {
                                case "ID":
                                    node.Id = chdNode.InnerText;
                                    break;
                                case "Type":
                                    node.Type = chdNode.InnerText;
                                    break;
                                case "Value":
                                    node.Value = chdNode.InnerText;
                                    break;
                                case "Title":
                                    node.Title = chdNode.InnerText;
                                    break;
                                default:
                                    break;
                            }
                        }
                        funHelper.parsefunKeyVal(node);
                        FunKeyList.Add(node);
                    }
                }
            }

            return FunKeyList;
        }

        /******************************************************
         * @fn addFunctionKeyEntry
         * @brief append function key entries to the Function_Key node
         * @param list of SolmeRo.DssKey.FunctionKey
         ******************************************************/
        public void addFunctionKeyEntry(List<SolmeRo.DssKey.FunctionKey> funKeyList)
        {

            // Appends one Function_Key_Entry per key, in list order, to the first Function_Key
            // element. Type and Value go through the helper's conversions. Nothing is added when
            // no such element exists, and nothing is saved.
            SolmeRo.DssKey.FunctionKeyHelper funHelper = new SolmeRo.DssKey.FunctionKeyHelper();

            XmlNodeList funXmlNodeList = rootNode.GetElementsByTagName("Function_Key");
            XmlNode node = funXmlNodeList[0];
            if (node != null)
            {
                foreach (SolmeRo.DssKey.FunctionKey fun in funKeyList)
                {
                    XmlNode addNode = xmlDoc.CreateNode(XmlNodeType.Element, "Function_Key_Entry", null);
                    XmlNode id = xmlDoc.CreateNode(XmlNodeType.Element, "ID", null);
                    id.InnerText = fun.Id;
                    XmlNode type = xmlDoc.CreateNode(XmlNodeType.Element, "Type", null);
                    type.InnerText = funHelper.getType(fun.Type);
                    XmlNode value = xmlDoc.CreateNode(XmlNodeType.Element, "Value", null);
                    value.InnerText = funHelper.getValueByKey(fun);
                    XmlNode title = xmlDoc.CreateNode(XmlNodeType.Element, "Title", null);
                    title.InnerText = fun.Title;

                    addNode.AppendChild(id);
                    addNode.AppendChild(type);
                    addNode.AppendChild(value);
                    addNode.AppendChild(title);
                    node.AppendChild(addNode);

                }
            }
        }


        /******************************************************
         * @fn clear function key value
         ******************************************************/
        public void clearFunctionKeyEntry()
        {
            // Clears the children and attributes of the first Function_Key element. When none
            // exists, the indexer gives null and RemoveAll throws to the caller.
            XmlNodeList funXmlNodeList = rootNode.GetElementsByTagName("Function_Key");
            XmlNode node = funXmlNodeList[0];
            node.RemoveAll();
        }


        /******************************************************
         * @fn Exist the node or not
         ******************************************************/
        public bool existXmlNode(string nodePath)
        {
            // Matches by tag name among descendants of the root at any depth; the root element
            // itself is not counted.
            if (rootNode == null)
                return false;
            XmlNodeList nodes = rootNode.GetElementsByTagName(nodePath);
            if (nodes.Count > 0)
                return true;
            return false;
        }
    }
}
