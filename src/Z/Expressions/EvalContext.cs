/*
 * Holds the cloning and default-registration parts of an expression evaluation context, along with
 * its untyped Execute entry points. Clone builds a new context, copies every alias table shown
 * into a fresh concurrent dictionary and copies each option value, so later top-level
 * registrations on either context stay out of the other. RegisterDefaultAliasSafe fills the alias
 * tables with core value types, collections, LINQ, text, regex and tuple types.
 * RegisterDefaultAliasUnsafe runs the safe set first and then adds types that reach I/O,
 * processes, networking, reflection, security, data access and XML. The two Execute overloads
 * forward to Execute<object>.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    /// <summary>
    ///     A class representing an evaluation context used to evaluate expression.
    /// </summary>
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        ///     Clone this evaluation context.
        /// </summary>
        /// <returns>A clone evaluation context.</returns>
        public EvalContext Clone()
        {
            // The object initializer copies only the outer Guid-keyed map of dictionary-based
            // global variables. Each inner Dictionary<string, object> is the same instance in both
            // contexts, so adding or changing a key inside one of them is visible from the source
            // and the clone alike.
            EvalContext evalContext = new EvalContext
            {
                AliasDictionaryGlobalVariables =
                    new ConcurrentDictionary<Guid, Dictionary<string, object>>(AliasDictionaryGlobalVariables)
            };

            // Copies two levels: a new outer dictionary and, for each alias, a new inner
            // ConcurrentDictionary of MethodInfo keys used as a set. Adding another method under
            // an existing alias on the clone therefore leaves the source's set unchanged; copying
            // only the outer dictionary would share the inner sets.
            evalContext.AliasExtensionMethods = new ConcurrentDictionary<string, ConcurrentDictionary<MethodInfo, byte>>(
                AliasExtensionMethods.Select(x => new KeyValuePair<string, ConcurrentDictionary<MethodInfo, byte>>(
                    x.Key, new ConcurrentDictionary<MethodInfo, byte>(x.Value))));
            // Constant, expression and method variable tables are copied one level deep, and their
            // ConstantExpression and Expression values are shared by reference.
            evalContext.AliasGlobalConstants = new ConcurrentDictionary<string, ConstantExpression>(AliasGlobalConstants);
            evalContext.AliasGlobalExpressionVariables = new ConcurrentDictionary<string, Expression>(AliasGlobalExpressionVariables);
            // The Tuple values are shared, and so is the List<MethodInfo> inside each one: adding
            // to that list through either context changes it for both.
            evalContext.AliasGlobalMethodVariables = new ConcurrentDictionary<string, Tuple<List<MethodInfo>, Expression>>(AliasGlobalMethodVariables);
            evalContext.AliasGlobalVariables = new ConcurrentDictionary<string, object>(AliasGlobalVariables);
            evalContext.AliasKeywords = new ConcurrentDictionary<string, string>(AliasKeywords);
            // Local variables are copied too, so the clone starts with whatever locals the source
            // holds at the moment Clone runs.
            evalContext.AliasLocalVariables = new ConcurrentDictionary<string, object>(AliasLocalVariables);

            // Same two-level copy as the extension methods, so the per-alias member sets are
            // independent between source and clone.
            evalContext.AliasMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>(
                AliasMembers.Select(x => new KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>(
                    x.Key, new ConcurrentDictionary<MemberInfo, byte>(x.Value))));
            evalContext.AliasNames = new ConcurrentDictionary<string, string>(AliasNames);

            // Static member aliases get the same two-level copy; this keeps, for example, the
            // removal of the E alias in RegisterDefaultAliasSafe on one context from affecting the
            // other.
            evalContext.AliasStaticMembers = new ConcurrentDictionary<string, ConcurrentDictionary<MemberInfo, byte>>(
                AliasStaticMembers.Select(x => new KeyValuePair<string, ConcurrentDictionary<MemberInfo, byte>>(
                    x.Key, new ConcurrentDictionary<MemberInfo, byte>(x.Value))));
            evalContext.AliasTypes = new ConcurrentDictionary<string, Type>(AliasTypes);
            evalContext.AllowAddSubtractOperatorToCollection = AllowAddSubtractOperatorToCollection;
            // The assembly map is copied into a new dictionary; the Assembly objects themselves
            // are shared.
            evalContext.AutoAddMissingTypeAssemblies =
                new ConcurrentDictionary<Assembly, Assembly>(AutoAddMissingTypeAssemblies);
            evalContext.AutoAddMissingTypes = AutoAddMissingTypes;
            evalContext.BindingFlags = BindingFlags;
            evalContext.CacheKeyPrefix = CacheKeyPrefix;
            evalContext.DefaultNumberType = DefaultNumberType;
            evalContext.DisableAutoReplaceDictionaryKey = DisableAutoReplaceDictionaryKey;
            evalContext.DisableDynamicResolution = DisableDynamicResolution;
            // Delegate.Clone makes a shallow copy that keeps the same target object and method, so
            // any state the factory captures is still shared. The null check keeps an unset
            // factory null, since calling Clone on null would throw a NullReferenceException.
            evalContext.DynamicGetMemberMissingValueFactory =
                DynamicGetMemberMissingValueFactory != null ? (Func<object, string, object>) DynamicGetMemberMissingValueFactory.Clone() : null;
            evalContext.ForceCharAsString = ForceCharAsString;
            evalContext.ForceObjectAsDynamic = ForceObjectAsDynamic;
            evalContext.ForceIncludeInstanceMethodFromParameter = ForceIncludeInstanceMethodFromParameter;
            evalContext.IncludeMemberFromAllParameters = IncludeMemberFromAllParameters;
            // Rebuilds the dictionary from key/value pairs without copying the values: each Tuple
            // of Type, string, bool and parameter list is the same object in both contexts,
            // including its List<ZedParameterInfo>.
            evalContext.InternalAddMethods =
                new ConcurrentDictionary<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>(
                    InternalAddMethods.Select(
                        x =>
                            new KeyValuePair<string, Tuple<Type, string, bool, List<ZedParameterInfo>>>(x.Key, x.Value)));
            // A null limit stays null; otherwise the int is copied, so a source limit of 1000
            // gives the clone a limit of 1000.
            evalContext.MaxLoopIteration = MaxLoopIteration == null ? (int?) null : MaxLoopIteration.Value;
            evalContext.RetryAndThrowMissingTypes = RetryAndThrowMissingTypes;
            evalContext.SafeMode = SafeMode;
            evalContext.UseCache = UseCache;
            evalContext.UseCaretForExponent = UseCaretForExponent;
            evalContext.UseEqualsAssignmentAsEqualsOperator = UseEqualsAssignmentAsEqualsOperator;
            evalContext.UseLocalCache = UseLocalCache;
            evalContext.UseShortCacheKey = UseShortCacheKey;
            evalContext.UseSmartExecuteParameterResolution = UseSmartExecuteParameterResolution;
            evalContext.UseSmartTypeResolution = UseSmartTypeResolution;
            evalContext.UseTypeBeforeDynamic = UseTypeBeforeDynamic;
            // Same shallow delegate copy and null guard as the missing-value factory above.
            evalContext.VariableFactory = VariableFactory != null ? (Action<VariableFactoryArgument>) VariableFactory.Clone() : null;

            // The last compiled expression and its parameter expressions are copied by reference,
            // so right after cloning the clone reports the same last compilation as the source.
            evalContext.LastCompiledExpression = LastCompiledExpression;
            evalContext.LastCompiledParameterExpressions = LastCompiledParameterExpressions;
            evalContext.DisableConstantFolding = DisableConstantFolding;
            // The source context is only read during cloning; the new instance is returned with
            // its own top-level tables.
            return evalContext;
        }
        
        /// <summary>
        ///     Regiester the default list of alias. Can be safely used for ASP website.
        /// </summary>
        public void RegisterDefaultAliasSafe()
        {
            // LINQ extension methods are registered from Enumerable and then Queryable, so both
            // sequence and queryable forms are in the extension method aliases.
            RegisterExtensionMethod(typeof(System.Linq.Enumerable));

            RegisterExtensionMethod(typeof(System.Linq.Queryable));
            // Math declares a static field named E. Removing the E key from AliasStaticMembers has
            // to run after this registration, because removing it first would find nothing and
            // leave in place whatever the registration then adds.
            RegisterStaticMember(typeof(System.Math));
            AliasStaticMembers.TryRemove("E", out ConcurrentDictionary<MemberInfo, byte> _);

            // Built-in value types, object and string each take one RegisterType call.
            RegisterType(typeof(bool));
            RegisterType(typeof(byte));
            RegisterType(typeof(char));

            RegisterType(typeof(decimal));
            RegisterType(typeof(double));
            RegisterType(typeof(int));

            RegisterType(typeof(float));
            RegisterType(typeof(long));
            RegisterType(typeof(object));

            RegisterType(typeof(sbyte));
            RegisterType(typeof(short));
            RegisterType(typeof(string));

            RegisterType(typeof(uint));
            RegisterType(typeof(ulong));
            RegisterType(typeof(ushort));

            // Exception and OverflowException are registered by their exact types, and Array is
            // registered as the base array type.
            RegisterType(typeof(Exception));
            RegisterType(typeof(OverflowException));
            RegisterType(typeof(Array));

            RegisterType(typeof(System.DateTime));
            RegisterType(typeof(DateTimeOffset));
            RegisterType(typeof(Delegate));

            RegisterType(typeof(System.Enum));
            RegisterType(typeof(System.EventArgs));
            RegisterType(typeof(System.Dynamic.ExpandoObject));

            // Math is also registered as a type, in addition to its static members above.
            RegisterType(typeof(System.Math));
            RegisterType(typeof(System.TimeZoneInfo));
            RegisterType(typeof(System.Type));

            RegisterType(typeof(System.Collections.ArrayList));
            RegisterType(typeof(System.Collections.Hashtable));
            RegisterType(typeof(System.Collections.IEnumerable));

            // Open generic definitions such as Dictionary<,> are passed here rather than closed
            // types like Dictionary<string, int>, so no type arguments are fixed at registration.
            RegisterType(typeof(System.Collections.Generic.Dictionary<,>));
            RegisterType(typeof(System.Collections.Generic.SortedDictionary<,>));
            RegisterType(typeof(System.Collections.Generic.HashSet<>));

            RegisterType(typeof(System.Collections.Generic.IEnumerable<>));
            RegisterType(typeof(System.Collections.Generic.KeyValuePair<,>));
            RegisterType(typeof(System.Collections.Generic.ICollection<>));

            RegisterType(typeof(System.Collections.Generic.List<>));
            RegisterType(typeof(System.Collections.Generic.Queue<>));
            RegisterType(typeof(System.Collections.Generic.Stack<>));

            RegisterType(typeof(System.ComponentModel.Component));
            RegisterType(typeof(System.ComponentModel.TypeConverter));
            // IQueryable<>, Queryable and Enumerable are registered as types here, apart from the
            // extension method registration at the top.
            RegisterType(typeof(System.Linq.IQueryable<>));

            RegisterType(typeof(System.Linq.Queryable));
            RegisterType(typeof(System.Linq.Enumerable));
            // Both the generic Expression<> definition and the non-generic Expression base class
            // are registered, because they are distinct types.
            RegisterType(typeof(System.Linq.Expressions.Expression<>));

            RegisterType(typeof(System.Linq.Expressions.Expression));
            RegisterType(typeof(System.Text.Encoding));
            RegisterType(typeof(System.Text.StringBuilder));

            RegisterType(typeof(System.StringComparer));
            RegisterType(typeof(System.Text.RegularExpressions.Regex));
            RegisterType(typeof(System.Text.RegularExpressions.RegexOptions));

            // Covers the non-generic static Tuple class and every generic arity from Tuple<> to
            // the eight-parameter Tuple<,,,,,,,>. Each arity is a separate generic definition, so
            // each needs its own call.
            RegisterType(typeof(System.Tuple));
            RegisterType(typeof(System.Tuple<>));
            RegisterType(typeof(System.Tuple<,>));

            RegisterType(typeof(System.Tuple<,,>));
            RegisterType(typeof(System.Tuple<,,,>));
            RegisterType(typeof(System.Tuple<,,,,>));

            RegisterType(typeof(System.Tuple<,,,,,>));
            RegisterType(typeof(System.Tuple<,,,,,,>));
            RegisterType(typeof(System.Tuple<,,,,,,,>));

            RegisterType(typeof(System.Text.RegularExpressions.Match));
        }

        /// <summary>
        ///     Regiester the default list of alias.
        /// </summary>
        public void RegisterDefaultAliasUnsafe()
        {
            // Calls the safe set first, so this method always registers a superset of it.
            // Everything after this adds types that can reach the console, the environment, files,
            // processes, the network, reflection emit or the security APIs.
            RegisterDefaultAliasSafe();

            RegisterType(typeof(System.Console));
            RegisterType(typeof(System.Environment));
            RegisterType(typeof(System.Uri));
            RegisterType(typeof(System.ComponentModel.Component));
            RegisterType(typeof(System.ComponentModel.TypeConverter));
            RegisterType(typeof(System.Diagnostics.Debug));

            // Diagnostics types give expressions event logs, processes, tracing and performance
            // counter data.
            RegisterType(typeof(System.Diagnostics.EventLog));
            RegisterType(typeof(System.Diagnostics.Process));
            RegisterType(typeof(System.Diagnostics.Trace));
            RegisterType(typeof(System.ComponentModel.EventDescriptor));

            RegisterType(typeof(System.Diagnostics.Eventing.Reader.EventLogInformation));
            RegisterType(typeof(System.Diagnostics.Eventing.Reader.EventLogReader));
            RegisterType(typeof(System.Diagnostics.Eventing.Reader.EventLogRecord));
            RegisterType(typeof(System.Diagnostics.Eventing.Reader.EventLogWatcher));
            RegisterType(typeof(System.Diagnostics.Eventing.Reader.EventRecord));

            RegisterType(typeof(System.Diagnostics.Eventing.Reader.ProviderMetadata));
            RegisterType(typeof(System.Diagnostics.PerformanceData.CounterData));
            RegisterType(typeof(System.Diagnostics.PerformanceData.CounterSet));
            RegisterType(typeof(System.Globalization.Calendar));
            RegisterType(typeof(System.Globalization.CultureInfo));
            RegisterType(typeof(System.Globalization.RegionInfo));

            RegisterType(typeof(System.Globalization.TextInfo));
            // File system, stream, compression, isolated storage, pipe and serial port types.
            RegisterType(typeof(System.IO.Directory));
            RegisterType(typeof(System.IO.DirectoryInfo));
            RegisterType(typeof(System.IO.File));
            RegisterType(typeof(System.IO.FileInfo));
            RegisterType(typeof(System.IO.FileStream));

            RegisterType(typeof(System.IO.Path));
            RegisterType(typeof(System.IO.Stream));
            RegisterType(typeof(System.IO.StreamReader));
            RegisterType(typeof(System.IO.StreamWriter));
            RegisterType(typeof(System.IO.Compression.GZipStream));
            RegisterType(typeof(System.IO.IsolatedStorage.IsolatedStorage));

            RegisterType(typeof(System.IO.Pipes.AnonymousPipeClientStream));
            RegisterType(typeof(System.IO.Pipes.AnonymousPipeServerStream));
            RegisterType(typeof(System.IO.Pipes.NamedPipeClientStream));
            RegisterType(typeof(System.IO.Pipes.NamedPipeServerStream));
            RegisterType(typeof(System.IO.Pipes.PipeSecurity));
            RegisterType(typeof(System.IO.Pipes.PipeStream));

            RegisterType(typeof(System.IO.Ports.SerialPort));
            // Reflection and Reflection.Emit types let expressions inspect members and build
            // assemblies, types and methods at run time.
            RegisterType(typeof(System.Reflection.Assembly));
            RegisterType(typeof(System.Reflection.ConstructorInfo));
            RegisterType(typeof(System.Reflection.FieldInfo));
            RegisterType(typeof(System.Reflection.MemberInfo));
            RegisterType(typeof(System.Reflection.MethodInfo));

            RegisterType(typeof(System.Reflection.PropertyInfo));
            RegisterType(typeof(System.Reflection.Emit.AssemblyBuilder));
            RegisterType(typeof(System.Reflection.Emit.MethodBuilder));
            RegisterType(typeof(System.Reflection.Emit.TypeBuilder));
            RegisterType(typeof(System.Resources.ResourceManager));
            // Security, access control, cryptography, certificate store and Windows identity
            // types.
            RegisterType(typeof(System.Security.SecureString));

            RegisterType(typeof(System.Security.SecurityManager));
            RegisterType(typeof(System.Security.AccessControl.AccessRule));
            RegisterType(typeof(System.Security.AccessControl.FileSecurity));
            RegisterType(typeof(System.Security.AccessControl.ObjectSecurity));
            RegisterType(typeof(System.Security.Cryptography.ECDsaCng));
            RegisterType(typeof(System.Security.Cryptography.SHA1));

            RegisterType(typeof(System.Security.Cryptography.TripleDES));
            RegisterType(typeof(System.Security.Cryptography.X509Certificates.X509Store));
            RegisterType(typeof(System.Security.Principal.WindowsIdentity));
            // Threading primitives and WaitHandle give expressions locks, semaphores and direct
            // thread access.
            RegisterType(typeof(System.Threading.ReaderWriterLockSlim));
            RegisterType(typeof(System.Threading.Semaphore));
            RegisterType(typeof(System.Threading.Thread));

            RegisterType(typeof(System.Threading.WaitHandle));
            // DNS, web request, listener, mail, network information and socket types open outbound
            // and inbound network access.
            RegisterType(typeof(System.Net.Dns));
            RegisterType(typeof(System.Net.FtpWebRequest));
            RegisterType(typeof(System.Net.HttpListener));
            RegisterType(typeof(System.Net.HttpWebRequest));
            RegisterType(typeof(System.Net.WebClient));

            RegisterType(typeof(System.Net.Mail.MailMessage));
            RegisterType(typeof(System.Net.Mail.SmtpClient));
            RegisterType(typeof(System.Net.NetworkInformation.NetworkInterface));
            RegisterType(typeof(System.Net.NetworkInformation.NetworkChange));
            RegisterType(typeof(System.Net.NetworkInformation.Ping));
            RegisterType(typeof(System.Net.Security.NegotiateStream));

            RegisterType(typeof(System.Net.Security.SslStream));
            RegisterType(typeof(System.Net.Sockets.NetworkStream));
            RegisterType(typeof(System.Net.Sockets.Socket));
            RegisterType(typeof(System.Net.Sockets.TcpClient));
            RegisterType(typeof(System.Net.Sockets.TcpListener));
            RegisterType(typeof(System.Net.Sockets.UdpClient));

            // ADO.NET data set and provider-agnostic Db types, so expressions can open connections
            // and run commands through a provider factory.
            RegisterType(typeof(System.Data.DataColumn));
            RegisterType(typeof(System.Data.DataRow));
            RegisterType(typeof(System.Data.DataSet));
            RegisterType(typeof(System.Data.DataTable));
            RegisterType(typeof(System.Data.DataView));
            RegisterType(typeof(System.Data.Common.DbCommand));

            RegisterType(typeof(System.Data.Common.DbConnection));
            RegisterType(typeof(System.Data.Common.DbDataAdapter));
            RegisterType(typeof(System.Data.Common.DbDataReader));
            RegisterType(typeof(System.Data.Common.DbProviderFactory));
            // XML DOM, LINQ to XML, schema, serialization, XPath and XSLT types.
            RegisterType(typeof(System.Xml.XmlAttribute));
            RegisterType(typeof(System.Xml.XmlDocument));

            RegisterType(typeof(System.Xml.XmlElement));
            RegisterType(typeof(System.Xml.XmlNode));
            RegisterType(typeof(System.Xml.XmlReader));
            RegisterType(typeof(System.Xml.XmlWriter));
            RegisterType(typeof(System.Xml.Linq.XAttribute));
            RegisterType(typeof(System.Xml.Linq.XDocument));

            RegisterType(typeof(System.Xml.Linq.XElement));
            RegisterType(typeof(System.Xml.Linq.XName));
            RegisterType(typeof(System.Xml.Linq.XNamespace));
            RegisterType(typeof(System.Xml.Linq.XNode));
            RegisterType(typeof(System.Xml.Linq.XText));
            RegisterType(typeof(System.Xml.Schema.XmlSchema));

            RegisterType(typeof(System.Xml.Schema.XmlSchemaSet));
            RegisterType(typeof(System.Xml.Schema.XmlSchemaValidator));
            RegisterType(typeof(System.Xml.Serialization.XmlSerializer));
            RegisterType(typeof(System.Xml.XPath.XPathDocument));
            RegisterType(typeof(System.Xml.XPath.XPathExpression));
            RegisterType(typeof(System.Xml.XPath.XPathNavigator));

            RegisterType(typeof(System.Xml.Xsl.XslCompiledTransform));
            RegisterType(typeof(System.Xml.Xsl.XsltArgumentList));
            // Parallel LINQ, lazy initialization, spin locks and task types.
            RegisterType(typeof(System.Collections.Generic.SortedSet<>));
            RegisterType(typeof(System.Linq.ParallelEnumerable));
            RegisterType(typeof(System.Threading.LazyInitializer));
            RegisterType(typeof(System.Threading.SpinLock));

            RegisterType(typeof(System.Threading.Tasks.Parallel));
            RegisterType(typeof(System.Threading.Tasks.Task));
            RegisterType(typeof(System.Threading.Tasks.Task<>));
            RegisterType(typeof(System.Data.CommandType));
            // Registers the evaluator's own EvalManager and Eval types, which puts the evaluation
            // entry points within reach of expressions run in this context.
            RegisterType(typeof(Z.Expressions.EvalManager));
            RegisterType(typeof(Eval));
        }

        /// <summary>
        ///     Execute the expression and return the value.
        /// </summary>
        /// <param name="code">Expression to be executed.</param>
        /// <returns>The value representing the current expression scope.</returns>
        public object Execute(string code)
        {
            // Forwards to the generic overload with object as the result type, so a value-type
            // result comes back boxed.
            return Execute<object>(code);
        }

        /// <summary>
        ///     Execute the expression and return the value.
        /// </summary>
        /// <param name="code">Expression to be executed.</param>
        /// <param name="parameters">Scaler or dictionary as parameter.</param>
        /// <returns>The value representing the current expression scope.</returns>
        public object Execute(string code, object parameters)
        {
            // Passes the parameters through unchanged; the generic overload is what binds a scalar
            // or a dictionary to the expression.
            return Execute<object>(code, parameters);
        }
    }
}
