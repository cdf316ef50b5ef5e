namespace LanvoLix.ViewModels;

// A page in the step column (or a finished phase in the progress list).
public sealed class StepItem : Observable
{
    private string _title = "";
    private StepState _state;

    public Page Page { get; init; }

    public string Title { get => _title; set => Set(ref _title, value); }

    public StepState State { get => _state; set => Set(ref _state, value); }
}

// One optional field driver; `Changed` fires when its checkbox flips.
public sealed class DriverItem : Observable
{
    private string _title = "";
    private string _description = "";
    private string _sizeText = "";
    private bool _selected = true;
    private bool _enabled;

    public required string Id { get; init; }

    public long Bytes { get; init; }

    public string Title { get => _title; set => Set(ref _title, value); }

    public string Description { get => _description; set => Set(ref _description, value); }

    public string SizeText { get => _sizeText; set => Set(ref _sizeText, value); }

    public bool IsEnabled { get => _enabled; set => Set(ref _enabled, value); }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
            {
                Changed?.Invoke();
            }
        }
    }

    public Action? Changed { get; set; }
}

// One pre-flight check. Its texts come from a function of the language, kept so a
// language switch re-renders them (Refresh).
public sealed class CheckItem : Observable
{
    private CheckLevel _level;
    private string _title = "";
    private string _detail = "";
    private string? _linkUrl;
    private string? _linkText;
    private Func<Loc, (string Title, string Detail)>? _text;

    public CheckLevel Level { get => _level; private set => Set(ref _level, value); }

    public string Title { get => _title; private set => Set(ref _title, value); }

    public string Detail { get => _detail; private set => Set(ref _detail, value); }

    public string? LinkUrl { get => _linkUrl; set => Set(ref _linkUrl, value); }

    public string? LinkText { get => _linkText; set => Set(ref _linkText, value); }

    public void Update(CheckLevel level, Func<Loc, (string Title, string Detail)> text, Loc l)
    {
        Level = level;
        _text = text;
        Refresh(l);
    }

    public void Refresh(Loc l)
    {
        if (_text is null)
        {
            return;
        }
        (Title, Detail) = _text(l);
    }
}

// A label/value row of a summary (Ready, Restore, Finish).
public sealed record SummaryRow(string Label, string Value, bool Strong = false);
