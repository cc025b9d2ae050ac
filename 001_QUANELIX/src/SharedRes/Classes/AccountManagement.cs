/*
 * Queries an application-directory LDAP store through System.DirectoryServices.AccountManagement.
 * The constructor turns a URL into a host[:port] string and a set of context options, and every
 * query shares them. Each public method opens its own PrincipalContext and runs a query-by-example
 * search with one of two principal subclasses. DalroToUserPrincipal maps user attributes and
 * serves per-user lookups and the listing of enabled users. DalroToMPSPrincipal maps mobile server
 * objects and serves reading a sync time.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using QUANELIX.SharedRes.Classes;
using QUANELIX.SharedRes.Exceptions;

namespace QUANELIX.SharedRes.Classes
{
    public class AccountManagement
    {
        /// <summary>
        /// Container distinguished name used for both user searches.
        /// </summary>
        private const String DefaultDomainComponent = "DC=dalroto";
        private string _serverURL;
        /// <summary>
        /// Defaults to Negotiate with signing and sealing; an LDAPS URL replaces these options in
        /// the constructor.
        /// </summary>
        private ContextOptions _serverOptions;

        public AccountManagement(String serverURL)
        {
            _serverURL = "";
            _serverOptions = ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing;
            // With a null or empty URL the object is still built with an empty server string, and
            // later queries use that string.
            if (String.IsNullOrEmpty(serverURL))
            {
                Logging.GetLogger().Error("LDAP handler without URL created");
                return;
            }

            // A malformed URL makes the Uri constructor throw, and the exception is not caught
            // here.
            Uri u = new Uri(serverURL);
            _serverURL = u.Host;

            if (u.Port != -1)
            {
                _serverURL += ":" + u.Port.ToString();
            }

            if (u.Scheme.Equals("LDAPS", StringComparison.CurrentCultureIgnoreCase))
            {
                Logging.GetLogger().Error("Activating SSL for LDAP because of url {0}", serverURL);
                // SecureSocketLayer replaces the default flags rather than adding to them, so
                // Negotiate, Signing and Sealing are dropped for LDAPS.
                _serverOptions = ContextOptions.SecureSocketLayer;
            }
            Logging.GetLogger().Error("using url for adam access: {0}", _serverURL);
        }

        /// <summary>
        /// Finds exactly one user by mail address and returns the job path and SID when the access
        /// flags allow it; otherwise throws UserNotAllowedException.
        /// </summary>
        public UserProperties GetUserProperties(String mailAddress)
        {
            PrincipalContext pc = new PrincipalContext(ContextType.ApplicationDirectory, _serverURL, DefaultDomainComponent, _serverOptions);

            DalroToUserPrincipal qbe = new DalroToUserPrincipal(pc) { cbeMailAddress = mailAddress };

            var searcher = new PrincipalSearcher(qbe);
            // Single throws InvalidOperationException when no user or more than one user has this
            // mail address, and that exception is not caught here.
            var match = (DalroToUserPrincipal)searcher.FindAll().Single();

            // A flag that reads null, because its attribute is missing or multi-valued, fails its
            // comparison, so the user is refused. For example, tpmpsEnabled true with
            // tpUserEnabled null is refused.
            if (match.tpmpsEnabled == true && match.tpUserEnabled == true && match.MsDsUserAccountDisabled == false)
            {
                return new UserProperties { JobPath = match.CBRoot, Sid = match.Sid.Value };
            }
            else
            {
                Logging.GetLogger().Info("User <{0}> is not allowed to access print jobs (flags: TPMPS={1}; TPUser={2}; MSDisabled={3}", mailAddress, match.tpmpsEnabled, match.tpUserEnabled, match.MsDsUserAccountDisabled);
                throw new UserNotAllowedException("User without required ADAM flags");
            }
        }

        /// <summary>
        /// Returns the sync time of the single mobile server object whose URL attribute equals
        /// externalURL. It returns null when that attribute is absent or multi-valued. Any failure,
        /// including zero or several matches, is logged and rethrown.
        /// </summary>
        public DateTime? GetDirtyDate(String externalURL)
        {
            try
            {
                const String DefaultMpsConfigurationString = "CN=DalroTo Mobile Server,CN=Servers,DC=dalroto";
                // This search uses the mobile server container instead of DefaultDomainComponent.
                PrincipalContext pc = new PrincipalContext(ContextType.ApplicationDirectory, _serverURL, DefaultMpsConfigurationString, _serverOptions);
                Logging.GetLogger().Trace("new PrincipalContext created with {0}", DefaultMpsConfigurationString);

                PrincipalSearcher ps = new PrincipalSearcher(new DalroToMPSPrincipal(pc) { DalroTo_tpServerURL = externalURL });
                Logging.GetLogger().Trace("before FindAll with URL: {0}", externalURL);
                PrincipalSearchResult<Principal> q = ps.FindAll();
                // Count enumerates the result for the log line before Single takes the one match
                // or throws.
                Logging.GetLogger().Trace("after Findall . {0} results", q.Count());
                var match = (DalroToMPSPrincipal)q.Single();
                Logging.GetLogger().Trace("after Findall.Single: {0}  has dirty flag: {1}", match.DalroTo_tpServerURL, match.DalroTo_tpUserSyncTime);
                return match.DalroTo_tpUserSyncTime;
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("Exception in GetDirtyDate: {0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Lists the mail addresses of users that have both enabled flags set. Unlike the other
        /// queries, it returns null instead of throwing on failure, so callers must check for null.
        /// </summary>
        public IEnumerable<String> GetTPMPSUsers()
        {
            try
            {
                PrincipalContext pc = new PrincipalContext(ContextType.ApplicationDirectory, _serverURL, DefaultDomainComponent, _serverOptions);

                DalroToUserPrincipal qbe = new DalroToUserPrincipal(pc) { tpmpsEnabled = true, tpUserEnabled = true };
                var searcher = new PrincipalSearcher(qbe);
                // OfType drops any result that is not a DalroToUserPrincipal, and users without a
                // mail attribute add null entries to the list.
                var matches = searcher.FindAll().OfType<DalroToUserPrincipal>();
                // ToList runs the search inside the try, so directory errors are caught here
                // rather than when the caller enumerates.
                return matches.Select(p => p.cbeMailAddress).ToList();
            }
            catch (Exception ex)
            {
                Logging.GetLogger().Error("Exception in GetTPMPSUsers: {0}", ex.ToString());
                return null;
            }
        }
    }

    /// <summary>
    /// Maps LDAP user objects with custom attributes. Setting a property on an instance used as a
    /// query example adds that value to the search filter.
    /// </summary>
    [DirectoryObjectClass("user")]
    [DirectoryRdnPrefix("CN")]
    class DalroToUserPrincipal : UserPrincipal
    {
        public DalroToUserPrincipal(PrincipalContext context) : base(context) { }

        public DalroToUserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : base(context, samAccountName, password, enabled) { }

        /// <summary>
        /// Every extension getter in both subclasses follows the same rule: null for an absent
        /// attribute or a value count other than one. Otherwise it returns the single value cast to
        /// the property type, and the cast throws InvalidCastException if the stored type differs.
        /// </summary>
        [DirectoryProperty("msDS-UserAccountDisabled")]
        public bool? MsDsUserAccountDisabled
        {
            get
            {
                if (ExtensionGet("msDS-UserAccountDisabled") == null)
                    return null;
                else if (ExtensionGet("msDS-UserAccountDisabled").Length != 1)
                    return null;
                else
                    return (bool)ExtensionGet("msDS-UserAccountDisabled")[0];
            }
            set
            {
                this.ExtensionSet("msDS-UserAccountDisabled", value);
            }
        }

        [DirectoryProperty("DalroTo-cbRoot")]
        public String CBRoot
        {
            get
            {
                if (ExtensionGet("DalroTo-cbRoot") == null)
                    return null;
                else if (ExtensionGet("DalroTo-cbRoot").Length != 1)
                    return null;
                else
                    return (String)ExtensionGet("DalroTo-cbRoot")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-cbRoot", value);
            }
        }

        [DirectoryProperty("DalroTo-cbeMailAddress")]
        public String cbeMailAddress
        {
            get
            {
                if (ExtensionGet("DalroTo-cbeMailAddress") == null)
                    return null;
                else if (ExtensionGet("DalroTo-cbeMailAddress").Length != 1)
                    return null;
                else
                    return (String)ExtensionGet("DalroTo-cbeMailAddress")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-cbeMailAddress", value);
            }
        }

        [DirectoryProperty("DalroTo-tpmpsEnabled")]
        public bool? tpmpsEnabled
        {
            get
            {
                if (ExtensionGet("DalroTo-tpmpsEnabled") == null)
                    return null;
                else if (ExtensionGet("DalroTo-tpmpsEnabled").Length != 1)
                    return null;
                else
                    return (bool)ExtensionGet("DalroTo-tpmpsEnabled")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-tpmpsEnabled", value);
            }
        }

        [DirectoryProperty("DalroTo-tpUserEnabled")]
        public bool? tpUserEnabled
        {
            get
            {
                if (ExtensionGet("DalroTo-tpUserEnabled") == null)
                    return null;
                else if (ExtensionGet("DalroTo-tpUserEnabled").Length != 1)
                    return null;
                else
                    return (bool)ExtensionGet("DalroTo-tpUserEnabled")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-tpUserEnabled", value);
            }
        }


        /// <summary>
        /// Hides the base FindByIdentity so the lookup asks for this subclass, and casts the result
        /// to it.
        /// </summary>
        public static new DalroToUserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (DalroToUserPrincipal) FindByIdentityWithType(context, typeof(DalroToUserPrincipal), identityValue);

        }

        public static new DalroToUserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) {
            return (DalroToUserPrincipal) FindByIdentityWithType(context, typeof(DalroToUserPrincipal), identityType, identityValue);

        }
    }

    /// <summary>
    /// Maps objects of class DalroTo-MobileServer; GetDirtyDate finds one by its
    /// DalroTo_tpServerURL value.
    /// </summary>
    [DirectoryObjectClass("DalroTo-MobileServer")]
    [DirectoryRdnPrefix("CN")]
    class DalroToMPSPrincipal : ComputerPrincipal
    {
        public DalroToMPSPrincipal(PrincipalContext context) : base(context) { }

        [DirectoryProperty("DalroTo-tpUserSyncTime")]
        public DateTime? DalroTo_tpUserSyncTime
        {
            get
            {
                if (ExtensionGet("DalroTo-tpUserSyncTime") == null)
                    return null;
                else if (ExtensionGet("DalroTo-tpUserSyncTime").Length != 1)
                    return null;
                else
                    return (DateTime)ExtensionGet("DalroTo-tpUserSyncTime")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-tpUserSyncTime", value);
            }
        }

        [DirectoryProperty("DalroTo-tpServerURL")]
        public String DalroTo_tpServerURL
        {
            get
            {
                if (ExtensionGet("DalroTo-tpServerURL") == null)
                    return null;
                else if (ExtensionGet("DalroTo-tpServerURL").Length != 1)
                    return null;
                else
                    return (String)ExtensionGet("DalroTo-tpServerURL")[0];
            }
            set
            {
                this.ExtensionSet("DalroTo-tpServerURL", value);
            }
        }

        public static new DalroToMPSPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (DalroToMPSPrincipal) FindByIdentityWithType(context, typeof(DalroToMPSPrincipal), identityValue);

        }

        public static new DalroToMPSPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) {
            return (DalroToMPSPrincipal) FindByIdentityWithType(context, typeof(DalroToMPSPrincipal), identityType, identityValue);

        }
    }

}
