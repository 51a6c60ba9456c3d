/*
 * Edits the launcher settings in a modal dialog. The constructor loads the settings into the
 * controls, Save checks the path and writes them back, and the two reset buttons only set a flag
 * that MainWindow reads once the dialog closes. Every exit that should lead to an action sets
 * DialogResult true; Cancel sets it false, and MainWindow acts only on true. A changed
 * installation path is saved, a launcher restart is offered, and the old files stay where they
 * were.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;

namespace MinecraftLauncher
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; Save copies the controls into it and writes it out.
        /// </summary>
        private LauncherSettings settings;
        
        /// <summary>
        /// Each flag is set by its own button, which closes the dialog at once, so at most one is
        /// ever true, and neither button saves the edited controls.
        /// </summary>
        public bool CleanReinstallRequested { get; private set; } = false;
        public bool ResetGraphicsRequested { get; private set; } = false;
        
        public SettingsWindow()
        {
            InitializeComponent();
            settings = LauncherSettings.Load();
            
            MemorySlider.Value = settings.AllocatedMemoryMB;
            // Setting the slider to the value it already has raises no ValueChanged, so the label
            // is filled here directly.
            UpdateMemoryText(settings.AllocatedMemoryMB);
            PathTextBox.Text = settings.InstallationPath;
            LitematicaCheckBox.IsChecked = settings.EnableLitematica;
            ReplayModCheckBox.IsChecked = settings.EnableReplayMod;
            MinimizeToTrayCheckBox.IsChecked = settings.MinimizeToTrayOnPlay;
        }
        
        private void MemorySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMemoryText((int)e.NewValue);
        }
        
        private void UpdateMemoryText(int mb)
        {
            // ValueChanged can fire while InitializeComponent is still building the window, before
            // this text element exists.
            if (MemoryValueText == null)
                return;

            // Integer division rounds down, so 3584 MB is shown as 3 GB.
            int gb = mb / 1024;
            MemoryValueText.Text = $"{mb} MB ({gb} GB)";
        }
        
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new OpenFolderDialog
            {
                Title = "Выберите папку для установки Minecraft",
                Multiselect = false
            };

            // The dialog opens in the current folder only if that folder exists; otherwise it
            // picks its own starting folder.
            if (!string.IsNullOrEmpty(PathTextBox.Text) && Directory.Exists(PathTextBox.Text))
            {
                folderDialog.InitialDirectory = PathTextBox.Text;
            }

            if (folderDialog.ShowDialog() == true)
            {
                PathTextBox.Text = folderDialog.FolderName;
            }
        }
        
        private void CleanReinstallButton_Click(object sender, RoutedEventArgs e)
        {
            CleanReinstallRequested = true;
            // Closes without saving the other controls; MainWindow still sees the flag because
            // DialogResult is true.
            DialogResult = true;
            Close();
        }
        
        private void ResetGraphicsButton_Click(object sender, RoutedEventArgs e)
        {
            ResetGraphicsRequested = true;
            DialogResult = true;
            Close();
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Fields are copied before the path is checked. A rejected path returns with the
            // dialog still open and nothing written to disk.
            settings.AllocatedMemoryMB = (int)MemorySlider.Value;
            settings.EnableLitematica = LitematicaCheckBox.IsChecked == true;
            settings.EnableReplayMod = ReplayModCheckBox.IsChecked == true;
            settings.MinimizeToTrayOnPlay = MinimizeToTrayCheckBox.IsChecked == true;
            
            string newPath = PathTextBox.Text.Trim();
            
            if (string.IsNullOrWhiteSpace(newPath))
            {
                MessageBox.Show(
                    "Путь не может быть пустым!",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            
            // Rejects the Windows and System folders and anything inside them, ignoring case. The
            // appended backslash keeps a sibling such as C:\Windows2 from matching C:\Windows.
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            
            if (newPath.Equals(systemFolder, StringComparison.OrdinalIgnoreCase) ||
                newPath.Equals(windowsFolder, StringComparison.OrdinalIgnoreCase) ||
                newPath.StartsWith(systemFolder + "\\", StringComparison.OrdinalIgnoreCase) ||
                newPath.StartsWith(windowsFolder + "\\", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Нельзя установить Minecraft в системную папку Windows!",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            
            // Compared without case, as Windows paths are; only a real change leads to the restart
            // prompt.
            bool pathChanged = !newPath.Equals(settings.InstallationPath, StringComparison.OrdinalIgnoreCase);
            settings.InstallationPath = newPath;
            
            try
            {
                settings.Save();
            }
            catch (IOException ex)
            {
                // On an IOException the message is shown and the dialog stays open with the new
                // values unsaved.
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            if (pathChanged)
            {
                var result = MessageBox.Show(
                    "Путь установки изменён. Для применения изменений лаунчер будет перезапущен.\n\n" +
                    "⚠ Старые файлы останутся в прежней папке. При следующем запуске игры файлы будут скачаны в новую папку.\n\n" +
                    "Перезапустить лаунчер сейчас?",
                    "Требуется перезапуск",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                
                // Set before the answer is acted on, so MainWindow's ShowDialog returns true
                // either way. On Yes a new launcher process is started and this one shuts down.
                DialogResult = true;
                
                if (result == MessageBoxResult.Yes)
                {
                    // ProcessPath is the running executable; the assembly location is used only
                    // when it is null.
                    Process.Start(Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location);
                    Application.Current.Shutdown();
                }
                
                Close();
            }
            else
            {
                DialogResult = true;
                Close();
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
