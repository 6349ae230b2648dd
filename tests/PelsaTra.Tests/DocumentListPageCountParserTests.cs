using PelsaTra.VirtualPrinter;
using Xunit;
using Parser = PelsaTra.VirtualPrinter.SelromexDocumentMetadataService.DocumentListPageCountParser;

namespace PelsaTra.Tests;

public class DocumentListPageCountParserTests
{
    [Theory]
    // Records in a list container; a page count under "Data" (here JSON in a string) wins.
    [InlineData("""{"documents":[{"documentID":1700000000,"pageCount":3},{"id":"1700000001","pageCount":9,"Data":"{\"pageCount\":5}"}]}""", "1700000000:3,1700000001:5")]
    // Bare ids in an array count with no pages; zero and negative ids are not ids; the first record wins.
    [InlineData("""[1700000002,0,-5,{"docID":1700000002,"pageCount":4}]""", "1700000002:0")]
    // Records keyed by id; a negative count reads as zero.
    [InlineData("""{"items":{"1700000003":{"pageCount":-2}}}""", "1700000003:0")]
    // Numbers under ordinary keys are not ids.
    [InlineData("""{"meta":{"total":1700000004}}""", "")]
    public void PageCountsComeFromAnyShapeOfList(string json, string expected)
    {
        IReadOnlyDictionary<long, int> counts = Parser.Parse(json);

        Assert.Equal(expected, string.Join(",", counts.Select(pair => pair.Key + ":" + pair.Value)));
    }

    [Fact]
    public void MonthlyTotalsGroupByCreationMonth()
    {
        // Creation time in ms on the record, in seconds under "Data", or else the id; id 3 lies before 2000.
        const string json = """{"documents":[{"documentID":1,"pageCount":2,"createdTime":1700000000000},{"documentID":2,"pageCount":3,"Data":{"createdTime":"1700000100"}},{"documentID":1700000200,"pageCount":1},{"documentID":3,"pageCount":7}]}""";

        SavingsMetadataSnapshot snapshot = Parser.ParseSnapshot(json);

        Assert.Equal(4, snapshot.PageCounts.Count);
        Assert.Equal(new Dictionary<DateTime, long> { [new DateTime(2023, 11, 1)] = 6 }, snapshot.MonthlyPageCounts);
    }

    [Fact]
    public void EmptyListIsAFailure()
    {
        Assert.Throws<SelromexApiRequestException>(() => Parser.Parse(" "));
    }
}
