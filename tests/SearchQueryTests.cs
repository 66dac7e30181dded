/*
 * Unit tests of SearchQuery.Parse: each one parses a query string and checks the parts it yields,
 * namely field-scoped and phrase terms, negations, OR links, tag, type and status filters,
 * single-value fields, date ranges and emptiness.
 */
using Scrapbook.Domain;
using Xunit;

namespace Scrapbook.Tests;

public class SearchQueryTests
{
    [Fact]
    public void Field_qualifiers_scope_terms_to_their_columns()
    {
        // The qualifier is case-insensitive (Title maps to title), and body, note and card map to
        // content_text, notes and aux_text. A bare word has a null column.
        var q = SearchQuery.Parse("rainier Title:peak body:snow note:x card:y");
        Assert.Equal(new string?[] { null, "title", "content_text", "notes", "aux_text" },
            q.PositiveTerms.Select(t => t.Column));
        Assert.Equal("peak", q.PositiveTerms[1].Text);
    }

    [Fact]
    public void Colons_of_unknown_words_urls_and_times_stay_in_the_term()
    {
        // Only known qualifiers split at a colon; URLs, times, unknown prefixes and a leading
        // colon stay whole.
        var q = SearchQuery.Parse("https://a.org/x 10:30 foo:bar :x");
        Assert.Equal(new[] { "https://a.org/x", "10:30", "foo:bar", ":x" }, q.PositiveTerms.Select(t => t.Text));
        Assert.All(q.PositiveTerms, t => Assert.Null(t.Column));
    }

    [Fact]
    public void Quotes_make_phrases_and_stray_quotes_are_dropped()
    {
        // A quote without a partner is removed, so ab"c becomes the plain word abc.
        var q = SearchQuery.Parse("\"new york\" title:\"Mount Rainier\" ab\"c");
        Assert.Equal(("new york", true), (q.PositiveTerms[0].Text, q.PositiveTerms[0].Phrase));
        Assert.Equal(("Mount Rainier", "title", true), (q.PositiveTerms[1].Text, q.PositiveTerms[1].Column, q.PositiveTerms[1].Phrase));
        Assert.Equal(("abc", false), (q.PositiveTerms[2].Text, q.PositiveTerms[2].Phrase));
    }

    [Fact]
    public void Minus_negates_words_and_a_lone_minus_is_a_word()
    {
        // A lone minus has nothing to negate and stays a word; -title:c is negative but keeps its
        // column.
        var q = SearchQuery.Parse("a -b -title:c -");
        Assert.Equal(new[] { "a", "-" }, q.PositiveTerms.Select(t => t.Text));
        Assert.Equal(new[] { "b", "c" }, q.NegativeTerms.Select(t => t.Text));
        Assert.Equal("title", q.NegativeTerms[1].Column);
    }

    [Fact]
    public void Uppercase_OR_joins_only_the_next_term()
    {
        // A leading OR has nothing to join and is dropped, lowercase or is an ordinary word, and
        // OR before a negated term does not mark it.
        var q = SearchQuery.Parse("OR a OR b c or d OR -e f");
        Assert.Equal(new[] { "a", "b", "c", "or", "d", "f" }, q.PositiveTerms.Select(t => t.Text));
        Assert.Equal(new[] { false, true, false, false, false, false }, q.PositiveTerms.Select(t => t.OrWithPrevious));
        Assert.False(q.NegativeTerms[0].OrWithPrevious);
    }

    [Fact]
    public void Tags_are_lowercased_and_negated_tags_excluded()
    {
        // A tag: with no value yields neither a tag nor a term.
        var q = SearchQuery.Parse("tag:Politics -TAG:Sport tag:");
        Assert.Equal(new[] { "politics" }, q.RequiredTags);
        Assert.Equal(new[] { "sport" }, q.ExcludedTags);
        Assert.Empty(q.PositiveTerms);
    }

    [Fact]
    public void Types_and_statuses_parse_known_words_and_ignore_unknown()
    {
        // kind: acts as type:, and canvas maps to ScrapbookPage; unknown values such as video and
        // later are dropped, not kept as terms.
        var q = SearchQuery.Parse("type:pdf kind:canvas -type:Images type:video is:unread status:Archive -is:read is:later");
        Assert.Equal(new[] { ItemType.Pdf, ItemType.ScrapbookPage }, q.Types);
        Assert.Equal(new[] { ItemType.Images }, q.ExcludedTypes);
        Assert.Equal(new[] { ItemStatus.Unread, ItemStatus.Archived }, q.Statuses);
        Assert.Equal(new[] { ItemStatus.Read }, q.ExcludedStatuses);
        Assert.Empty(q.PositiveTerms);
    }

    [Fact]
    public void Author_site_and_notebook_keep_the_last_value_and_ignore_negation()
    {
        // Each later value replaces an earlier one, and a minus does not make site a negative
        // term.
        var q = SearchQuery.Parse("author:Ann by:Bob -site:x.org source:y.org in:Travel");
        Assert.Equal(("Bob", "y.org", "Travel"), (q.Author, q.Site, q.Notebook));
        Assert.Empty(q.NegativeTerms);
    }

    [Theory]
    [InlineData("on:2024", "2024-01-01", "2025-01-01")]
    [InlineData("on:2024-03", "2024-03-01", "2024-04-01")]
    [InlineData("after:2020 on:2024-03-05", "2024-03-05", "2024-03-06")]
    [InlineData("since:2024-02 before:2024-03", "2024-02-01", "2024-03-01")]
    public void Date_bounds_cover_the_given_period(string text, string after, string before)
    {
        var q = SearchQuery.Parse(text);
        Assert.Equal(DateTime.Parse(after), q.After);
        Assert.Equal(DateTime.Parse(before), q.Before);
    }

    [Fact]
    public void Bad_dates_are_ignored()
    {
        // Unparsable dates set no bounds and add no terms, so nothing remains.
        var q = SearchQuery.Parse("after:March before:2024-13");
        Assert.True(q.IsEmpty);
    }

    [Fact]
    public void Only_negations_still_count_as_a_search()
    {
        // A null query and a query of only an empty phrase are both empty; a lone negated tag is
        // not.
        Assert.True(SearchQuery.Parse(null).IsEmpty);
        Assert.True(SearchQuery.Parse("  \"\"  ").IsEmpty);
        Assert.False(SearchQuery.Parse("-tag:x").IsEmpty);
    }
}
