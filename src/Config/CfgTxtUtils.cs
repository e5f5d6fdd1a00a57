using System;
using System.Collections.Generic;
using SolmeRo.DssKey;

namespace SolmeRo.Config
{
    /// <summary>
    /// A phone's text config: lines of "&lt;name padded with spaces&gt;:&lt;value&gt;", module headers
    /// such as &lt;NET CONFIG MODULE&gt; and tags such as --Function Key--.
    /// </summary>
    class CfgTxtUtils
    {
        public CfgTxtUtils(string file)
        {
            throw new NotImplementedException();
        }

        public void save(string file)
        {
            throw new NotImplementedException();
        }

        public string parseValue(string nameInConfig)
        {
            throw new NotImplementedException();
        }

        public string getValue(string key)
        {
            throw new NotImplementedException();
        }

        public bool modifyLine(string key, string value)
        {
            throw new NotImplementedException();
        }

        public int getPosition(string text)
        {
            throw new NotImplementedException();
        }

        public int AmountStartWith(string text)
        {
            throw new NotImplementedException();
        }

        public void delRange(int index, int count)
        {
            throw new NotImplementedException();
        }

        public void addRange(int index, List<string> lines)
        {
            throw new NotImplementedException();
        }

        public bool IsNewPlatform(string module)
        {
            throw new NotImplementedException();
        }

        public List<FunctionKey> getProperty(string prefix)
        {
            throw new NotImplementedException();
        }

        public Dictionary<string, Dictionary<string, string>> getModuleProperty(string prefix)
        {
            throw new NotImplementedException();
        }

        public string generateLine(string key, string value)
        {
            throw new NotImplementedException();
        }
    }
}
