/*
 * Drives the license dialog. At construction it fills the machine ID and request code and shows
 * the status of any saved key. Activate trims the typed key, checks it with the activation
 * validator, saves it, and only after both succeed reports the expiry and sets DialogResult to
 * true. Close sets DialogResult to false. IsStartupMode only changes the close button's text.
 */
using System;
using System.IO;
using System.Windows;

namespace CalneDex
{
    /// <summary>
    /// 授权窗口：显示机器码与申请码，输入注册码后验证并保存。只有验证通过才以 DialogResult=true 关闭。
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private bool _isStartupMode;

        /// <summary>
        /// At startup the close button reads "退出系统": App shuts down when the dialog does not
        /// return true.
        /// </summary>
        public bool IsStartupMode
        {
            get => _isStartupMode;
            set
            {
                _isStartupMode = value;
                // This setter uses BtnClose, so it only works after InitializeComponent has run in
                // the constructor; an object initializer runs late enough.
                BtnClose.Content = value ? "退出系统" : "关闭";
            }
        }

        public LicenseWindow()
        {
            InitializeComponent();
            TxtMachineId.Text = LicenseUtils.GetMachineId();
            TxtRequestCode.Text = LicenseUtils.GetLicenseRequestCode();
            // The status is filled before the dialog is shown, so it explains why the window
            // opened.
            ShowSavedLicenseStatus();
        }

        /// <summary>
        /// “查看许可证”显示已保存注册码的状态：有效期，或失效原因（启动时弹出本窗口的原因）。
        /// </summary>
        private void ShowSavedLicenseStatus()
        {
            string savedKey = LicenseUtils.LoadSavedLicenseKey();
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                TxtStatus.Text = "尚未激活";
                return;
            }

            try
            {
                // A saved key goes through ValidateLicense, while a typed key uses
                // ValidateLicenseForActivation.
                var (valid, expireDate, statusText) = LicenseUtils.ValidateLicense(savedKey);
                TxtStatus.Text = valid ? $"当前授权有效，有效期至 {expireDate:yyyy-MM-dd}" : "当前授权: " + statusText;
            }
            // As at start-up, a check that throws counts as not valid.
            catch (Exception)
            {
                TxtStatus.Text = "当前授权: 注册码无效";
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Trim removes the spaces and line breaks that often come with a pasted key.
            string code = TxtLicenseCode.Text.Trim();
            var (valid, expireDate, statusText) = LicenseUtils.ValidateLicenseForActivation(code);
            // If the key is invalid, the window stays open and shows the reason, and nothing is
            // saved.
            if (!valid)
            {
                TxtStatus.Text = statusText;
                return;
            }

            try
            {
                LicenseUtils.SaveLicenseKey(code);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                TxtStatus.Text = "注册码保存失败: " + ex.Message;
                return;
            }

            MessageBox.Show(this, $"授权有效，有效期至 {expireDate:yyyy-MM-dd}", "软件授权");
            // Setting DialogResult on a window opened with ShowDialog closes it and returns true
            // to the caller.
            DialogResult = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult also closes the dialog, whatever IsStartupMode is set to.
            DialogResult = false;
        }
    }
}
