using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using StickyMemo.Models;
using StickyMemo.Services;
using StickyMemo.ViewModels;
using WpfCursors = System.Windows.Input.Cursors;

namespace StickyMemo.Views;

public partial class StickyNoteWindow : Window
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    private readonly NoteViewModel _vm;
    private double _unfoldedHeight;
    private bool _isAnimating;
    // 현재 제목 편집 중인 메모 추적 — 편집 시작 시 set, 끝나면 null
    // 메모 더블클릭 시 다른 메모가 편집 중이면 그 메모부터 종료시켜 한 번만 더블클릭으로 옮겨갈 수 있게 함
    private static StickyNoteWindow? _currentlyEditingMemo;

    // 카운터 방식으로 활성화 순서 추적
    // ZOrder 저장 시 모든 메모 중 가장 최근 활성화된 메모가 가장 큰 ZOrder 갖도록
    private static long _activationCounter;
    private long _lastActivated;

    // 수신 메모 알림 — 일정 시간 후 border/shadow 원복
    private System.Windows.Threading.DispatcherTimer? _flashRestoreTimer;
    private System.Windows.Threading.DispatcherTimer? _flashShakeTimer;
    private Brush? _flashOrigBrush;
    private Thickness _flashOrigThickness;
    private Effect? _flashOrigEffect;
    private double _flashOrigLeft;

    // 드래그 임계값 추적 (4px 이상 이동해야 진짜 드래그, 그 미만은 클릭)
    private Point _dragStartScreenPt;
    private Point _dragStartWindowPt;
    private bool _isTrackingDrag;
    private bool _hasMovedPastThreshold;
    private const double DragThresholdPx = 4;

    // 미리 준비된 컨텍스트 메뉴 (펼침/접힘 별)
    private ContextMenu? _unfoldedMenu;
    private ContextMenu? _foldedMenu;
    // 콘텐츠 영역(편집/읽기) 우클릭 메뉴
    private ContextMenu? _contentMenu;

    // 창 닫기 중 플래그
    private bool _closing;

    private const double FoldedHeight = 30;
    private double _unfoldedWidth;

    /// <summary>스냅: 펼친 메모 겹침 비율</summary>
    private const double OverlapRatioUnfolded = 0.9;

    /// <summary>스냅: 접힘 메모 겹침 비율</summary>
    private const double OverlapRatioFolded = 0.5;
    /// <summary>겹침 뱃지 디바운스 타이머</summary>
    private static DispatcherTimer? _badgeDebounceTimer;

    // 미니 모드 스택 팝업
    private Popup? _stackPopup;

    // 스냅 시 인접 메모 사이 여유공간
    private const double MiniSnapGap = 2;
    private const double FoldedSnapGap = 2;

    // ── WndProc으로 리사이즈 가장자리 감지 ──
    private const int WM_NCHITTEST = 0x0084;
    private const int EDGE = 6;

    private const int ContentSyncDebounceMs = 350;
    private const int BalloonHideAfterMs = 2500;
    private const int BalloonHoverFadeInMs = 300;
    private const int MaxBalloonShownUrls = 150;
    private const double EditorFontSizeMin = 8;
    private const double EditorFontSizeMax = 72;
    private const double EditorFontSizeStep = 2;
    private bool _suppressContentSync;
    private bool _suppressFormattingPopup;
    private System.Windows.Threading.DispatcherTimer? _contentSyncTimer;
    private Hyperlink? _hoveredHyperlink;
    private System.Windows.Threading.DispatcherTimer? _balloonHideTimer;
    private const double DefaultBodyImageWidth = 300;
    private const double MinBodyImageWidth = 60;
    private const double MaxBodyImageWidth = 1600;
    private System.Windows.Controls.Image? _activeBodyImage;
    private const double ImageSizeStep = 50;

    private List<int> _findPositions = new();
    private int _findIndex = -1;
    private double _rightEdge = double.NaN;
    private readonly HashSet<string> _balloonShownForUrls = new();

    // 미니 모드 설정
    public static void ConfigureMiniMode(bool enabled, double width, double height,
        bool autoStack, bool hoverPreview, bool showInitial = true)
    {
        _miniModeEnabled = enabled;
        _miniModeWidth = width;
        _miniModeHeight = height;
        _miniModeAutoStack = autoStack;
        _miniModeHoverPreview = hoverPreview;
        _miniModeShowInitial = showInitial;
    }

    // 자석 강도 — 소형(미니) / 접힌(폴드)
    public static void ConfigureMagnet(string miniLevel, string foldedLevel)
    {
        _magnetMiniLevel = miniLevel;
        _magnetFoldedLevel = foldedLevel;
    }

    /// <summary>
    /// 자석 강도 범위(min, max) 반환.
    /// miniLevel/foldedLevel: "off"|"weak"|"normal"|"strong"
    /// </summary>
    private static (double min, double max) GetMagnetParams(bool isMini)
    {
        string level = isMini ? _magnetMiniLevel : _magnetFoldedLevel;
        // Unknown level strings fall back to the "normal" range. Mini levels use one fixed
        // distance (min equals max); folded levels use a 4-unit range.
        return level switch
        {
            "off" => (0, 0),
            "weak" => isMini ? (22.0, 22.0) : (24.0, 28.0),
            "strong" => isMini ? (45.0, 45.0) : (48.0, 52.0),
            "normal" => isMini ? (32.0, 32.0) : (34.0, 38.0),
            // 기본값 (normal 폴백)
            _ => isMini ? (32.0, 32.0) : (34.0, 38.0),
        };
    }

    /// <summary>
    /// 인력 비례 계산 — distance < proximityDp 일 때 0~1 계수, 그 외 0.
    /// </summary>
    private static double ComputePull(double distance, double proximityDp)
    {
        // Pull falls off linearly: with proximity 32, distance 8 gives 0.75, distance 0 gives 1,
        // and 32 or more gives 0. Proximity 0 (level "off") always returns 0 before any division.
        if (distance >= proximityDp) return 0;
        return 1.0 - (distance / proximityDp);
    }

    /// <summary>현재 미니 모드 활성 여부 (App에서 호출용)</summary>
    public static bool IsMiniModeEnabled => _miniModeEnabled;

    // 미니 모드 창 크기
    public static double MiniModeWidth => _miniModeWidth;
    public static double MiniModeHeight => _miniModeHeight;

    // ── Public ViewModel ──
    public NoteViewModel ViewModel => _vm;

    /// <summary>보내기 요청 시 발행.</summary>
    public event System.Action<StickyNoteWindow>? SendMemoRequested;

    public StickyNoteWindow(NoteViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;

        InitializeContentDocument();

        System.Windows.DataObject.AddPastingHandler(ContentTextBox, OnContentPasting);

        // 초기화 중 PropertyChanged → Save 방지
        _vm.SuppressSave(true);
        var s = SettingsService.Instance.Load();

        // 기본 사이즈 보장 (DB 마이그레이션 전 레코드는 Width/Height = 0 또는 10)
        bool sizeFixed = false;
        // Width under 100 or stored Height under 80 is treated as an unset size and replaced by
        // the default from settings; sizeFixed marks that the record needs writing back.
        if (vm.Width < 100)
        {
            vm.Width = s.DefaultWidth;
            sizeFixed = true;
        }
        if (vm.Model.Height < 80)
        {
            vm.Height = s.DefaultHeight;
            sizeFixed = true;
        }

        // 펼친 상태 크기 저장
        _unfoldedWidth = vm.Width;
        _unfoldedHeight = vm.Model.Height;

        // Topmost / 폴딩 상태 적용
        Topmost = vm.IsPinned;
        // A folded note is pinned to FoldedHeight by setting MinHeight, MaxHeight and Height
        // together, with resizing turned off, so it stays a fixed-height title strip.
        if (vm.IsFolded)
        {
            Width = s.FoldedWidth; // 설정값 적용
            MinHeight = FoldedHeight;
            MaxHeight = FoldedHeight;
            Height = FoldedHeight;
            ResizeMode = ResizeMode.NoResize;
        }
        else
        {
            Width = vm.Width;
            Height = vm.Height;
        }

        // 위치는 항상 메모장 저장값 우선 사용 (다중 모니터 환경에서 새 메모가 잘못된 모니터에 생성되는 문제 방지)
        Left = vm.PosX;
        Top = vm.PosY;

        // 작업 영역으로 클램프
        double clampedLeft = Left, clampedTop = Top;
        ClampToWorkArea(ref clampedLeft, ref clampedTop);
        Left = clampedLeft;
        Top = clampedTop;

        // Saving is re-enabled only after size, position and clamping are done, so an immediate
        // SaveToDb writes the corrected values.
        _vm.SuppressSave(false);

        // 보정된 값을 DB에 다시 저장 → 다음 실행부터 올바른 값 사용
        if (sizeFixed)
        {
            // A failed save is ignored here so the window still opens; the corrected size is still
            // shown in the window.
            try { _vm.SaveToDb(); } catch { }
        }

        // 페이드인 애니메이션 — 초기 Opacity는 0, Loaded 시 PlayOpenAnimation에서 ViewModel.Opacity로 복원
        RootBorder.Opacity = 0;

        // 복원 일괄 모드 — 창 자체를 0에서 시작, 페이드 시 창+본체 동시 복원
        if (BatchRestoreMode)
        {
            Opacity = 0;
        }

        ApplyTextColors();
        UpdatePinIcon();
        UpdateFoldIcon();
        UpdateLockIcon();
        UpdateCharCount();
        LoadCategory();
        UpdateFoldedTooltip();

        vm.PropertyChanged += OnViewModelPropertyChanged;

        // 컨텍스트 메뉴 한 번만 빌드
        BuildBothMenus();
        // The menu is applied once now and again on Loaded, after the folded and mini-mode
        // appearance is settled.
        ApplyContextMenu();

        // 닫힐 때 ViewModel 이벤트 구독 해제
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
        };

        Loaded += (_, _) =>
        {
            PlayOpenAnimation();
            // 겹침 뱃지 재계산 (기존 메모가 새로 추가된 메모와 겹칠 수 있도록)
            ScheduleBadgeRefresh();
            // 첨부 strip 표시(첨부 있으면)
            RefreshAttachmentStrip();
            // WndProc으로 리사이즈 가장자리 감지
            EnableEdgeResize();
            // 미니 모드 적용 시 자동 리프레시
            ApplyMiniModeAppearance();
            ApplyFoldedTitleStyle();
            ApplyContextMenu();
        };

        // 미니 모드 마우스 핸들러 — 4px 임계 미달 시 클릭, 이상 이동 시 드래그
        PreviewMouseLeftButtonDown += MiniMode_PreviewMouseDown;
        PreviewMouseMove += MiniMode_PreviewMouseMove;
        PreviewMouseLeftButtonUp += MiniMode_PreviewMouseUp;
        PreviewMouseRightButtonDown += MiniMode_PreviewRightButtonDown;

        // 닫힐 때 정리
        Closed += (_, _) =>
        {
            // 닫힐 때 뱃지 다시 계산 (이 메모는 이미 제외됨)
            ScheduleBadgeRefresh();
            // Clears the shared edit tracker only if it still points at this window, so a closing
            // note does not drop another note's edit state.
            if (_currentlyEditingMemo == this) _currentlyEditingMemo = null;
            // 붙여넣기 핸들러 해제
            try { System.Windows.DataObject.RemovePastingHandler(ContentTextBox, OnContentPasting); } catch { }
            // 디바운스 타이머 정리
            try { _contentSyncTimer?.Stop(); } catch { }
            try { _balloonHideTimer?.Stop(); } catch { }
            // 수신/알림 깜빡임 타이머 정리
            try { _flashRestoreTimer?.Stop(); } catch { }
            try { _flashShakeTimer?.Stop(); } catch { }
        };
        Deactivated += (_, _) =>
        {
            // 제목 편집 중 창을 잃으면 자동으로 확정/종료 (포커스 돌아와 커서 깜빡이는 것 방지)
            ExitTitleEditMode();
            // 창을 잃으면 서식 팝업/사진팝업도 닫기
            try { FormatPopup.IsOpen = false; } catch { }
            try { AlignSubPopup.IsOpen = false; } catch { }
            try { if (ImagePopup.IsOpen) HideImagePopup(); } catch { }
        };

        // 활성화 순서 추적 — 마지막에 활성화된 메모가 z-order 최상단으로 저장되도록
        Activated += (_, _) =>
        {
            // The shared counter only increases, so the most recently activated note always holds
            // the largest value; this ordering is what saved z-order relies on.
            _lastActivated = ++_activationCounter;
            // 활성화 순서로 z-order가 바뀌므로 뱃지 재계산
            ScheduleBadgeRefresh();
        };
    }

    // 복원 일괄 모드 페이드인 — 창과 본체를 동시에 복원
    public void PlayBatchFadeIn()
    {
        // The body fades to the note's own opacity while the window fades to 1; both use the same
        // 180 ms so they finish together.
        var bodyFade = new DoubleAnimation(0, _vm.Opacity, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase(),
            FillBehavior = FillBehavior.Stop
        };
        RootBorder.Opacity = _vm.Opacity;
        var windowFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase()
        };
        RootBorder.BeginAnimation(OpacityProperty, bodyFade);
        BeginAnimation(OpacityProperty, windowFade);
    }

    // 수신 메모 알림 — 파란 테두리 깜빡임
    public void PlayReceivedFlash()
    {
        FlashBorderEffect(Color.FromRgb(30, 136, 229), false, 4);
    }

    // 리마인더 알림 — 빨간 테두리 깜빡임 + 흔들기
    public void PlayReminderFlash()
    {
        FlashBorderEffect(Color.FromRgb(229, 57, 53), true, 5);
    }

    private void FlashBorderEffect(Color color, bool shake, int repeats)
    {
        // 이전 깜빡임이 진행 중이면 그 시작 전 상태를 원본으로 유지
        bool flashInProgress = _flashRestoreTimer != null;
        try { _flashRestoreTimer?.Stop(); } catch { }
        try { _flashShakeTimer?.Stop(); } catch { }

        // Originals are captured only when no flash is running; a second flash arriving mid-flash
        // reuses the first capture so the restore returns to the pre-flash look, not to the blue
        // or red border.
        if (!flashInProgress)
        {
            _flashOrigBrush = RootBorder.BorderBrush;
            _flashOrigThickness = RootBorder.BorderThickness;
            _flashOrigEffect = RootBorder.Effect;
            _flashOrigLeft = Left;
        }
        // Locals are copied so each timer lambda restores the values captured for this flash even
        // if the fields are overwritten by a later call.
        var origBrush = _flashOrigBrush;
        var origThickness = _flashOrigThickness;
        var origEffect = _flashOrigEffect;
        double origLeft = _flashOrigLeft;

        RootBorder.BorderBrush = new SolidColorBrush(color);
        RootBorder.BorderThickness = new Thickness(3);
        var glow = new DropShadowEffect
        {
            BlurRadius = 28,
            ShadowDepth = 0,
            Color = color,
            Opacity = 0
        };
        RootBorder.Effect = glow;
        var pulse = new DoubleAnimation
        {
            From = 0,
            To = 0.85,
            Duration = TimeSpan.FromMilliseconds(280),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(repeats)
        };
        glow.BeginAnimation(DropShadowEffect.OpacityProperty, pulse);

        if (shake)
        {
            var shakeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _flashShakeTimer = shakeTimer;
            int shakeStep = 0;
            // Offsets shrink toward zero and end at 0, so the last visible step puts the window
            // back at its original Left; eleven steps at 40 ms take about 440 ms, well inside the
            // restore delay.
            double[] offsets = { -8, 8, -8, 8, -6, 6, -4, 4, -2, 2, 0 };
            shakeTimer.Tick += (_, _) =>
            {
                // Once every offset has been applied the timer stops itself and snaps Left back to
                // the captured position.
                if (shakeStep >= offsets.Length)
                {
                    shakeTimer.Stop();
                    Left = origLeft;
                    _flashShakeTimer = null;
                    return;
                }
                Left = origLeft + offsets[shakeStep++];
            };
            shakeTimer.Start();
        }

        // Restore fires after the whole pulse: each repeat is 280 ms up and 280 ms back
        // (AutoReverse), so 560 ms per repeat plus 100 ms slack; for 4 repeats that is 2340 ms,
        // for 5 it is 2900 ms.
        var restoreTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(560.0 * repeats + 100) };
        _flashRestoreTimer = restoreTimer;
        restoreTimer.Tick += (_, _) =>
        {
            restoreTimer.Stop();
            _flashRestoreTimer = null;
            RootBorder.BorderBrush = origBrush;
            RootBorder.BorderThickness = origThickness;
            RootBorder.Effect = origEffect;
            // Left is reset only after a shake that a newer flash stopped early, whose timer is
            // then still set; otherwise the note stays where the user may have dragged it.
            if (_flashShakeTimer != null)
            {
                _flashShakeTimer = null;
                Left = origLeft;
            }
        };
        restoreTimer.Start();
    }

    // 열기 애니메이션 설정 — style: "slide" | "scale" | 그 외(페이드)
    public static void ConfigureAnimation(bool enabled, string style = "slide", double speedMs = 180)
    {
        _animEnabled = enabled;
        _animStyle = style;
        _animSpeed = speedMs;
    }

    private void PlayOpenAnimation()
    {
        // 복원 일괄 모드에서는 PlayBatchFadeIn에서 일괄 복원
        if (BatchRestoreMode)
        {
            RootBorder.Opacity = 0;
            return;
        }
        // With animation off the body jumps straight to the note's opacity, because it was set to
        // 0 in the constructor.
        if (!_animEnabled)
        {
            RootBorder.Opacity = _vm.Opacity;
            return;
        }

        var duration = TimeSpan.FromMilliseconds(_animSpeed);
        // The fades stop when done and fall back to this base value, so later opacity changes
        // (menu, hover) are not overridden by a held animation.
        RootBorder.Opacity = _vm.Opacity;

        if (_animStyle == "slide")
        {
            // Folded strips slide a shorter distance, 8 versus 16 units, to suit their 30-unit
            // height.
            int offset = _vm.IsFolded ? 8 : 16;
            var slide = new DoubleAnimation(offset, 0, duration) { EasingFunction = new QuadraticEase() };
            var fade = new DoubleAnimation(0, _vm.Opacity, duration) { FillBehavior = FillBehavior.Stop };
            var translate = new TranslateTransform(0, offset);
            RootBorder.RenderTransform = translate;
            translate.BeginAnimation(TranslateTransform.YProperty, slide);
            RootBorder.BeginAnimation(OpacityProperty, fade);
            return;
        }

        if (_animStyle == "scale")
        {
            var grow = new DoubleAnimation(0.92, 1, duration) { EasingFunction = new QuadraticEase() };
            var fade = new DoubleAnimation(0, _vm.Opacity, duration) { FillBehavior = FillBehavior.Stop };
            var scale = new ScaleTransform(0.92, 0.92);
            RootBorder.RenderTransformOrigin = new Point(0.5, 0.5);
            RootBorder.RenderTransform = scale;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            RootBorder.BeginAnimation(OpacityProperty, fade);
            return;
        }

        // Any style other than "slide" or "scale" falls back to a plain fade.
        var fadeOnly = new DoubleAnimation(0, _vm.Opacity, duration) { FillBehavior = FillBehavior.Stop };
        RootBorder.BeginAnimation(OpacityProperty, fadeOnly);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "IsPinned":
                Topmost = _vm.IsPinned;
                UpdatePinIcon();
                break;
            case "IsFolded":
                UpdateFoldState();
                UpdateFoldedTooltip();
                UpdateLockIcon();
                ApplyContextMenu();
                ApplyMiniModeAppearance();
                ApplyFoldedTitleStyle();
                ScheduleBadgeRefresh();
                break;
            case "Color":
                ApplyTextColors();
                break;
            case "CategoryId":
                LoadCategory();
                break;
            case "Opacity":
                RootBorder.Opacity = _vm.Opacity;
                break;
            case "Content":
                UpdateCharCount();
                UpdateFoldedTooltip();
                break;
        }
    }

    // 접힘 상태 툴팁 + 제목 옆 글자 수 정보
    private void UpdateFoldedTooltip()
    {
        if (!_vm.IsFolded)
        {
            ToolTip = null;
            FoldedInfo.Visibility = Visibility.Collapsed;
            return;
        }

        string content = _vm.Content ?? "";
        // Preview is cut at 200 characters with an ellipsis so the tooltip stays short for long
        // notes.
        string preview = content.Length > 200 ? content.Substring(0, 200) + "..." : content;
        string body = string.IsNullOrWhiteSpace(preview) ? "(빈 메모)" : preview;
        ToolTip = "탭: 펼치기   ·   더블클릭: 제목 편집\n───────────\n" + body;

        bool hasTitle = !string.IsNullOrWhiteSpace(_vm.Title);
        // The character count next to the title only appears when the strip is at least 200 units
        // wide, and never in mini mode.
        bool wideEnough = Width >= 200;

        if (_miniModeEnabled)
        {
            FoldedInfo.Visibility = Visibility.Collapsed;
            return;
        }

        if (wideEnough)
        {
            string info = content.Length > 0 ? $"{content.Length}자" : "빈 메모";
            FoldedInfo.Text = hasTitle ? "·  " + info : info;
            FoldedInfo.FontSize = 10.5;
            FoldedInfo.Opacity = 0.5;
            FoldedInfo.Visibility = Visibility.Visible;
            return;
        }

        FoldedInfo.Visibility = Visibility.Collapsed;
    }

    private void UpdateCharCount()
    {
        string content = _vm.Content ?? "";
        // Line count is newline count plus one, so an empty note shows 1 line.
        int lines = content.Split('\n').Length;
        CharCount.Text = $"{content.Length}자 · {lines}줄";
    }

    // 메모 배경색 밝기에 따라 글자/아이콘/스크롤바 색 조정
    private void ApplyTextColors()
    {
        bool dark = IsColorDark(_vm.Color);
        var textBrush = new SolidColorBrush(dark ? Color.FromRgb(240, 240, 240) : Color.FromRgb(45, 45, 45));
        var subBrush = new SolidColorBrush(dark ? Color.FromRgb(225, 225, 225) : Color.FromRgb(55, 55, 55));
        var caretBrush = new SolidColorBrush(dark ? Color.FromRgb(230, 230, 230) : Color.FromRgb(45, 45, 45));
        var iconBrush = new SolidColorBrush(dark ? Color.FromRgb(255, 255, 255) : Color.FromRgb(0, 0, 0));
        var categoryBrush = new SolidColorBrush(dark ? Color.FromRgb(255, 255, 255) : Color.FromRgb(30, 30, 30));
        // Title and status bar tints are translucent white on dark notes and translucent black on
        // light ones, 51 and 43 alpha out of 255, so the note colour still shows through.
        var titleBarBrush = new SolidColorBrush(dark ? Color.FromArgb(51, 255, 255, 255) : Color.FromArgb(51, 0, 0, 0));
        var statusBarBrush = new SolidColorBrush(dark ? Color.FromArgb(43, 255, 255, 255) : Color.FromArgb(43, 0, 0, 0));

        TitleTextBox.Foreground = textBrush;
        TitleTextBox.CaretBrush = caretBrush;
        ContentTextBox.Foreground = textBrush;
        ContentTextBox.CaretBrush = caretBrush;

        var thumbColor = dark ? Color.FromArgb(176, 255, 255, 255) : Color.FromArgb(96, 0, 0, 0);
        var thumbBorderColor = dark ? Color.FromArgb(48, 0, 0, 0) : Color.FromArgb(40, 255, 255, 255);
        ContentTextBox.Resources["ScrollThumbBrush"] = new SolidColorBrush(thumbColor);
        ContentTextBox.Resources["ScrollThumbBorder"] = new SolidColorBrush(thumbBorderColor);

        FindTextBox.Foreground = textBrush;
        FindTextBox.CaretBrush = caretBrush;
        // Text with no colour of its own (the link hint, the mini badges) follows the note, not the
        // system window text.
        Foreground = textBrush;

        FoldIcon.Foreground = iconBrush;
        CloseIcon.Foreground = iconBrush;
        PinIcon.Foreground = iconBrush;
        LockIcon.Foreground = iconBrush;
        FindPrevIcon.Foreground = iconBrush;
        FindNextIcon.Foreground = iconBrush;

        DateLabel.Foreground = subBrush;
        CharCount.Foreground = subBrush;
        FindCount.Foreground = subBrush;
        CategoryLabel.Foreground = categoryBrush;
        FoldedInfo.Foreground = subBrush;

        // A folded strip outside mini mode keeps a transparent title bar; ApplyFoldedTitleStyle
        // relies on this staying in step with its own check.
        bool foldedTitleStyle = _vm.IsFolded && !_miniModeEnabled;
        TitleBar.Background = foldedTitleStyle ? Brushes.Transparent : titleBarBrush;
        StatusBar.Background = statusBarBrush;
    }

    // 접힘 상태 제목 스타일 — 폭에 따라 글꼴 크기/여백 조정, 접기 버튼만 노출
    private void ApplyFoldedTitleStyle()
    {
        if (_vm.IsFolded && !_miniModeEnabled)
        {
            TitleBar.Background = Brushes.Transparent;
            FoldedTitleHighlight.Visibility = Visibility.Visible;
            FoldedTitleUnderline.Visibility = Visibility.Visible;

            // Before layout ActualWidth is 0, so the set Width is used instead.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            if (width >= 260)
            {
                TitleTextBox.FontSize = 14.5;
                TitleTextBox.FontWeight = FontWeights.SemiBold;
                TitleBar.Padding = new Thickness(14, 4, 4, 4);
            }
            else if (width >= 180)
            {
                TitleTextBox.FontSize = 13;
                TitleTextBox.FontWeight = FontWeights.SemiBold;
                TitleBar.Padding = new Thickness(12, 3, 4, 3);
            }
            else
            {
                TitleTextBox.FontSize = 11.5;
                TitleTextBox.FontWeight = FontWeights.Bold;
                TitleBar.Padding = new Thickness(10, 3, 4, 3);
            }

            // A folded strip shows only the fold button; lock, pin, stack and close stay hidden
            // until it is unfolded.
            BtnLock.Visibility = Visibility.Collapsed;
            BtnPin.Visibility = Visibility.Collapsed;
            BtnStack.Visibility = Visibility.Collapsed;
            BtnClose.Visibility = Visibility.Collapsed;
            BtnFold.Visibility = Visibility.Visible;
            return;
        }

        FoldedTitleHighlight.Visibility = Visibility.Collapsed;
        FoldedTitleUnderline.Visibility = Visibility.Collapsed;
        TitleTextBox.FontSize = 12;
        TitleTextBox.FontWeight = FontWeights.Bold;
        TitleBar.Padding = new Thickness(10, 3, 6, 3);
        // Lock stays hidden for a folded note in mini mode as well; only the unfolded view shows
        // it.
        BtnLock.Visibility = _vm.IsFolded ? Visibility.Collapsed : Visibility.Visible;
        BtnPin.Visibility = Visibility.Visible;
        BtnClose.Visibility = Visibility.Visible;
        BtnFold.Visibility = Visibility.Visible;
    }
}
