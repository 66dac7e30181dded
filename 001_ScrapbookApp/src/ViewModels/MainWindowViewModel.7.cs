using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using AngleSharp;
using AngleSharp.Dom;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Data;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>? moveSavedSetUpCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>? moveSavedSetDownCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>? addItemToSetCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.Item?>? removeFromOpenSetCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? newItemCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? openTemplateGalleryCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? saveItemCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? attachPdfCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? refreshPdfCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? attachDocumentCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? openArticleExternallyCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? pasteClippingCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? captureLinkCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? refreshLinkCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? openLinkExternallyCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? printCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? exportItemCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? addImagesCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<string>? openImageCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? addAttachmentsCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<string?>? openAttachmentCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.AttachmentFileViewModel?>? removeAttachmentCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? addTextCardCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? addImageCardCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? addLinkCardCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? newFormFromTemplateCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? deleteItemCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.ItemNodeViewModel>? deleteItemNodeCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand? cancelEditCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>? addNotebookCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.NotebookNodeViewModel?>? addSectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>? addSubSectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>? addItemToSectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>? beginRenameCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>? commitRenameCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>? cancelRenameCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel>? deleteNodeCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>? moveUpCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>? moveDownCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>? promoteSectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>? demoteSectionCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? createCollectionCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand? addExistingCollectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>? beginRenameCollectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>? commitRenameCollectionCommand;
    private global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>? cancelRenameCollectionCommand;
    private global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel>? removeCollectionCommand;

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.Domain.SavedSet> MoveSavedSetUpCommand
    {
        get
        {
            if (moveSavedSetUpCommand == null)
            {
                moveSavedSetUpCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>(new global::System.Action<global::Scrapbook.Domain.SavedSet?>(MoveSavedSetUp));
            }

            return moveSavedSetUpCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.Domain.SavedSet> MoveSavedSetDownCommand
    {
        get
        {
            if (moveSavedSetDownCommand == null)
            {
                moveSavedSetDownCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>(new global::System.Action<global::Scrapbook.Domain.SavedSet?>(MoveSavedSetDown));
            }

            return moveSavedSetDownCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.Domain.SavedSet> AddItemToSetCommand
    {
        get
        {
            if (addItemToSetCommand == null)
            {
                addItemToSetCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.SavedSet?>(new global::System.Action<global::Scrapbook.Domain.SavedSet?>(AddItemToSet));
            }

            return addItemToSetCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.Domain.Item> RemoveFromOpenSetCommand
    {
        get
        {
            if (removeFromOpenSetCommand == null)
            {
                removeFromOpenSetCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.Domain.Item?>(new global::System.Action<global::Scrapbook.Domain.Item?>(RemoveFromOpenSet));
            }

            return removeFromOpenSetCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand NewItemCommand
    {
        get
        {
            if (newItemCommand == null)
            {
                newItemCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(NewItem), new global::System.Func<bool>(CanAddNew));
            }

            return newItemCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand OpenTemplateGalleryCommand
    {
        get
        {
            if (openTemplateGalleryCommand == null)
            {
                openTemplateGalleryCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(OpenTemplateGallery));
            }

            return openTemplateGalleryCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand SaveItemCommand
    {
        get
        {
            if (saveItemCommand == null)
            {
                saveItemCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(SaveItem), new global::System.Func<bool>(CanSave));
            }

            return saveItemCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AttachPdfCommand
    {
        get
        {
            if (attachPdfCommand == null)
            {
                attachPdfCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AttachPdf), new global::System.Func<bool>(CanAttachPdf));
            }

            return attachPdfCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RefreshPdfCommand
    {
        get
        {
            if (refreshPdfCommand == null)
            {
                refreshPdfCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(RefreshPdf), new global::System.Func<bool>(CanRefreshPdf));
            }

            return refreshPdfCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AttachDocumentCommand
    {
        get
        {
            if (attachDocumentCommand == null)
            {
                attachDocumentCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AttachDocument), new global::System.Func<bool>(CanAttachDocument));
            }

            return attachDocumentCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand OpenArticleExternallyCommand
    {
        get
        {
            if (openArticleExternallyCommand == null)
            {
                openArticleExternallyCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(OpenArticleExternally));
            }

            return openArticleExternallyCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand PasteClippingCommand
    {
        get
        {
            if (pasteClippingCommand == null)
            {
                pasteClippingCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(PasteClipping), new global::System.Func<bool>(CanPasteClipping));
            }

            return pasteClippingCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand CaptureLinkCommand
    {
        get
        {
            if (captureLinkCommand == null)
            {
                captureLinkCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(CaptureLink), new global::System.Func<bool>(CanCaptureLink));
            }

            return captureLinkCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RefreshLinkCommand
    {
        get
        {
            if (refreshLinkCommand == null)
            {
                refreshLinkCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(RefreshLink), new global::System.Func<bool>(CanRefreshLink));
            }

            return refreshLinkCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand OpenLinkExternallyCommand
    {
        get
        {
            if (openLinkExternallyCommand == null)
            {
                openLinkExternallyCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(OpenLinkExternally));
            }

            return openLinkExternallyCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand PrintCommand
    {
        get
        {
            if (printCommand == null)
            {
                printCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(Print));
            }

            return printCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ExportItemCommand
    {
        get
        {
            if (exportItemCommand == null)
            {
                exportItemCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(ExportItem));
            }

            return exportItemCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AddImagesCommand
    {
        get
        {
            if (addImagesCommand == null)
            {
                addImagesCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AddImages), new global::System.Func<bool>(CanAddImages));
            }

            return addImagesCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<string> OpenImageCommand
    {
        get
        {
            if (openImageCommand == null)
            {
                openImageCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<string>(new global::System.Func<string, global::System.Threading.Tasks.Task>(OpenImage));
            }

            return openImageCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AddAttachmentsCommand
    {
        get
        {
            if (addAttachmentsCommand == null)
            {
                addAttachmentsCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AddAttachments), new global::System.Func<bool>(CanAddAttachments));
            }

            return addAttachmentsCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<string> OpenAttachmentCommand
    {
        get
        {
            if (openAttachmentCommand == null)
            {
                openAttachmentCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<string?>(new global::System.Action<string?>(OpenAttachment));
            }

            return openAttachmentCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.AttachmentFileViewModel> RemoveAttachmentCommand
    {
        get
        {
            if (removeAttachmentCommand == null)
            {
                removeAttachmentCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.AttachmentFileViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.AttachmentFileViewModel?>(RemoveAttachment));
            }

            return removeAttachmentCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand AddTextCardCommand
    {
        get
        {
            if (addTextCardCommand == null)
            {
                addTextCardCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(AddTextCard), new global::System.Func<bool>(CanEditPage));
            }

            return addTextCardCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AddImageCardCommand
    {
        get
        {
            if (addImageCardCommand == null)
            {
                addImageCardCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AddImageCard), new global::System.Func<bool>(CanEditPage));
            }

            return addImageCardCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand AddLinkCardCommand
    {
        get
        {
            if (addLinkCardCommand == null)
            {
                addLinkCardCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(AddLinkCard), new global::System.Func<bool>(CanEditPage));
            }

            return addLinkCardCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand NewFormFromTemplateCommand
    {
        get
        {
            if (newFormFromTemplateCommand == null)
            {
                newFormFromTemplateCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(NewFormFromTemplate), new global::System.Func<bool>(CanAddNew));
            }

            return newFormFromTemplateCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand DeleteItemCommand
    {
        get
        {
            if (deleteItemCommand == null)
            {
                deleteItemCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(DeleteItem), new global::System.Func<bool>(CanDelete));
            }

            return deleteItemCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::Scrapbook.App.ViewModels.ItemNodeViewModel> DeleteItemNodeCommand
    {
        get
        {
            if (deleteItemNodeCommand == null)
            {
                deleteItemNodeCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.ItemNodeViewModel>(new global::System.Func<global::Scrapbook.App.ViewModels.ItemNodeViewModel, global::System.Threading.Tasks.Task>(DeleteItemNode));
            }

            return deleteItemNodeCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand CancelEditCommand
    {
        get
        {
            if (cancelEditCommand == null)
            {
                cancelEditCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(new global::System.Action(CancelEdit));
            }

            return cancelEditCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel> AddNotebookCommand
    {
        get
        {
            if (addNotebookCommand == null)
            {
                addNotebookCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(AddNotebook));
            }

            return addNotebookCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.NotebookNodeViewModel> AddSectionCommand
    {
        get
        {
            if (addSectionCommand == null)
            {
                addSectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.NotebookNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.NotebookNodeViewModel?>(AddSection));
            }

            return addSectionCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel> AddSubSectionCommand
    {
        get
        {
            if (addSubSectionCommand == null)
            {
                addSubSectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(AddSubSection));
            }

            return addSubSectionCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel> AddItemToSectionCommand
    {
        get
        {
            if (addItemToSectionCommand == null)
            {
                addItemToSectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(AddItemToSection));
            }

            return addItemToSectionCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> BeginRenameCommand
    {
        get
        {
            if (beginRenameCommand == null)
            {
                beginRenameCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(BeginRename));
            }

            return beginRenameCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> CommitRenameCommand
    {
        get
        {
            if (commitRenameCommand == null)
            {
                commitRenameCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(CommitRename));
            }

            return commitRenameCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> CancelRenameCommand
    {
        get
        {
            if (cancelRenameCommand == null)
            {
                cancelRenameCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(CancelRename));
            }

            return cancelRenameCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> DeleteNodeCommand
    {
        get
        {
            if (deleteNodeCommand == null)
            {
                deleteNodeCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel>(new global::System.Func<global::Scrapbook.App.ViewModels.TreeNodeViewModel, global::System.Threading.Tasks.Task>(DeleteNode));
            }

            return deleteNodeCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> MoveUpCommand
    {
        get
        {
            if (moveUpCommand == null)
            {
                moveUpCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(MoveUp));
            }

            return moveUpCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel> MoveDownCommand
    {
        get
        {
            if (moveDownCommand == null)
            {
                moveDownCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.TreeNodeViewModel?>(MoveDown));
            }

            return moveDownCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel> PromoteSectionCommand
    {
        get
        {
            if (promoteSectionCommand == null)
            {
                promoteSectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(PromoteSection));
            }

            return promoteSectionCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel> DemoteSectionCommand
    {
        get
        {
            if (demoteSectionCommand == null)
            {
                demoteSectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.SectionNodeViewModel?>(DemoteSection));
            }

            return demoteSectionCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand CreateCollectionCommand
    {
        get
        {
            if (createCollectionCommand == null)
            {
                createCollectionCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(CreateCollection));
            }

            return createCollectionCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand AddExistingCollectionCommand
    {
        get
        {
            if (addExistingCollectionCommand == null)
            {
                addExistingCollectionCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(new global::System.Func<global::System.Threading.Tasks.Task>(AddExistingCollection));
            }

            return addExistingCollectionCommand;
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel> BeginRenameCollectionCommand
    {
        get
        {
            if (beginRenameCollectionCommand == null)
            {
                beginRenameCollectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(BeginRenameCollection));
            }

            return beginRenameCollectionCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel> CommitRenameCollectionCommand
    {
        get
        {
            if (commitRenameCollectionCommand == null)
            {
                commitRenameCollectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(CommitRenameCollection));
            }

            return commitRenameCollectionCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel> CancelRenameCollectionCommand
    {
        get
        {
            if (cancelRenameCollectionCommand == null)
            {
                cancelRenameCollectionCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(new global::System.Action<global::Scrapbook.App.ViewModels.LibraryNodeViewModel?>(CancelRenameCollection));
            }

            return cancelRenameCollectionCommand;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel> RemoveCollectionCommand
    {
        get
        {
            if (removeCollectionCommand == null)
            {
                removeCollectionCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<global::Scrapbook.App.ViewModels.LibraryNodeViewModel>(new global::System.Func<global::Scrapbook.App.ViewModels.LibraryNodeViewModel, global::System.Threading.Tasks.Task>(RemoveCollection));
            }

            return removeCollectionCommand;
        }
    }

    private static readonly string[] NodePalette =
    {
        "#EF9A9A", "#F48FB1", "#CE93D8", "#9FA8DA", "#90CAF9",
        "#80CBC4", "#A5D6A7", "#FFE082", "#FFCC80", "#BCAAA4",
    };

    private static readonly HashSet<string> DropImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };

    private static readonly HashSet<string> DropArticleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".rtf",
    };
}
