/*
 * Sets up the shared test database and the abstract base the form tests derive from, with helpers
 * that run SQL and check the client's log.
 */
using System;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Engine;
using Npgsql;
using Xunit;

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>A fresh database (K3_DB's name + "_test") from stubs/db/ and db/, made once for the run.</summary>
    public class DatabaseFixture
    {
        public DatabaseFixture()
        {
            var builder = new NpgsqlConnectionStringBuilder(Database.ConnectionString);
            // The suffix is added once only, so a connection string that already names a _test
            // database is kept as it is.
            if (!builder.Database.EndsWith("_test")) builder.Database += "_test";
            // Later Database calls read K3_DB, so from here on they go to the test database.
            Environment.SetEnvironmentVariable("K3_DB", builder.ConnectionString);
            Database.Create(true);
        }
    }

    /// <summary>
    /// Every class in the "db" collection shares this one fixture, and xUnit runs a collection's
    /// tests one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("db")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }

    /// <summary>Opens forms through the stand-in's form engine as K3Host does.</summary>
    [Collection("db")]
    public abstract class K3Test
    {
        /// <summary>
        /// Each test instance gets a new session, so each test starts with an empty log.
        /// </summary>
        protected readonly ClientSession Client = new ClientSession();

        protected static void Sql(string sql) { Database.Execute(sql); }

        protected static object Scalar(string sql) { return Database.Scalar(sql); }

        /// <summary>
        /// AssertLogged needs an exact line, while AssertNotLogged and Last match by prefix; Last
        /// throws when no line matches.
        /// </summary>
        protected void AssertLogged(string line) { Assert.Contains(line, Client.Log); }

        protected void AssertNotLogged(string prefix) { Assert.DoesNotContain(Client.Log, l => l.StartsWith(prefix)); }

        protected string Last(string prefix) { return Client.Log.Last(l => l.StartsWith(prefix)); }
    }
}
