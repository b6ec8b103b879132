/*
 * Shows an IPreset's factory and user preset lists, marks the current preset, and passes list
 * clicks, Save, Rename, Remove, Export and Load to the IPreset. Every action that succeeds ends in
 * Fill, which calls GetInfo again and rebuilds both lists, the current-name label, the name box
 * and the Remove button. Apart from currentName, the control keeps no preset state of its own.
 * Init must run before any click, because every handler uses the stored IPreset.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Controls
{
    /// <summary>
    /// Lists the factory and user presets of an IPreset; a click on one applies it. Save and
    /// Rename take the name typed in; Rename, Remove and Export act on the current preset. The
    /// IPreset may refuse any of them.
    /// </summary>
    public partial class PresetCtrl : UserControl
    {
        /// <summary>
        /// Used by both the export and the load dialog, so only .xml files are offered.
        /// </summary>
        private const string filter = "Preset (*.xml)|*.xml";

        private quarovo.IPreset preset;
        /// <summary>
        /// Name of the current preset as of the last Fill, or empty when GetInfo's index is out of
        /// range. Rename, Remove and Export act on this name, not on the text typed in the box.
        /// </summary>
        private string currentName;

        public PresetCtrl()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return Heading.Text; }
            set { Heading.Text = value; }
        }

        public void Init(quarovo.IPreset preset, bool dirty)
        {
            this.preset = preset;
            Fill(dirty);
        }

        /// <summary>
        /// Without dirty, the IPreset's own dirty state is shown.
        /// </summary>
        private void Fill(bool? dirty)
        {
            List<quarovo.PresetDataBase> factoryList, userList;
            int current;
            bool isFactory, isDirty;
            // All display state is read back from the IPreset here, so the lists always show what
            // the IPreset reports after each action.
            preset.GetInfo(out factoryList, out userList, out current, out isFactory, out isDirty);

            // current indexes the factory list when isFactory is set, otherwise the user list.
            // With isFactory false, current 2 and three user presets, this gives the third user
            // name; current -1 gives an empty name.
            List<quarovo.PresetDataBase> list = isFactory ? factoryList : userList;
            currentName = (current >= 0 && current < list.Count) ? list[current].name : "";

            FactoryList.ItemsSource = factoryList.ConvertAll(p => p.name);
            UserList.ItemsSource = userList.ConvertAll(p => p.name);
            // Only the list that holds the current preset shows a selection; -1 clears the other
            // list.
            FactoryList.SelectedIndex = isFactory ? current : -1;
            UserList.SelectedIndex = isFactory ? -1 : current;
            // A given dirty value overrides GetInfo's flag, so a preset just applied or saved
            // shows as clean; null keeps the IPreset's own flag. A dirty preset "Live" is shown as
            // "Live*".
            Current.Text = (dirty ?? isDirty) ? currentName + "*" : currentName;
            NameBox.Text = currentName;
            // Whether Remove is allowed is decided by the IPreset for the current name.
            RemoveButton.IsEnabled = preset.RemoveAllowed(currentName);
        }

        private void Click_List(object sender, MouseButtonEventArgs e)
        {
            // Only a click on an item counts, not one on the scroll bar.
            ListBoxItem item = ItemsControl.ContainerFromElement((ListBox)sender, (DependencyObject)e.OriginalSource) as ListBoxItem;
            if (item != null)
            {
                preset.Apply((string)item.Content);
                // The applied preset is shown without the dirty mark.
                Fill(false);
            }
        }

        private void Click_Save(object sender, RoutedEventArgs e)
        {
            if (preset.Save(NameBox.Text))
            {
                Fill(false);
            }
        }

        private void Click_Rename(object sender, RoutedEventArgs e)
        {
            // currentName is passed both as the preset to rename and as the current one. Only a
            // successful rename refreshes the view, so a refused rename leaves the typed name in
            // the box.
            if (preset.Rename(currentName, NameBox.Text, currentName))
            {
                Fill(null);
            }
        }

        private void Click_Remove(object sender, RoutedEventArgs e)
        {
            if (preset.Remove(currentName, currentName))
            {
                Fill(null);
            }
        }

        private void Click_Export(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = filter;
            dlg.FileName = currentName;
            if (dlg.ShowDialog() == true)
            {
                // Export has no result, so the view is not refreshed afterwards.
                preset.Export(dlg.FileName, currentName);
            }
        }

        private void Click_Load(object sender, RoutedEventArgs e)
        {
            string name;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = filter;
            // The preset is applied only when the dialog is confirmed and Load succeeds; Apply
            // then uses the name that Load returns.
            if (dlg.ShowDialog() == true && preset.Load(dlg.FileName, out name))
            {
                preset.Apply(name);
                Fill(false);
            }
        }
    }
}
