/*
 * Runs the compiled tool end to end through `script`, feeding scripted answers on standard input,
 * and checks both its printed output and the roles and grants it leaves on the server. `Run`
 * drives the tool. `Connect` and `Scalar` read server state as admin@demo. `ResetBackupRole`,
 * `EnsureDatabase` and `ReloadSsl` put the server in a known state before each scenario. Each test
 * resets azure_backup first, so the result of one test does not depend on another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Npgsql;
using Xunit;

namespace PostgresDbSetupTool.Tests
{
    // Runs the built tool against the stand-in server (stubs/postgres-server/start) under a
    // pseudo-terminal, since the password prompt reads keys. All tests share one server and one
    // azure_backup role, so they stay in this one class and do not run in parallel.
    public class ProgramTests
    {
        /// <summary>
        /// The usual server, token, MSI and admin login; the MSI new-msi is what the remap test
        /// expects to log in with afterwards.
        /// </summary>
        const string FourArgs = "demo aad-token new-msi aadadmin";

        static string Run(string args, params string[] answers)
        {
            // The test output folder is expected to hold the built tool next to this assembly.
            string dll = Path.Combine(AppContext.BaseDirectory, "PostgresDbSetupTool.dll");
            // `script -q` suppresses its banner, `-e` returns the child's exit code so the
            // ExitCode check below sees the tool's result, and `-c` runs the command; the
            // transcript file is discarded.
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet " + dll + " " + args, "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var tool = Process.Start(start);
            // Every answer is sent up front as one line each, in the order the tool asks; an
            // answer missing from the list leaves the tool waiting until the timeout.
            tool.StandardInput.Write(string.Join("\n", answers) + "\n");
            tool.StandardInput.Flush();
            // Reading starts before waiting so a full output pipe cannot block the tool from
            // exiting.
            var output = tool.StandardOutput.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed, so a stuck prompt fails the test
            // instead of hanging it.
            if (!tool.WaitForExit(60000))
            {
                tool.Kill(true);
            }
            // The transcript is the failure message, which shows which prompt went wrong.
            Assert.True(tool.HasExited && tool.ExitCode == 0, output.Result);
            return output.Result;
        }

        /// <summary>
        /// Pooling is off so each call opens a new session, which picks up reloaded settings and
        /// changed passwords.
        /// </summary>
        static NpgsqlConnection Connect(string database = "postgres", string user = "admin@demo", string password = "admin-password")
        {
            var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1", Database = database, Username = user, Password = password, Pooling = false,
            }.ConnectionString);
            conn.Open();
            return conn;
        }

        static object Scalar(string sql, string database = "postgres")
        {
            using var conn = Connect(database);
            return new NpgsqlCommand(sql, conn).ExecuteScalar();
        }

        /// <summary>
        /// Only a server-side error such as a failed login counts as false; other errors still fail
        /// the test.
        /// </summary>
        static bool LogsIn(string password)
        {
            try
            {
                Connect("postgres", "azure_backup", password).Dispose();
                return true;
            }
            catch (PostgresException)
            {
                return false;
            }
        }

        // Drops azure_backup with its grants in every database, then creates it again with the
        // given password when one is given.
        static void ResetBackupRole(string password = null)
        {
            // Privileges live per database, so they are dropped in every connectable database
            // before the role itself can be dropped.
            if (Scalar("SELECT 1 FROM pg_roles WHERE rolname = 'azure_backup'") != null)
            {
                using var conn = Connect();
                using var databases = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datallowconn", conn).ExecuteReader();
                while (databases.Read())
                {
                    // Runs on its own connection because `conn` is busy with the open reader.
                    Scalar("DROP OWNED BY azure_backup", databases.GetString(0));
                }
                // The reader must be closed before `conn` can run another command.
                databases.Close();
                new NpgsqlCommand("DROP ROLE azure_backup", conn).ExecuteNonQuery();
            }
            if (password != null)
            {
                using var conn = Connect();
                // CREATE ROLE takes no bind parameters, so `format` with %L builds the statement
                // with the password quoted as a literal, e.g. it's-msi becomes 'it''s-msi'.
                using var create = new NpgsqlCommand("SELECT format('CREATE ROLE azure_backup LOGIN PASSWORD %L IN ROLE azure_ad_user', @password)", conn);
                create.Parameters.AddWithValue("password", password);
                new NpgsqlCommand((string)create.ExecuteScalar(), conn).ExecuteNonQuery();
            }
        }

        // Reloads the server's settings and waits until new sessions see ssl as expected.
        static void ReloadSsl(string expected)
        {
            Scalar("SELECT pg_reload_conf()");
            // `SHOW ssl` returns the text on or off, compared with `expected` on each new session
            // until the reload has taken effect.
            while (!expected.Equals(Scalar("SHOW ssl")))
            {
                Thread.Sleep(50);
            }
        }

        static void EnsureDatabase(string name)
        {
            using var conn = Connect();
            using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", conn);
            exists.Parameters.AddWithValue("name", name);
            if (exists.ExecuteScalar() == null)
            {
                new NpgsqlCommand("CREATE DATABASE " + name, conn).ExecuteNonQuery();
            }
        }

        [Fact]
        public void FourArgumentsCreateAzureBackupWithTheMsiAsPassword()
        {
            ResetBackupRole();

            // The MSI contains a quote, checking that it is passed through intact as the login
            // password.
            string output = Run("demo aad-token \"it's-msi\" aadadmin", "n", "n");

            Assert.Contains("Created user azure_backup on demo.postgres.database.azure.com mapped to the supplied MSI.", output);
            Assert.Equal(true, Scalar("SELECT pg_has_role('azure_backup', 'azure_ad_user', 'MEMBER')"));
            Assert.True(LogsIn("it's-msi"));
        }

        [Fact]
        public void RemapAnsweredYesSetsTheNewMsiAndNoKeepsTheOld()
        {
            ResetBackupRole("old-msi");

            // yes accepts remapping the existing role; the two n answers decline the later
            // prompts.
            string output = Run(FourArgs, "yes", "n", "n");

            Assert.Contains("Remapped user azure_backup on demo.postgres.database.azure.com mapped to the supplied MSI.", output);
            Assert.DoesNotContain("Exception:", output);
            Assert.Contains("Do you want to setup database permissions for Backup", output);
            Assert.True(LogsIn("new-msi"));

            // no keeps the existing mapping, so the earlier password new-msi must still work.
            output = Run("demo aad-token other-msi aadadmin", "no", "n", "n");

            Assert.DoesNotContain("Exception:", output);
            Assert.Contains("Do you want to setup database permissions for Backup", output);
            Assert.True(LogsIn("new-msi"));
        }

        [Fact]
        public void BackupRightsAreGrantedOnEverySchemaOfEachDatabase()
        {
            ResetBackupRole();
            EnsureDatabase("a");
            EnsureDatabase("b");
            // The schema name odd"name needs its quote doubled; the serial column also creates the
            // sequence t_id_seq.
            Scalar("DROP SCHEMA IF EXISTS \"odd\"\"name\" CASCADE; CREATE SCHEMA \"odd\"\"name\";"
                + " CREATE TABLE \"odd\"\"name\".t (id serial)", "b");

            // The answers give the database list a,b and the admin login and password used for
            // each database.
            string output = Run(FourArgs, "y", "a,b", "admin", "admin-password", "n");

            foreach (string database in new[] { "a", "b" })
            {
                Assert.Contains("Set permissions for backup on database: " + database, output);
                Assert.Equal(0L, Scalar("SELECT count(*) FROM pg_namespace WHERE NOT has_schema_privilege('azure_backup', oid, 'USAGE')", database));
            }
            Assert.Equal(true, Scalar("SELECT has_table_privilege('azure_backup', '\"odd\"\"name\".t', 'SELECT')"
                + " AND has_sequence_privilege('azure_backup', '\"odd\"\"name\".t_id_seq', 'SELECT')", "b"));
            // Expects two default-privilege rows on that schema, each granting read (r) to
            // azure_backup.
            Assert.Equal(2L, Scalar("SELECT count(*) FROM pg_default_acl d JOIN pg_namespace n ON n.oid = d.defaclnamespace"
                + " WHERE n.nspname = 'odd\"name' AND d.defaclacl::text LIKE '%azure_backup=r/%'", "b"));
        }

        [Fact]
        public void RecoveryGrantsCreateDbAndAzurePgAdminOnlyBelowVersion11()
        {
            ResetBackupRole();
            EnsureDatabase("a");

            // This shorter answer sequence should leave azure_backup with CREATEDB but no
            // azure_pg_admin membership.
            Run(FourArgs, "n", "y", "yes");

            Assert.Equal(true, Scalar("SELECT rolcreatedb FROM pg_roles WHERE rolname = 'azure_backup'"));
            Assert.Equal(false, Scalar("SELECT pg_has_role('azure_backup', 'azure_pg_admin', 'MEMBER')"));

            // The longer sequence also names database a and the admin credentials, and leads to
            // the azure_pg_admin grant.
            string output = Run(FourArgs, "n", "y", "a", "admin", "admin-password", "y", "no");

            Assert.Contains("Granted azure_pg_admin to azure_backup", output);
            Assert.Equal(true, Scalar("SELECT pg_has_role('azure_backup', 'azure_pg_admin', 'MEMBER')"));
        }

        [Fact]
        public void NoArgumentsAskForServerAadLoginAndToken()
        {
            ResetBackupRole("msi");

            // With no arguments the tool prompts for everything; the answers follow the prompt
            // order, with server name first and the token after the login.
            string output = Run("", "demo", "n", "y", "aadadmin", "aad-token", "y");

            Assert.Contains("Input the  Postgres Server name NOT the FQDN.", output);
            Assert.Contains("Input AAD token:", output);
            Assert.Equal(true, Scalar("SELECT rolcreatedb FROM pg_roles WHERE rolname = 'azure_backup'"));
        }

        [Fact]
        public void WrongAdminPasswordOrNoSslPrintsTheExceptionAndStops()
        {
            ResetBackupRole();

            // A token that the server rejects should make the tool stop before any setup prompt.
            string wrongPassword = Run("demo wrong-token msi aadadmin", "y");
            string noSsl;
            // ALTER SYSTEM only writes the setting, so a reload is needed; the finally block
            // restores ssl so later tests can connect as before.
            Scalar("ALTER SYSTEM SET ssl = off");
            try
            {
                ReloadSsl("off");
                noSsl = Run(FourArgs, "y");
            }
            finally
            {
                Scalar("ALTER SYSTEM RESET ssl");
                ReloadSsl("on");
            }

            foreach (string output in new[] { wrongPassword, noSsl })
            {
                Assert.Contains("Exception:", output);
                Assert.DoesNotContain("Do you want to setup", output);
            }
            // Neither failing run created the role.
            Assert.Null(Scalar("SELECT 1 FROM pg_roles WHERE rolname = 'azure_backup'"));
        }
    }
}
