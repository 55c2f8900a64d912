/*
 * Builds complete HTML documents as strings for a web view: a right-to-left Arabic text lesson
 * page and a full-window video player page. The $$ raw literals take interpolation only inside
 * double braces, so the single braces in the CSS and JavaScript pass through unchanged.
 */
using System.Net;

namespace Obnorix.StudentApp.ViewModels;

public static class PlayerPages
{
    /// <summary>
    /// Used only by TextLesson; the video page carries its own inline style.
    /// </summary>
    private const string Style =
        "body{font-family:'Segoe UI',Tahoma,sans-serif;font-size:19px;line-height:1.9;margin:0;padding:28px 48px;color:#1f2937;background:#fff}" +
        "img,video{max-width:100%}table{border-collapse:collapse}td,th{border:1px solid #ddd;padding:6px}";

    /// <summary>
    /// bodyHtml is inserted without encoding. The content security policy in the head blocks
    /// scripts and every other resource, except images over https or data URLs and inline styles.
    /// </summary>
    public static string TextLesson(string bodyHtml) =>
        $$"""
        <!doctype html><html dir="rtl" lang="ar"><head><meta charset="utf-8">
        <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src https: data:; style-src 'unsafe-inline'">
        <style>{{Style}}</style></head><body>{{bodyHtml}}</body></html>
        """;

    /// <summary>
    /// Video file player. No save affordance; a playback rate above 2x is reset in the page;
    /// right-click is disabled; progress is reported to the host.
    /// </summary>
    public static string FileVideo(string url) => $$"""
        <!doctype html><html dir="rtl"><head><meta charset="utf-8"><style>html,body{margin:0;height:100%;background:#000}video{width:100%;height:100%}</style></head>
        <body><video id="v" controls controlslist="nodownload noplaybackrate" disablepictureinpicture src="{{WebUtility.HtmlEncode(url)}}"></video>
        <script>
          const v = document.getElementById('v');
          v.addEventListener('contextmenu', e => e.preventDefault());
          v.addEventListener('ratechange', () => { if (v.playbackRate > 2) v.playbackRate = 1; });
          const post = () => window.chrome.webview.postMessage({ type: 'time', t: v.currentTime, playing: !v.paused && !v.ended, d: v.duration || 0 });
          setInterval(post, 1000);
          v.addEventListener('pause', post);
          v.addEventListener('seeking', post);
        </script></body></html>
        """;
}
