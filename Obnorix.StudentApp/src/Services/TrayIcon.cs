/*
 * Keeps an icon in the notification area while the app runs. A left click or the single "فتح" menu
 * item calls the open callback passed to the constructor. The menu offers no exit item.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obnorix.StudentApp.Services;

/// <summary>علامة النظام: يبقى الجهاز متصلاً حتى لو أُغلقت النافذة، ولا خروج سهل من
/// الأيقونة.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(Action open)
    {
        // Falls back to the generic application icon when the executable's own icon cannot be
        // extracted.
        var ownIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _icon = new NotifyIcon
        {
            Icon = ownIcon ?? SystemIcons.Application,
            Text = "إديو توجيهي",
            Visible = true,
        };
        var menu = new ContextMenuStrip();
        var openItem = new ToolStripMenuItem("فتح");
        openItem.Click += (_, _) => open();
        menu.Items.Add(openItem);
        _icon.ContextMenuStrip = menu;
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
    }

    /// <summary>رسالة فقاعية للطالب.</summary>
    public void Balloon(string text) => _icon.ShowBalloonTip(4000, "إديو توجيهي", text, ToolTipIcon.Info);

    public void Dispose()
    {
        // The icon is hidden before it is disposed so it leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
