/*
 * Editor row for one function key: it shows the key's id, title, value, type and subtype, and
 * writes each edit straight into the FunctionKey it was given. Type names come from the helper's
 * TypeVals. The type combo's selected index picks that type's subtype dictionary from SubtypeList,
 * whose keys fill the subtype combo. SetItemStyle enables only the fields that the selected type
 * uses. Edit handlers are attached at the end of OnLoaded, after the fields are filled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using SolmeRo.DssKey;

namespace SolmeRo.tools
{
    /// <summary>
    /// FunKeyItem.xaml 的交互逻辑
    /// </summary>
    public partial class FunKeyItem : UserControl
    {

        private FunctionKey _funKey = null;
        private Dictionary<int, string> _typeVals = null;
        /// <summary>
        /// Indexed by TypeCBox.SelectedIndex, so its order must match the order in which _typeVals
        /// fills the type combo.
        /// </summary>
        private List<Dictionary<string, string>> _subtypeList = null;

        public FunKeyItem(FunctionKey funKey)
        {
            FunctionKeyHelper fkHelper = new FunctionKeyHelper();

            _funKey = funKey;
            _subtypeList = fkHelper.SubtypeList;
            _typeVals = fkHelper.TypeVals;

            InitializeComponent();
        }

        /// <summary>
        /// The subtype list is rebuilt for the new type, its first entry is selected and the type
        /// name is stored in the key. A selected index of -1 would fail the list lookup.
        /// </summary>
        private void KeyTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            SubtypeCBox.Items.Clear();

            Dictionary<string, string> subTypeList = _subtypeList[TypeCBox.SelectedIndex];

            foreach (KeyValuePair<string, string> kv in subTypeList)
            {
                SubtypeCBox.Items.Add(kv.Key);
            }
            // Once the handlers are attached, this selection also sets the key's subtype to the
            // new type's first entry.
            SubtypeCBox.SelectedIndex = 0;

            SetItemStyle();

            _funKey.Type = TypeCBox.SelectedItem.ToString();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            IdLbl.Content = _funKey.Id;
            NameTBox.Text = _funKey.Title;
            ValueTBox.Text = _funKey.Value;

            // Loaded again when shown again: the types and handlers are added once.
            if (TypeCBox.Items.Count == 0)
            {
                foreach (KeyValuePair<int, string> kv in _typeVals)
                {
                    TypeCBox.Items.Add(kv.Value);
                }
            }
            // Setting Text selects the matching type, and its index then chooses the subtype list
            // below.
            TypeCBox.Text = _funKey.Type;

            // On a later load the subtype handler is already attached; clearing fires it with no
            // selection, and it returns without touching the key.
            SubtypeCBox.Items.Clear();
            Dictionary<string, string> subTypeList = _subtypeList[TypeCBox.SelectedIndex];
            foreach (KeyValuePair<string, string> kv in subTypeList)
            {
                SubtypeCBox.Items.Add(kv.Key);
            }
            SubtypeCBox.Text = _funKey.Subtype;

            SetItemStyle();

            // Removing before adding leaves one subscription each, however often the control
            // loads.
            NameTBox.TextChanged -= this.TextChanged;
            ValueTBox.TextChanged -= this.TextChanged;
            SubtypeCBox.SelectionChanged -= this.SelectionChanged;
            NameTBox.TextChanged += this.TextChanged;
            ValueTBox.TextChanged += this.TextChanged;
            SubtypeCBox.SelectionChanged += this.SelectionChanged;
        }

        private void SetItemStyle()
        {
            // All three fields start disabled and grey. A memory key enables all three, a key
            // event only the subtype, a line only the name, and any other type none.
            this.NameTBox.IsEnabled = false;
            this.ValueTBox.IsEnabled = false;
            this.SubtypeCBox.IsEnabled = false;

            this.NameTBox.Background = Brushes.Gainsboro;
            this.ValueTBox.Background = Brushes.Gainsboro;
            this.SubtypeCBox.Background = Brushes.Gainsboro;

            // The index is compared with FunKeyType values, so the type combo's order must follow
            // that enum.
            if (TypeCBox.SelectedIndex.Equals((int)FunKeyType.MemoryKey))
            {
                this.NameTBox.IsEnabled = true;
                this.ValueTBox.IsEnabled = true;
                this.SubtypeCBox.IsEnabled = true;

                this.NameTBox.Background = Brushes.White;
                this.ValueTBox.Background = Brushes.White;
                this.SubtypeCBox.Background = Brushes.White;
            }
            else if (TypeCBox.SelectedIndex.Equals((int)FunKeyType.KeyEvent))
            {
                this.SubtypeCBox.IsEnabled = true;
                this.SubtypeCBox.Background = Brushes.White;
            }
            else if (TypeCBox.SelectedIndex.Equals((int)FunKeyType.Line))
            {
                this.NameTBox.IsEnabled = true;
                this.NameTBox.Background = Brushes.White;
            }
        }

        private void TextChanged(object o, RoutedEventArgs e)
        {
            TextBox tb = o as TextBox;

            // One handler serves both boxes; any box other than NameTBox updates the key's Value.
            if (tb.Name == "NameTBox")
                _funKey.Title = NameTBox.Text;
            else
                _funKey.Value = ValueTBox.Text;
        }


        private void SelectionChanged(object o, RoutedEventArgs e)
        {
            // Clearing the items fires this with no selection; returning keeps the key's subtype
            // unchanged.
            if (SubtypeCBox.SelectedItem == null)
                return;

            _funKey.Subtype = SubtypeCBox.SelectedItem.ToString();
        }
    }
}
