/*
 * Drives the video catalog screen. It pages through the server catalog for the chosen subject,
 * runs a subject-bound search that replaces the list, and submits requests for new videos.
 * Changing Subject reloads from page one, and a generation counter lets only the latest load write
 * to Videos. Each server call catches its own exceptions and shows them in Error or
 * RequestMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obnorix.Core.Api;
using Obnorix.StudentApp.Services;

namespace Obnorix.StudentApp.ViewModels;

/// <summary>External educational videos: the catalog, filtered search and requests for new videos.</summary>
public sealed partial class VideosViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Generation of the current catalog load. LoadAsync bumps it, and a page reply is applied only
    /// if it still matches.
    /// </summary>
    private int _load;

    [ObservableProperty] private SubjectDto? _subject;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _requestUrl = "";
    [ObservableProperty] private string _requestNote = "";
    [ObservableProperty] private string _requestMessage = "";
    [ObservableProperty] private string _query = "";

    public ObservableCollection<ExternalVideoDto> Videos { get; } = new();
    public ObservableCollection<SubjectDto> Subjects { get; } = new();

    public VideosViewModel(MainViewModel main)
    {
        _main = main;
        _ = LoadSubjectsAsync();
        _ = LoadAsync();
    }

    public bool SearchEnabled => _main.Session.State?.FilteredSearchEnabled ?? false;

    private async Task LoadSubjectsAsync()
    {
        try
        {
            var page = await _main.Session.Api.SubjectsAsync();
            foreach (var subject in page.Subjects) Subjects.Add(subject);
        }
        catch (Exception ex)
        {
            Error = Text.ErrorMessage(ex);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Restarts from page one and drops earlier rows, and a reply still due to an earlier load
        // is dropped, so a subject change never mixes catalogs.
        _load++;
        _page = 1;
        Videos.Clear();
        await LoadPageAsync();
    }

    [RelayCommand]
    private async Task MoreAsync()
    {
        // Stops at the last page the server reported. With _page 2 and _lastPage 3, one more page
        // loads and HasMore becomes false.
        if (_page >= _lastPage) return;
        _page++;
        await LoadPageAsync();
    }

    private async Task LoadPageAsync()
    {
        var load = _load;
        Loading = true;
        Error = "";
        try
        {
            var catalog = await _main.Session.Api.VideosAsync(Subject?.Id, _page);
            // Example: subject A's request is pending as generation 1 and the student picks B,
            // making it 2. A's reply then arrives, 1 differs from 2, and it is discarded.
            if (load != _load) return;
            foreach (var video in catalog.Videos.Data) Videos.Add(video);
            _lastPage = catalog.Videos.LastPage;
            HasMore = _page < _lastPage;
        }
        catch (Exception ex)
        {
            if (load != _load) return;
            // A page that failed is not counted as loaded, so More asks for it again.
            if (_page > 1) _page--;
            // A failure on page one leaves _page at 1, so LoadAsync is the way to retry it.
            Error = Text.ErrorMessage(ex);
        }
        finally
        {
            Loading = false;
        }
    }

    [RelayCommand]
    private void Play(ExternalVideoDto video) => _main.OpenVideo(video);

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Search needs a subject and at least two characters after trimming. Its results replace
        // the list and turn More off, since they come as a single unpaged list.
        if (Subject == null || Query.Trim().Length < 2)
        {
            Error = "اختر المادة واكتب كلمة البحث.";
            return;
        }
        Loading = true;
        Error = "";
        try
        {
            var result = await _main.Session.Api.SearchVideosAsync(Query.Trim(), Subject.Id);
            Videos.Clear();
            foreach (var video in result.Videos) Videos.Add(video);
            HasMore = false;
            if (Videos.Count == 0) Error = "لا توجد نتائج تعليمية مناسبة.";
        }
        catch (Exception ex)
        {
            Error = Text.ErrorMessage(ex);
        }
        finally
        {
            Loading = false;
        }
    }

    [RelayCommand]
    private async Task RequestAsync()
    {
        RequestMessage = "";
        // Only absolute-URI syntax is checked here, not the host.
        if (!Uri.TryCreate(RequestUrl.Trim(), UriKind.Absolute, out _))
        {
            RequestMessage = "الصق رابط فيديو يوتيوب أو فيميو.";
            return;
        }
        try
        {
            // A blank note is sent as null. The fields are cleared only after the request
            // succeeds, so a failed send keeps the student's input.
            await _main.Session.Api.RequestVideoAsync(new VideoRequestBody(
                RequestUrl.Trim(),
                string.IsNullOrWhiteSpace(RequestNote) ? null : RequestNote.Trim()));
            RequestMessage = "تم إرسال الطلب. سيظهر الفيديو هنا بعد الموافقة.";
            RequestUrl = "";
            RequestNote = "";
        }
        catch (Exception ex)
        {
            RequestMessage = Text.ErrorMessage(ex);
        }
    }

    [RelayCommand]
    private void Back() => _main.ShowHome();

    /// <summary>
    /// Generated change hook for Subject. Each change starts a fresh catalog load.
    /// </summary>
    partial void OnSubjectChanged(SubjectDto? value) => _ = LoadAsync();
}
