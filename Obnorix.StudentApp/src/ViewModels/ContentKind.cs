/*
 * Display modes for lesson content, with explicit fixed values.
 */
namespace Obnorix.StudentApp.ViewModels;

/// <summary>طريقة عرض المحتوى.</summary>
public enum ContentKind
{
    Html = 0,
    Url = 1,
    Player = 2,
    Interactive = 3,
}
