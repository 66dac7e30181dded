/*
 * Checks three outputs of HtmlRenderer for one small page: flat text with one line per block, the
 * Run texts of the rendered control tree, and a selectable view in which a highlight paints its
 * span. The expected values show that script content is dropped and that the doubled space after
 * "Some" collapses to one.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Scrapbook.App.Services;
using Xunit;

namespace Scrapbook.Tests;

public class HtmlRendererTests
{
    private const string Page = "<h1>Title</h1><p>Some  <b>bold</b> text<script>x()</script></p><ul><li>one</li><li>two</li></ul>";

    [Fact]
    public void ToPlainText_gives_one_line_per_block() =>
        Assert.Equal("Title\nSome bold text\none\ntwo", HtmlRenderer.ToPlainText(Page));

    [AvaloniaFact]
    public void Render_holds_the_texts()
    {
        var runs = HtmlRenderer.Render(Page).GetLogicalDescendants().OfType<Run>().Select(r => r.Text);
        Assert.Equal(new[] { "Title", "Some ", "bold", " text", "one", "two" }, runs);
    }

    [AvaloniaFact]
    public void RenderSelectable_paints_a_highlight_in_its_block()
    {
        // The assertions below tie these numbers to the block whose Tag is 1, which is the
        // paragraph after the heading. In "Some bold text", characters 5 to 9 (start 5, length 4)
        // are "bold", so the painted run and the selection must both read "bold".
        var view = HtmlRenderer.RenderSelectable(Page, [new HtmlRenderer.LinkHighlight(1, 5, 4, "#FFEB3B")]);
        var block = view.GetLogicalDescendants().OfType<SelectableTextBlock>().Single(t => t.Tag is 1);
        var painted = block.Inlines!.OfType<Run>().Single(r => r.Background is not null);
        Assert.Equal("bold", painted.Text);
        block.SelectionStart = 5;
        block.SelectionEnd = 9;
        Assert.Equal("bold", block.SelectedText);
        Assert.Equal(Color.Parse("#FFEB3B"), ((ISolidColorBrush)painted.Background!).Color);
    }
}
