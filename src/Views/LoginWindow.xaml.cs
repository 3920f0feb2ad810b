/*
 * Signs a user in or registers them with the online server, then stores the returned session
 * details in the app settings. A radio choice switches between the two modes and shows the
 * nickname field only for registration. Submit_Click validates the inputs and points OnlineService
 * at the configured server URL. It then awaits the register or login call, and on success saves
 * the token, ids, nickname, friend code and email, sets Success and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StickyMemo.Services;

namespace StickyMemo.Views;

public partial class LoginWindow : Window
{
    public bool Success { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        TxtEmail.Focus();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers calls made before NicknamePanel exists, as can happen while the
        // XAML is still loading.
        if (NicknamePanel == null) return;
        bool isReg = RdoRegister.IsChecked == true;
        NicknamePanel.Visibility = isReg ? Visibility.Visible : Visibility.Collapsed;
        BtnSubmit.Content = isReg ? "가입하기" : "로그인";
        TxtError.Text = "";
    }

    private void Password_KeyDown(object sender, KeyEventArgs e)
    {
        // Reuses the submit path, so Enter in the password box runs the same checks and server
        // call as the button, and does nothing while the button is disabled.
        if (e.Key == Key.Enter && BtnSubmit.IsEnabled) Submit_Click(sender, e);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Text = "";
        // The button stays disabled for the whole request, which blocks a second submission. The
        // finally block re-enables it and restores the label for the current mode on every exit,
        // including the early validation returns.
        BtnSubmit.IsEnabled = false;
        BtnSubmit.Content = "처리 중...";

        try
        {
            bool isReg = RdoRegister.IsChecked == true;
            string email = TxtEmail.Text.Trim();
            string password = TxtPassword.Password;

            // Email is trimmed but the password is not, so surrounding spaces count as part of the
            // password.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                TxtError.Text = "이메일과 비밀번호를 입력해주세요.";
                return;
            }

            // Register and login go to the server the settings point at.
            OnlineService.Instance.Configure(SettingsService.Instance.Load().OnlineServerUrl, "");

            if (isReg)
            {
                bool ok;
                string token, userId, nickname, friendCode, error;
                string nick = TxtNickname.Text.Trim();
                if (string.IsNullOrEmpty(nick))
                {
                    TxtError.Text = "닉네임을 입력해주세요.";
                    return;
                }
                (ok, token, userId, nickname, friendCode, error) = await OnlineService.Instance.RegisterAsync(email, password, nick);
                // On failure the server's error text is shown and nothing is saved, so the window
                // stays open for another try.
                if (!ok) { TxtError.Text = error; return; }
                SaveOnlineSettings(token, userId, nickname, friendCode, email);
            }
            else
            {
                bool ok;
                string token, userId, nickname, friendCode, error;
                (ok, token, userId, nickname, friendCode, error) = await OnlineService.Instance.LoginAsync(email, password);
                if (!ok) { TxtError.Text = error; return; }
                SaveOnlineSettings(token, userId, nickname, friendCode, email);
            }

            Success = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from configuring, from the request or from saving ends here, leaving
            // Success false and the window open.
            TxtError.Text = "서버에 연결할 수 없습니다: " + ex.Message;
        }
        finally
        {
            BtnSubmit.IsEnabled = true;
            BtnSubmit.Content = RdoRegister.IsChecked == true ? "가입하기" : "로그인";
        }
    }

    private void SaveOnlineSettings(string token, string userId, string nickname, string friendCode, string email)
    {
        // Loads the current settings and changes only the online fields before saving them back,
        // so the other stored values are not touched.
        var s = SettingsService.Instance.Load();
        s.OnlineEnabled = true;
        s.OnlineToken = token;
        s.OnlineUserId = userId;
        s.OnlineNickname = nickname;
        s.OnlineFriendCode = friendCode;
        s.OnlineEmail = email;
        SettingsService.Instance.Save(s);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
