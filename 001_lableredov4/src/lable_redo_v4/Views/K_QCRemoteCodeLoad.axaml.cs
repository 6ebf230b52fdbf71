/*
 * Dialog for choosing a remote source (FTP, FTPS, SFTP or SMB), listing the files that match a
 * mask and loading one of them. The form starts from the last stored connection in the shared
 * Settings object. Each button validates the form into a CodeFileConnectionSettings, then hands it
 * to a provider from CodeFileSourceFactory. After each successful remote call the connection is
 * stored back. A successful load sets ResultContent and bResult before closing, so the caller
 * reads both once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Common;
using lable_redo_v4.Services.CodeFiles;
using Path = System.IO.Path;

namespace lable_redo_v4.Views
{
    public partial class K_QCRemoteCodeLoad : Window
    {
        private MainWindow mParent;
        private Settings mParam = new Settings();
        /// <summary>
        /// Holds the same items as remote_files and is replaced as a whole after each successful
        /// listing.
        /// </summary>
        private readonly List<RemoteCodeFileItem> loadedFiles = new List<RemoteCodeFileItem>();
        /// <summary>
        /// Stays false unless a file was read; cancelling or closing the window leaves it false.
        /// </summary>
        public bool bResult;
        public CodeFileContent ResultContent;

        /// <summary>
        /// The designer-only path; the parameterized constructor chains here first, so the
        /// selection handler is wired before the settings are filled in.
        /// </summary>
        public K_QCRemoteCodeLoad()
        {
            InitializeComponent();
            remote_load_button.IsEnabled = false;
            // The load button needs both an enabled list, which is false while a remote call runs,
            // and a selected file.
            remote_files.SelectionChanged += (_, _) =>
            {
                remote_load_button.IsEnabled = remote_files.IsEnabled && remote_files.SelectedItem != null;
            };
        }

        /// <summary>
        /// The passed Settings instance replaces the default one, and it is the object that
        /// StoreCFGFile later writes.
        /// </summary>
        public K_QCRemoteCodeLoad(MainWindow _parent, Settings _param)
            : this()
        {
            mParent = _parent;
            mParam = _param;
            Owner = mParent;

            var screen = Screens.Primary;
            if (screen != null)
            {
                var bounds = screen.Bounds;
                // On a 1920x1080 screen this gives about 872.7 by 600.
                double windowWidth = bounds.Width / 2.2;
                double windowHeight = bounds.Height / 1.8;
                Width = windowWidth;
                Height = windowHeight;
                // Centres the dialog over the parent window; the offset goes negative when the
                // parent is smaller than the dialog.
                Position = new PixelPoint(
                    (int)(mParent.Position.X + (mParent.Bounds.Width - windowWidth) / 2),
                    (int)(mParent.Position.Y + (mParent.Bounds.Height - windowHeight) / 2)
                );
            }

            FillFromSettings();
            this.EnableEscapeClose(mParent);
        }

        private void FillFromSettings()
        {
            // With no stored connection, the defaults of a new CodeFileConnectionSettings are
            // used.
            var settings = mParam.LastCodeFileConnection ?? new CodeFileConnectionSettings();
            // The cast relies on the enum values matching the index mapping in
            // GetSelectedSourceType.
            remote_type.SelectedIndex = (int)settings.Type;
            remote_host.Text = settings.Host;
            // A stored port of zero or less is shown as the type's default, so an SFTP entry with
            // port 0 shows "22".
            remote_port.Text = settings.Port > 0 ? settings.Port.ToString() : GetDefaultPort(settings.Type).ToString();
            remote_directory.Text = settings.RemoteDirectory;
            remote_user.Text = settings.UserName;
            remote_remember_pwd.IsChecked = settings.RememberPassword;
            // A stored password is shown only when it was saved with RememberPassword.
            remote_password.Text = settings.RememberPassword ? settings.Password : "";
            remote_mask.Text = string.IsNullOrWhiteSpace(settings.FileMask) ? "*.csv;*.txt" : settings.FileMask;
            remote_accept_cert.IsChecked = settings.AcceptInvalidCertificate;
            // Runs last so that for SMB the port box is forced to "0" whatever was stored.
            UpdateTypeFields();
        }

        private void RemoteType_Changed(object sender, SelectionChangedEventArgs args)
        {
            var type = GetSelectedSourceType();
            var defaultPort = GetDefaultPort(type);
            // Only an empty or "0" port is replaced, so a port the user typed survives a type
            // change. Switching from FTP with "21" to SFTP keeps "21".
            if (string.IsNullOrWhiteSpace(remote_port.Text) || remote_port.Text == "0")
            {
                remote_port.Text = defaultPort.ToString();
            }

            UpdateTypeFields();
        }

        /// <summary>
        /// An async void event handler, so every failure has to be caught here rather than by the
        /// caller.
        /// </summary>
        private async void ListFiles_Clicked(object sender, RoutedEventArgs args)
        {
            var settings = ReadSettingsFromForm();
            // Validation has already shown its own message when it returns null.
            if (settings == null) return;

            SetControlsEnabled(false);
            try
            {
                using (CursorHelper.SetWaitCursor(this))
                using (var cts = new CancellationTokenSource())
                {
                    var provider = CodeFileSourceFactory.Create(settings.Type);
                    var files = await provider.ListFilesAsync(settings, cts.Token);
                    // The old list is cleared only after the new one arrives, so a failed listing
                    // leaves the previous files in place.
                    loadedFiles.Clear();
                    loadedFiles.AddRange(files);
                    remote_files.Items.Clear();
                    foreach (var item in loadedFiles)
                    {
                        remote_files.Items.Add(item);
                    }

                    remote_status.Text = files.Count == 0
                        ? "Файлы по указанной маске не найдены."
                        : $"Найдено файлов: {files.Count}";

                    // The connection is stored only after the server answered successfully.
                    mParam.LastCodeFileConnection = settings.CloneForStorage();
                    Settings.StoreCFGFile(mParent, mParam);
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "ListRemoteCrptFiles");
                Common_Class.MessageBoxShow(mParent, "Ошибка получения списка файлов. " + ex.Message, "Загрузка кодов \"Честный знак\"");
            }
            finally
            {
                // Runs on success and failure alike, restoring the per-type enabled state.
                SetControlsEnabled(true);
            }
        }

        private async void LoadFile_Clicked(object sender, RoutedEventArgs args)
        {
            var settings = ReadSettingsFromForm();
            if (settings == null) return;

            // Checked again here even though the button is disabled without a selection.
            var selectedFile = remote_files.SelectedItem as RemoteCodeFileItem;
            if (selectedFile == null)
            {
                Common_Class.MessageBoxShow(mParent, "Выберите файл для загрузки.", "Загрузка кодов \"Честный знак\"");
                return;
            }

            SetControlsEnabled(false);
            try
            {
                using (CursorHelper.SetWaitCursor(this))
                using (var cts = new CancellationTokenSource())
                {
                    var provider = CodeFileSourceFactory.Create(settings.Type);
                    ResultContent = await provider.ReadFileAsync(settings, selectedFile, cts.Token);
                    mParam.LastCodeFileConnection = settings.CloneForStorage();
                    Settings.StoreCFGFile(mParent, mParam);
                    // Set before Close so the caller sees the flag once the window has closed; the
                    // finally block below still runs after Close.
                    bResult = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(ex, "LoadRemoteCrptFile");
                Common_Class.MessageBoxShow(mParent, "Ошибка загрузки файла. " + ex.Message, "Загрузка кодов \"Честный знак\"");
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        private void Cancel_Clicked(object sender, RoutedEventArgs args)
        {
            this.Close();
        }

        /// <summary>
        /// Returns null after showing a message when a required field is missing or the port is
        /// invalid.
        /// </summary>
        private CodeFileConnectionSettings ReadSettingsFromForm()
        {
            var type = GetSelectedSourceType();
            var host = remote_host.Text?.Trim() ?? "";
            var remoteDirectory = remote_directory.Text?.Trim() ?? "";

            // SMB accepts either a UNC path in the host box or just a directory; the other types
            // need a host.
            if (type == CodeFileSourceType.Smb)
            {
                if (string.IsNullOrWhiteSpace(host) && string.IsNullOrWhiteSpace(remoteDirectory))
                {
                    Common_Class.MessageBoxShow(mParent, "Укажите UNC-путь или смонтированную папку SMB.", "Загрузка кодов \"Честный знак\"");
                    return null;
                }
            }
            else if (string.IsNullOrWhiteSpace(host))
            {
                Common_Class.MessageBoxShow(mParent, "Укажите адрес сервера.", "Загрузка кодов \"Честный знак\"");
                return null;
            }

            // For SMB the port box is not parsed and the port stays 0. Other types need 1..65535,
            // so "70000" or "abc" is rejected.
            int port = GetDefaultPort(type);
            if (type != CodeFileSourceType.Smb)
            {
                if (!int.TryParse(remote_port.Text, out port) || port <= 0 || port > 65535)
                {
                    Common_Class.MessageBoxShow(mParent, "Укажите корректный порт.", "Загрузка кодов \"Честный знак\"");
                    return null;
                }
            }

            var userName = remote_user.Text?.Trim() ?? "";
            // Unlike the user name, the password is not trimmed.
            var password = remote_password.Text ?? "";
            // SMB never remembers a password, whatever the checkbox shows.
            var rememberPassword = type != CodeFileSourceType.Smb && remote_remember_pwd.IsChecked == true;

            return new CodeFileConnectionSettings
            {
                Type = type,
                Host = host,
                Port = port,
                UserName = userName,
                RememberPassword = rememberPassword,
                Password = password,
                RemoteDirectory = remoteDirectory,
                FileMask = string.IsNullOrWhiteSpace(remote_mask.Text) ? "*.csv;*.txt" : remote_mask.Text.Trim(),
                AcceptInvalidCertificate = remote_accept_cert.IsChecked == true
            };
        }

        private CodeFileSourceType GetSelectedSourceType()
        {
            // Any other index, including -1 when nothing is selected, falls back to FTP.
            return remote_type.SelectedIndex switch
            {
                1 => CodeFileSourceType.Ftps,
                2 => CodeFileSourceType.Sftp,
                3 => CodeFileSourceType.Smb,
                _ => CodeFileSourceType.Ftp
            };
        }

        /// <summary>
        /// FTP and FTPS share 21. SMB gets 0, which is also the value the port box shows for it.
        /// </summary>
        private static int GetDefaultPort(CodeFileSourceType type)
        {
            return type switch
            {
                CodeFileSourceType.Sftp => 22,
                CodeFileSourceType.Smb => 0,
                _ => 21
            };
        }

        /// <summary>
        /// Relabels the host and directory fields for SMB, disables the credential and port inputs
        /// for it, and enables the certificate option only for FTPS.
        /// </summary>
        private void UpdateTypeFields()
        {
            var type = GetSelectedSourceType();
            var isSmb = type == CodeFileSourceType.Smb;
            var isFtps = type == CodeFileSourceType.Ftps;

            remote_host_static.Text = isSmb ? "Путь / UNC:" : "Сервер:";
            remote_dir_static.Text = isSmb ? "Подпапка:" : "Папка:";
            remote_user_static.IsEnabled = !isSmb;
            remote_password_static.IsEnabled = !isSmb;
            remote_user.IsEnabled = !isSmb;
            remote_password.IsEnabled = !isSmb;
            remote_port.IsEnabled = !isSmb;
            remote_accept_cert.IsEnabled = isFtps;
            remote_remember_pwd.IsEnabled = !isSmb;
            // Switching to SMB forces port "0" and clears the remember option. Leaving SMB turns
            // that "0" back into the new type's default.
            if (isSmb)
            {
                remote_port.Text = "0";
                remote_remember_pwd.IsChecked = false;
            }
            else if (remote_port.Text == "0")
            {
                remote_port.Text = GetDefaultPort(type).ToString();
            }
        }

        private void SetControlsEnabled(bool isEnabled)
        {
            remote_type.IsEnabled = isEnabled;
            remote_host.IsEnabled = isEnabled;
            remote_directory.IsEnabled = isEnabled;
            remote_mask.IsEnabled = isEnabled;
            remote_files.IsEnabled = isEnabled;
            remote_list_button.IsEnabled = isEnabled;
            remote_remember_pwd.IsEnabled = isEnabled;
            // Mirrors the rule in the selection handler so re-enabling does not enable loading
            // without a selection.
            remote_load_button.IsEnabled = isEnabled && remote_files.SelectedItem != null;
            if (isEnabled)
            {
                // Re-enabling goes through the per-type rules rather than a blanket true, so SMB
                // keeps its credential and port boxes disabled.
                UpdateTypeFields();
            }
            else
            {
                // These controls are not in the common list above, so they are switched off here
                // while a call runs.
                remote_user.IsEnabled = false;
                remote_password.IsEnabled = false;
                remote_port.IsEnabled = false;
            }
        }
    }
}
