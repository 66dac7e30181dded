using System.ComponentModel;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// A section picked in the tree becomes the target of + Item and of dropped files; an item row
    /// opens its item, and another collection's row opens that collection.
    /// </summary>
    partial void OnSelectedNodeChanged(object value)
    {
        if (value is LibraryNodeViewModel { IsActive: false } collection)
        {
            SwitchCollection(collection.CollectionId);
            return;
        }
        if (value is ItemNodeViewModel node)
        {
            SelectedItem = node.Item;
            return;
        }
        if (value is SectionNodeViewModel section)
        {
            SelectedSectionId = section.SectionId;
            SelectedSectionName = section.Name;
        }
        // Set last: its change re-queries + Item and + Form, which also need the section id.
        IsSectionSelected = value is SectionNodeViewModel;
    }

    /// <summary>A search, tag or set that leaves the section also leaves its row, so one click makes it the target again.</summary>
    partial void OnSelectedSectionIdChanged(int? value)
    {
        if (value is null && SelectedNode is SectionNodeViewModel) SelectedNode = null;
    }

    /// <summary>A row picked in the results list opens its item, scrolled to the search hit.</summary>
    partial void OnSelectedListItemChanged(Item value)
    {
        if (value is null) return;
        _openFromResult = true;
        SelectedItem = value;
        _openFromResult = false;
    }

    /// <summary>
    /// Opens the item in the editor with the view its type needs: the PDF viewer, the rendered
    /// document, link or clipping, the page's cards or the form's fields.
    /// </summary>
    partial void OnSelectedItemChanged(Item value)
    {
        if (value is null)
        {
            // With no item open nothing is related, and the closed item's row is left so one click reopens it.
            RelatedItems.Clear();
            if (SelectedNode is ItemNodeViewModel) SelectedNode = null;
        }
        if (value is null || _repo is null) return;
        PdfViewer = null;
        var editor = BuildEditor(value);
        Editor = editor;
        LoadRelatedItems(value);
        if (ResolveExistingPdf(value) is { } pdfPath)
            OpenPdfViewer(value.Id, value.Title, pdfPath);
        else if (editor.IsArticle)
            _ = LoadArticleViewAsync(editor);
        else if (editor.IsLink)
        {
            LoadLinkNotes(editor);
            _ = LoadLinkViewAsync(editor);
        }
        else if (editor.IsClipping)
            _ = LoadClippingViewAsync(editor);
        else if (editor.IsScrapbookPage)
            LoadScrapbookCards(editor);
        else if (editor.IsForm)
            LoadFormFields(editor);
        TryDeepLinkSearchHit(editor);
    }

    partial void OnEditorChanged(ItemEditorViewModel? oldValue, ItemEditorViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnEditorPropertyChanged!;
        if (newValue is not null) newValue.PropertyChanged += OnEditorPropertyChanged!;
        NotifyCentreState();
    }

    partial void OnPdfViewerChanged(PdfViewerViewModel value) => NotifyCentreState();
}
