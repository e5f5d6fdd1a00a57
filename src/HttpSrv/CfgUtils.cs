/*
 * Prepares a per-model configuration file under the CFG directory and edits its XML nodes through
 * CfgXmlUtils. CreateFileIfNotExist makes the model's folder and copies the template
 * _sys/upgTmp.cfg into it if no file exists yet. SetUpgradeUrl then sets the image URL node,
 * always in two passes: the "version" node is raised by 0.0001 and saved, then the file is
 * reopened, the target node is written and saved again.
 */
using System.Globalization;
using System.IO;
namespace SolmeRo.HttpSrv
{
    class CfgUtils
    {
        public const string CFG_DIR = "CFG";
        public const string DEV_CFGS_DIR = "configFiles";

        private const string VER = "version";
        private const string IMG_URL = "AUTOUPDATE_CONFIG_MODULE/Auto_Image_Url";
        private const string UPG_TMP_FILE = @"_sys/upgTmp.cfg";

        private static bool CreateDirIfNotExist(string dir)
        {
            if (Directory.Exists(dir))
            {
                return true;
            }
            else
            {
                Directory.CreateDirectory(dir);
                // Checks again after creating, so the result reports whether the folder is really
                // there.
                return Directory.Exists(dir);
            }
        }

        public static bool FileExist(string file)
        {
            return File.Exists(file);
        }

        public static void CopyFile(string srcFile, string destFile)
        {
            File.Copy(srcFile, destFile, true);
        }

        public static string CreateFileIfNotExist(string model)
        {
            if (CreateDirIfNotExist(CFG_DIR + "/" + model))
            {
                // For model "X1" this gives "CFG/X1/X1.cfg"; paths are relative to the process's
                // current directory.
                string file = CFG_DIR + "/" + model + "/" + model.ToString() + ".cfg";
                // An existing file is kept as it is; only a missing one is filled from the
                // template.
                if (!FileExist(file)) CopyFile(UPG_TMP_FILE, file);
                return file;
            }
            return null;
        }

        public static bool SetUpgradeUrl(string file, string url)
        {
            return ModifyCfg(file, IMG_URL, url);
        }

        public static bool CfgVerUp(string file, string node)
        {
            SolmeRo.Config.CfgXmlUtils xutil = new SolmeRo.Config.CfgXmlUtils(file);

            string value = (string)xutil.GetNodeValue(node);
            // Invariant culture makes "1.5" parse and print with a dot on any locale, so "1.5"
            // becomes about 1.5001; a value that is not a number makes float.Parse throw.
            float newVal = float.Parse(value, CultureInfo.InvariantCulture) + 0.0001f;
            bool ret = xutil.ModifyNodeValue(node, newVal.ToString(CultureInfo.InvariantCulture));
            // Saves only when the node was actually changed.
            if (ret) xutil.FormatAndSave();
            return ret;
        }

        private static bool ModifyCfg(string file, string node, string value)
        {
            // A null path from CreateFileIfNotExist ends here with false, and nothing is read or
            // written.
            if (file == null) return false;
           
            //  先保存，避免自动生成的说明对不上
            bool ret = CfgVerUp(file, VER);
            if (ret)
            {
                SolmeRo.Config.CfgXmlUtils xutil = new SolmeRo.Config.CfgXmlUtils(file);
                ret = xutil.ModifyNodeValue(node, value);
                xutil.FormatAndSave();
            }
           
            return ret;
        }
    }
}
