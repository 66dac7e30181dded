namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
}
