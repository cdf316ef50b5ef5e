using System;
using LanvoLix.Core;

namespace LanvoLix.ViewModels;

// A row in the uninstall page's removal-details list: one product/container/registry
// to remove, with its own progress while removal runs. `Changed`
// fires when the checkbox flips so the page can re-derive its selection summary.
public sealed class RemovalItem : Observable
{
    private string _title = "";
    private string _detail = "";
    private bool _selected;
    private bool _running;

    public required RemovalTarget Target { get; init; }

    public bool Running { get => _running; set => Set(ref _running, value); }

    public string Title { get => _title; set => Set(ref _title, value); }

    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Changed fires only when Set reports a real change, so reassigning the current value
            // never triggers a recount.
            if (Set(ref _selected, value))
            {
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// A single settable delegate, not an event: assigning replaces any earlier handler.
    /// </summary>
    public Action? Changed { get; set; }
}

// One of the existing project folders found under the chosen parent: selectable
// and individually removable. `Changed` drives the page's totals and button state.
public sealed class ProjectPick : Observable
{
    /// <summary>
    /// Picks start selected; the initializer bypasses the setter, so Changed never fires for this
    /// default.
    /// </summary>
    private bool _selected = true;

    public required string TargetId { get; init; }

    // The folder's own name.
    public required string Slug { get; init; }

    public string Title { get; set; } = "";

    public long Bytes { get; set; }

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
