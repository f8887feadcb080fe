/*
 * Detects whether a LINQ query comes from EF Core or from Entity Framework 6 by the full name of
 * its runtime type, and registers that framework's helper types and extension methods into an
 * EvalContext. Both auto-register entry points store the framework assembly's full name in the
 * shared DefaultContext.ContextKey on first use and throw on a later query whose assembly name
 * differs, unless DisableAutoRegisterEntityFramework is set. For EF Core, RegisterEfCoreProvider
 * follows private fields by reflection from the query provider to the query context factory, then
 * to the DbContext, then to the database creator service, whose assembly name selects
 * provider-specific function types. For EF6, RegisterAdoProviderFunctions unwraps the query to its
 * ObjectQuery and ObjectContext, checks the store command type and the provider manifest assembly,
 * and registers SQL function types only when no provider name test matched.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;

internal class EntityFrameworkSupport
{
	internal static bool AutoRegisterEfCore(System.Linq.IQueryable query, Z.Expressions.EvalContext context)
	{
		// The check is only a namespace prefix on the query's runtime type, and a null FullName
		// counts as not EF Core. The flag is returned even when registration is disabled or
		// skipped, so callers learn the query kind either way.
		bool isEfCore = query.GetType().FullName != null && query.GetType().FullName.StartsWith("Microsoft.EntityFrameworkCore");
		if (isEfCore)
		{
			if (!Z.Expressions.EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
			{
				Assembly assembly = query.GetType().Assembly;
				// ContextKey is set before RegisterEntityFrameworkCore runs. If that call throws,
				// the exception is dropped and the key still holds this assembly's name, so later
				// queries from the same assembly skip registration instead of retrying.
				if (string.IsNullOrEmpty(Z.Expressions.EvalManager.DefaultContext.ContextKey))
				{
					try
					{
						Z.Expressions.EvalManager.DefaultContext.ContextKey = assembly.FullName;
						context.RegisterEntityFrameworkCore(query);
					}
					catch
					{
					}
				}
				else
				{
					// The assembly full name includes the version, so a query from a second loaded
					// EF Core version gives a different string than the stored key and throws.
					if (!Z.Expressions.EvalManager.DefaultContext.ContextKey.Equals(assembly.FullName))
					{
						throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");	
					}
				}
			}
		}
		
		return isEfCore;
	}
	internal static void RegisterEfCoreProvider(System.Linq.IQueryable query, Z.Expressions.EvalContext context)
	{
		// The core EF types are registered for every EF Core query. Provider functions are added
		// only when the query context factory is not the in-memory one.
		Assembly efAssembly = query.GetType().Assembly;
		string providerName;
		Assembly providerAssembly;
		RegisterEfCoreTypes(context, efAssembly);
		if (!IsInMemoryContext(query, efAssembly))
		{
			providerAssembly = GetDatabaseCreatorAssembly(GetDbContext(query, efAssembly), efAssembly);
			providerName = providerAssembly.GetName().Name;
			// The switch is an exact, case-sensitive match on the provider assembly's simple name.
			// Any other provider falls through with only the core types registered above.
			switch (providerName)
			{
				case "Microsoft.EntityFrameworkCore.SqlServer":
				{
					RegisterSqlServerFunctions(context, providerAssembly);
					break;
				}
				case "Npgsql.EntityFrameworkCore.PostgreSQL":
				{
					RegisterNpgsqlFunctions(context, providerAssembly);
					break;
				}
				case "Pomelo.EntityFrameworkCore.MySql":
				{
					RegisterMySqlFunctions(context, providerAssembly);
					break;
				}
			}
		}
	}
	
	internal static bool IsInMemoryContext(System.Linq.IQueryable query, System.Reflection.Assembly assembly)
	{
		// The factory is reached through two private fields, EntityQueryProvider._queryCompiler
		// and the compiler's _queryContextFactory. Both must exist on the loaded EF Core version;
		// if one is missing, the null FieldInfo makes the next call throw.
		Type queryProviderType = assembly.GetType(("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider"));
		FieldInfo queryCompilerField = queryProviderType.GetField(("_queryCompiler"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		object queryCompiler = queryCompilerField.GetValue(query.Provider);
		FieldInfo factoryField = queryCompiler.GetType().GetField(("_queryContextFactory"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		object factory = factoryField.GetValue(queryCompiler);
		Assembly providerAssembly = factory.GetType().Assembly;
		// The relational factory type is looked up in the factory's own assembly under two
		// namespaces; if neither exists, relationalFactoryType stays null and only the name test decides.
		Type relationalFactoryType = providerAssembly.GetType(("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory"));
		if (relationalFactoryType == null)
		{
			relationalFactoryType = providerAssembly.GetType(("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory"));	
		}
		
		// True only when the factory is not relational and its type's simple name is exactly
		// InMemoryQueryContextFactory. For example, a factory deriving from the relational type
		// gives false, and so does any other non-relational factory with a different name.
		return !(relationalFactoryType != null && relationalFactoryType.IsAssignableFrom(factory.GetType())) && factory.GetType().Name == ("InMemoryQueryContextFactory");
	}
	internal static object GetDbContext(System.Linq.IQueryable query, System.Reflection.Assembly assembly)
	{
		// Follows the same provider, compiler and factory path as IsInMemoryContext, then finds
		// the factory's dependencies object, reads its StateManager and returns that state
		// manager's Context.
		Type queryProviderType = assembly.GetType(("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider"));
		Type stateManagerType = assembly.GetType(("Microsoft.EntityFrameworkCore.ChangeTracking.Internal.IStateManager"));
		Type dependenciesType = assembly.GetType(("Microsoft.EntityFrameworkCore.Query.QueryContextDependencies"));
		Type factoryType = assembly.GetType(("Microsoft.EntityFrameworkCore.Query.QueryContextFactory"));
		FieldInfo queryCompilerField = queryProviderType.GetField(("_queryCompiler"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		object queryCompiler = queryCompilerField.GetValue(query.Provider);
		FieldInfo factoryField = queryCompiler.GetType().GetField(("_queryContextFactory"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		object factory = factoryField.GetValue(queryCompiler);
		Assembly providerAssembly = factory.GetType().Assembly;
		Type relationalFactoryType = providerAssembly.GetType(("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory"));
		if (relationalFactoryType == null)
		{
			relationalFactoryType = providerAssembly.GetType(("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory"));
		}
		
		// A provider that is not relational has no relational factory type; its own factory type
		// is searched instead.
		Type relationalType = relationalFactoryType ?? factory.GetType();
		PropertyInfo dependenciesProperty = null;
		FieldInfo dependenciesField = null;
		// The dependencies are looked up as a non-public Dependencies property and as a
		// _dependencies field on the chosen type. Which of the two is present decides the branch
		// below, and the property wins when both exist.
		if (dependenciesProperty == null)
		{
			dependenciesProperty = relationalType.GetProperty("Dependencies", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);	
		}
		
		if (dependenciesField == null)
		{
			dependenciesField = relationalType.GetField(("_dependencies"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);	
		}
		
		object stateManager = null;
		object resolvedStateManager = null;
		if (dependenciesProperty != null)
		{
			object dependencies = dependenciesProperty.GetValue(factory, null);
			stateManager = dependenciesType.GetProperty(("StateManager"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(dependencies, null);
			// The StateManager value is used as is if it implements IStateManager. Otherwise its
			// Value member is read through dynamic binding, so a wrapper that exposes Value yields
			// the inner state manager.
			if (stateManagerType.IsAssignableFrom(stateManager.GetType()))
			{
				resolvedStateManager = stateManager;	
			}
			
			if (resolvedStateManager == null)
			{
				resolvedStateManager = ((dynamic)stateManager).Value;	
			}
		}
		else
		{
			// These are the same steps as above, but the dependencies are read from the private
			// field instead of the property.
			if (dependenciesField != null)
			{
				object dependencies = dependenciesField.GetValue(factory);
				stateManager = dependenciesType.GetProperty(("StateManager"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(dependencies, null);
				if (stateManagerType.IsAssignableFrom(stateManager.GetType()))
				{
					resolvedStateManager = stateManager;	
				}
				
				if (resolvedStateManager == null)
				{
					resolvedStateManager = ((dynamic)stateManager).Value;	
				}
			}
			else
			{
				PropertyInfo fallbackDependenciesProperty = relationalType.GetProperty(("Dependencies"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				if (fallbackDependenciesProperty != null)
				{
					object dependencies = fallbackDependenciesProperty.GetValue(factory, null);
					stateManager = dependenciesType.GetProperty(("StateManager"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(dependencies, null);
				}
				else
				{
					// When no dependencies member is found, the state manager is read from a
					// non-public StateManager property declared on the core QueryContextFactory
					// type and applied to the factory instance.
					stateManager = factoryType.GetProperty(("StateManager"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(factory, null);
				}
				
				if (stateManagerType.IsAssignableFrom(stateManager.GetType()))
				{
					resolvedStateManager = stateManager;	
				}
				
				if (resolvedStateManager == null)
				{
					resolvedStateManager = ((dynamic)stateManager).Value;	
				}
			}
		}
		
		// The resolved state manager exposes the DbContext that owns the query, which is what this
		// method returns.
		return ((dynamic)resolvedStateManager).Context;
	}
	
	/// <summary>
	/// Resolves the IDatabaseCreator service from the context's Database facade and returns the
	/// assembly that defines the creator's runtime type. That assembly identifies the database
	/// provider, whose name the caller switches on.
	/// </summary>
	internal static Assembly GetDatabaseCreatorAssembly(object dbContext, Assembly assembly)
	{
		Type databaseCreatorType = assembly.GetType(("Microsoft.EntityFrameworkCore.Storage.IDatabaseCreator"));
		Type dbContextType = assembly.GetType(("Microsoft.EntityFrameworkCore.DbContext"));
		Type accessorExtensionsType = assembly.GetType(("Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions"));
		PropertyInfo databaseProperty = dbContextType.GetProperty(("Database"));
		MethodInfo[] methods = accessorExtensionsType.GetMethods();
		// A GetService overload with exactly one parameter must exist on AccessorExtensions; First
		// throws if none does.
		MethodInfo getServiceMethod = methods.Where(method => method.Name == ("GetService") && method.GetParameters().Length == 1).First();
		object database = databaseProperty.GetValue(dbContext, null);
		// The generic method is closed over IDatabaseCreator and invoked as a static extension
		// method. The invoke target is therefore ignored, and the Database facade travels as the
		// single argument.
		object databaseCreator = getServiceMethod.MakeGenericMethod(databaseCreatorType).Invoke(database, new object[]
		{
			database
		});
		return databaseCreator.GetType().Assembly;
	}
	
	internal static void RegisterEfCoreTypes(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		// Every type is looked up by full name in the query's EF assembly. EF is registered as a
		// type, the two extension classes as extension-method sources, and DbFunctions for its
		// static methods.
		Type efType = assembly.GetType(("Microsoft.EntityFrameworkCore.EF"));
		Type dbFunctionsExtensionsType = assembly.GetType(("Microsoft.EntityFrameworkCore.DbFunctionsExtensions"));
		Type queryableExtensionsType = assembly.GetType(("Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions"));
		Type dbFunctionsType = assembly.GetType(("Microsoft.EntityFrameworkCore.DbFunctions"));
		context.RegisterType(new Type[]
		{
			efType
		});
		context.RegisterExtensionMethod(new Type[]
		{
			dbFunctionsExtensionsType
		});
		context.RegisterExtensionMethod(new Type[]
		{
			queryableExtensionsType
		});
		context.RegisterStaticMethod(new Type[]
		{
			dbFunctionsType
		});
	}
	
	internal static void RegisterSqlServerFunctions(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		Type[] types = assembly.GetExportedTypes();
		// SingleOrDefault returns null when the provider assembly exports no type with this full
		// name. In that case nothing is registered and no error is raised.
		Type functionsType = types.SingleOrDefault(type => type.FullName.Equals(("Microsoft.EntityFrameworkCore.SqlServerDbFunctionsExtensions")));
		if (functionsType != null)
		{
			context.RegisterExtensionMethod(new Type[]
			{
				functionsType
			});
		}
	}
	
	internal static void RegisterMySqlFunctions(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		Type[] types = assembly.GetExportedTypes();
		Type functionsType = types.SingleOrDefault(type => type.FullName.Equals(("Microsoft.EntityFrameworkCore.MySqlDbFunctionsExtensions")));
		if (functionsType != null)
		{
			context.RegisterExtensionMethod(new Type[]
			{
				functionsType
			});
		}
	}
	
	internal static void RegisterNpgsqlFunctions(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		Type[] types = assembly.GetExportedTypes();
		Type functionsType = types.SingleOrDefault(type => type.FullName.Equals(("Microsoft.EntityFrameworkCore.NpgsqlDbFunctionsExtensions")));
		if (functionsType != null)
		{
			context.RegisterExtensionMethod(new Type[]
			{
				functionsType
			});
		}
		// The exported types are read again for a second, optional class of full-text search
		// functions. It is registered independently of the first class, so either, both or neither
		// may be added.
		Type[] fullTextTypes = assembly.GetExportedTypes();
		Type fullTextFunctionsType = fullTextTypes.SingleOrDefault(type => type.FullName.Equals(("Microsoft.EntityFrameworkCore.NpgsqlFullTextSearchDbFunctionsExtensions")));
		if (fullTextFunctionsType != null)
		{
			context.RegisterExtensionMethod(new Type[]
			{
				fullTextFunctionsType
			});
		}
	}
	
	internal static bool AutoRegisterEntityFramework6(System.Linq.IQueryable query, Z.Expressions.EvalContext context)
	{
		// This method works like AutoRegisterEfCore but matches the System.Data.Entity prefix and
		// shares the same DefaultContext.ContextKey. After one framework has set the key, a query
		// from the other framework's assembly therefore throws unless auto registration is
		// disabled.
		bool isEntityFramework = query.GetType().FullName != null && query.GetType().FullName.StartsWith("System.Data.Entity");
		if (isEntityFramework)
		{
			if (!Z.Expressions.EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
			{
				Assembly assembly = query.GetType().Assembly;
				if (string.IsNullOrEmpty(Z.Expressions.EvalManager.DefaultContext.ContextKey))
				{
					try
					{
						Z.Expressions.EvalManager.DefaultContext.ContextKey = assembly.FullName;
						context.RegisterEntityFramework(query);
					}
					catch
					{
					}
				}
				else
				{
					if (!Z.Expressions.EvalManager.DefaultContext.ContextKey.Equals(assembly.FullName))
					{
						throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");	
					}
				}
			}
		}
		
		return isEntityFramework;
	}
	
	internal static void RegisterAdoProviderFunctions(System.Linq.IQueryable query, Z.Expressions.EvalContext context)
	{
		// First registers the EF6 queryable extensions. It then creates a store command from the
		// query's ObjectContext only to classify the ADO.NET provider by its command type's name,
		// full name or namespace.
		Assembly assembly = query.GetType().Assembly;
		RegisterEntityQueryableExtensions(context, assembly);
		object objectContext = GetObjectContext(query, assembly);
		DbCommand command = CreateDbCommand(objectContext);
		bool isMySql = command.GetType().FullName.Contains(("MySql"));
		bool isSqlCe = command.GetType().Name == ("SqlCeCommand");
		bool isOracle = command.GetType().Namespace.Contains(("Oracle"));
		bool isPostgreSql = command.GetType().Name == ("PgSqlCommand") || command.GetType().Name == ("NpgsqlCommand");
		bool isHana = command.GetType().Namespace.Contains(("Hana"));
		bool isEffort = command.GetType().FullName.Contains(("Effort"));
		// Only the command's type was needed, so the command is disposed before the metadata
		// lookup.
		command.Dispose();
		Assembly providerAssembly = GetStoreProviderAssembly(objectContext);
		// SQL function types are registered only when none of the six provider tests matched. For
		// example, a command type named SqlCeCommand sets isSqlCe and skips registration, while a
		// command type matching no test passes through.
		if (!(isMySql || isSqlCe || isOracle || isPostgreSql || isHana || isEffort))
		{
			RegisterEntityFrameworkSqlFunctions(context, providerAssembly);
		}
	}
	
	public static DbCommand CreateDbCommand(object objectContext)
	{
		// Reads ObjectContext.Connection and then its StoreConnection through dynamic binding and
		// returns a new command from that connection. The caller owns the command and must dispose
		// it.
		dynamic connection = ((dynamic)objectContext).Connection;
		dynamic command = connection.StoreConnection.CreateCommand();
		return command;
	}
	
	internal static object GetObjectContext(System.Linq.IQueryable query, Assembly assembly)
	{
		object objectQuery = GetInnerObjectQuery(query, assembly);
		// The Context property is looked up on the base type of the object query's runtime type.
		// For an ObjectQuery<T>, for example, that base is ObjectQuery.
		return objectQuery.GetType().BaseType.GetProperty(("Context")).GetValue(objectQuery, null);
	}
	
	internal static object GetInnerObjectQuery(System.Linq.IQueryable query, Assembly assembly)
	{
		Type objectQueryType = assembly.GetType(("System.Data.Entity.Core.Objects.ObjectQuery"));
		// An ObjectQuery, such as a typed ObjectQuery<T> or ObjectSet<T>, is returned as is.
		if (objectQueryType.IsAssignableFrom(query.GetType()))
		{
			return query;
		}
		
		Type dbQueryType = assembly.GetType(("System.Data.Entity.Infrastructure.DbQuery"));
		// Types other than exactly DbQuery are unwrapped by reflection. A non-public InternalQuery
		// property leads straight to its ObjectQuery; otherwise an inner field, matched ignoring
		// case, or an InnerQuery property is followed recursively.
		if (query.GetType() != dbQueryType)
		{
			PropertyInfo internalQueryProperty = query.GetType().GetProperty(("InternalQuery"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (internalQueryProperty == null)
			{
				FieldInfo innerField = query.GetType().GetField(("inner"), System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (innerField != null)
				{
					System.Linq.IQueryable inner = innerField.GetValue(query) as System.Linq.IQueryable;
					// The reference check keeps a wrapper whose inner query is itself from
					// recursing forever. Such a wrapper falls through to the next lookup instead.
					var hasInner = inner != null && object.ReferenceEquals(query, inner) == false;
					if (hasInner)
					{
						return GetInnerObjectQuery(inner, assembly);	
					}
				}
				
				PropertyInfo innerQueryProperty = query.GetType().GetProperty(("InnerQuery"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (innerQueryProperty != null)
				{
					System.Linq.IQueryable innerQuery = innerQueryProperty.GetValue(query, null) as System.Linq.IQueryable;
					var hasInnerQuery = innerQuery != null && object.ReferenceEquals(query, innerQuery) == false;
					if (hasInnerQuery)
					{
						return GetInnerObjectQuery(innerQuery, assembly);	
					}
				}
				
				// Reached when none of the three members yields a usable inner query, so the query
				// cannot be mapped to an ObjectQuery.
				throw new Exception(("NO MESSAGE!"));
			}
			
			object internalQuery = internalQueryProperty.GetValue(query, null);
			return internalQuery.GetType().GetProperty(("ObjectQuery"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(internalQuery, null);
		}
		
		// Only a query whose type is exactly DbQuery reaches here; generic DbQuery<T> and other
		// subclasses take the branch above. Its ObjectQuery sits behind the non-public
		// InternalQuery property.
		object dbInternalQuery = query.GetType().GetProperty(("InternalQuery"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(query, null);
		return dbInternalQuery.GetType().GetProperty(("ObjectQuery"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(dbInternalQuery, null);
	}
	
	internal static Assembly GetStoreProviderAssembly(object objectContext)
	{
		// Reads the workspace's private _itemsSSpace field, takes its Value and uses the first
		// store item collection's non-public ProviderManifest. The assembly that defines the
		// manifest's type is returned as the store provider assembly.
		dynamic workspace = ((dynamic)objectContext).MetadataWorkspace;
		dynamic itemsSSpace = workspace.GetType().GetField(("_itemsSSpace"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(workspace);
		dynamic storeItems = Enumerable.FirstOrDefault(itemsSSpace.Value);
		dynamic providerManifest = storeItems.GetType().GetProperty(("ProviderManifest"), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(storeItems, null);
		return providerManifest.GetType().Assembly;
	}
	
	internal static void RegisterEntityQueryableExtensions(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		// Unlike the EF Core path, QueryableExtensions is registered as a type rather than as an
		// extension-method source.
		Type queryableExtensionsType = assembly.GetType(("System.Data.Entity.QueryableExtensions"));
		context.RegisterType(new Type[]
		{
			queryableExtensionsType
		});
	}
	
	internal static void RegisterEntityFrameworkSqlFunctions(Z.Expressions.EvalContext context, System.Reflection.Assembly assembly)
	{
		Type[] types = assembly.GetExportedTypes();
		// Only the SqlFunctions class is looked for in the store provider assembly. If that
		// assembly does not export it, nothing is registered.
		Type functionsType = types.SingleOrDefault(type => type.FullName.Equals(("System.Data.Entity.SqlServer.SqlFunctions")));
		if (functionsType != null)
		{
			context.RegisterType(new Type[]
			{
				functionsType
			});
		}
	}
}
