/*
 * Interactive console setup for an Azure Database for PostgreSQL server that prepares the role
 * azure_backup for backup and restore. With four or more arguments, Main logs in as the admin and
 * creates azure_backup, or re-points its password to a new identity value; otherwise it only
 * prompts for the server name. Both paths then call SetBackupPermissionsForDbs, which grants read
 * access on chosen databases and returns the admin login it used. That pair goes to
 * SetRecoveryPermissionsForDbs, which grants CREATEDB and passes it on to
 * SetAdditionalRecoveryPermissions, so the admin is prompted only when the backup step was
 * skipped.
 */
using System;
using Npgsql;
using System.IO;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
namespace PostgresDbSetupTool
{
  /// <summary>
  /// Holds only static methods; every database call opens its own connection from
  /// GetDatabaseConnection and disposes it when that step ends.
  /// </summary>
  class Program
   {
       /// <summary>
       /// This builds an unopened connection on port 5432 that requires SSL and verifies the
       /// server certificate and host name. Callers open and dispose it.
       /// </summary>
       private static NpgsqlConnection GetDatabaseConnection(string serverFQDN, string databaseName, string username, string authString)
            {
                NpgsqlConnectionStringBuilder npgsqlBuilder = new NpgsqlConnectionStringBuilder();
                npgsqlBuilder.Host = serverFQDN;
                npgsqlBuilder.Port = 5432;
                npgsqlBuilder.Database = databaseName;
                npgsqlBuilder.Username = username;
                npgsqlBuilder.Password = authString;
                npgsqlBuilder.SslMode = SslMode.VerifyFull;
                // With pooling off, disposing the connection closes the physical session instead
                // of returning it to a pool, so each using block ends its server session.
                npgsqlBuilder.Pooling = false;
                // Sent to the server as the session's application name, so these sessions can be
                // told apart in server activity views.
                npgsqlBuilder.ApplicationName = "AzureBackupSetupTool";

                return new NpgsqlConnection(npgsqlBuilder.ConnectionString);

            }
        

        /// <summary>
        /// Turns the short server name into the host name, e.g. "myserver" becomes
        /// "myserver.postgres.database.azure.com"; both values are returned because logins also
        /// need the short name.
        /// </summary>
        private static void GetServer(out string serverFQDN, out string server)
        {
            Console.WriteLine("Input the  Postgres Server name NOT the FQDN.");
            server = Console.ReadLine();
            serverFQDN = server + ".postgres.database.azure.com";
        }

        /// <summary>
        /// Asks whether to grant backup access and, if so, grants azure_backup read rights on every
        /// schema of each named database. Returns the admin user and password it used, or null if
        /// the user declined, so the later restore step knows whether to prompt again.
        /// </summary>
        private static Tuple<string, string> SetBackupPermissionsForDbs(string serverFQDN, string server)
        { 
             Console.WriteLine("Do you want to setup database permissions for Backup [Yes/Y or No/N]?");
                string backupDBPermissionsInput = Console.ReadLine();
                // Only "yes" or "y", in any case, goes on; any other answer returns null without
                // connecting.
                if (!backupDBPermissionsInput.Equals("yes", StringComparison.OrdinalIgnoreCase) &&
                    !backupDBPermissionsInput.Equals("y", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                Console.WriteLine("Input the DATABASE for which permissions are to be set, if there are MULTIPLE input them as comma seperated values.");
                string dbNameInput = Console.ReadLine();

                Console.WriteLine("PLEASE ENTER ADMINISTRATOR LOGIN CREDENTIALS FOR " + serverFQDN + " TO SETUP NECESSARY PERMISSIONS ON DATABASES.");
                Console.WriteLine("Username: ");

                string username = Console.ReadLine();
                // The login is sent in user@server form, e.g. "admin" on "myserver" becomes
                // "admin@myserver".
                string adminUsername = username + "@" + server;

                Console.WriteLine("Password: ");
                string authString = "";
                // Reads the password one key at a time without echo, printing one asterisk per
                // character; Backspace drops the last character and wipes its asterisk, and Enter
                // ends input.
                while (true)
                {
                    var key = Console.ReadKey(true);
                    if (key.Key != ConsoleKey.Backspace && key.Key != ConsoleKey.Enter)
                    {
                        authString += key.KeyChar;
                        Console.Write("*");
                    }
                    else
                    {
                        // Backspace on an empty password does nothing, so Substring is never
                        // called with a negative length.
                        if (key.Key == ConsoleKey.Backspace && authString.Length > 0)
                        {
                            authString = authString.Substring(0, (authString.Length - 1));
                            Console.Write("\b \b");
                        }
                        else if (key.Key == ConsoleKey.Enter)
                        {
                            break;
                        }
                    }
                }

                // Splits on commas only, with no trimming: "sales,hr" gives two databases, while
                // "sales, hr" passes " hr" with its leading space as the database name.
                string[] dbNames = dbNameInput.Split(',');
                Console.WriteLine(" ");
                Console.WriteLine(" ");  

                foreach (string dbName in dbNames)
                {
                    // Grants are per database, so each name needs its own connection opened
                    // against that database.
                    using (var conn = GetDatabaseConnection(serverFQDN, dbName, adminUsername, authString))
                    {
                        conn.Open();

                        // Reads every row of pg_namespace, so every schema the catalog lists for
                        // this database gets the grants below.
                        string fetchAllSchemasQuery = "select nspname from pg_catalog.pg_namespace;";

                        string grantSchemaBackupPrivilegesCommand = "GRANT USAGE ON SCHEMA \"{0}\" TO azure_backup;";
                        string grantTableBackupPrivilegesCommand = "GRANT SELECT ON ALL TABLES IN SCHEMA \"{0}\" TO azure_backup;";
                        string grantTableBackupPrivilegesDefaultCommand = "ALTER DEFAULT PRIVILEGES IN SCHEMA \"{0}\" GRANT SELECT ON TABLES TO azure_backup;";
                        string grantSequenceBackupPrivilegesCommand = "GRANT SELECT ON ALL SEQUENCES IN SCHEMA \"{0}\" TO azure_backup;";
                        string grantSequenceBackupPrivilegesDefaultCommand = "ALTER DEFAULT PRIVILEGES IN SCHEMA \"{0}\" GRANT SELECT ON SEQUENCES TO azure_backup;";


                        // The schema names are collected fully and the reader disposed before any
                        // GRANT runs, because one connection cannot execute a new command while a
                        // reader is still open on it.
                        List<string> schemaList = new List<string>();
                        using (NpgsqlCommand fetchSchemasCmd = new NpgsqlCommand(fetchAllSchemasQuery, conn))
                        {
                            // CommandTimeout is in seconds: 300 for the catalog read here, 500 for
                            // each grant below.
                            fetchSchemasCmd.CommandTimeout = 300;
                            using (DbDataReader dr = fetchSchemasCmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    string schema = dr[0].ToString();
                                    schemaList.Add(schema);
                                }
                            }
                        }

                        foreach (string schema in schemaList)
                        {
                            // Doubles embedded double quotes so the name stays one quoted
                            // identifier, e.g. my"s becomes "my""s" in the statement.
                            string quotedSchema = schema.Replace("\"", "\"\"");

                            string buildBackupSchemaCommand = string.Format(grantSchemaBackupPrivilegesCommand, quotedSchema);
                            using (NpgsqlCommand grantSchemaCmd = new NpgsqlCommand(buildBackupSchemaCommand, conn))
                            {
                                grantSchemaCmd.CommandTimeout = 500;
                                grantSchemaCmd.ExecuteNonQuery();
                            }

                            string buildBackupTableCommand = string.Format(grantTableBackupPrivilegesCommand, quotedSchema);
                            using (NpgsqlCommand grantTableBackupCmd = new NpgsqlCommand(buildBackupTableCommand, conn))
                            {
                                grantTableBackupCmd.CommandTimeout = 500;
                                grantTableBackupCmd.ExecuteNonQuery();
                            }

                            // ALTER DEFAULT PRIVILEGES covers tables created later in the schema
                            // by the role running it, while the GRANT before it covers only tables
                            // that already exist; the sequence pair below works the same way.
                            string buildBackupTableDefaultCommand = string.Format(grantTableBackupPrivilegesDefaultCommand, quotedSchema);
                            using (NpgsqlCommand buildBackupTableDefaultCmd = new NpgsqlCommand(buildBackupTableDefaultCommand, conn))
                            {
                                buildBackupTableDefaultCmd.CommandTimeout = 500;
                                buildBackupTableDefaultCmd.ExecuteNonQuery();
                            }

                            string buildBackupSequenceCommand = string.Format(grantSequenceBackupPrivilegesCommand, quotedSchema);
                            using (NpgsqlCommand buildBackupSequenceCmd = new NpgsqlCommand(buildBackupSequenceCommand, conn))
                            {
                                buildBackupSequenceCmd.CommandTimeout = 500;
                                buildBackupSequenceCmd.ExecuteNonQuery();
                            }

                            string buildBackupSequenceDefaultCommand = string.Format(grantSequenceBackupPrivilegesDefaultCommand, quotedSchema);
                            using (NpgsqlCommand buildBackupSequenceDefaultCmd = new NpgsqlCommand(buildBackupSequenceDefaultCommand, conn))
                            {
                                buildBackupSequenceDefaultCmd.CommandTimeout = 500;
                                buildBackupSequenceDefaultCmd.ExecuteNonQuery();
                            }
                        }

                        // Printed only after all five statements succeeded for every schema; an
                        // exception stops the loop and skips any remaining databases.
                        Console.WriteLine("Set permissions for backup on database: " + dbName);
                    }
                }

                return new Tuple<string, string>(adminUsername, authString);
        }


        /// <summary>
        /// Asks whether to prepare for restore and, if so, grants CREATEDB to azure_backup over a
        /// connection to the "postgres" database. When adUsername is empty it prompts for an Azure
        /// AD user and uses a pasted access token as the password; otherwise it reuses the
        /// credentials it was given. It then always hands adminCredentials on to
        /// SetAdditionalRecoveryPermissions.
        /// </summary>
        private static void SetRecoveryPermissionsForDbs(string serverFQDN, string server, string adUsername, string token,
            Tuple<string, string> adminCredentials)
        {
            Console.WriteLine("Do you want to setup database permissions for Recovery [Yes/Y or No/N]?");
            string recoveryDBPermissionsInput = Console.ReadLine();

            if (!recoveryDBPermissionsInput.Equals("yes", StringComparison.OrdinalIgnoreCase)
                && !recoveryDBPermissionsInput.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                // Declining here skips SetAdditionalRecoveryPermissions as well.
                return;
            }

            // Main passes a username only on its argument path; with no arguments adUsername is
            // null and the user is prompted.
            if (string.IsNullOrEmpty(adUsername))
            {
                Console.WriteLine("Input the AAD admin username.");
                
                string username = Console.ReadLine();
                adUsername = username + "@" + server;

                Console.WriteLine("Get the AAD token corresponding to this user for audience https://ossrdbms-aad.database.windows.net");
                Console.WriteLine("Eg to get token via Azure CLI:- az account get-access-token --resource https://ossrdbms-aad.database.windows.net");
                Console.WriteLine("Input AAD token:");
                // Rebuilds Console.In over the raw standard input stream with an 8192-byte buffer
                // before reading the token, which is a long single line.
                Console.SetIn(new StreamReader(Console.OpenStandardInput(8192), Console.InputEncoding, false, 8192));
                token = Console.ReadLine();            
            }

            using (var conn = GetDatabaseConnection(serverFQDN, "postgres", adUsername, token))
            {
                    conn.Open();
                    Console.WriteLine("Setting up permissions for restore on server: " + serverFQDN);

                    string addBackupUserDbAccess = "ALTER USER azure_backup CREATEDB;"; 
    
                    using (NpgsqlCommand alterUserCmd = new NpgsqlCommand(addBackupUserDbAccess, conn))
                    {
                        alterUserCmd.CommandTimeout = 500;
                        alterUserCmd.ExecuteNonQuery();
                    }

                    Console.WriteLine("Granted CREATEDB to azure_backup please revoke these permissions once restore is done.");
               }

            // Runs after the CREATEDB connection is disposed, and receives whatever
            // SetBackupPermissionsForDbs returned, null included.
            SetAdditionalRecoveryPermissions(serverFQDN, server, adminCredentials);
}

/// <summary>
/// Grants azure_pg_admin to azure_backup, but only when the user answers that the server version is
/// below 11. Reuses the admin login from the backup step when one was given, and prompts for it
/// otherwise.
/// </summary>
private static void SetAdditionalRecoveryPermissions(string serverFQDN, string server,
            Tuple<string, string> adminCredentials)
        {

            Console.WriteLine("Is the version of PostgresServer version 11 or above [Yes/Y or No/N]?");
                string postgresServerVersion = Console.ReadLine();

                // A "yes" or "y" answer returns with no grant; any other answer, not just "no",
                // goes on to grant azure_pg_admin.
                if (postgresServerVersion.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    || postgresServerVersion.Equals("y", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                string adminUsername = null, authString = null;
                // Null means the backup step was declined, so no admin login has been entered yet
                // in this run.
                if (adminCredentials == null)
                {
                    Console.WriteLine("PLEASE ENTER ADMINISTRATOR LOGIN CREDENTIALS FOR " + serverFQDN + " TO SETUP NECESSARY PERMISSIONS ON DATABASES.");
                    Console.WriteLine("Username: ");

                    string username = Console.ReadLine();
                    adminUsername = username + "@" + server;

                    Console.WriteLine("Password: ");
                    authString = "";
                    while (true)
                    {
                        var key = Console.ReadKey(true);
                        if (key.Key != ConsoleKey.Backspace && key.Key != ConsoleKey.Enter)
                        {
                            authString += key.KeyChar;
                            Console.Write("*");
                        }
                        else
                        {
                            if (key.Key == ConsoleKey.Backspace && authString.Length > 0)
                            {
                                authString = authString.Substring(0, (authString.Length - 1));
                                Console.Write("\b \b");
                            }
                            else if (key.Key == ConsoleKey.Enter)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    adminUsername = adminCredentials.Item1;
                    authString = adminCredentials.Item2;
                }

                Console.WriteLine("");
                // Connects to the "postgres" database because role membership is server-wide and
                // needs no particular database.
                using (var conn = GetDatabaseConnection(serverFQDN, "postgres", adminUsername, authString))
                {
                    conn.Open();
                    string grantAdminPrivilegeCommand = "grant azure_pg_admin to azure_backup;"; 
    
                    using (NpgsqlCommand grantAdminCmd = new NpgsqlCommand(grantAdminPrivilegeCommand, conn))
                    {
                        grantAdminCmd.CommandTimeout = 500;
                        grantAdminCmd.ExecuteNonQuery();
                        Console.WriteLine("Granted azure_pg_admin to azure_backup please revoke these permissions once restore is done.");
                    }
                }
            }

    /// <summary>
    /// Four or more arguments are read as server name, admin password, identity value and admin
    /// username, and drive a run that first creates or re-maps azure_backup. With fewer it goes
    /// straight to the prompts. Any exception from any step is caught here and printed with its
    /// stack trace, ending the run.
    /// </summary>
    static void Main(string[] args)
    {
        try
            {
                string serverFQDN = null, server = null, adUsername = null, token = null;
                if (args.Length >= 4)
                {
                    // This setting is run on the same session before the role is created or
                    // changed, so the identity value in the password is not checked against the
                    // tenant.
                    string setAADPropertyCreateUser = @"set aad_validate_oids_in_tenant = off;";
                    string createUserCommand = "create role \"azure_backup\" with login password '{0}' in role azure_ad_user;";

                    string checkUserExistCommand = "SELECT 1 FROM pg_roles WHERE rolname='azure_backup';";
                    string alterUserCommand = "alter role azure_backup with password '{0}';";

                    server = args[0];
                    string adminPassword = args[1];
                    string managedServiceIdentity = args[2];
                    string adminUsername = args[3];

                    serverFQDN = server + ".postgres.database.azure.com";
                    // Also passed later as adUsername, with the admin password as the token, so
                    // the restore step on this path does not prompt for Azure AD credentials.
                    adUsername = adminUsername + "@" + server;

                    using (var conn = GetDatabaseConnection(serverFQDN, "postgres", adUsername, adminPassword))
                    {
                        conn.Open();

                        bool createUser = true;
                        //Check if user azure_backup exists
                        int existingUser = -1;
                        using (NpgsqlCommand checkCmd = new NpgsqlCommand(checkUserExistCommand, conn))
                        {
                            checkCmd.CommandTimeout = 300;
                            object existingUserObject = checkCmd.ExecuteScalar();

                            if (existingUserObject != null)
                            {
                                existingUser = (int)existingUserObject;
                            }
                        }

                        // An existing role is never created again: createUser ends false whether
                        // or not the user chooses to re-map it.
                        if (existingUser == 1)
                        {
                            Console.WriteLine("User azure_backup already exists and mapped to a vault MSI. ");
                            Console.WriteLine("If the intent is to use another vault and re-map the azure_backup user please input \"yes\" at the prompt. ");
                            string remapUserInput = Console.ReadLine();

                            if (remapUserInput.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                                remapUserInput.Equals("y", StringComparison.OrdinalIgnoreCase))
                            {
                                using (NpgsqlCommand setupAADCmd = new NpgsqlCommand(setAADPropertyCreateUser, conn))
                                {
                                    setupAADCmd.CommandTimeout = 300;
                                    setupAADCmd.ExecuteNonQuery();
                                }

                                // Doubles single quotes so the value stays one SQL string literal,
                                // e.g. o'x is written as 'o''x'.
                                string buildRemapUserCommand = string.Format(alterUserCommand, managedServiceIdentity.Replace("'", "''"));
                                using (NpgsqlCommand remapUserCmd = new NpgsqlCommand(buildRemapUserCommand, conn))
                                {
                                    remapUserCmd.CommandTimeout = 300;
                                    remapUserCmd.ExecuteNonQuery();
                                    Console.WriteLine("Remapped user azure_backup on " + serverFQDN + " mapped to the supplied MSI.");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                }
                                createUser = false;
                            }
                            else
                            {
                                createUser = false;
                            }
                        }

                        // Reached only when no azure_backup row was found; the new role logs in
                        // with the identity value as its password and is made a member of
                        // azure_ad_user.
                        if (createUser == true)
                        {
                            using (NpgsqlCommand setupAADCmd = new NpgsqlCommand(setAADPropertyCreateUser, conn))
                            {
                                setupAADCmd.CommandTimeout = 300;
                                setupAADCmd.ExecuteNonQuery();
                            }

                            string buildCreateUserCommand = string.Format(createUserCommand, managedServiceIdentity.Replace("'", "''"));
                            using (NpgsqlCommand createUserCmd = new NpgsqlCommand(buildCreateUserCommand, conn))
                            {
                                createUserCmd.CommandTimeout = 300;
                                createUserCmd.ExecuteNonQuery();
                                Console.WriteLine("Created user azure_backup on " + serverFQDN + " mapped to the supplied MSI.");
                                Console.WriteLine("");
                                Console.WriteLine("");
                            }
                        }
                    }

                    // Runs after the setup connection is disposed; the returned admin login, or
                    // null, goes on to the restore step.
                    Tuple<string, string> dbBackupCredentials = SetBackupPermissionsForDbs(serverFQDN, server);
                    SetRecoveryPermissionsForDbs(serverFQDN, server, adUsername, adminPassword,
                        dbBackupCredentials);

                    // Returning here keeps the argument path from falling through to the prompts
                    // below.
                    return;
                }
                
                // Reached only with fewer than four arguments, where serverFQDN is still null from
                // its declaration, so the server name is always prompted for.
                if (serverFQDN == null)
                {
                    GetServer(out serverFQDN, out server);
                }
                
                Tuple<string, string> adminCredentials = SetBackupPermissionsForDbs(serverFQDN, server);
                // adUsername and token are null on this path, so the restore step will ask for the
                // Azure AD user and token.
                SetRecoveryPermissionsForDbs(serverFQDN, server, adUsername, token, adminCredentials);
            }
            catch (Exception ex)
            {
                // Printing the exception and returning normally means failures do not end the
                // process with an error exit code.
                Console.WriteLine("Exception: " + ex);
                Console.WriteLine("StackTrace: " + ex.StackTrace);
            }
        }
    }
}
