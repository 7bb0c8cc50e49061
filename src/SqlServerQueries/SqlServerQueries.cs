/*
 * Answers yes-or-no questions about a SQL Server instance, and reads one value from a database's
 * Version table, by running fixed T-SQL queries. Each public static method opens its own
 * connection from the caller's connection string, runs one command with ExecuteScalar, and
 * disposes both before returning. No state is shared between calls, so they can be made in any
 * order. Most checks rely on queries shaped "SELECT TOP 1 1", where any matching row yields 1 and
 * no match yields a null scalar.
 */
using System;
using System.Data.SqlClient;

namespace Telerik.SqlServerQueries
{
    public class SqlServerQueries
    {
        private const string DatabaseExistsCommand = @"
SELECT	TOP 1 1 
FROM	master.sys.databases 
WHERE	name = @databaseName";

        /// <summary>
        /// Unlike the server-level checks, this one reads database-scoped permissions through
        /// master's fn_my_permissions.
        /// </summary>
        private const string PermissionsCommand = @"
SELECT	TOP 1 1
FROM	master.sys.fn_my_permissions (NULL, 'DATABASE') 
WHERE	permission_name = 'CREATE DATABASE'";

        /// <summary>
        /// Unlike the query above, fn_my_permissions is not prefixed with master, so it resolves in
        /// the database the connection opens in.
        /// </summary>
        private const string PermissionsAnyCommand = @"
SELECT	TOP 1 1
FROM	sys.fn_my_permissions (NULL, 'SERVER') 
WHERE	permission_name = 'CREATE ANY DATABASE'";

        private const string PermissionsAlterAnyCommand = @"
SELECT	TOP 1 1
FROM	sys.fn_my_permissions(NULL, 'SERVER')
WHERE	permission_name = 'ALTER ANY LOGIN'";

        /// <summary>
        /// Uses COUNT(*) rather than TOP 1 1, so the scalar is always an int, and it is 0 when the
        /// name is unknown.
        /// </summary>
        private const string CollationCommand = "select COUNT(*) from fn_helpcollations() where name = @collation";

        /// <summary>
        /// Matches the login to a user by SID, then looks for db_owner membership. The database
        /// principals and role members it joins are those of the connection's current database.
        /// </summary>
        private const string DatabaseOwnerCommand = @"
SELECT	TOP 1 1
FROM	sys.server_principals ssp 
JOIN	sys.database_principals sdb 
ON		ssp.[sid] = sdb.[sid]
JOIN	sys.database_role_members drm
ON		sdb.[principal_id] = drm.[member_principal_id]
JOIN	sys.database_principals sdb2
ON		sdb2.[principal_id] = drm.[role_principal_id]
WHERE	ssp.[name] = @currentUser
AND		sdb2.[name] = 'db_owner'";

        /// <summary>
        /// Server-wide check: it joins server principals to server role members and looks for the
        /// sysadmin role.
        /// </summary>
        private const string DatabaseSysAdminCommand = @"
SELECT	TOP 1 1
FROM	sys.server_principals AS sp
JOIN	sys.server_role_members  AS srm
ON		sp.principal_id = srm.member_principal_id
JOIN	sys.server_principals AS sp2 
ON		sp2.principal_id = srm.role_principal_id
WHERE	sp.name = @currentUser
AND		sp2.name = 'sysadmin'";

        /// <summary>
        /// The database name is placed into the text with string.Format, because a parameter cannot
        /// stand in for an identifier. The ascending ORDER BY makes TOP 1 return the lowest
        /// VersionID.
        /// </summary>
        private const string DatabaseVersionCommandFormatString = @"
SELECT TOP 1 [Version]
FROM [{0}].[dbo].[Version]
ORDER BY [VersionID]";

        public static bool CheckDatabaseExists(string databaseName, string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(DatabaseExistsCommand, connection))
                {
                    // A null name is sent as DBNull.Value, because a parameter whose value is null
                    // is treated as not supplied.
                    command.Parameters.AddWithValue("@databaseName", (object)databaseName ?? DBNull.Value);
                    // ExecuteScalar gives null when the query returns no row, so a non-null result
                    // means a match.
                    object executeResult = command.ExecuteScalar();
                    if (executeResult != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Reports whether the caller holds CREATE DATABASE in the master database context.
        /// </summary>
        public static bool CheckPermissions(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(PermissionsCommand, connection))
                {
                    object executeResult = command.ExecuteScalar();
                    if (executeResult != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool CheckCreateAnyDatabasePermissions(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(PermissionsAnyCommand, connection))
                {
                    object executeResult = command.ExecuteScalar();
                    if (executeResult != null)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public static bool CheckAlterAnyLoginPermissions(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(PermissionsAlterAnyCommand, connection))
                {
                    object executeResult = command.ExecuteScalar();
                    if (executeResult != null)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Takes the connection string first, then the collation name to look up in
        /// fn_helpcollations.
        /// </summary>
        public static bool CheckDatabaseCollation(string connectionString, string collation)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(CollationCommand, connection))
                {
                    command.Parameters.AddWithValue("@collation", (object)collation ?? DBNull.Value);
                    // The cast is valid because COUNT(*) returns int. For example, a count of 1
                    // gives true and a count of 0 gives false.
                    bool checksPassed = (int)command.ExecuteScalar() > 0;
                    if (checksPassed)
                    {
                        return true;
                    }
                    return false;

                }
            }
        }

        /// <summary>
        /// The parameter order here is user then connection string, the reverse of
        /// CheckIsUserDatabaseSysAdmin, so callers must match each signature.
        /// </summary>
        public static bool CheckIsUserDatabaseOwner(string user, string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(DatabaseOwnerCommand, connection))
                {
                    command.Parameters.AddWithValue("@currentUser", user);
                    object executeResult = command.ExecuteScalar();

                    if (executeResult != null)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Takes the connection string first, then the login name checked for the sysadmin server
        /// role.
        /// </summary>
        public static bool CheckIsUserDatabaseSysAdmin(string connectionString, string user)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(DatabaseSysAdminCommand, connection))
                {
                    command.Parameters.AddWithValue("@currentUser", user);
                    object executeResult = command.ExecuteScalar();

                    if (executeResult != null)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public static string GetDatabaseVersion(string connectionString, string databaseName)
        {
            // Doubling each closing bracket keeps the name inside the [..] quoting. For example,
            // a]b becomes a]]b, and the query reads [a]]b].[dbo].[Version].
            string escapedDatabaseName = databaseName == null ? null : databaseName.Replace("]", "]]");
            string dbVersionCommand = string.Format(DatabaseVersionCommandFormatString, escapedDatabaseName);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand(dbVersionCommand, connection))
                {
                    // Returns the first row's Version as text. If the table has no rows,
                    // ExecuteScalar yields null and this call throws instead of returning.
                    return command.ExecuteScalar().ToString();
                }
            }
        }
    }
}
