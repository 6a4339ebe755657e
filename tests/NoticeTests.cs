/*
 * Tests for RecordCache. They parse a JSON record into a numbered message for a given product,
 * channel, build 5 and version. They also check a receipt that wraps the record with a package
 * hash, and marking a record as cached under a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Strings;
using Xunit;

namespace App.Signatures.Tests
{
    public class NoticeTests
    {
        static readonly string Hash = new string('a', 64);

        /// <summary>
        /// Builds a record with every field the parser reads; items is serialized as a JSON array.
        /// </summary>
        static string Record(int build, params string[] items)
        {
            return Fixture.Json(new Dictionary<string, object>
            {
                { StringTable.GetString311(), 1 }, { StringTable.GetString312(), StringTable.GetString109() }, { StringTable.GetString107(), StringTable.GetString115() },
                { StringTable.GetString104(), build }, { StringTable.GetString106(), "1.0" }, { StringTable.GetString276(), items },
                { StringTable.GetString313(), "detail" }, { StringTable.GetString314(), "footer" }
            });
        }

        static NumberedMessage Parse(string json)
        {
            return RecordCache.ParseRecord(json, StringTable.GetString109(), StringTable.GetString115(), 5, "1.0");
        }

        [Fact]
        public void ParseRecordNumbersTheItemsFromOneAndEndsWithTheFooter()
        {
            // Items are numbered from 1, each joined using separator entries 341 and 310, and the
            // footer comes last. The detail field does not appear in the text.
            Assert.Equal("1" + StringTable.GetString341() + "first" + StringTable.GetString310() + "2" + StringTable.GetString341() + "second" + StringTable.GetString310() + "footer",
                         Parse(Record(5, "first", "second")).Text);
        }

        [Fact]
        public void ParseRecordRefusesAnotherBuildAWrongItemCountAndControlCharacters()
        {
            // Build 6 differs from the 5 that Parse asks for. A record with no items and one with
            // 13 items are both expected to be refused.
            Assert.Throws<InvalidDataException>(() => Parse(Record(6, "first")));
            Assert.Throws<InvalidDataException>(() => Parse(Record(5)));
            Assert.Throws<InvalidDataException>(() => Parse(Record(5, Enumerable.Repeat("item", 13).ToArray())));
            Assert.Throws<InvalidDataException>(() => Parse(Record(5, "bell\u0007")));
        }

        [Fact]
        public void AReceiptMustCarryThePackageHashAndAReservedEntryCountsAsCached()
        {
            // The receipt carries 1, the 64-character hash and the record JSON as its three
            // fields.
            string receipt = Fixture.Json(new StoredReceipt<int, string, string>(1, Hash, Record(5, "first")));
            NumberedMessage record = RecordCache.ParseVerifiedRecord(receipt, StringTable.GetString109(), StringTable.GetString115(), 5, "1.0", Hash);
            // The same receipt checked against a different expected hash must be refused.
            Assert.Throws<InvalidDataException>(() => RecordCache.ParseVerifiedRecord(receipt, StringTable.GetString109(), StringTable.GetString115(), 5, "1.0", new string('b', 64)));

            string root = Fixture.NewDir();
            Assert.False(RecordCache.IsCached(root, record));
            // Reserving an entry alone is enough for IsCached to report true afterwards.
            RecordCache.ReserveEntry(root, record);
            Assert.True(RecordCache.IsCached(root, record));
        }
    }
}
