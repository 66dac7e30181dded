using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Joins the row, panel and template builders to the named lists of MainWindow.axaml: the
    /// tree's rows (collection, notebook, section, item), the result and saved-search rows, the
    /// per-type editors' items and panels, and the PDF viewer.
    /// </summary>
    private void AttachTemplates()
    {
        LibraryTree.DataTemplates.Add(new FuncTreeDataTemplate<LibraryNodeViewModel>((_, _) => BuildCollectionEntry(), n => n.Notebooks));
        LibraryTree.DataTemplates.Add(new FuncTreeDataTemplate<NotebookNodeViewModel>((_, _) => TreeEntries.BuildNotebookEntry(), n => n.Sections));
        LibraryTree.DataTemplates.Add(new FuncTreeDataTemplate<SectionNodeViewModel>((_, _) => BuildSectionHeader(), n => n.Nodes));
        LibraryTree.DataTemplates.Add(new FuncDataTemplate<ItemNodeViewModel>((_, _) => TreeEntries.BuildItemEntry()));
        // A tree item marks the press handled when it selects, so the drag handlers ask for handled
        // events too.
        LibraryTree.AddHandler(PointerPressedEvent, OnTreePointerPressed, RoutingStrategies.Bubble, true);
        LibraryTree.AddHandler(PointerMovedEvent, OnTreePointerMoved, RoutingStrategies.Bubble, true);
        // A right press on another collection's row only opens its menu: selecting the row would switch to it.
        LibraryTree.AddHandler(PointerPressedEvent, (_, e) => e.Handled |= e.GetCurrentPoint(null).Properties.IsRightButtonPressed
            && e.Source is Control { DataContext: LibraryNodeViewModel { IsActive: false } }, RoutingStrategies.Tunnel);

        ResultsList.ItemTemplate = new FuncDataTemplate<Item>((_, _) => BuildSavedResultItem());
        SavedSearchList.ItemTemplate = new FuncDataTemplate<SavedSearch>((_, _) => BuildSavedSearchItem());
        PdfViewerHost.ContentTemplate = new FuncDataTemplate<PdfViewerViewModel>((_, _) => BuildPdfViewer());

        ImagesList.ItemsPanel = new FuncTemplate<Panel?>(BuildTwoColumnPanel);
        ImagesList.ItemTemplate = ImageThumbnailTemplate;
        LinkNotesList.ItemsPanel = new FuncTemplate<Panel?>(BuildNotesCanvas);
        LinkNotesList.ItemTemplate = new FuncDataTemplate<LinkNoteViewModel>((_, _) => BuildLinkNote());
        CardsList.ItemsPanel = CanvasItemsPanel;
        CardsList.ItemTemplate = new FuncDataTemplate<ScrapbookCardViewModel>((_, _) => BuildCardView());
        FormFieldsList.ItemsPanel = CanvasItemsPanel;
        FormFieldsList.ItemTemplate = new FuncDataTemplate<FormFieldViewModel>((_, _) => BuildFieldTemplate());
        PageSwatches.ItemsPanel = ColorSwatchItemsPanel;
        PageSwatches.ItemTemplate = ColorSwatchItemTemplate;
    }
}
