/*
 * Shows a four-page localized walkthrough with a row of dot indicators and Prev/Next buttons. The
 * constructor loads every title and body through LocalizationService, builds one dot per page,
 * then renders page zero. After that, clicks and arrow keys only change _page and call UpdatePage,
 * which repaints the text, the buttons and the dots from it. On the last page, Next closes the
 * window instead of advancing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using StickyMemo.Services;

namespace StickyMemo.Views;

public partial class GuideWindow : Window
{
    /// <summary>
    /// Zero-based index into _pages, kept between 0 and _pages.Length - 1 by every handler that
    /// changes it.
    /// </summary>
    private int _page;
    private readonly (string title, string body)[] _pages;

    public GuideWindow()
    {
        InitializeComponent();
        HeaderText.Text = LocalizationService.T("Guide.Title");
        _pages = new[]
        {
            (LocalizationService.T("Guide.Page1.Title"), LocalizationService.T("Guide.Page1.Body")),
            (LocalizationService.T("Guide.Page2.Title"), LocalizationService.T("Guide.Page2.Body")),
            (LocalizationService.T("Guide.Page3.Title"), LocalizationService.T("Guide.Page3.Body")),
            (LocalizationService.T("Guide.Page4.Title"), LocalizationService.T("Guide.Page4.Body")),
        };

        // The dots must exist before UpdatePage runs, because it recolors IndicatorPanel's
        // children by index; otherwise the first page's dot would stay unhighlighted.
        BuildIndicators();
        UpdatePage();
    }

    private void BuildIndicators()
    {
        IndicatorPanel.Children.Clear();
        for (int i = 0; i < _pages.Length; i++)
        {
            var dot = new Ellipse
            {
                Width = 8, Height = 8,
                Margin = new Thickness(4, 0, 4, 0),
                Fill = (System.Windows.Media.Brush)FindResource("InputBorder")
            };
            IndicatorPanel.Children.Add(dot);
        }
    }

    private void UpdatePage()
    {
        var (title, body) = _pages[_page];
        PageTitle.Text = title;
        PageBody.Text  = body;

        // Hidden keeps the button's layout space, so neighbouring elements do not move when it
        // appears.
        BtnPrev.Visibility = _page == 0 ? Visibility.Hidden : Visibility.Visible;
        BtnPrev.Content = LocalizationService.T("Guide.Prev");

        bool isLast = _page == _pages.Length - 1;
        BtnNext.Content = isLast ? LocalizationService.T("Guide.Start") : LocalizationService.T("Guide.Next");

        // Dot i gets AccentBrush when it matches _page and InputBorder otherwise; for example, on
        // _page 2 the third dot is accented.
        for (int i = 0; i < IndicatorPanel.Children.Count; i++)
        {
            if (IndicatorPanel.Children[i] is Ellipse dot)
                dot.Fill = i == _page
                    ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                    : (System.Windows.Media.Brush)FindResource("InputBorder");
        }
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 0) { _page--; UpdatePage(); }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page < _pages.Length - 1) { _page++; UpdatePage(); }
        else Close();
    }

    private void Close_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Close(); }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Right goes through Next_Click, so on the last page it closes the window like the final
        // button does; Left does nothing on page 0.
        if (e.Key == Key.Escape)  Close();
        else if (e.Key == Key.Left  && _page > 0)           { _page--; UpdatePage(); }
        else if (e.Key == Key.Right)   Next_Click(this, new RoutedEventArgs());
    }
}
