using CommunityToolkit.Mvvm.ComponentModel;
using Scrapbook.App.Services;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>One item type's print CSS in the settings window, edited in place and saved with the collection.</summary>
public partial class PrintCssEntryViewModel : ObservableObject
{
    public PrintCssEntryViewModel(ItemType type, string css)
    {
        Type = type;
        _css = css;
    }

    /// <summary>The item type whose printed output this CSS styles.</summary>
    public ItemType Type { get; }

    /// <summary>The type's name as it reads in the app.</summary>
    public string Label => PrintCss.Label(Type);

    /// <summary>The extra CSS; an empty string adds nothing to the built-in styles.</summary>
    [ObservableProperty]
    private string _css;
}
