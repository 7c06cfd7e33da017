/*
 * Exercises CDatabaseSqlite<Rec> end to end: one new file in the SQLite folder per
 * CreateNewDatabase, inserts of single items and lists, reads with and without a where text,
 * deletes by a filter object, emptying, and deletion of the file once the store is finalized.
 * Records are compared as text ordered by Id, so row order does not matter.
 */
using LocalTool.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace LocalTool.Tests
{
    public class Rec
    {
        public string Name { get; set; }

        public int Id { get; set; }

        public double Value { get; set; }

        public DateTime Stamp { get; set; }

        public bool Done { get; set; }
    }

    public class CDatabaseSqliteTests
    {
        private static readonly DateTime Day = new DateTime(2026, 12, 13, 8, 30, 15);

        /// <summary>
        /// Gives no files before the relative SQLite folder exists, so a new database file shows up
        /// as the difference of two listings.
        /// </summary>
        private static string[] Files()
        {
            return Directory.Exists("SQLite") ? Directory.GetFiles("SQLite") : new string[0];
        }

        private static string Text(IEnumerable<Rec> recs)
        {
            // Done is left out and Stamp is cut to whole seconds, so only these fields must
            // survive the round trip.
            return string.Join(";", recs.OrderBy(r => r.Id).Select(r => $"{r.Name},{r.Id},{r.Value},{r.Stamp:yyyy-MM-dd HH:mm:ss}"));
        }

        /// <summary>
        /// NoInlining keeps db local to this frame, so after it returns the store is unreachable
        /// and the caller's GC.Collect can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunStore()
        {
            string[] before = Files();
            CDatabaseSqlite<Rec> db = new CDatabaseSqlite<Rec>();
            db.CreateNewDatabase();
            string file = Files().Except(before).Single();

            // The apostrophe, Chinese text, quotes and backslash check that values are stored and
            // read back unchanged.
            Rec one = new Rec { Name = "O'Neil", Id = 1, Value = 2.5, Stamp = Day };
            db.AddLcmData(one);
            List<Rec> list = new List<Rec>
            {
                new Rec { Name = "二号", Id = 2, Value = -0.75, Stamp = Day.AddDays(1) },
                new Rec { Name = "say \"3\" C:\\", Id = 3, Value = 1e6, Stamp = Day.AddSeconds(-15) },
            };
            db.AddLcmData(list);

            Assert.Equal(Text(list.Prepend(one)), Text(db.SelectLcmData()));
            Assert.Equal(Text(list.Skip(1)), Text(db.SelectLcmData("Id=3")));

            db.ClearDatabase(new Rec { Name = "O'Neil" });
            Assert.Equal(Text(list), Text(db.SelectLcmData()));

            db.EmptyDataBase();
            Assert.Empty(db.SelectLcmData());
            return file;
        }

        [Fact]
        public void StoresReadsClearsAndEmptiesRecords_AndDeletesTheFileWhenFinalized()
        {
            string file = RunStore();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ClearDatabase_SkipsNullStringsAndUnsetDates_MatchesSetDates()
        {
            CDatabaseSqlite<Rec> db = new CDatabaseSqlite<Rec>();
            db.CreateNewDatabase();
            db.AddLcmData(new List<Rec>
            {
                new Rec { Name = "a", Id = 1, Stamp = Day },
                new Rec { Name = "b", Id = 2, Stamp = Day },
                new Rec { Name = "c", Id = 3, Stamp = Day.AddDays(1) },
                new Rec { Name = "d", Id = 4, Stamp = Day.AddDays(2) },
            });

            // An all-default filter deletes nothing: the null Name and the unset Stamp are
            // skipped, and no row has Id 0.
            db.ClearDatabase(new Rec());
            Assert.Equal(4, db.SelectLcmData().Count);

            db.ClearDatabase(new Rec { Id = 2 });
            Assert.Equal(new[] { 1, 3, 4 }, db.SelectLcmData().Select(r => r.Id).OrderBy(i => i));

            // Only row 3 has Day.AddDays(1), so a set date matches exactly and leaves rows 1 and
            // 4.
            db.ClearDatabase(new Rec { Stamp = Day.AddDays(1) });
            Assert.Equal(new[] { 1, 4 }, db.SelectLcmData().Select(r => r.Id).OrderBy(i => i));
        }
    }
}
