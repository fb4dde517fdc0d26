/*
 * Immutable pairing of a category name with the ticket placeholders listed under it, both set once
 * in the constructor.
 */
using System.Collections.Generic;
using Albatross.Core.Tickets;

namespace Albatross.App.ViewModels;

public sealed class PlaceholderGroupViewModel
{
    public PlaceholderGroupViewModel(string category, IReadOnlyList<PlaceholderInfo> placeholders)
    {
        Category = category;
        Placeholders = placeholders;
    }

    public string Category { get; }
    public IReadOnlyList<PlaceholderInfo> Placeholders { get; }
}
