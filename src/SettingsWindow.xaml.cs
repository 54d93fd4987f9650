/*
 * Modal settings dialog. The caller sets the properties before showing it. Loaded copies them into
 * the controls and a working copy of the application list. Add and Remove change only that copy.
 * OK validates the collapse time, writes every value back to the properties and closes with
 * DialogResult true. Cancel leaves the properties as the caller set them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace HIFT
{
    public partial class SettingsWindow : Window
    {
        public int AutoCollapseTime { get; set; }

        // 应用栏的透明度，不改变设置窗口本身的透明度
        public new double Opacity { get; set; }

        public bool Startup { get; set; }

        public List<AppInfo> Applications { get; set; }

        // 编辑中的应用列表副本，取消时不影响调用者的列表
        private ObservableCollection<AppInfo> editingApps;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 用属性填充控件
            AutoCollapseTimeTextBox.Text = AutoCollapseTime.ToString();
            OpacitySlider.Value = Opacity;
            StartupCheckBox.IsChecked = Startup;
            // Applications must be non-null by now. The observable copy lets the list view refresh
            // on Add and Remove without touching the caller's list.
            editingApps = new ObservableCollection<AppInfo>(Applications);
            AppListView.ItemsSource = editingApps;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "应用程序 (*.exe)|*.exe";
            if (dialog.ShowDialog(this) == true)
            {
                // The name comes from the file name, so C:\Tools\notepad.exe becomes notepad.
                editingApps.Add(new AppInfo { Name = Path.GetFileNameWithoutExtension(dialog.FileName), Path = dialog.FileName });
                Console.WriteLine("Added application: " + dialog.FileName);
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (AppListView.SelectedItem is AppInfo app)
            {
                editingApps.Remove(app);
                Console.WriteLine("Removed application: " + app.Path);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // 自动折叠时间必须是大于0的整数（秒）
            if (!int.TryParse(AutoCollapseTimeTextBox.Text, out int seconds) || seconds <= 0)
            {
                MessageBox.Show("自动折叠时间必须是大于0的整数（秒）", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AutoCollapseTime = seconds;
            Opacity = OpacitySlider.Value;
            Startup = StartupCheckBox.IsChecked == true;
            // A fresh list is made, so the caller gets a list the dialog no longer edits; the
            // AppInfo objects inside are shared.
            Applications = new List<AppInfo>(editingApps);
            // Setting DialogResult closes the modal window, and ShowDialog then returns this
            // value.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
