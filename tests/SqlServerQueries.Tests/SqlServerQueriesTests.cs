/*
 * Calls each public query of SqlServerQueries over a real TDS connection to the in-process
 * SqlServer class, with its login and database chosen per call. Each test pairs a case expected to
 * succeed with cases expected to fail: another login, a name not in the facts, a null argument, or
 * a database name holding a closing bracket.
 */
using System;
using System.IO;
using Stubs;
using Xunit;

namespace Telerik.SqlServerQueries.Tests
{
    // Runs each query against the SQL Server stand-in, on the facts of stubs/SqlServer/server.txt.
    public class SqlServerQueriesTests
    {
        /// <summary>
        /// Passing 0 lets the operating system pick a free loopback port, and Start returns the
        /// port actually bound, so the tests never depend on a fixed port being free.
        /// </summary>
        private static readonly int Port = new SqlServer(Path.Combine(AppContext.BaseDirectory, "server.txt")).Start(0);

        private static string Connection(string login, string database = "master")
        {
            // No password is given; this works only because the SqlServer class reads nothing but
            // the login and database from the login packet.
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=" + login;
        }

        [Fact]
        public void CheckDatabaseExists()
        {
            Assert.True(SqlServerQueries.CheckDatabaseExists("Sitefinity", Connection("reader")));
            Assert.False(SqlServerQueries.CheckDatabaseExists("Missing", Connection("reader")));
            // A null name is sent as a null parameter, which the SqlServer class reads as null. No
            // fact compares equal to null, so no row comes back and the query yields false.
            Assert.False(SqlServerQueries.CheckDatabaseExists(null, Connection("reader")));
        }

        [Fact]
        public void CheckPermissions()
        {
            Assert.True(SqlServerQueries.CheckPermissions(Connection("installer")));
            Assert.False(SqlServerQueries.CheckPermissions(Connection("reader")));
        }

        [Fact]
        public void CheckCreateAnyDatabasePermissions()
        {
            Assert.True(SqlServerQueries.CheckCreateAnyDatabasePermissions(Connection("installer")));
            Assert.False(SqlServerQueries.CheckCreateAnyDatabasePermissions(Connection("reader")));
        }

        [Fact]
        public void CheckAlterAnyLoginPermissions()
        {
            Assert.True(SqlServerQueries.CheckAlterAnyLoginPermissions(Connection("installer")));
            Assert.False(SqlServerQueries.CheckAlterAnyLoginPermissions(Connection("reader")));
        }

        [Fact]
        public void CheckDatabaseCollation()
        {
            Assert.True(SqlServerQueries.CheckDatabaseCollation(Connection("reader"), "Latin1_General_CI_AS"));
            Assert.False(SqlServerQueries.CheckDatabaseCollation(Connection("reader"), "Klingon_CI_AS"));
            Assert.False(SqlServerQueries.CheckDatabaseCollation(Connection("reader"), null));
        }

        [Fact]
        public void CheckIsUserDatabaseOwner()
        {
            Assert.True(SqlServerQueries.CheckIsUserDatabaseOwner("installer", Connection("reader", "Sitefinity")));
            Assert.False(SqlServerQueries.CheckIsUserDatabaseOwner("installer", Connection("reader", "Old]Site")));
        }

        [Fact]
        public void CheckIsUserDatabaseSysAdmin()
        {
            Assert.True(SqlServerQueries.CheckIsUserDatabaseSysAdmin(Connection("reader"), "installer"));
            Assert.False(SqlServerQueries.CheckIsUserDatabaseSysAdmin(Connection("reader"), "reader"));
        }

        [Fact]
        public void GetDatabaseVersion()
        {
            Assert.Equal("15.1.8300", SqlServerQueries.GetDatabaseVersion(Connection("reader"), "Sitefinity"));
            // The bracket in Old]Site checks that the query still reaches the right database when
            // the name is written inside brackets.
            Assert.Equal("14.4.8100", SqlServerQueries.GetDatabaseVersion(Connection("reader"), "Old]Site"));
        }
    }
}
