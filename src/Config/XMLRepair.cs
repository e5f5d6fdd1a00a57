/*
 * Rewrites a config file's text in place by replacing three fixed strings with fixed replacements.
 * CfgXmlUtils calls RepairXML after a failed load, before its second attempt, and RestoreFile
 * applies the same pairs in the opposite direction.
 */
using System;
using System.Text;
using System.IO;


namespace SolmeRo.Config
{
    class XMLRepair
    {
        private const String ERROR_STR_CLOG = "BW_Calllogs_Conf_:";
        private const String ERROR_STR_DIR = "BW_Directory_Conf:";
        private const String ERROR_STR_DEV = "<DEVICEMANAGERMODULE>";

        private const String TO_STR_CLOG = "BW_Calllogs_Conf";
        private const String TO_STR_DIR = "BW_Directory_Conf";
        private const String TO_STR_DEV = "DEVICEMANAGERMODULE";

        private String mFile = null;

        public XMLRepair(String file)
        {
            mFile = file;
        }

        public Boolean RepairXML()
        {
            String[] errStr = { ERROR_STR_CLOG, ERROR_STR_DIR, ERROR_STR_DEV };
            String[] toStr = { TO_STR_CLOG, TO_STR_DIR, TO_STR_DEV };

            return ReplaceText(errStr, toStr);
        }

        /// <summary>
        /// Reads the whole file as UTF-8 and closes the reader before the writer truncates the same
        /// path. It then applies each pair to every occurrence, in array order. Any IO error gives
        /// false.
        /// </summary>
        private Boolean ReplaceText(String[] oldValue, String[] newValue)
        {
            try
            {
                String inf = String.Empty;
                using (StreamReader sr = new StreamReader(mFile, Encoding.GetEncoding("utf-8")))
                {
                    inf = sr.ReadToEnd();
                }

                using (StreamWriter sw = new StreamWriter(mFile, false, Encoding.GetEncoding("utf-8")))
                {
                    for (int i = 0; i < oldValue.Length; i++)
                    {
                        inf = inf.Replace(oldValue[i], newValue[i]);
                    }
                    sw.Write(inf);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Puts the original strings back by replacing every occurrence of each replacement form,
        /// whether or not RepairXML produced it.
        /// </summary>
        public Boolean RestoreFile()
        {
            String[] errStr = { ERROR_STR_CLOG, ERROR_STR_DIR, ERROR_STR_DEV };
            String[] toStr = { TO_STR_CLOG, TO_STR_DIR, TO_STR_DEV };

            return ReplaceText(toStr, errStr);
        }
    }
}
