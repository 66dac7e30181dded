using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Scrapbook.App.ViewModels;

/// <summary>One row of side-by-side fields in a repeatable <see cref="FormFieldViewModel"/>.</summary>
public partial class FormRowViewModel : ObservableObject
{
    private readonly Action<FormRowViewModel> _onRemove;

    public FormRowViewModel(int rowIndex, Action<FormRowViewModel> onRemove)
    {
        RowIndex = rowIndex;
        _onRemove = onRemove;
    }

    /// <summary>
    /// Fixed at construction, so removing other rows never renumbers this one.
    /// </summary>
    public int RowIndex { get; }
    public ObservableCollection<FormFieldViewModel> Fields { get; } = new();

    /// <summary>
    /// Generates RemoveCommand; the row does not detach itself, it hands itself to the owner's
    /// callback so the owner decides how removal happens.
    /// </summary>
    [RelayCommand]
    private void Remove() => _onRemove(this);
}
