/*
 * Turns raw exceptions, server error codes, lock-reason names, times, typed numbers and
 * lesson-type identifiers into Arabic text for the student. Each switch is tried top to bottom, so
 * a specific ApiException status such as Unauthorized or TooManyRequests wins over the generic
 * ApiException arm, which passes the server's own message through. TaskCanceledException is
 * reported the same as a network failure. PipeError returns an empty string for a null code and
 * shows any unknown code unchanged. Time returns an empty string when no time is given, so
 * LockReason then ends in a bare "حتى".
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using Obnorix.Core.Api;

namespace Obnorix.StudentApp.Services;

/// <summary>ترجمة الأخطاء والأسباب للعربية — رسائل واضحة بدل رموز وإنكليزية.</summary>
public static class Text
{
    /// <summary>رسالة خطأ عربية للمستخدم — من استثناء خام.</summary>
    public static string ErrorMessage(Exception e) => e switch
    {
        ApiException { Status: HttpStatusCode.Unauthorized } => "انتهت صلاحية ربط الجهاز. اطلب من ولي الأمر رمز ربط جديد.",
        ApiException { Status: HttpStatusCode.Forbidden } ex => ex.Message,
        ApiException { Status: HttpStatusCode.TooManyRequests } => "محاولات كثيرة. حاول لاحقاً.",
        ApiException { Status: HttpStatusCode.ServiceUnavailable } => "الخدمة غير متاحة الآن. حاول لاحقاً.",
        ApiException ex => ex.Message,
        HttpRequestException or TaskCanceledException => "لا يوجد اتصال بالإنترنت.",
        IOException or TimeoutException => "خدمة القفل لا تستجيب.",
        _ => "حدث خطأ غير متوقع.",
    };

    /// <summary>رسالة خطأ عربية — من رمز خطأ خام يرسله الخادم عبر القناة.</summary>
    public static string PipeError(string? code) => code switch
    {
        "wrong_pin" => "رمز ولي الأمر غير صحيح.",
        "no_pin" => "لم يضبط ولي الأمر رمزاً بعد.",
        "too_many_attempts" => "محاولات خاطئة كثيرة. انتظر قليلاً.",
        "offline" => "لا يوجد اتصال بالإنترنت.",
        "already_paired" => "الجهاز مربوط مسبقاً.",
        "code_required" => "أدخل رمز الربط.",
        null => "",
        _ => code,
    };

    /// <summary>سبب القفل بالعربية، مع وقت الانتهاء عند الحاجة.</summary>
    public static string LockReason(string reason, DateTimeOffset? until) => reason switch
    {
        "Locked" or "Apps" => "الجهاز مقفل — أكمل الدرس واجتز الاختبار لفتحه",
        "Bedtime" => "وقت النوم — الجهاز مقفل حتى الصباح",
        "Unlocked" => $"مفتوح حتى {Time(until)}",
        "ParentOverride" => $"فتحه ولي الأمر حتى {Time(until)}",
        "OutsideSchedule" => "خارج وقت الدراسة — الجهاز مفتوح",
        "PolicyInactive" or "NotProvisioned" => "القفل متوقف من ولي الأمر",
        _ => "الجهاز غير مربوط",
    };

    /// <summary>وقت محلي بصيغة 12 ساعة للعرض.</summary>
    public static string Time(DateTimeOffset? t) => t?.ToLocalTime().ToString("hh:mm tt", new CultureInfo("ar-JO")) ?? "";

    /// <summary>يقبل كتابة الأرقام بالشرقية أو الغربية («٣٫٥» و3.5) بدل رفضها بصمت.</summary>
    public static bool TryParseNumber(string? input, out double value)
    {
        // Maps Arabic-Indic digits and Extended Arabic-Indic digits to ASCII digits by their
        // offset from zero. A comma or the Arabic decimal separator becomes '.', and the Unicode
        // minus sign becomes '-'. For example, "٣٫٥" folds to "3.5". Because commas become decimal
        // points, "1,5" reads as 1.5.
        static char Fold(char c) => c switch
        {
            >= '٠' and <= '٩' => (char)('0' + (c - '٠')),
            >= '۰' and <= '۹' => (char)('0' + (c - '۰')),
            ',' or '٫' => '.',
            '−' => '-',
            _ => c,
        };
        // Null input becomes empty and is trimmed, folded and then parsed with the invariant
        // culture, so a user's regional settings never change the result. Empty or unparseable
        // input returns false.
        return double.TryParse(
            new string((input ?? "").Trim().Select(Fold).ToArray()),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>اسم نوع المحتوى بالعربية.</summary>
    public static string LessonType(string type) => type switch
    {
        "uploaded_video" => "فيديو",
        "youtube" => "يوتيوب",
        "vimeo" => "فيميو",
        "pdf" => "ملف PDF",
        "text" => "نص",
        "web_link" => "موقع تعليمي",
        _ => type,
    };
}
