namespace Scrapbook.Domain;

/// <summary>
/// What a field on a form is — static content (it shows exactly as it was written) or a data field
/// the user fills in on each item.
/// </summary>
public enum FieldKind
{
    StaticText,
    StaticImage,
    StaticLink,
    TextField,
    Checkbox,
    FileUpload,
    ImageUpload,
    /// <summary>
    /// A list whose subtree repeats per row; its answers are told apart by FormValue.RowIndex.
    /// </summary>
    RepeatableList,
}
