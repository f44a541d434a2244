using System.IO;
using System.Linq;
using Xunit;

namespace NorvoLor.Tests
{
    public class CsvParserTests
    {
        [Fact]
        public void QuotedFieldsKeepSeparatorsQuotesAndLineBreaks()
        {
            var csv = "UUID,Notes,Weight\r\nA1:B2:C3,\"hive, north\",12.5\r\n\r\nA1:B2:C3,\"said \"\"hi\"\"\nthen left\",\r\n";

            var headAndTail = CsvParser.ParseHeadAndTail(new StringReader(csv), ',', '"');
            var rows = headAndTail.Item2.ToList();

            Assert.Equal(new[] { "UUID", "Notes", "Weight" }, headAndTail.Item1);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "A1:B2:C3", "hive, north", "12.5" }, rows[0]);
            Assert.Equal(new[] { "A1:B2:C3", "said \"hi\"\nthen left", "" }, rows[1]);
        }
    }
}
