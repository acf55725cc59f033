/*
 * Runs SQL commands against a pubs database through the asynchronous Begin/End pattern of
 * SqlCommand, using three waiting styles: polling IsCompleted, a completion callback, and waiting
 * on several handles together. Main picks a mode from the first command-line argument, and with no
 * argument or an unknown one runs its own polling update. Each mode opens its connection before
 * calling a Begin method, then calls the matching End method to collect a row count or a reader.
 * The callback mode shares the gcmd field and the resultDone event between UseEventHandler and
 * GetResult.
 */
namespace AsyncEx
{
    using System;
    using System.Data.SqlClient;
    using System.Threading;

    internal class SqlAsyncDemo
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // An empty args array becomes the empty string, which matches no case and so falls
            // through to the default update below; matching is case-sensitive.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "Async1": Async1(); return;
                case "Async2": Async2(); return;
                case "UseEventHandler": new SqlAsyncDemo().UseEventHandler(); return;
                case "UseWaitHandles": new SqlAsyncDemo().UseWaitHandles(); return;
            }
            // The connection is created outside the try so the finally can close it even when Open
            // or the command throws.
            string connstr = GetConnectStringFromConfigFile();
            SqlConnection conn = new SqlConnection(connstr);
            try 
            {
                SqlCommand cmd = new SqlCommand("UPDATE authors SET state='OR' WHERE state='CA'", conn);
                conn.Open();

                IAsyncResult ar = cmd.BeginExecuteNonQuery();
                // Polls every 250 ms and prints a dot each time, so a statement taking about one
                // second prints roughly four dots.
                while (! ar.IsCompleted)
                {
                    Console.Write(".");
                    Thread.Sleep(250);
                }
                // EndExecuteNonQuery returns the affected row count and rethrows any error raised
                // during execution, which the catch below then reports.
                int numCopied = cmd.EndExecuteNonQuery(ar);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                conn.Close();
            }
        }

        public static void Async1()
        {
            string connstr = GetConnectStringFromConfigFile();
            SqlConnection conn = new SqlConnection(connstr);
            // Both objects are built before the try so the finally can dispose them on every path.
            SqlCommand cmd = new SqlCommand("UPDATE authors SET state='OR' WHERE state='CA'", conn);

            try
            {
                conn.Open();

                IAsyncResult ar = cmd.BeginExecuteNonQuery();
                while (! ar.IsCompleted)
                {
                    Console.Write(".");
                    Thread.Sleep(250);
                }
                int numCopied = cmd.EndExecuteNonQuery(ar);
                Console.WriteLine("done, {0} rows affected", numCopied);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                cmd.Dispose();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Same steps as Async1; the SQL differs only in keyword case, which SQL Server ignores.
        /// </summary>
        public static void Async2()
        {
            string connstr = GetConnectStringFromConfigFile();
            SqlConnection conn = new SqlConnection(connstr);
            SqlCommand cmd = new SqlCommand("UPDATE authors set state='OR' where state='CA'", conn);

            try
            {
                conn.Open();

                IAsyncResult ar = cmd.BeginExecuteNonQuery();
                while (! ar.IsCompleted)
                {
                    Console.Write(".");
                    Thread.Sleep(250);
                }
                int numCopied = cmd.EndExecuteNonQuery(ar);
                Console.WriteLine("done, {0} rows affected", numCopied);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                cmd.Dispose();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Shared with GetResult, which needs the same command object to call EndExecuteReader.
        /// </summary>
        SqlCommand gcmd;
        /// <summary>
        /// Starts unsignaled, and GetResult sets it once. Being a ManualResetEvent, it then stays
        /// set, so any later WaitOne on this instance returns at once.
        /// </summary>
        ManualResetEvent resultDone = new ManualResetEvent(false);

        public SqlAsyncDemo()
        {
            // Created with no connection; UseEventHandler assigns one before executing.
            gcmd = new SqlCommand("select * from authors");
        }

        public void UseEventHandler()
        {
            string connstr = GetConnectStringFromConfigFile();
            SqlConnection conn = new SqlConnection(connstr);
            gcmd.Connection = conn;

            try
            {
                conn.Open();

                // The state argument is null because GetResult reaches the command through the
                // gcmd field instead.
                gcmd.BeginExecuteReader(new AsyncCallback(GetResult), null);
                // The finally below closes the connection, so wait until GetResult has finished.
                resultDone.WaitOne();
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                gcmd.Dispose();
                conn.Dispose();
            }
        }

        public void GetResult(IAsyncResult result)
        {
            try
            {
                SqlDataReader rdr = gcmd.EndExecuteReader(result);
                rdr.Close();
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                // Set in finally so UseEventHandler is released even when EndExecuteReader throws;
                // otherwise its WaitOne would block indefinitely.
                resultDone.Set();
            }
        }

        public void UseWaitHandles()
        {
            string connstr1 = GetConnectStringFromConfigFile("server1");
            string connstr2 = GetConnectStringFromConfigFile("server2");

            SqlConnection conn1 = new SqlConnection(connstr1);
            SqlConnection conn2 = new SqlConnection(connstr2);
            
            SqlCommand cmd1 = new SqlCommand("SELECT * FROM authors", conn1);
            SqlCommand cmd2 = new SqlCommand("SELECT * FROM titles", conn2);

            WaitHandle[] waitHandles = new WaitHandle[2];

            try
            {
                conn1.Open();
                conn2.Open();

                IAsyncResult result1;
                result1 = cmd1.BeginExecuteReader(null, null);

                IAsyncResult result2;
                result2 = cmd2.BeginExecuteReader(null, null);

                waitHandles[0] = result1.AsyncWaitHandle;
                waitHandles[1] = result2.AsyncWaitHandle;

                // Blocks until both readers are ready, so the wait lasts as long as the slower
                // query, not the sum of both.
                WaitHandle.WaitAll(waitHandles);

                SqlDataReader r1;
                // The End calls come after WaitAll, so each returns a reader that is already
                // available; the readers are closed before the finally disposes the commands and
                // connections.
                r1 = cmd1.EndExecuteReader(result1);
                SqlDataReader r2;
                r2 = cmd2.EndExecuteReader(result2);

                r1.Close();
                r2.Close();
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
            finally
            {
                cmd1.Dispose();
                cmd2.Dispose();
                conn1.Dispose();
                conn2.Dispose();
            }
        }

        public static string GetConnectStringFromConfigFile()
        {
            // Returns a fixed string for the local server with integrated security, without
            // reading any file.
            return "server=.;integrated security=sspi;database=pubs";
        }

        // Takes in a server name, and returns an integrated SSPI connection string.
        public static string GetConnectStringFromConfigFile(string svrname)
        {
            string result;
            // For example, "server1" yields "server=server1;integrated
            // security=sspi;database=pubs".
            result = "server=" + svrname;
            result += ";integrated security=sspi;database=pubs";
            return result;
        }
    }
}
