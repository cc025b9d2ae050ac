// Stand-in for System.DirectoryServices.AccountManagement, which is Windows-only: only the members
// that LorroRo's AccountManagement.cs calls, searching the directory over LDAP with Mono's
// Novell.Directory.Ldap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        public DirectoryObjectClassAttribute(string objectClass) { ObjectClass = objectClass; }
        public string ObjectClass { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryRdnPrefixAttribute : Attribute
    {
        public DirectoryRdnPrefixAttribute(string rdnPrefix) { RdnPrefix = rdnPrefix; }
        public string RdnPrefix { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DirectoryPropertyAttribute : Attribute
    {
        public DirectoryPropertyAttribute(string schemaAttributeName) { SchemaAttributeName = schemaAttributeName; }
        public string SchemaAttributeName { get; private set; }
    }

    /// <summary>
    /// The directory server ("host" or "host:port") and the container searched under.
    /// </summary>
    public class PrincipalContext
    {
        // the schema of each directory server, read once
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, LdapSchema> schemas = new System.Collections.Concurrent.ConcurrentDictionary<string, LdapSchema>();

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options)
        {
            ContextType = contextType;
            Name = name;
            Container = container;
            Options = options;
        }

        public ContextType ContextType { get; private set; }
        public string Name { get; private set; }
        public string Container { get; private set; }
        public ContextOptions Options { get; private set; }

        /// <summary>
        /// Searches the subtree of searchBase and returns each entry as a principal of type.
        /// </summary>
        internal List<Principal> Search(Type type, string searchBase, int scope, string filter)
        {
            // The connection is never bound, so searches run anonymously and every option but
            // SecureSocketLayer is ignored, whereas the real PrincipalContext authenticates to the
            // server.
            LdapConnection connection = new LdapConnection();
            try
            {
                string[] hostPort = (Name ?? "localhost").Split(':');
                connection.SecureSocketLayer = (Options & ContextOptions.SecureSocketLayer) != 0;
                connection.Connect(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : (connection.SecureSocketLayer ? LdapConnection.DEFAULT_SSL_PORT : LdapConnection.DEFAULT_PORT));
                LdapSchema schema = schemas.GetOrAdd(Name ?? "", server => connection.FetchSchema(connection.GetSchemaDN()));
                List<Principal> found = new List<Principal>();
                LdapSearchResults results = connection.Search(searchBase, scope, filter, null, false);
                while (results.hasMore())
                {
                    LdapEntry entry = results.next();
                    Principal principal = (Principal)Activator.CreateInstance(type, new object[] { this });
                    foreach (LdapAttribute attribute in entry.getAttributeSet())
                    {
                        LdapAttributeSchema attributeSchema = schema.getAttributeSchema(attribute.Name);
                        principal.SetValues(attribute.Name, attribute.ByteValueArray.Select(value => Typed(attribute.Name, attributeSchema == null ? null : attributeSchema.SyntaxString, (byte[])(Array)value)).ToArray());
                    }
                    found.Add(principal);
                }
                return found;
            }
            finally
            {
                if (connection.Connected) connection.Disconnect();
            }
        }

        // Boolean, GeneralizedTime and objectSid get their .NET types; everything else is a string.
        private static object Typed(string name, string syntax, byte[] raw)
        {
            if (string.Equals(name, "objectSid", StringComparison.OrdinalIgnoreCase)) return new SecurityIdentifier(raw, 0);
            string text = Encoding.UTF8.GetString(raw);
            switch (syntax)
            {
                case "1.3.6.1.4.1.1466.115.121.1.7":
                    return text == "TRUE";
                case "1.3.6.1.4.1.1466.115.121.1.24":
                    return DateTime.ParseExact(text, new[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                default:
                    return text;
            }
        }
    }

    /// <summary>
    /// A directory object; a query by example when its extension values are set before a search.
    /// </summary>
    public abstract class Principal
    {
        private readonly Dictionary<string, object[]> values = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

        protected Principal(PrincipalContext context) { Context = context; }

        public PrincipalContext Context { get; private set; }

        public SecurityIdentifier Sid
        {
            get { object[] sid = ExtensionGet("objectSid"); return sid == null ? null : (SecurityIdentifier)sid[0]; }
        }

        protected object[] ExtensionGet(string attribute)
        {
            object[] found;
            return values.TryGetValue(attribute, out found) ? found : null;
        }

        protected void ExtensionSet(string attribute, object value)
        {
            if (value == null) values.Remove(attribute);
            else SetValues(attribute, new[] { value });
        }

        internal void SetValues(string attribute, object[] attributeValues) { values[attribute] = attributeValues; }

        /// <summary>
        /// LDAP filter on the principal's object class and every extension value that was set.
        /// </summary>
        internal string QueryFilter()
        {
            StringBuilder filter = new StringBuilder("(&");
            filter.Append(Term("objectClass", ObjectClass(GetType())));
            foreach (KeyValuePair<string, object[]> value in values)
            {
                filter.Append(Term(value.Key, value.Value[0]));
            }
            return filter.Append(")").ToString();
        }

        /// <summary>
        /// Searches only the cn attribute, whereas the real two-argument FindByIdentity matches the
        /// value against every identity type.
        /// </summary>
        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, string identityValue)
        {
            return FindByIdentityWithType(context, principalType, IdentityType.Name, identityValue);
        }

        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, IdentityType identityType, string identityValue)
        {
            string objectClass = Term("objectClass", ObjectClass(principalType));
            // Only DistinguishedName is honoured; every other identity type, Sid and Guid
            // included, is still matched against cn, unlike the real class, which uses the
            // attribute of that type.
            List<Principal> found = identityType == IdentityType.DistinguishedName
                ? context.Search(principalType, identityValue, LdapConnection.SCOPE_BASE, objectClass)
                : context.Search(principalType, context.Container, LdapConnection.SCOPE_SUB, "(&" + objectClass + Term("cn", identityValue) + ")");
            // More than one match throws InvalidOperationException here, where the real class
            // throws MultipleMatchesException.
            return found.SingleOrDefault();
        }

        private static string ObjectClass(Type type)
        {
            DirectoryObjectClassAttribute attribute = (DirectoryObjectClassAttribute)type.GetCustomAttributes(typeof(DirectoryObjectClassAttribute), true).FirstOrDefault();
            return attribute == null ? "*" : attribute.ObjectClass;
        }

        private static string Term(string attribute, object value)
        {
            string text;
            if (value is bool) text = (bool)value ? "TRUE" : "FALSE";
            else if (value is DateTime) text = ((DateTime)value).ToUniversalTime().ToString("yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture);
            else text = Escape(Convert.ToString(value, CultureInfo.InvariantCulture));
            return "(" + attribute + "=" + text + ")";
        }

        // RFC 4515 escaping; "*" stays a wildcard only for the object class of an unmapped type
        private static string Escape(string value)
        {
            if (value == "*") return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0') escaped.AppendFormat("\\{0:x2}", (int)c);
                else escaped.Append(c);
            }
            return escaped.ToString();
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        protected AuthenticablePrincipal(PrincipalContext context) : base(context) { }
    }

    [DirectoryObjectClass("user")]
    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) : base(context) { }

        /// <summary>
        /// samAccountName, password and enabled are ignored; the real constructor sets them on the
        /// new principal.
        /// </summary>
        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : base(context) { }
    }

    [DirectoryObjectClass("computer")]
    public class ComputerPrincipal : AuthenticablePrincipal
    {
        public ComputerPrincipal(PrincipalContext context) : base(context) { }
    }

    /// <summary>
    /// Searches the query-by-example principal's context for matching entries.
    /// </summary>
    public class PrincipalSearcher
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter) { this.queryFilter = queryFilter; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            PrincipalContext context = queryFilter.Context;
            return new PrincipalSearchResult<Principal>(context.Search(queryFilter.GetType(), context.Container, LdapConnection.SCOPE_SUB, queryFilter.QueryFilter()));
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(IEnumerable<T> results) { this.results = results.ToList(); }

        public IEnumerator<T> GetEnumerator() { return results.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Releases nothing, unlike the real result, whose Dispose frees the underlying search
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}
