/*
 * Distinguishes cards by content kind; members take default integer values zero through two.
 */
namespace Scrapbook.Domain;

public enum CardKind
{
    Text,
    Image,
    Link,
}
