using Scrapbook.Domain;
using Xunit;

namespace Scrapbook.Tests;

public class SearchQueryTests
{
    [Fact]
    public void Parse_reads_words()
    {
        var q = SearchQuery.Parse("hello");
        Assert.Single(q.PositiveTerms);
    }
}
