using CommunityToolkit.Mvvm.ComponentModel;

namespace Scrapbook.App.ViewModels;

/// <summary>Base for every view model in the shell.</summary>
public abstract class ViewModelBase : ObservableObject;
