/*
 * Lets the user view and edit one entry of a list of PDF encryption settings, then writes the
 * whole list back to disk. The list and the file path are kept from the constructor. Selecting a
 * combo item copies that entry into the form. Saving copies the form back into the same entry. It
 * then serializes every entry to indented JSON, encrypts the bytes with DPAPI for the current
 * Windows user, and overwrites the file.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PDFNET
{
    /// <summary>
    /// EncryptWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class EncryptWindow : Window
    {
        /// <summary>
        /// Held as passed in; each combo item's Tag is an index into this list, and save serializes
        /// the list in full, not just the edited entry.
        /// </summary>
        List<PdfEncryptionSettings> settingsList;
        string EncryptSettingPath = "";

        // PDF パーミッション定数
        const int ALLOW_PRINTING = 0x4;
        /// <summary>
        /// These four bits are the only ones the form reads or writes, so any other bit in a stored
        /// Permissions value is dropped on the next save.
        /// </summary>
        const int ALLOW_MODIFY_CONTENTS = 0x8;
        const int ALLOW_COPY = 0x10;
        const int ALLOW_MODIFY_ANNOTATIONS = 0x20;

        // 暗号化タイプ
        const int ENCRYPTION_AES_128 = 2;
        /// <summary>
        /// Save stores 2 when the AES-128 radio is checked and 3 otherwise, so no other type value
        /// is ever written.
        /// </summary>
        const int ENCRYPTION_AES_256 = 3;

        public EncryptWindow(List<PdfEncryptionSettings> settings, string encryptsettingpath)
        {
            InitializeComponent();
            settingsList = settings;
            EncryptSettingPath = encryptsettingpath;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void SettingsSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With nothing selected the form is disabled, so it cannot be edited without an entry
            // to write back to.
            if (SettingsSelector.SelectedItem == null)
            {
                SettingsPanel.IsEnabled = false;
                return;
            }
            var item = SettingsSelector.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                // The Tag holds the entry's position in settingsList as text; int.Parse throws if
                // it is not a number.
                int index = int.Parse(item.Tag.ToString());
                var setting = settingsList[index];

                textboxSettingName.Text = setting.Name;
                UserPasswordBox.Password = setting.UserPassword;
                OwnerPasswordBox.Password = setting.OwnerPassword;

                // Each box is checked when its bit is set; for example Permissions 0x14 checks
                // Print (0x4) and Copy (0x10) and leaves Modify and Annotations clear.
                PrintCheckBox.IsChecked = (setting.Permissions & ALLOW_PRINTING) != 0;   // 印刷
                CopyCheckBox.IsChecked = (setting.Permissions & ALLOW_COPY) != 0;     // コピー
                editableCheckBox.IsChecked = (setting.Permissions & ALLOW_MODIFY_CONTENTS) != 0;     // 編集
                allowanontationCheckBox.IsChecked = (setting.Permissions & ALLOW_MODIFY_ANNOTATIONS) != 0;     // 注釈追加

                // A stored type other than 2 or 3 leaves both radios unchecked.
                Aes128Radio.IsChecked = setting.EncryptionType == ENCRYPTION_AES_128;
                Aes256Radio.IsChecked = setting.EncryptionType == ENCRYPTION_AES_256;

                SettingsPanel.IsEnabled = true;
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Finds the target entry the same way as the selection handler, through the selected
            // item's Tag.
            int index = int.Parse(((ComboBoxItem)SettingsSelector.SelectedItem).Tag.ToString());
            var setting = settingsList[index];

            setting.Name = textboxSettingName.Text;
            setting.UserPassword = UserPasswordBox.Password;
            setting.OwnerPassword = OwnerPasswordBox.Password;

            // Rebuilt from zero on each save rather than updated from the stored value.
            int permissions = 0;
            if (PrintCheckBox.IsChecked.GetValueOrDefault())
                permissions |= ALLOW_PRINTING;      // 印刷
            if (CopyCheckBox.IsChecked.GetValueOrDefault())
                permissions |= ALLOW_COPY;          // コピー
            if (editableCheckBox.IsChecked.GetValueOrDefault())
                permissions |= ALLOW_MODIFY_CONTENTS;      // 編集
            if (allowanontationCheckBox.IsChecked.GetValueOrDefault())
                permissions |= ALLOW_MODIFY_ANNOTATIONS;      // 注釈追加
            setting.Permissions = permissions;

            // GetValueOrDefault treats a null IsChecked as unchecked, which falls through to
            // AES-256.
            setting.EncryptionType = Aes128Radio.IsChecked.GetValueOrDefault() ? ENCRYPTION_AES_128 : ENCRYPTION_AES_256;

            // json化して保存
            var encryptsettingjson = JsonConvert.SerializeObject(settingsList, Newtonsoft.Json.Formatting.Indented);
            // DPAPIで暗号化する
            byte[] encryptedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(encryptsettingjson),
                null,
                DataProtectionScope.CurrentUser); // 現在のユーザーのみ復号可能
            // ファイルに保存
            File.WriteAllBytes(EncryptSettingPath, encryptedBytes);
        }

        private void buttonClear_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the form; the selected entry and the file stay unchanged until Save is
            // pressed.
            textboxSettingName.Text = "";
            UserPasswordBox.Password = "";
            OwnerPasswordBox.Password = "";

            // チェックボックスのクリア
            PrintCheckBox.IsChecked = false;
            CopyCheckBox.IsChecked = false;
            editableCheckBox.IsChecked = false;
            allowanontationCheckBox.IsChecked = false;

            // 暗号化タイプのクリア（AES-128がデフォルト）
            Aes128Radio.IsChecked = true;
        }
    }
}
