/*
 * Runs a chat with the lesson tutor. Each send adds the question and a placeholder answer bubble,
 * then reads a stream of named events from the API and updates that bubble in place. The id from a
 * "session" event is kept and sent with later questions, so the conversation continues on the
 * server. ChatMessage raises change notifications on Text, so streamed tokens appear as they
 * arrive.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.StudentApp.Services;
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;

namespace Obnorix.StudentApp.ViewModels;

public sealed class ChatMessage : ObservableObject
{
    public ChatMessage(bool isUser, string text = "")
    {
        IsUser = isUser;
        _text = text;
    }

    public bool IsUser { get; }

    /// <summary>
    /// SetProperty raises PropertyChanged only when the new text differs from the current one.
    /// </summary>
    public string Text { get => _text; set => SetProperty(ref _text, value); }
    private string _text;
}

/// <summary>
/// In-lesson chat, streamed from the tutor endpoint for the current lesson.
/// </summary>
public sealed partial class TutorViewModel : ObservableObject
{
    public TutorViewModel(AppSession session, long lessonId)
    {
        _session = session;
        _lessonId = lessonId;
        Messages = new ObservableCollection<ChatMessage>
        {
            new(false, "أنا مساعدك في هذا الدرس. اسألني عن أي فكرة لم تفهمها، وسأجيب من محتوى الدرس."),
        };
        _input = "";
    }

    private readonly AppSession _session;
    private readonly long _lessonId;
    /// <summary>
    /// Null until a "session" event arrives, so the first question goes out without a session id.
    /// </summary>
    private Guid? _sessionId;

    public ObservableCollection<ChatMessage> Messages { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _input;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _busy;

    /// <summary>
    /// Busy and Input both notify SendCommand, so the button re-evaluates when either changes.
    /// </summary>
    private bool CanSend() => !Busy && !string.IsNullOrWhiteSpace(Input);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        var question = Input.Trim();
        // The box is cleared before the request; whitespace-only input never gets here because
        // CanSend rejects it.
        Input = "";
        Busy = true;

        Messages.Add(new ChatMessage(true, question));
        // The "…" placeholder stays until the first token or error replaces it.
        var answer = new ChatMessage(false, "…");
        Messages.Add(answer);

        try
        {
            bool first = true;
            await foreach (var ev in _session.Api.TutorAsync(_lessonId, new TutorRequestBody(question, _sessionId)))
            {
                // Event names other than the three handled here are ignored.
                switch (ev.Event)
                {
                    case "session":
                        // The session id is stored only if the JSON has a session_id that parses
                        // as a Guid; otherwise the previous id is kept.
                        using (var doc = JsonDocument.Parse(ev.Data))
                            if (doc.RootElement.TryGetProperty("session_id", out var sid) &&
                                Guid.TryParse(sid.GetString(), out var g)) _sessionId = g;
                        break;
                    case "token":
                        // Each token's data is a JSON string literal, so it is deserialized to
                        // undo escaping; a JSON null gives an empty chunk.
                        var chunk = JsonSerializer.Deserialize<string>(ev.Data) ?? "";
                        // The first token replaces the placeholder and later ones append, so
                        // tokens "Hel" then "lo" show "Hel", then "Hello".
                        answer.Text = first ? chunk : answer.Text + chunk;
                        first = false;
                        break;
                    case "error":
                        // An error event replaces any partial text and clears first, so the
                        // no-answer text below is not applied afterwards.
                        answer.Text = "تعذر إكمال الإجابة. حاول مرة أخرى.";
                        first = false;
                        break;
                }
            }
            // A stream that ends with no token and no error event leaves first true, and the
            // placeholder becomes the no-answer message.
            if (first) answer.Text = "لم تصل إجابة. حاول مرة أخرى.";
        }
        catch (Exception e)
        {
            // Any exception, including one while parsing an event, replaces whatever partial
            // answer had streamed in.
            answer.Text = Text.ErrorMessage(e);
        }
        finally
        {
            // Resetting Busy re-enables Send through its NotifyCanExecuteChangedFor.
            Busy = false;
        }
    }
}
