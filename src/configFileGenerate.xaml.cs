/*
 * Hosts the config-generation frame and holds the settings its child pages read: model, template
 * path, output folder and system config path. The folder and config path are relative, so they
 * resolve against the working directory. On load it opens ConfigTemplateEdit as the first page,
 * with back navigation turned off.
 */
using System.Windows;
using System.Windows.Controls;
using C1.WPF.DataGrid;
using MahApps.Metro.Controls;
using SolmeRo.Config;

namespace SolmeRo
{
    /// <summary>
    /// ConfigPage.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigPage : Page
    {
        public ConfigPage(MainWindow wind)
        {
            MainWind = wind;
            this.DirConfigFiles = "configFiles";
            this.SysConfigPath = "_sys/sysCfg.xml";
            InitializeComponent();
        }


        public string Model { get; set; }

        public string TemplateFilePath { get; set; }

        public string DirConfigFiles { get; set; }

        public string SysConfigPath { get; set; }

        public MainWindow MainWind { get; set; }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ConfigTemplateEdit page = new ConfigTemplateEdit(this);
            page.GoBackEnable = false;
            ConfigFrame.NavigationService.Navigate(page);
        }
    }
}
