using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SolmeRo.DssKey;

namespace SolmeRo.Config
{
    /// <summary>
    /// A phone's text config: lines of "&lt;name padded with spaces&gt;:&lt;value&gt;", module headers
    /// such as &lt;NET CONFIG MODULE&gt; and tags such as --Function Key--.
    /// </summary>
    class CfgTxtUtils
    {
        private List<string> mLines = null;

        public CfgTxtUtils(string file)
        {
            mLines = new List<string>(File.ReadAllLines(file));
        }

        public void save(string file)
        {
            File.WriteAllLines(file, mLines);
        }

        /// <summary>
        /// The text key for a system config path: its last segment with '_' read as ' ', so
        /// "NET_CONFIG_MODULE/WAN_IP" gives "WAN IP". A key passes through unchanged.
        /// </summary>
        public string parseValue(string nameInConfig)
        {
            return nameInConfig.Substring(nameInConfig.LastIndexOf('/') + 1).Replace('_', ' ');
        }

        /// <summary>
        /// The value of the first line whose name, trailing spaces removed, is the key; null when
        /// no line has it.
        /// </summary>
        public string getValue(string key)
        {
            int index = findLine(key);
            if (index < 0)
                return null;
            return mLines[index].Substring(mLines[index].IndexOf(':') + 1);
        }

        /// <summary>
        /// Sets the value of the first line with the key; the name part is kept as it was.
        /// </summary>
        public bool modifyLine(string key, string value)
        {
            int index = findLine(key);
            if (index < 0)
                return false;
            mLines[index] = mLines[index].Substring(0, mLines[index].IndexOf(':') + 1) + value;
            return true;
        }

        public int getPosition(string text)
        {
            return mLines.FindIndex(line => line.StartsWith(text));
        }

        public int AmountStartWith(string text)
        {
            return mLines.FindAll(line => line.StartsWith(text)).Count;
        }

        public void delRange(int index, int count)
        {
            mLines.RemoveRange(index, count);
        }

        public void addRange(int index, List<string> lines)
        {
            mLines.InsertRange(index, lines);
        }

        /// <summary>
        /// The new platform writes its module headers with underscores, as &lt;NET_CONFIG_MODULE&gt;.
        /// </summary>
        public bool IsNewPlatform(string module)
        {
            return getPosition("<" + module + ">") >= 0;
        }

        /// <summary>
        /// The function keys from the lines "Fkey&lt;N&gt; Type", "Fkey&lt;N&gt; Value" and
        /// "Fkey&lt;N&gt; Title", one key for each run of lines with the same number that names each
        /// property once, so that the new platform's blocks, which number their keys again from 1,
        /// each give their own keys.
        /// </summary>
        public List<FunctionKey> getProperty(string prefix)
        {
            List<FunctionKey> keys = new List<FunctionKey>();
            FunctionKey key = null;
            HashSet<string> properties = new HashSet<string>();
            foreach (KeyValuePair<Match, string> property in PropertyLines(prefix, "\\w+"))
            {
                Match match = property.Key;
                string id = match.Groups[1].Value;
                if (key == null || key.Id != id || !properties.Add(match.Groups[2].Value))
                {
                    key = new FunctionKey();
                    key.Id = id;
                    keys.Add(key);
                    properties.Clear();
                    properties.Add(match.Groups[2].Value);
                }

                string value = property.Value;
                switch (match.Groups[2].Value)
                {
                    case "Type":
                        key.Type = value;
                        break;
                    case "Value":
                        key.Value = value;
                        break;
                    case "Title":
                        key.Title = value;
                        break;
                    default:
                        break;
                }
            }
            return keys;
        }

        /// <summary>
        /// For each "&lt;prefix&gt;&lt;N&gt;" its properties: "Item1 Rule" gives Item1 -&gt; Rule -&gt; value.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> getModuleProperty(string prefix)
        {
            Dictionary<string, Dictionary<string, string>> modules = new Dictionary<string, Dictionary<string, string>>();
            foreach (KeyValuePair<Match, string> property in PropertyLines(prefix, ".+"))
            {
                string id = property.Key.Groups[1].Value;
                if (!modules.ContainsKey(id))
                    modules.Add(id, new Dictionary<string, string>());
                modules[id][property.Key.Groups[2].Value] = property.Value;
            }
            return modules;
        }

        /// <summary>
        /// The lines named "&lt;prefix&gt;&lt;N&gt; &lt;property&gt;", trailing spaces removed: the match of the
        /// name (group 1 the id, group 2 the property) and the line's value.
        /// </summary>
        private IEnumerable<KeyValuePair<Match, string>> PropertyLines(string prefix, string property)
        {
            Regex regex = new Regex("^(" + Regex.Escape(prefix) + "\\d+) (" + property + ")$");
            foreach (string line in mLines)
            {
                int colon = line.IndexOf(':');
                Match match = colon < 0 ? Match.Empty : regex.Match(line.Substring(0, colon).TrimEnd());
                if (match.Success)
                    yield return new KeyValuePair<Match, string>(match, line.Substring(colon + 1));
            }
        }

        /// <summary>
        /// A line for the key, its name padded as far as the file's first padded name.
        /// </summary>
        public string generateLine(string key, string value)
        {
            int width = 0;
            string padded = mLines.Find(line => line.IndexOf(':') > 0 && line[line.IndexOf(':') - 1] == ' ');
            if (padded != null)
                width = padded.IndexOf(':');
            return key.PadRight(width) + ":" + value;
        }

        private int findLine(string key)
        {
            string name = key.TrimEnd(' ');
            return mLines.FindIndex(line => line.IndexOf(':') >= 0
                && line.Substring(0, line.IndexOf(':')).TrimEnd(' ') == name);
        }
    }
}
