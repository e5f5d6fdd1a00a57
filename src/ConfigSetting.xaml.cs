/*
 * Edits two groups of settings in the system config XML: the default web login account and PIN,
 * and a list of model names, each with a base version. OnLoaded fills the account fields from the
 * DeviceHandler singleton and reads the Model node into modelItemList, adding one combo entry per
 * item in the same order. ModelCBox's selected index is therefore used directly as an index into
 * modelItemList. Version edits go into the selected item in memory, SaveBaseVer writes the whole
 * list, and DeleteBaseVer removes the selected model from file, list and combo together.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolmeRo.Config;
using SolmeRo.DB;
using System.Text.RegularExpressions;

namespace SolmeRo
{
    /// <summary>
    /// Interaction logic for ConfigSetting.xaml
    /// </summary>
    public partial class ConfigSetting : System.Windows.Controls.Page
    {
        /// <summary>
        /// Relative path; every CfgXmlUtils instance made on this page reads and writes this file.
        /// </summary>
        private const string SYS_CFG_FILE = "_sys/sysCfg.xml";
        private CfgXmlUtils mLocalCfg = null;
        private DeviceHandler mDevHandler = null;
        /// <summary>
        /// Kept in step with ModelCBox.Items, so position i in one is position i in the other;
        /// ModelChanged, VerChanged and DeleteBaseVer depend on this.
        /// </summary>
        private List<ConfigItem> modelItemList = new List<ConfigItem>();
        public ConfigSetting()
        {
            InitializeComponent();
        }


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fetched first because the account fields here and every later handler read from it.
            mDevHandler = DeviceHandler.GetInstance();
            //加载默认登入密码
            webAccount.Text = mDevHandler.DefaultWebAccount;
            webPin.Text = mDevHandler.DefaultWebPin;
            //加载bin文件基础版本
            mLocalCfg = new CfgXmlUtils(SYS_CFG_FILE);
            // Must run after mLocalCfg exists, since it reads the Model node through it.
            prepareParameter();
        }

        private void prepareParameter()
        {
            // When the Model node or its item list is missing, modelItemList stays empty, and the
            // first save creates the node.
            ConfigNode modelNode = mLocalCfg.GetXmlNode("Model");
            if (modelNode != null && modelNode.ItemList != null)
            {
                modelItemList = modelNode.ItemList;
                foreach (ConfigItem modelItem in modelItemList)
                {
                    ComboBoxItem boxItem = new ComboBoxItem();
                    boxItem.Content = modelItem.Description;
                    ModelCBox.Items.Add(boxItem);
                }
            }
        }

        //更改默认密码
        private void SaveWebAccount(object sender, RoutedEventArgs e)
        {
            // Nothing is written and the handler's defaults are left as they were unless the
            // confirmation returns true.
            if (UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strApply") + "?", Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
            {
                // A fresh reader is used here and then kept as mLocalCfg, so the model saves that
                // write mLocalCfg's whole document do not bring back the old account.
                CfgXmlUtils localCfg = new CfgXmlUtils(SYS_CFG_FILE);
                localCfg.ModifyNodeValue("Common/DefWebAccount", webAccount.Text);
                localCfg.ModifyNodeValue("Common/DefWebPin", webPin.Text);
                localCfg.Save();
                mLocalCfg = localCfg;
                // The singleton is updated after the save, so ResetWebAccount restores the newly
                // saved values from now on.
                mDevHandler.DefaultWebAccount = webAccount.Text;
                mDevHandler.DefaultWebPin = webPin.Text;
            }

        }

        //恢复系统密码
        private void ResetWebAccount(object sender, RoutedEventArgs e)
        {
            // Only resets the text fields to the last saved defaults; the config file is not
            // touched.
            webAccount.Text = mDevHandler.DefaultWebAccount;
            webPin.Text = mDevHandler.DefaultWebPin;
        }
        //删除基础版本bin
        private void DeleteBaseVer(object sender, RoutedEventArgs e)
        {
            // With no selection there is nothing to delete, and the index reads below would be out
            // of range.
            if (ModelCBox.SelectedIndex == -1) return;
            if (UMessageBox.show(Lang.GetDynamicString("strWarning"), Lang.GetDynamicString("strDeleteCheck"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), true))
            {
                // The same selected index is used for the file, the list and the combo, in that
                // order, so all three lose the same model and stay aligned.
                mLocalCfg.removeModelNode4SysCfg(modelItemList[ModelCBox.SelectedIndex]);
                modelItemList.Remove(modelItemList[ModelCBox.SelectedIndex]);
                ModelCBox.Items.Remove(ModelCBox.Items[ModelCBox.SelectedIndex]);
            }
        }

        //保存基础版本信息
        private void SaveBaseVer(object sender, RoutedEventArgs e)
        {
            //note:根据规则需要判断输入名称是否合法
            //规则为字母开头，字母、数字、下划线组成
            Regex regex = new Regex(@"^[a-zA-Z][0-9a-zA-Z_]+$");
            // The name is validated only after the user confirms.
            if (UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strApply") + "?", Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
            {
                // A letter must come first, followed by at least one letter, digit or underscore:
                // "A1" and "m_2" pass, while "A" (too short) and "1A" fail.
                if(regex.IsMatch(ModelCBox.Text))
                {
                    bool bModelExisted = false;
                    string modelName = ModelCBox.Text;
                    // Names are compared case-sensitively, so "ModelA" and "modela" count as
                    // different models.
                    foreach (ConfigItem modelItem in modelItemList)
                    {
                        if (modelItem.Description == modelName)
                        {
                            bModelExisted = true;
                            break;
                        }
                    }
                    // An existing name adds nothing here; version changes for it were already
                    // written into its item by VerChanged.
                    if (false == bModelExisted)
                    {
                        ConfigItem newModel = new ConfigItem();
                        newModel.Description = modelName;
                        newModel.ModelVersion = VerTBox.Text;
                        modelItemList.Add(newModel);

                        ComboBoxItem boxItem = new ComboBoxItem();
                        boxItem.Content = newModel.Description;
                        ModelCBox.Items.Add(boxItem);

                        // Clears the inputs so the next model starts from an empty name and
                        // version.
                        ModelCBox.Text = null;
                        VerTBox.Text = null;
                        ModelCBox.SelectedIndex = -1;
                    }

                }
                else
                {
                    UMessageBox.show(Lang.GetDynamicString("strMessageWarning"));
                }

                // Runs for every confirmed save, after either branch, so the whole current list is
                // written, including versions changed through VerChanged, even when the name was
                // rejected or already existed.
                mLocalCfg.modifyModelNode4SysCfg(modelItemList);
            }
        }

        private void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            string strMsg = string.Empty;
            // With no selection, for example while a new name is being typed, the version box is
            // emptied.
            if (ModelCBox.SelectedIndex != -1)
                strMsg = modelItemList[ModelCBox.SelectedIndex].ModelVersion;
            VerTBox.Text = strMsg;
        }

        private void VerChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke changes only the in-memory item; the file changes only when
            // SaveBaseVer writes the list.
            if (ModelCBox.SelectedIndex != -1)
                modelItemList[ModelCBox.SelectedIndex].ModelVersion = VerTBox.Text;
        }
    }
}
