using System;
using System.Collections.Generic;

namespace StickyMemo.Views;

public partial class StickyNoteWindow
{
    /// <summary>
    /// Shared by every note window, since these fields are static; changing one affects all open
    /// notes.
    /// </summary>
    private static bool _animEnabled = true;
    private static string _animStyle = "slide";
    /// <summary>
    /// Base animation duration in milliseconds; BatchRestoreMode bypasses animation regardless of it.
    /// </summary>
    private static double _animSpeed = 180;
    /// <summary>
    /// 애니메이션 일시 비활성화 플래그.
    /// 앱 시작 시 여러 윈도우를 연속 Show 하면 화면을 여러 번 넓혔다 좁히는 플래시가
    /// 발생하므로 App.xaml.cs 의 복원 루프에서 이 플래그를 켜서 애니메이션을 건너뜀.
    /// </summary>
    public static bool BatchRestoreMode { get; set; } = false;

    /// <summary>
    /// Mini mode is off by default, with a 60 by 60 size used when it is enabled.
    /// </summary>
    private static bool _miniModeEnabled = false;
    private static double _miniModeWidth = 60;
    private static double _miniModeHeight = 60;
    private static bool _miniModeAutoStack = true;
    private static bool _miniModeHoverPreview = true;
    private static bool _miniModeShowInitial = true;

    /// <summary>
    /// Snap strength is a string level, with mini windows snapping harder than folded ones by
    /// default.
    /// </summary>
    private static string _magnetMiniLevel = "normal";
    private static string _magnetFoldedLevel = "weak";

    /// <summary>본문 인라인 서식 마커 패턴 (CommonMark inline).
    /// 우선순위: ** > * > ~~ > ` > [text](url).
    /// 캡처 그룹 0=ALL, 1=**bold**, 2=*italic*, 3=~~strike~~, 4=`mono`, 5=[text](url).</summary>
    private static readonly System.Text.RegularExpressions.Regex InlineMarkerRegex =
        new System.Text.RegularExpressions.Regex(
            @"(\*\*[^*\n]+?\*\*)|(\*[^*\n]+?\*)|(~~[^~\n]+?~~)|(`[^`\n]+?`)|(\[[^\]\n]+?\]\([^)\n]+?\))",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Matching ignores case, so "COM" and "com" count as the same ending; the list is fixed and
    /// short, so rarer endings are not recognised.
    /// </summary>
    private static readonly HashSet<string> CommonTlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "kr", "krx", "com", "net", "org", "info", "biz", "xyz", "co", "io", "ai", "app", "dev", "me", "tv", "cc",
        "ly", "gg", "gs", "to", "blog", "shop", "store", "club", "site", "online", "space", "news", "page",
        "jp", "cn", "uk", "us", "de", "fr", "it", "es", "ru", "in", "tw", "hk", "sg", "au", "ca"
    };
}
