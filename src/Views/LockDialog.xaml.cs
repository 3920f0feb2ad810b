/*
 * Asks for a password, either to set a new lock or to unlock, and exposes the entry through
 * Password with DialogResult set to true. The constructor flag picks the mode: unlock mode swaps
 * the texts and hides the confirmation field. Enter in the password box and the OK control both go
 * through TryConfirm, while Escape and Cancel close without setting Password or a result.
 */
using System.Windows;
using System.Windows.Input;
using StickyMemo.Services;

namespace StickyMemo.Views;

public partial class LockDialog : Window
{
    private readonly bool _isNewLock;
    public string Password { get; private set; } = "";

    public LockDialog(bool isNewLock)
    {
        InitializeComponent();
        _isNewLock = isNewLock;

        if (!isNewLock)
        {
            IconText.Text = "🔓";
            DialogTitle.Text = "잠금 해제";
            DescText.Text = "비밀번호를 입력하세요.";
            OkBtnText.Text = "잠금 해제";
            ConfirmLabel.Visibility = Visibility.Collapsed;
            ConfirmBorder.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) => PwdBox.Focus();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void PwdBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) TryConfirm();
    }

    private void Ok_Click(object sender, MouseButtonEventArgs e) => TryConfirm();

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    private void TryConfirm()
    {
        // An empty entry is refused in both modes, and the dialog stays open.
        if (string.IsNullOrEmpty(PwdBox.Password))
        {
            MessageBox.Show("비밀번호를 입력하세요.", "StickyMemo");
            return;
        }
        // A new lock needs both boxes to match; in unlock mode the hidden confirmation box is
        // never compared.
        if (_isNewLock && PwdBox.Password != PwdConfirmBox.Password)
        {
            MessageBox.Show("비밀번호가 일치하지 않습니다.", "StickyMemo");
            return;
        }
        Password = PwdBox.Password;
        DialogResult = true;
        Close();
    }
}
