/*
 * Distinguishes the create and add variants of the collection dialog.
 */
namespace Scrapbook.App.ViewModels;

public enum CollectionDialogMode
{
    Create,
    Add
}
