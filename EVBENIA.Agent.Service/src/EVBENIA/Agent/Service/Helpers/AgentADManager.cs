using System;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Enums;
using EVBENIA.Contracts.Helpers;
using EVBENIA.Core.Helper;

namespace EVBENIA.Agent.Service.Helpers
{
    #region AD Manager class

    /// <summary>
    /// Wraps one directory connection: server, credentials, root OU and bind flags are fixed at
    /// construction and reused by every search and entry built here.
    /// </summary>
    public class AgentADManager
    {
        #region AD manager Private building blocks for connectivity
        protected DataAccessLayer _dal;

        protected string _adServer { get; set; }
        protected string _adAdmin { get; set; }
        protected string _adPassword { get; set; }
        protected string _rootOUDN { get; set; }
        protected bool _isSSL { get; set; }
        protected string _syncGroupDN { get; set; }
        protected EntityConfDetailsModel _entityDetails { get; set; }
        protected AuthenticationTypes _authType { get; set; }

        public string Error { get; set; }
        protected string ErrorAD
        {
            get
            {
                return Error;
            }
        }

        protected const string LDAP = "LDAP://";
        protected const string DistinguishedName = "distinguishedName";
        public const string Name = "name";
        public const string Description = "description";
        public const string ObjectClass = "objectClass";
        public const string GroupTypeProp = "groupType";
        public const string Mail = "mail";
        public const string Upn = "userPrincipalName";

        protected const int MAX_CHARS_FOR_SAM = 20;

        #endregion

        #region AD management Functions
        /// <summary>
        /// Initialize the Active Directory Manager...
        /// </summary>
        /// <param name="szADServer">AD server, with port for SSL</param>
        /// <param name="szRootOUDn">RootOU in which when this DC is changed the sync group will be lost</param>
        /// <param name="szADAdmin">Admin user</param>
        /// <param name="szADPassword">Admin password</param>
        protected void InitADManager(string szADServer, string szRootOUDn, string szADAdmin, string szADPassword)
        {
            _adServer = szADServer;
            _adAdmin = szADAdmin;
            _adPassword = szADPassword;
            _rootOUDN = szRootOUDn;
        }

        /// <summary>
        /// Initialize the Active Directory Manager with basic information required only. DC will be 
        /// retrieved from the entity's configuration
        /// </summary>
        /// <param name="entityGUID"></param>
        public AgentADManager(string entityGUID)
        {
            try
            {
                _dal = new DataAccessLayer(false);
                _entityDetails = _dal.GetEntityDetailByGUID(entityGUID);
                if (!_entityDetails.IsSuccess)
                    return;
                var entityConfig = _entityDetails.DCConfiguration;
                _adAdmin = entityConfig.Admin;
                _adPassword = entityConfig.Password;
                _syncGroupDN = entityConfig.UniversalSecurityGroup;
                // Only the exact text "LDAPS", in any case, selects SSL; a null or other value
                // means plain LDAP with signing and sealing.
                _isSSL = entityConfig.SecurityType?.ToUpperInvariant().Equals("LDAPS") ?? false;
                // The bind flags must be set before CheckDCConnectivity runs below, because it
                // reads _isSSL through the same fields.
                _authType = _isSSL
                    ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind | AuthenticationTypes.Secure
                    : AuthenticationTypes.ReadonlyServer | AuthenticationTypes.Signing | AuthenticationTypes.Sealing | AuthenticationTypes.Secure;
                // With no controllers configured, _adServer stays null and IsDCConnected reports
                // false.
                if (entityConfig.DomainControllers == null || entityConfig.DomainControllersList.Count <= 0) return;
                // Takes the first controller that answers a search; if none answers, _adServer
                // stays null and callers should check IsDCConnected first.
                foreach (var server in entityConfig.DomainControllersList.Where(CheckDCConnectivity))
                {
                    _adServer = server;
                    break;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a half-built manager is possible; callers rely on
                // IsDCConnected.
                var errMessage = $"Exception Message: {ex.Message}.";
                if (ex.InnerException != null)
                {
                    errMessage += $" Inner Exception Message: {ex.InnerException.Message}";
                }
                LoggerHelper.LogClientMessage(errMessage, false, true, "ADManager Constructor");
            }
        }

        public AgentADManager()
        {

        }

        /// <summary>
        /// Initialize the AD Manager on runtime. Can also be used to alter the settings at runtime.
        /// Usually when DC goes down this function can be called. Just update your configuration
        /// and create an instance and pass here.
        /// </summary>
        /// <param name="dcInfo"></param>
        public AgentADManager(ConnectivityDto dcInfo)
        {
            _adAdmin = dcInfo.Admin;
            _adPassword = dcInfo.Password;
            _rootOUDN = dcInfo.RootOU;
            _authType = dcInfo.IsSSL
                ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind | AuthenticationTypes.Secure
                : AuthenticationTypes.ReadonlyServer | AuthenticationTypes.Signing | AuthenticationTypes.Sealing | AuthenticationTypes.Secure;

            // Split keeps empty entries, so a trailing comma yields an empty server name that is
            // simply tried and skipped.
            foreach (var server in dcInfo.DomainControllers.Split(",", StringSplitOptions.None))
            {
                _adServer = server;
                // Connect binds through BuildDirectoryEntry, which reads _adServer, so the
                // candidate has to be assigned before the test.
                if (!Connect(_rootOUDN))
                {
                    // A candidate that does not bind is cleared, so if none binds IsDCConnected
                    // reports false.
                    _adServer = null;
                    continue;
                }
                break;
            }
        }
        public AgentADManager(string szADServer, string szRootOUDn, string szADAdmin, string szADPassword)
        {
            this._adServer = szADServer;
            this._adAdmin = szADAdmin;
            this._adPassword = szADPassword;
            this._rootOUDN = szRootOUDn;
        }
        #endregion

        #region Active Directory Business Logic
        /// <summary>
        /// Binds with the stored admin credentials and counts the controller as reachable only when
        /// a search returns at least one object.
        /// </summary>
        public bool CheckDCConnectivity(string dc)
        {
            bool isDcConnected = false;
            try
            {
                // Uses _isSSL rather than _authType; the ConnectivityDto constructor never sets
                // _isSSL, so checks made there use the non-SSL flags.
                var authenticationType = this._isSSL ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind | AuthenticationTypes.Secure :
                            AuthenticationTypes.ReadonlyServer | AuthenticationTypes.Signing | AuthenticationTypes.Sealing | AuthenticationTypes.Secure;
                var path = $"LDAP://{dc}";
                using (var directoryEntry = new AgentDirectoryEntry(path, this._adAdmin, this._adPassword, authenticationType))
                {
                    using (var searcher = new AgentDirectorySearcher(directoryEntry))
                    {
                        searcher.Filter = "(objectclass=*)";
                        searcher.SearchScope = SearchScope.Base;
                        var rs = searcher.FindOne();

                        if (rs != null)
                        {
                            isDcConnected = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any bind or search error counts as unreachable; the exception is published and
                // false is returned.
                ClientPublisher.LogException(new ExceptionLogDto { EntityName = _entityDetails?.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "Configuration", MethodName = "CheckDCConnectivity" });
            }

            return isDcConnected;
        }

        /// <summary>
        /// True only means a server name was chosen, not that it is reachable now.
        /// </summary>
        public bool IsDCConnected()
        {
            return !string.IsNullOrEmpty(_adServer);
        }

        protected bool Connect(string dc = "")
        {
            var isSuccess = false;
            try
            {
                using var rootEntry = BuildDirectoryEntry(dc);
                // Reading Name forces the actual bind; creating a DirectoryEntry alone
                // does not contact the server.
                var name = rootEntry.Name;
                isSuccess = true;
            }
            catch (Exception)
            { }
            return isSuccess;
        }

        /// <summary>
        /// Validate if the given AD object is of a user
        /// </summary>
        /// <param name="type">The AD object type</param>
        /// <returns></returns>
        protected bool IsUser(string type)
        {
            if (StringHelpers.CISComparison("User", type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validate if the given AD object is of a group
        /// </summary>
        /// <param name="type">The AD object type</param>
        /// <returns></returns>
        protected bool IsGroup(string type)
        {
            if (StringHelpers.CISComparison("Group", type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validate if the given AD object is of a contact
        /// </summary>
        /// <param name="type">The AD object type</param>
        /// <returns></returns>
        protected bool IsContact(string type)
        {
            if (StringHelpers.CISComparison("Contact", type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the group type flags based on the given group type
        /// </summary>
        /// <param name="groupType">The AD group type</param>
        /// <returns></returns>
        protected ADS_GROUP_TYPE_ENUM GetGroupType(string groupType)
        {
            ADS_GROUP_TYPE_ENUM nGroupType = ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP | ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
            try
            {
                if (groupType == "Security")
                {
                    return ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP | ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_SECURITY_ENABLED;
                }
                else if (groupType == "Distribution")
                {
                    return ADS_GROUP_TYPE_ENUM.ADS_GROUP_TYPE_UNIVERSAL_GROUP;
                }
            }
            catch (Exception)
            {
                // Do nothing and return the default group type.
            }

            return nGroupType;
        }

        /// <summary>
        /// Gets the current domain DN
        /// </summary>
        /// <returns>The target domain DN</returns>
        protected string GetADDomainDN()
        {
            string szDomainDN = string.Empty;

            try
            {
                using var rootEntry = BuildDirectoryEntry();
                szDomainDN = rootEntry.Properties["DefaultNamingContext"].Value.ToString();
            }
            catch (Exception)
            {
                // Do nothing and return no DN.
            }

            return szDomainDN;
        }

        /// <summary>
        /// Gets the target domain DN given a domain controller name
        /// </summary>
        /// <param name="szDomainController">The domain controller from which the domain DN will be retrieved</param>
        /// <returns>The target domain DN</returns>
        protected string GetADDomainDN(string szDomainController)
        {
            string szDomainDN = string.Empty;

            try
            {
                using var rootEntry = BuildDirectoryEntry("", szDomainController, _adAdmin, _adPassword);
                szDomainDN = rootEntry.Properties["DefaultNamingContext"].Value.ToString();
            }
            catch (Exception)
            {
                // Do nothing and return no DN.
            }

            return szDomainDN;
        }

        /// <summary>
        /// Sets the default type of user account.
        /// </summary>
        /// <param name="dn">The user's DN</param>
        /// <returns>True if changes were made correctly</returns>
        protected bool SetDefaultUserAccount(string dn)
        {
            var returnValue = false;


            using (var de = BuildDirectoryEntry(dn))
            {
                // 66048 is 0x10200: NORMAL_ACCOUNT (0x200) plus DONT_EXPIRE_PASSWORD (0x10000).
                de.Properties["userAccountControl"].Value = "66048";

                de.CommitChanges();
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the first sAMAccountName not yet used by a user, group or contact, appending a
        /// counter and shortening the base so the result fits 20 characters. Example: a taken
        /// "jsmith" gives "jsmith1", then "jsmith2" and so on.
        /// </summary>
        internal string GetAvailableSAMName(string userName, bool isCN = false)
        {
            bool isValidSAM = false;
            int i = 1;
            var existingSAMName = userName;

            // A name of 20 or more characters is tried cut to 20 first, while the base for
            // numbered variants keeps 19 so one digit still fits.
            if (userName.Length >= MAX_CHARS_FOR_SAM)
            {
                existingSAMName = userName.Substring(0, MAX_CHARS_FOR_SAM);
                userName = userName.Substring(0, MAX_CHARS_FOR_SAM - 1);
            }

            // Leading and trailing dots are trimmed only from the first candidate; numbered
            // candidates use the untrimmed base.
            existingSAMName = existingSAMName?.Trim('.');
            while (!isValidSAM)
            {
                if (this.CheckObjectExistsInAd("samaccountname", existingSAMName))
                {
                    existingSAMName = userName + i++.ToString();
                    // Once the counter reaches two and then three digits, the base loses one more
                    // character so base plus number stays at 20 characters.
                    if (existingSAMName.Length == MAX_CHARS_FOR_SAM && i == 10)
                    {
                        userName = userName.Substring(0, MAX_CHARS_FOR_SAM - 2);
                    }
                    if (existingSAMName.Length == MAX_CHARS_FOR_SAM && i == 100)
                    {
                        userName = userName.Substring(0, MAX_CHARS_FOR_SAM - 3);
                    }
                    // Gives up after 999 attempts and returns the last candidate, which is still
                    // in use.
                    if (i == 1000)
                    {
                        break;
                    }
                    continue;
                }
                else
                {
                    isValidSAM = true;
                }
            }
            return existingSAMName;
        }

        /// <summary>
        /// Checks if a user, group or contact with the given property value exists in the specified OU
        /// </summary>
        /// <param name="propertyName">The name of the property to match</param>
        /// <param name="propertyValue">The value of the property to match</param>
        /// <param name="ou">The OU's DN in which the check will be conducted</param>
        /// <returns></returns>
        internal bool CheckObjectExistsInAd(string propertyName, string propertyValue, string ou = "")
        {
            // Matches users, groups and contacts together, so a name held by any of them counts as
            // taken. The value is escaped, but propertyName goes in unescaped.
            var filter = $"(&(|(objectClass=user)(objectClass=group)(objectClass=contact))({propertyName}={EscapeLdapFilterValue(propertyValue)}))";
            // An empty ou searches the whole default naming context.
            using (DirectoryEntry dirEntry = BuildDirectoryEntry(string.IsNullOrEmpty(ou) ? GetADDomainDN() : ou))
            {
                using (DirectorySearcher ds = new AgentDirectorySearcher(dirEntry))
                {
                    ds.Filter = filter;
                    var searchResult = ds.FindOne();
                    if (searchResult != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Helper Functions

        #region Builder

        protected DirectoryEntry BuildDirectoryEntry(ConnectivityDto connInfo)
        {
            var authenticationType = connInfo.IsSSL ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.ServerBind | AuthenticationTypes.Secure :
                            AuthenticationTypes.ReadonlyServer | AuthenticationTypes.Signing | AuthenticationTypes.Sealing | AuthenticationTypes.Secure;
            return new AgentDirectoryEntry(ADHelpers.FormatObjectPath(connInfo.DomainControllers, connInfo.RootOU),
                connInfo.Admin, connInfo.Password, authenticationType);
        }

        /// <summary>
        /// Builds an AD DirectoryEntry object based on the DN of an AD object specified and the target domain name
        /// </summary>
        /// <param name="DN">DN of the AD object</param>
        ///<param name="isRootDirectory">indicate if the required directory is rootDirectory</param>
        protected DirectoryEntry BuildDirectoryEntry(string DN = "", bool isRootDirectory = false)
        {
            // Every entry here uses the server, credentials and bind flags chosen at construction.
            return new AgentDirectoryEntry(ADHelpers.FormatObjectPath(_adServer, DN, isRootDirectory), _adAdmin,
                _adPassword, _authType);
        }

        /// <summary>
        /// Builds an AD DirectoryEntry object based on the DN of an AD object specified and the target domain name
        /// </summary>
        /// <param name="szDN">DN of the AD object</param>
        /// <param name="szADServer">ADS server to connect</param>
        /// <param name="szADAdmin">ADS admin username</param>
        /// <param name="szADPassword">ADS admin password</param>
        /// <returns></returns>
        protected DirectoryEntry BuildDirectoryEntry(string szDN, string szADServer, string szADAdmin,
            string szADPassword)
        {
            DirectoryEntry de = null;
            if (string.IsNullOrEmpty(szDN))
            {
                if ((string.IsNullOrEmpty(szADAdmin)) || (string.IsNullOrEmpty(szADPassword)))
                {
                    de = new AgentDirectoryEntry(LDAP + szADServer);
                }
                else
                {
                    de = new AgentDirectoryEntry(LDAP + szADServer, szADAdmin, szADPassword);
                }
            }
            else
            {
                // A relative DN without a DC= component gets the domain DN appended, e.g.
                // "OU=Sales" becomes "OU=Sales,DC=..." from RootDSE.
                if (szDN.Contains("=") && (!szDN.ToUpper().Contains("DC=")))
                {
                    szDN = szDN + (","
                        + this.GetADDomainDN(szADServer));
                }

                if ((string.IsNullOrEmpty(szADAdmin)) || (string.IsNullOrEmpty(szADPassword)))
                {
                    de = new AgentDirectoryEntry(FormatObjPath(szDN, szADServer));
                }
                else
                {
                    de = new AgentDirectoryEntry(FormatObjPath(szDN, szADServer), szADAdmin, szADPassword);
                }
            }

            return de;
        }

        /// <summary>
        /// Formats the object path of a specified DN and server name
        /// </summary>
        /// <param name="szDN">The DN that will be formatted</param>
        /// <param name="szServer">The server name that will be used in formatting the object path</param>
        /// <returns>The formatted object path</returns>
        protected string FormatObjPath(string szDN, string szServer)
        {
            return LDAP + szServer + "/" + szDN;
        }

        #endregion

        /// <summary>
        /// Escapes the special characters of a value used inside an LDAP search filter
        /// </summary>
        /// <param name="value">The value to escape</param>
        /// <returns>The escaped value</returns>
        protected static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Backslash is escaped first; doing it later would escape the backslashes added for
            // the other characters.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Gets a specified property value of a search result
        /// </summary>
        /// <param name="property">The property whose value will be retrieved</param>
        /// <param name="result">The search result</param>
        /// <returns></returns>
        protected string GetPropertyValue(string property, SearchResult result)
        {
            var value = "";

            if (result.Properties[property] != null)
            {
                // An empty value collection has nothing to enumerate, so the loop below only runs
                // on a zero count and leaves the value "".
                if (result.Properties[property].Count > 0)
                {
                    value = result.Properties[property][0].ToString();
                }
                else
                {
                    foreach (object propertyValue in result.Properties[property])
                    {
                        value = propertyValue.ToString();
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Verifies whether an AD object exists
        /// </summary>
        /// <param name="objectDN">The DN of the AD object to verify</param>
        /// <param name="objectType">The object's type</param>
        /// <returns>
        /// True if the AD object exist
        /// </returns>
        protected bool CheckObjectExists(string objectDN, string objectType = "organizationalUnit")
        {
            var objectExists = false;
            try
            {
                var szDomainDN = this.GetADDomainDN();
                var deResult = this.CheckObjectExists(this._adServer, szDomainDN, this._adAdmin,
                this._adPassword, DistinguishedName, objectDN, objectType);

                if (deResult != null)
                {
                    objectExists = true;
                    deResult.Close();
                    deResult.Dispose();
                }
            }
            catch (Exception)
            {
            }

            return objectExists;
        }

        /// <summary>
        /// Verifies whether a dn exists
        /// </summary>
        /// <param name="dn">The dn of the object to verify</param>
        /// <returns>
        /// True if the  exist
        /// </returns>
        protected bool CheckDNExists(string dn)
        {
            // Building a DirectoryEntry does not contact the server, so Connect binds to the DN,
            // which fails for a DN that does not exist.
            using var obj = this.BuildDirectoryEntry(dn);
            if (obj != null && Connect(dn))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if an object with the given type exists in the specified OU
        /// </summary>
        /// <param name="objectCls">The class type of the AD object that is being checked for existence</param>
        /// <param name="szObjectName">The name of the AD object that is being checked for existence</param>
        /// <param name="szOUDn">The OU's DN in which the check will be conducted</param>
        /// <returns></returns>
        protected bool CheckObjectExists(objectClass objectCls, string szObjectName, string szOUDn)
        {
            var szFilter = string.Empty;

            // Will accept blank string and search from whole domain.
            if (szOUDn == "")
            {
                szOUDn = this.GetADDomainDN();
            }

            szObjectName = EscapeLdapFilterValue(szObjectName);

            var bEntryFound = false;
            try
            {
                using var deRes = BuildDirectoryEntry(szOUDn);
                using var ds = new AgentDirectorySearcher(deRes);
                // Search as a user.
                if (objectCls == objectClass.User)
                {
                    // Build the filter.
                    ds.Filter = "(&(objectClass=user)(|(cn=" + szObjectName + ")(userPrincipalName=" +
                                szObjectName + ")))";
                }
                // Search as a group.
                if (objectCls == objectClass.Group)
                {
                    // Build the filter.
                    ds.Filter = "(&(objectClass=group)(|(cn=" + szObjectName + ")(sAMAccountName=" + szObjectName +
                                ")))";
                }
                // Search as a machine.
                if (objectCls == objectClass.Computer)
                {
                    // Build the filter.
                    ds.Filter = "(&(objectClass=computer)(|(cn=" + szObjectName + ")(dn=" + szObjectName + ")))";
                }
                // check by SAMAccountName
                if (objectCls == objectClass.ByDN)
                {
                    // Despite the ByDN name, this matches users by sAMAccountName.
                    ds.Filter = "(&(objectClass=user)(sAMAccountName=" + szObjectName + "))";
                }

                var sr = ds.FindOne();
                if (sr != null)
                {
                    bEntryFound = true;
                }
                else
                {
                    // Set only when the search completes with no match; a thrown error leaves
                    // Error unchanged and still returns false.
                    this.Error = "20100122";
                }
            }
            catch (Exception)
            {
                // Do nothing and return a not found condition.
            }

            return bEntryFound;
        }

        /// <summary>
        /// Checks if an object exists on the specified server
        /// </summary>
        /// <param name="Server">The server in which the AD object will be checked for existence</param>
        /// <param name="DomainName">The domaim name in which the AD object will be checked for existence</param>
        /// <param name="Adminuser">Username of the admin for authentication</param>
        /// <param name="Adminpassword">Password of the admin for authentication</param>
        /// <param name="szKeyAttributeName">The key attribute name that will be used to check if the AD object exists</param>
        /// <param name="szKeyAttributeValue">The key attribute value that will be used to check if the AD object exists</param>
        /// <param name="szObjectType">The AD object type</param>
        /// <returns>The DirectoryEntry object of the AD object</returns>
        protected DirectoryEntry CheckObjectExists(string Server, string DomainName,
           string Adminuser, string Adminpassword, string szKeyAttributeName, string szKeyAttributeValue,
            string szObjectType)
        {
            DirectoryEntry deResult = null;
            using (var deRes = BuildDirectoryEntry(DomainName, Server, Adminuser, Adminpassword))
            {
                using var ds = new AgentDirectorySearcher(deRes);
                if (string.IsNullOrEmpty(szObjectType))
                {
                    // The key value is escaped for the filter; the attribute name goes in as given.
                    ds.Filter = "(&(objectClass=*)(" + szKeyAttributeName + "=" + EscapeLdapFilterValue(szKeyAttributeValue) + "))";
                }
                else
                {
                    ds.Filter = "(&(objectClass=" + szObjectType.ToLower() + ")(" + szKeyAttributeName + "=" +
                                EscapeLdapFilterValue(szKeyAttributeValue) + "))";
                }

                try
                {
                    var sr = ds.FindOne();
                    if (sr == null)
                    {
                        this.Error = "Unable to locate the " + szObjectType + " '" + szKeyAttributeValue +
                                     "' in the " + DomainName;
                    }
                    else
                    {
                        // The returned entry is open and owned by the caller, who must dispose it;
                        // credentials are copied so later binds on it authenticate.
                        deResult = sr.GetDirectoryEntry();
                        deResult.Username = Adminuser;
                        deResult.Password = Adminpassword;
                    }
                }
                catch (Exception ex)
                {
                    this.Error = ex.Message;
                }
            }

            return deResult;
        }

        /// <summary>
        /// Gets the string value of a specified property of the search result
        /// </summary>
        /// <param name="sr">The search result</param>
        /// <param name="szProperty">The property of which the value will be retrieved</param>
        /// <returns></returns>
        protected string GetSRPropertyStr(SearchResult sr, string szProperty)
        {
            var szValue = string.Empty;

            try
            {
                if (sr.Properties[szProperty] != null)
                {
                    if (sr.Properties[szProperty].Count > 0)
                    {
                        if (sr.Properties[szProperty][0] != null)
                        {
                            szValue = sr.Properties[szProperty][0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
            }


            return szValue;
        }

        /// <summary>
        /// Gets the long value of a specified property of the search result
        /// </summary>
        /// <param name="sr">The search result</param>
        /// <param name="szProperty">The property of which the value will be retrieved</param>
        /// <returns></returns>
        protected long GetSRPropertyLong(SearchResult sr, string szProperty)
        {
            long lValue = 0;

            try
            {
                if (sr.Properties[szProperty] != null)
                {
                    if (sr.Properties[szProperty].Count > 0)
                    {
                        if (sr.Properties[szProperty][0] != null)
                        {
                            // The cast throws when the stored value is not a boxed long; the error
                            // is kept in Error and 0 is returned.
                            lValue = (long)sr.Properties[szProperty][0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
            }

            return lValue;
        }

        protected static DateTime? GetSRPropertyDateTime(SearchResult sr, string propName)
        {
            try
            {
                if (!sr.Properties.Contains(propName))
                {
                    return default;
                }

                long timeStamp = Convert.ToInt64(sr.Properties[propName][0]);
                // long.MaxValue marks "never" in AD FILETIME attributes and maps to null, like a
                // missing or unreadable value.
                return (timeStamp == long.MaxValue) ? default(DateTime?) : DateTime.FromFileTimeUtc(timeStamp);
            }
            catch (Exception)
            { }

            return default;

        }

        /// <summary>
        /// Converts the group type returned from the AD into a simple security or distribution type.
        /// </summary>
        /// <param name="type">The group type returned from the AD</param>
        /// <returns>The simple group type</returns>
        protected string GroupDetailedType(string type)
        {
            type = (string.IsNullOrEmpty(type)) ? "" : type;
            var simpleType = "Group";
            // Negative values have the security bit 0x80000000 set, plus global (2), domain local
            // (4) or universal (8); the same scopes without that bit are distribution groups.
            if (type == "-2147483644" || type == "-2147483646" || type == "-2147483640")
            {
                simpleType = "Security";
            }
            else if (type == "2" || type == "4" || type == "8")
            {
                simpleType = "Distribution";
            }

            return simpleType;
        }



        /// <summary>
        /// Gets the exception's message, including inner exception messages, of any given exception.
        /// </summary>
        /// <param name="e">The exception</param>
        /// <returns>The exception's message string</returns>
        protected string GetExceptionMessage(Exception e)
        {
            string szException = "";

            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                szException += inner.Message + Environment.NewLine;
            }

            return szException;
        }

        /// <summary>
        /// Gets Int64 value of the given attribute.
        /// </summary>
        /// <param name="entry">Directory entry object from which to retrive the attribute value.</param>
        /// <param name="attr">Attribute name to be retrived e.g msDS-User-Account-Control-Computed</param>
        /// <returns>Value of the attribute, -1 if not found.</returns>
        protected long GetInt64(DirectoryEntry entry, string attr)
        {
            // A base-scope search on the entry itself, with an "(attr=*)" filter and only that
            // attribute loaded, so computed attributes come back.
            using DirectorySearcher searcher = new AgentDirectorySearcher(entry,
            string.Format("({0}=*)", attr), new string[] { attr }, SearchScope.Base);

            SearchResult result = searcher.FindOne();
            if (result != null && result.Properties.Contains(attr))
            {
                // The cast throws if the value is not an Int64; -1 is returned only when there is
                // no result or the attribute is absent.
                return (Int64)result.Properties[attr][0];
            }
            return -1;
        }

        /// <summary>
        /// Gets the specified property value of an AD object
        /// </summary>
        /// <param name="objectDn">DN of the AD object</param>
        /// <param name="szPropertyName">Name of AD object property</param>
        /// <returns>Value of AD object property</returns>
        public object GetObjectPropertyValue(string objectDn, string szPropertyName)
        {
            try
            {
                using var de = BuildDirectoryEntry(objectDn);
                if (de.Properties[szPropertyName]?.Value != null)
                {
                    return de.Properties[szPropertyName].Value;
                }
            }
            catch (Exception)
            {
                // Do nothing and return null.
            }

            return null;
        }

        /// <summary>
        /// Calculates the time zone tick difference between UTC and DateTime.Now
        /// </summary>
        /// <returns>Number of ticks</returns>
        protected long GetTimeZoneTickDifference()
        {
            // The gap between UTC and local time in ticks plus one second (10,000,000 ticks),
            // returned as a positive number. Example: UTC+2 gives -2h + 1s, returned as 1h59m59s.
            long retVal = (DateTime.UtcNow - DateTime.Now).Ticks + 10000000;
            if (retVal <= 0)
            {
                return -retVal;
            }
            return retVal;
        }

        /// <summary>
        /// I8 to Int64 conversion
        /// </summary>
        /// <param name="adsLargeInteger">System.__ComObject</param>
        /// <returns>Int64</returns>
        protected Int64 ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            int highPart = (int)adsLargeInteger.GetType().InvokeMember(
                    "HighPart",
                    BindingFlags.GetProperty,
                    null,
                    adsLargeInteger,
                    null);

            int lowPart = (int)adsLargeInteger.GetType().InvokeMember(
                    "LowPart",
                    BindingFlags.GetProperty,
                    null,
                    adsLargeInteger,
                    null);

            // The high part is shifted up 32 bits; the low part is added unsigned, as its top bit
            // belongs to the value.
            return ((long)highPart * 0x100000000) + (uint)lowPart;
        }


        #endregion
    }

    #endregion
}
