/*
 * Converts function-key entries between the configuration text's numeric codes and packed value
 * strings, and the display texts the UI edits. getFunKeyList reads every "Fkey" entry through
 * CfgTxtUtils and runs parsefunKeyVal on each. That call splits the raw value into Value, Sip,
 * Subtype and SubtypeCode, and replaces the numeric Type with its display text. On save,
 * funKeyToLines calls getType and getValueByKey to turn each key back into Type, Title and Value
 * lines. Reverse lookups compare against Lang texts fetched when the instance was built, so
 * display values must come from those same texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using SolmeRo.DB;
using System.Windows;
using SolmeRo.Config;

/// <summary>
/// FunctionKeyHelper 用于处理各类型键配置的转换，界面转化为配置文件中的相应值。
/// </summary>

namespace SolmeRo.DssKey
{
    class FunctionKeyHelper
    {
        /// <summary>
        /// Returns the live dictionary, so a caller that edits it changes what getType and
        /// parsefunKeyVal resolve.
        /// </summary>
        public Dictionary<int, string> TypeVals
        {
            get { return typeVals; }
        }

        /// <summary>
        /// Holds four tables in the order none, memory key, line, key event; each maps a subtype
        /// display text to the display text of the type it belongs to.
        /// </summary>
        public List<Dictionary<string, string>> SubtypeList
        {
            get { return subtypeList; }
        }

        private Dictionary<int, string> typeVals = null;
        /// <summary>
        /// Maps account index 0 to 6 to "SIP0" to "SIP6". parsefunKeyVal indexes it with the single
        /// digit after '@', so digits 7 to 9 throw KeyNotFoundException.
        /// </summary>
        private Dictionary<int, string> sipVals = null;
        /// <summary>
        /// Memory keys use it for the part after '/', and key events for their whole value. Reverse
        /// lookups by text take the first code in insertion order whose text matches.
        /// </summary>
        private Dictionary<string, string> subtypeVals = null;
        private Dictionary<string, string> defaultType = null;
        private Dictionary<string, string> memoryKeyType = null;
        private Dictionary<string, string> eventKeyType = null;
        private Dictionary<string, string> lineType = null;
        private List<Dictionary<string, string>> subtypeList = null;

        /// <summary>
        /// 构造函数，实例化做数据如下：
        /// typeVals, 类型名称：键值
        /// sipVals, 账号代号：值
        /// subtypeVals， 子类型转换
        /// </summary>
        public FunctionKeyHelper()
        {
            typeVals = new Dictionary<int, string>();
            typeVals.Add(0, Lang.GetDynamicString("strNone"));
            typeVals.Add((int)FunKeyType.MemoryKey, Lang.GetDynamicString("strMemoryKey"));
            typeVals.Add((int)FunKeyType.Line, Lang.GetDynamicString("strLine"));
            typeVals.Add((int)FunKeyType.KeyEvent, Lang.GetDynamicString("strKeyEvent"));

            // Config subtype code to display text. Both "f" and "fb" show as strSpeedDial, so
            // getValueByKey keeps the code a key was loaded with while its text is unchanged.
            subtypeVals = new Dictionary<string, string>();
            // The "" code carries the None text, so a key event whose subtype is None saves as an
            // empty value.
            subtypeVals.Add("", Lang.GetDynamicString("strNone"));
            subtypeVals.Add("f", Lang.GetDynamicString("strSpeedDial"));
            subtypeVals.Add("bc", "BLF/NEW CALL");
            subtypeVals.Add("bb", "BLF/BXFER");
            subtypeVals.Add("ba", "BLF/AXFER");
            subtypeVals.Add("p", "Presence");
            subtypeVals.Add("cb", Lang.GetDynamicString("strCallPark"));
            subtypeVals.Add("fb", Lang.GetDynamicString("strSpeedDial"));

            subtypeVals.Add("F_MWI", "MWI");
            subtypeVals.Add("F_HEADSET", Lang.GetDynamicString("strHeadset"));
            subtypeVals.Add("F_DND", Lang.GetDynamicString("strNotDisturb"));
            subtypeVals.Add("F_HOTDESKING", "Hot Desking");
            subtypeVals.Add("F_AGENT", Lang.GetDynamicString("strAgent"));
           
            defaultType = new Dictionary<string, string>();
            defaultType.Add(Lang.GetDynamicString("strNone"), Lang.GetDynamicString("strNone"));


            memoryKeyType = new Dictionary<string, string>();
            memoryKeyType.Add(Lang.GetDynamicString("strNone"), Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add("BLF/NEW CALL", Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add("BLF/AXFER", Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add("BLF/BXFER", Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add(Lang.GetDynamicString("strSpeedDial"), Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add("Presence", Lang.GetDynamicString("strMemoryKey"));
            memoryKeyType.Add(Lang.GetDynamicString("strCallPark"), Lang.GetDynamicString("strMemoryKey"));

            eventKeyType = new Dictionary<string, string>();
            eventKeyType.Add(Lang.GetDynamicString("strNone"), Lang.GetDynamicString("strKeyEvent"));
            eventKeyType.Add("MWI", Lang.GetDynamicString("strKeyEvent"));
            eventKeyType.Add(Lang.GetDynamicString("strHeadset"), Lang.GetDynamicString("strKeyEvent"));
            eventKeyType.Add(Lang.GetDynamicString("strNotDisturb"), Lang.GetDynamicString("strKeyEvent"));
            eventKeyType.Add("Hot Desking", Lang.GetDynamicString("strKeyEvent"));
            eventKeyType.Add(Lang.GetDynamicString("strAgent"), Lang.GetDynamicString("strKeyEvent"));

            lineType = new Dictionary<string, string>();
            lineType.Add(Lang.GetDynamicString("strNone"), Lang.GetDynamicString("strLine"));


            sipVals = new Dictionary<int, string>();
            sipVals.Add(0, "SIP0");
            sipVals.Add(1, "SIP1");
            sipVals.Add(2, "SIP2");
            sipVals.Add(3, "SIP3");
            sipVals.Add(4, "SIP4");
            sipVals.Add(5, "SIP5");
            sipVals.Add(6, "SIP6");

            subtypeList = new List<Dictionary<string, string>>();
            subtypeList.Add(defaultType);
            subtypeList.Add(memoryKeyType);
            subtypeList.Add(lineType);
            subtypeList.Add(eventKeyType);
        }


        /// <summary>
        /// 解析界面值，传入的值是配置文件中的字符串值。
        /// </summary>
        /// <param name="funKey"></param>
        public void parsefunKeyVal(FunctionKey funKey)
        {
            // Value is cleared and Subtype reset first, so any part not found in data ends up
            // empty or None instead of keeping the raw string.
            string data = funKey.Value;
            funKey.Value = "";
            funKey.Subtype = Lang.GetDynamicString("strNone");
            
            // Type must still hold the numeric config code here. The method ends by replacing it
            // with display text, so running it twice on one key makes int.Parse throw
            // FormatException.
            switch (int.Parse(funKey.Type))
            {
                case (int)FunKeyType.MemoryKey:
                    // Memory-key values look like number@digit/code. For example "1001@1/bc" gives
                    // Value "1001", Sip "SIP1", Subtype "BLF/NEW CALL" and SubtypeCode "bc".
                    // Without '@', Value stays empty and Sip is not set.
                    int at = data.IndexOf("@");
                    if (!(at < 0))
                    {
                        funKey.Value = data.Substring(0, at);

                        // Only the one character after '@' is read. A non-digit throws
                        // FormatException, and an '@' as the last character throws
                        // ArgumentOutOfRangeException.
                        int sipValsKey = Int32.Parse(data.Substring(at + 1, 1));
                        funKey.Sip = sipVals[sipValsKey];
                    }

                    // Everything after the first '/' is taken as the subtype code. A code not in
                    // subtypeVals leaves Subtype at None and SubtypeCode untouched.
                    at = data.IndexOf("/");
                    if (!(at < 0))
                    {
                        if (subtypeVals.ContainsKey(data.Substring(at + 1)))
                        {
                            funKey.Subtype = subtypeVals[data.Substring(at + 1)];
                            funKey.SubtypeCode = data.Substring(at + 1);
                        }
                    }
                
                    break;
                case (int)FunKeyType.Line:
                    // A line key's whole value is its account text, for example "SIP2"; it is
                    // stored without being checked against sipVals.
                    funKey.Sip = data;
                    break;
                case (int)FunKeyType.KeyEvent:
                    // A key event's whole value is a code such as "F_DND"; an unknown code leaves
                    // Subtype at None.
                    if (subtypeVals.ContainsKey(data))
                    {
                        funKey.Subtype = subtypeVals[data];
                    }
                    break;
                default:
                    break;
            }

            // Codes outside typeVals display as None, which getType later saves as "0".
            if (typeVals.ContainsKey(int.Parse(funKey.Type)))
                funKey.Type = typeVals[int.Parse(funKey.Type)];
            else
                funKey.Type = typeVals[0];
        }


        /// <summary>
        /// 根据类型的界面显示值匹配出配置文件中对应的类型的值。
        /// </summary>
        /// <param name="type">类型界面显示的值</param>
        /// <returns>配置文件中对应的类型的值</returns>
        public string getType(string type)
        {
            // Looks up the code by display text. With no match, FirstOrDefault yields a default
            // pair whose Key is 0, so an unknown or null text returns "0".
            string key = typeVals.FirstOrDefault(q => q.Value == type).Key.ToString();
            return key;
        }


        /// <summary>
        /// 根据界面操作匹配出配置文件中对应的类型的值。
        /// </summary>
        /// <param name="funKey">可操作界面对象，传入引用</param>
        /// <returns>配置文件中对应的类型的值</returns>
        public string getValueByKey(FunctionKey funKey)
        {
            string data = "";
            string type = getType(funKey.Type);
            // type is always the ToString of an int from getType, so this parse cannot fail.
            switch (int.Parse(type))
            {
                case (int)FunKeyType.MemoryKey:
                    // Turns the Sip text back into its index, for example "SIP1" gives "1". A null
                    // or unknown Sip gives "0".
                    string sip = sipVals.FirstOrDefault(q => q.Value == funKey.Sip).Key.ToString();
                    if (!funKey.Subtype.Trim().Equals(Lang.GetDynamicString("strNone")))
                    {
                        // SubtypeCode is used only while it still maps to the current Subtype
                        // text, so a subtype changed in the UI is resolved again by text. For
                        // example Value "1001", Sip "SIP1" and Subtype "BLF/NEW CALL" give
                        // "1001@1/bc".
                        string subType = funKey.SubtypeCode != null && subtypeVals[funKey.SubtypeCode] == funKey.Subtype
                            ? funKey.SubtypeCode : subtypeVals.FirstOrDefault(q => q.Value == funKey.Subtype).Key.ToString();
                        data = funKey.Value + "@" + sip + "/" + subType;
                    }
                    else
                    {
                        // With no subtype, the '/' part is left off, for example "1001@1".
                        data = funKey.Value + "@" + sip;
                    } 
                    break;
                case (int)FunKeyType.Line:
                    // A line key never given an account saves as "SIP0".
                    if (funKey.Sip == null)
                    {
                        data = sipVals[0];
                    }
                    else
                    {
                        data = funKey.Sip;
                    }
                    break;
                case (int)FunKeyType.KeyEvent:
                    // A text with no matching code leaves Key null, so the saved value is null.
                    // The None text maps to the "" code.
                    data = subtypeVals.FirstOrDefault(q => q.Value == funKey.Subtype).Key;
                    break;
                // None and unknown types save an empty value.
                default:
                    break;
            }
            return data;
        }

        /// <summary>
        /// 获取配置文件的所有DSSKey List
        /// </summary>
        /// <returns>DSSKey对象列表</returns>
        public List<FunctionKey> getFunKeyList(CfgTxtUtils cfgTxtUtils)
        {
            // The entries are converted in place to display form. These same objects, once edited
            // in the UI, are what funKeyToLines turns back into lines.
            List<FunctionKey> funKeyList = cfgTxtUtils.getProperty("Fkey");
            
            foreach (FunctionKey funKey in funKeyList)
            {
                parsefunKeyVal(funKey);
            }

            return funKeyList;
        }


        /// <summary>
        /// DSSKey 对象转换为依次配置文件中的文本行，方便保存。
        /// </summary>
        /// <param name="funKeyList"></param>
        /// <returns></returns>
        public List<string> funKeyToLines(CfgTxtUtils cfgTxtUtils, List<FunctionKey> funKeyList, bool IsNewPlatform)
        {
            List<string> rtnLines = new List<string>();
            // Counter for the marker lines. It starts at 2 and stops after 5, so at most four
            // markers are written, numbered 2 to 5.
            int dsskeyLabel = 2;
            foreach (FunctionKey funKey in funKeyList)
            {

                /*
                 * 保存时 将Type 类型 变为 导出的数字类型
                 */
                string key = funKey.Id + " Type";
                // Type is written first, converted back to its numeric code. getType and
                // getValueByKey both need Type to still hold a display text from typeVals.
                string val = cfgTxtUtils.generateLine(key, getType(funKey.Type));
                rtnLines.Add(val);

                /*
                 * 转换Title为对应的 Label
                 */
                key = funKey.Id + " Title";
                val = cfgTxtUtils.generateLine(key, funKey.Title);
                rtnLines.Add(val);


                key = funKey.Id + " Value";
                // getValueByKey packs Value, Sip and Subtype back into one config string.
                val = cfgTxtUtils.generateLine(key, getValueByKey(funKey));
                rtnLines.Add(val);


                /// <summary>
                /// 由于新旧机型固件的不兼容。新固件增加了 面板键相关的行
                /// </summary>
                if (funKey.Id == "Fkey12" && IsNewPlatform)
                {
                    if (dsskeyLabel <= 5)
                    {
                        val = "--" + "Dsskey Config" + dsskeyLabel + "--:";
                        dsskeyLabel++;

                        rtnLines.Add(val);
                    }
                }

            }

            return rtnLines;
        }
    }
}
