/*
 * Tests for EvalLinq.Execute, which fills "{1}" with the source, "{2}" with a second value and
 * "{expression}" with a lambda or its text, then runs the LINQ code. Sources include in-memory
 * lists, queryables and Entity Framework sets. EF Core is tested with an in-memory store and with
 * SQL Server, where only the translated query string is checked. EF6 uses a SQL Server provider
 * set up in code and a prebuilt model, so neither provider contacts a server. The boolean argument
 * is true for queryable sources and false for lists.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Xunit;
using Ef6 = System.Data.Entity;

namespace Z.Expressions.Tests
{
    /// <summary>
    /// Entity with an Id and a Name; both EF models map it to a table called Rows.
    /// </summary>
    public class EvalLinqRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class EvalLinqCoreContext : DbContext
    {
        public EvalLinqCoreContext(DbContextOptions options) : base(options) { }
        public DbSet<EvalLinqRow> Rows { get; set; }
    }

    public class EvalLinqEf6Configuration : Ef6.DbConfiguration
    {
        public EvalLinqEf6Configuration()
        {
            // Registers SQL Server provider services under their invariant name, so EF6 can build
            // commands for it.
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
            // No initializer: the context must never ask a server whether the database exists.
            SetDatabaseInitializer<EvalLinqEf6Context>(null);
        }
    }

    public class EvalLinqEf6Context : Ef6.DbContext
    {
        /// <summary>
        /// The true flag makes the context own the connection and dispose it along with itself.
        /// </summary>
        public EvalLinqEf6Context(System.Data.Common.DbConnection connection, DbCompiledModel model) : base(connection, model, true) { }
    }

    // Every test that replaces EvalManager.DefaultContext is in this class, so none of them run
    // at the same time; Dispose leaves a fresh default context behind.
    public class EvalLinqTests : IDisposable
    {
        /// <summary>
        /// Built once for the class, so every EF6 test shares one compiled model and the
        /// configuration is set only once.
        /// </summary>
        private static readonly DbCompiledModel Ef6Model = BuildEf6Model();

        /// <summary>
        /// Unsorted on purpose so OrderBy changes the result: Where x &gt; 2 keeps 5, 4, 3;
        /// ordering gives 3, 4, 5; times ten gives 30, 40, 50.
        /// </summary>
        private readonly List<int> list = new List<int> { 5, 1, 4, 2, 3 };

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so each test ends
        /// with a fresh default context.
        /// </summary>
        public void Dispose()
        {
            EvalManager.DefaultContext = new EvalContext();
        }

        private static DbCompiledModel BuildEf6Model()
        {
            // The configuration is set before the model is built, so the SQL Server provider is
            // known.
            Ef6.DbConfiguration.SetConfiguration(new EvalLinqEf6Configuration());
            var builder = new Ef6.DbModelBuilder();
            builder.Entity<EvalLinqRow>().ToTable("Rows");
            // The provider info gives the manifest token, so no server is asked for its version.
            return builder.Build(new DbProviderInfo("System.Data.SqlClient", "2008")).Compile();
        }

        // The connection is never opened: the SQL comes from the query's ToString().
#pragma warning disable CS0618
        private static EvalLinqEf6Context NewEf6Context() => new EvalLinqEf6Context(new System.Data.SqlClient.SqlConnection("Server=none;Database=none"), Ef6Model);
#pragma warning restore CS0618

        /// <summary>
        /// The server name is not reachable; ToQueryString only translates the query and does not
        /// connect.
        /// </summary>
        private static EvalLinqCoreContext NewSqlServerContext() => new EvalLinqCoreContext(new DbContextOptionsBuilder().UseSqlServer("Server=none;Database=none").Options);

        [Fact]
        public void Execute_RunsLinqOverListAndQueryable()
        {
            Assert.Equal(new[] { 30, 40, 50 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where(x => x > 2).OrderBy(x => x).Select(x => x * 10)", false, null, list));
            // Where x > 3 keeps 5 and 4 in list order, and ToString turns them into "5" and "4".
            Assert.Equal(new[] { "5", "4" }, (IEnumerable<string>)EvalLinq.Execute("{1}.Where(x => x > 3).Select(x => x.ToString()).ToList()", true, null, list.AsQueryable()));
        }

        [Fact]
        public void Execute_FillsExpressionFromLambda()
        {
            // A constant body, a body that needs no lambda parameter, a plain string constant, and
            // a lambda that is not a string, whose text is used as it is.
            var limit = "3";
            Expression<Func<int, string>> constant = x => "x > 3";
            Expression<Func<int, string>> closure = x => "x > " + limit;
            Expression<Func<int, bool>> predicate = x => x > 3;

            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where({expression})", false, constant, list));
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where({expression})", false, closure, list));
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where({expression})", false, Expression.Constant("x => x > 3"), list));
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where({expression})", false, predicate, list));
        }

        [Fact]
        public void Execute_GivesSecondValueAsNames()
        {
            // With two values the first is "{2}" and the source "{1}".
            var dictionary = new Dictionary<string, object> { ["min"] = 3 };
            dynamic expando = new ExpandoObject();
            expando.min = 3;

            // A dictionary's keys become names in the code, so min is 3 and the values above 3 are
            // 5 and 4.
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where(x => x > min)", false, null, dictionary, list));
            // The cast to object matters: a dynamic argument would make the whole call dynamically
            // bound.
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where(x => x > {2}.min)", false, null, (object)expando, list));
            // An anonymous value typed object is rebuilt over its runtime type (int) for a queryable.
            Assert.Equal(new[] { 5, 4 }, (IEnumerable<int>)EvalLinq.Execute("{1}.Where(x => x > {2}.min)", true, null, new { min = (object)3 }, list.AsQueryable()));
        }

        [Fact]
        public void Execute_EfCoreInMemory_RegistersEfAndFiltersRows()
        {
            // A fresh default context, because Entity Framework registration can claim the default
            // context, as the last test shows.
            EvalManager.DefaultContext = new EvalContext();
            // A new database name for each run keeps rows from other runs out of this store.
            var options = new DbContextOptionsBuilder().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
            using (var context = new EvalLinqCoreContext(options))
            {
                context.Rows.AddRange(new EvalLinqRow { Id = 1, Name = "a" }, new EvalLinqRow { Id = 2, Name = "b" }, new EvalLinqRow { Id = 3, Name = "c" });
                context.SaveChanges();
            }

            using (var context = new EvalLinqCoreContext(options))
            {
                // EF.Property is usable because Entity Framework is registered automatically; Ids
                // 2 and 3 give names b and c.
                var rows = (IQueryable<EvalLinqRow>)EvalLinq.Execute("{1}.Where(x => EF.Property<int>(x, \"Id\") > 1).OrderBy(x => x.Id)", true, null, context.Rows);

                Assert.Equal(new[] { "b", "c" }, rows.Select(x => x.Name).ToArray());
            }
        }

        [Fact]
        public void Execute_EfCoreSqlServer_RegistersProviderFunctions()
        {
            EvalManager.DefaultContext = new EvalContext();
            using (var context = NewSqlServerContext())
            {
                // The SQL Server function must be translated and not run in memory, so the query
                // string shows DATEDIFF with the table alias r.
                var query = (IQueryable<EvalLinqRow>)EvalLinq.Execute("{1}.Where(x => x.Id > 1 && EF.Functions.DateDiffDay(DateTime.Now, DateTime.Now) == 0)", true, null, context.Rows);
                var sql = query.ToQueryString();

                Assert.Contains("[r].[Id] > 1", sql);
                Assert.Contains("DATEDIFF(day, GETDATE(), GETDATE()) = 0", sql);
            }
        }

        [Fact]
        public void Execute_Ef6SqlServer_RegistersSqlFunctions()
        {
            EvalManager.DefaultContext = new EvalContext();
            using (var context = NewEf6Context())
            {
                // ToString on an EF6 query returns its SQL, where SqlFunctions.DataLength becomes
                // DATALENGTH and the table alias is Extent1.
                var sql = EvalLinq.Execute("{1}.Where(x => x.Id > 1 && SqlFunctions.DataLength(x.Name) > 2)", true, null, context.Set<EvalLinqRow>()).ToString();

                Assert.Contains("[Extent1].[Id] > 1", sql);
                Assert.Contains("DATALENGTH([Extent1].[Name])", sql);
            }
        }

        [Fact]
        public void AutoRegisterEntityFramework_IsDisabledOrRefusesASecondEfAssembly()
        {
            // Disabled: EF's functions stay unknown, and no EF assembly claims the context.
            EvalManager.DefaultContext = new EvalContext { DisableAutoRegisterEntityFramework = true };
            // With auto-registration off, EF.Functions is unknown and compiling fails, while a
            // plain EF6 query still translates.
            using (var context = NewSqlServerContext())
                Assert.Throws<Compiler.Shared.EvalException>(() => EvalLinq.Execute("{1}.Where(x => EF.Functions.DateDiffDay(DateTime.Now, DateTime.Now) > 1)", true, null, context.Rows));
            using (var context = NewEf6Context())
                Assert.Contains("[Extent1].[Id] > 1", EvalLinq.Execute("{1}.Where(x => x.Id > 1)", true, null, context.Set<EvalLinqRow>()).ToString());

            // Enabled: once EF Core has claimed the default context, an EF6 query is refused.
            EvalManager.DefaultContext = new EvalContext();
            // Running an EF Core query first lets EF Core claim the default context before the EF6
            // query below.
            using (var context = NewSqlServerContext())
                EvalLinq.Execute("{1}.Where(x => x.Id > 1)", true, null, context.Rows);
            using (var context = NewEf6Context())
            {
                // The error names the option that turns this claiming off.
                var error = Assert.Throws<Exception>(() => EvalLinq.Execute("{1}.Where(x => x.Id > 1)", true, null, context.Set<EvalLinqRow>()));
                Assert.Contains("DisableAutoRegisterEntityFramework", error.Message);
            }
        }
    }
}
