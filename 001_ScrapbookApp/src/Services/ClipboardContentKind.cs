/*
 * Tags the four clipboard content kinds that the services layer tells apart.
 */
namespace Scrapbook.App.Services;

public enum ClipboardContentKind
{
    Rtf,
    Html,
    Image,
    Text
}
