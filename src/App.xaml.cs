/*
 * Reads the language name at Common/SysLanguage in _sys/sysCfg.xml, applies it to the startup
 * thread's culture and UI culture, and loads that language. It uses en-US when the name can't be
 * read.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Threading;
using SolmeRo.Config;

namespace SolmeRo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {

            String language = null;

            try
            {
                CfgXmlUtils cfgXmlUtils = new CfgXmlUtils("_sys/sysCfg.xml");
                // If the file or node is missing, GetXmlNode returns null, so .Value throws and
                // the catch picks en-US. The name itself is turned into a culture outside the try.
                language = cfgXmlUtils.GetXmlNode("Common/SysLanguage").Value;
            }
            catch
            {
                language = "en-US";
            }

            Thread.CurrentThread.CurrentCulture = new CultureInfo(language);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
            Lang.LoadLanguage(language);
            base.OnStartup(e);
        }
    }
}
