// Run against the stand-in server that stubs/start.sh starts.
namespace AsyncEx.Tests
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Xunit;

    public class SqlAsyncDemoTests
    {
        /// <summary>
        /// Opens a new connection for each call, with the same connection string the demo reads,
        /// and returns the first column of the first row. Tests use it both to reset data and to
        /// read counts.
        /// </summary>
        static object Sql(string text)
        {
            using (SqlConnection conn = new SqlConnection(SqlAsyncDemo.GetConnectStringFromConfigFile()))
            {
                conn.Open();
                return new SqlCommand(text, conn).ExecuteScalar();
            }
        }

        static int AuthorsInCA()
        {
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM authors WHERE state='CA'"));
        }

        // Runs the built program as a user does and returns what it printed.
        static string RunProgram(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SqlAsyncDemo.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            Process program = Process.Start(start);
            string output = program.StandardOutput.ReadToEnd();
            // ReadToEnd returns once the program closes its output. This assertion fails the test
            // if the process has not also exited within 60 seconds.
            Assert.True(program.WaitForExit(60000));
            return output;
        }

        // Runs a demo in this process; anything a callback prints a second later still counts.
        static string Printed(Action demo)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                demo();
                Thread.Sleep(1000);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void MainWithNoArgumentMovesTheCaliforniaAuthorsToOregon()
        {
            // All tests share the one server database, so each test first moves the Oregon authors
            // back to CA to give the program rows to move.
            Sql("UPDATE authors SET state='CA' WHERE state='OR'");
            // The trimmed output must be nothing but progress dots, so "...." passes and any other
            // text fails the test.
            Assert.Matches(@"^\.*$", RunProgram().Trim());
            Assert.Equal(0, AuthorsInCA());
        }

        [Fact]
        public void Async1ReportsTheRowsItMoved()
        {
            Sql("UPDATE authors SET state='CA' WHERE state='OR'");
            int inCA = AuthorsInCA();
            // The reset must have left at least one CA author. If inCA is 15, for example, the
            // output must be dots followed by "done, 15 rows affected".
            Assert.NotEqual(0, inCA);
            Assert.Matches($@"^\.*done, {inCA} rows affected$", RunProgram("Async1").Trim());
            Assert.Equal(0, AuthorsInCA());
        }

        [Fact]
        public void UseEventHandlerReturnsAfterGetResultHasItsReader()
        {
            // Passes only if nothing is printed, including during the one-second wait that Printed
            // adds after the demo returns.
            Assert.Equal("", Printed(new SqlAsyncDemo().UseEventHandler));
        }

        [Fact]
        public void UseWaitHandlesGetsBothReaders()
        {
            Assert.Equal("", Printed(new SqlAsyncDemo().UseWaitHandles));
        }
    }
}
