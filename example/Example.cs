/*
 * Runs each query of SqlServerQueries once against the connection string, database, user and
 * collation given on the command line. It prints each result, or the exception's message when a
 * query throws, so one failing check does not stop the ones after it.
 */
#:project ../src/SqlServerQueries/SqlServerQueries.csproj
// dotnet run example/Example.cs -- "CONNECTION STRING" DATABASE USER COLLATION
using static Telerik.SqlServerQueries.SqlServerQueries;

// All four arguments are required: with fewer, this line throws IndexOutOfRangeException before
// any query runs.
string connectionString = args[0], database = args[1], user = args[2], collation = args[3];
Print("CheckDatabaseExists", () => CheckDatabaseExists(database, connectionString));
Print("CheckPermissions", () => CheckPermissions(connectionString));
Print("CheckCreateAnyDatabasePermissions", () => CheckCreateAnyDatabasePermissions(connectionString));
Print("CheckAlterAnyLoginPermissions", () => CheckAlterAnyLoginPermissions(connectionString));
Print("CheckDatabaseCollation", () => CheckDatabaseCollation(connectionString, collation));
Print("CheckIsUserDatabaseOwner", () => CheckIsUserDatabaseOwner(user, connectionString));
Print("CheckIsUserDatabaseSysAdmin", () => CheckIsUserDatabaseSysAdmin(connectionString, user));
Print("GetDatabaseVersion", () => GetDatabaseVersion(connectionString, database));

static void Print(string method, Func<object> call)
{
    try
    {
        Console.WriteLine(method + ": " + call());
    }
    catch (Exception exception)
    {
        Console.WriteLine(method + ": " + exception.Message);
    }
}
