/*
 * Runs the program twice in one folder and checks that the second visits export builds on what the
 * first run cached. Between the runs the source gains row 4 and row 1's price is set to 1. Even
 * so, the second CSV adds row 4, keeps row 1's first-run price of 1500.5 and no longer lists row
 * 2.
 */
using Xunit;

namespace RenlaZo.Tests {
    public class CacheRunTests {
        [Fact]
        public void SecondRunMergesNewRowsIntoTheCachedTable() {
            using (var run = new RunFolder()) {
                // Two runs in one minute would share one history zip, whose entries may not repeat.
                run.Ini("Integration", "SaveHistory", "false");
                // The run's log must contain the program's completion line, which is written in
                // Russian.
                Assert.Contains("Экспорт закончен", run.Run());
                Assert.Equal(
                    "'id';'patient_id';'doctor_id';'visit_date';'status';'price'\n" +
                    "'1';'1';'1';'2026-12-01 09:30:00';'done';'1500.5'\n" +
                    "'2';'2';'2';'2026-12-02 10:00:00';'cancelled';'0'\n" +
                    "'3';'3';'3';'2026-12-03 11:15:00';'planned';'900'\n",
                    run.Out("visits"));

                run.Sqlite("INSERT INTO visits VALUES (4, 1, 2, '2026-12-04 08:00:00', 'planned', 700);" +
                           "UPDATE visits SET price = 1 WHERE id = 1;");
                Assert.Contains("Экспорт закончен", run.Run());
                Assert.Equal(
                    "'id';'patient_id';'doctor_id';'visit_date';'status';'price'\n" +
                    "'1';'1';'1';'2026-12-01 09:30:00';'done';'1500.5'\n" +
                    "'3';'3';'3';'2026-12-03 11:15:00';'planned';'900'\n" +
                    "'4';'1';'2';'2026-12-04 08:00:00';'planned';'700'\n",
                    run.Out("visits"));
            }
        }
    }
}
