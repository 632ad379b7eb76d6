/*
 * Builds, once per request, a map from lowercased resource URI templates to merged
 * GET/POST/PUT/DELETE flags, and answers whether a request URI and HTTP method are allowed by that
 * map. The constructor makes sure there is an authenticated user and then gathers the permissions
 * of every non-deleted role in that user's non-deleted business units. IsAuthorized splits
 * ';'-separated id lists into separate URIs with ExpandUri, and each of those URIs must match some
 * template whose flag for the method is set. A template match that binds a MyID variable also
 * requires that value to equal the authenticated user's ID, which the static helper reads from an
 * IdentityContext resolved from the IoC container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel.Web;

using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

using System.Net;
using System.Text.RegularExpressions;

using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
    /// <summary>
    /// One instance per request, as the IdentityContext it reads, so permissions are computed once
    /// for the user signed in to that request.
    /// </summary>
    [Component(Scope = ObjectScope.Request)]
    public class AuthorizationService
    {
        /// <summary>
        /// Keyed by the lowercased, expanded resource string; each value is a new Permission from
        /// the entity factory that holds the merged flags, not one of the role's own Permission
        /// objects.
        /// </summary>
        private readonly Dictionary<string, Permission> _currentPermissions;

        public AuthorizationService(IdentityContext identityContext, IEntityFactory entityFactory)
        {
            // ExtractAllPermissionsForUser returns an empty map for a null user, so swapping in
            // the anonymous user gives anonymous requests whatever that user's roles grant instead
            // of nothing.
            if (identityContext.AuthenticatedUser == null)
                identityContext.AuthenticateAsAnonymousUser(); // null is not acceptable

            _currentPermissions = ExtractAllPermissionsForUser(identityContext.AuthenticatedUser, entityFactory);
        }

        public Dictionary<string, Permission> CurrentPermissions
        {
            get { return _currentPermissions; }
        }
       
        /// <summary>
        /// Walks business units, then roles, then permissions, and skips deleted units and roles.
        /// Every permission whose resource expands to the same key is OR-merged into one entry, so
        /// the result is the union of grants. For example, one role granting GET and another
        /// granting PUT on "api/users/{myid}" yield a single entry with Get and Put both true.
        /// </summary>
        public static Dictionary<string, Permission> ExtractAllPermissionsForUser(User user, IEntityFactory entityFactory)
        {
            var aggregate = new Dictionary<string, Permission>();

            // With a null user or no business units the map stays empty, and IsAuthorized then
            // denies every request.
            if (user != null && user.Data.BusinessUnits.Count != 0)
            {
                foreach (BusinessUnit unit in user.Data.BusinessUnits)
                {
                    if (!unit.Deleted)
                    {
                        foreach (Role role in unit.Data.Roles)
                        {
                            if (!role.Deleted)
                            {
                                foreach (Permission permission in role.Permissions)
                                {
                                    // Lowercasing here matches IsUriMatchToUriTemplate, which
                                    // lowercases both the request URI and the template before it
                                    // compares them.
                                    string key = permission.Resource.ToLower();
                                    // A stored resource that holds a ';' id list becomes one key
                                    // per id, and a '?' query is cut off before the key is stored.
                                    foreach (string s in ExpandUri(key))
                                    {
                                        Permission result;
                                        if (!aggregate.TryGetValue(s, out result))
                                        {
                                            result = entityFactory.CreateEntity<Permission>();
                                            aggregate[s] = result;
                                        }

                                        // Role is overwritten on every merge, so it ends up as the
                                        // Role of the last permission that was merged into this
                                        // key.
                                        result.Resource = s;
                                        result.Role = permission.Role;
                                        MergePermissions(result, permission);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return aggregate;
        }
        
        public static bool IsUriMatchToUriTemplate(string uri, string prefixOfUrl, string pathTemplate)
        {
            uri = uri.ToLower();
            pathTemplate = pathTemplate.ToLower();
            if(pathTemplate == uri)
            {
                return true;
            }
                        
            var template = new UriTemplate(pathTemplate.Trim());
            // prefixOfUrl must be an absolute URI, otherwise the Uri constructor throws. Because
            // the uri's leading '/' is trimmed and the two strings are simply joined, the prefix
            // needs its own trailing '/'.
            var baseAddress = new Uri(prefixOfUrl);
            var requestUri = new Uri(prefixOfUrl + uri.TrimStart('/'));
            UriTemplateMatch match = template.Match(baseAddress, requestUri);
            if (match != null)//硬编码：一旦模板值匹配,激发一系列
            {
                // The lookup still finds the variable after the template was lowercased to
                // "{myid}", because BoundVariables is a NameValueCollection with case-insensitive
                // keys.
                string varID = match.BoundVariables["MyID"];
                // A template that has no MyID variable, or one bound to an empty value, matches
                // for any user.
                if (String.IsNullOrEmpty(varID) || IsUserIdSameWithAuthenticatedUserId(varID))
                {
                    return true;                
                }                
            }
           // No template match gives false.
           return false;
        }

        //If the uri contains marks ";" like http://127.0.0.1/CustomerPortal/api/users/2;3;6;7;45;67;8 , 
        //the server will expand the uri into many new uris ( like http://127.0.0.1/CustomerPortal/api/users/2 http://127.0.0.1/CustomerPortal/api/users/3... ),
        //and it will check each uri if it have the permission to operate.
        public static string[] ExpandUri(string uri)
        {
            // Only the first ';'-separated run of digits is expanded. Every text before it and
            // after it is copied into each output. For example, "/api/users/2;3/tickets" gives
            // "/api/users/2/tickets" and "/api/users/3/tickets". A URI that holds ';' but no
            // digits gives an empty array.
            var outputUris = new List<string>();

            if (uri.Contains("?"))
            {//原则上不应该存在"?"
                // Only the path is checked, so query arguments never take part in permission
                // matching.
                uri = uri.Remove(uri.IndexOf('?'));
            }

            if (uri.Contains(";"))
            {
                var userIndexes = new List<Int64>();
                int position = 0;
                int userIndexStart = 0;
                int restStart = 0;

                char preCharacter = '\0';
                string wouldbeUserIndex = String.Empty;

                // userIndexStart is set when a digit follows '/'. A ';' after digits closes one
                // id. Any other non-digit after digits records restStart and ends the scan, so any
                // digit run earlier in the URI stops the scan there.
                foreach (char character in uri.ToCharArray())
                {
                    if (Char.IsNumber(character))
                    {
                        if (preCharacter == '/')
                        {//找到准备向"3;4;5;6;7;"分离的数字所在位置
                            userIndexStart = position;
                        }
                        wouldbeUserIndex = wouldbeUserIndex + character;
                    }
                    else
                        if (wouldbeUserIndex.Length != 0 && !Char.IsNumber(character))
                        {
                            if (character != ';')
                            {
                                restStart = position;
                                break;
                            }
                            // Int64.Parse throws OverflowException for a run longer than the Int64
                            // range, and leading zeros are dropped, so "007" comes out as "7".
                            userIndexes.Add(Int64.Parse(wouldbeUserIndex));
                            wouldbeUserIndex = String.Empty;
                        }
                    preCharacter = character;
                    position = position + 1;
                }//catch the last number into list
                // The last id in the list is followed either by the end of the string or by the
                // character that broke the loop, and neither of these adds it inside the loop.
                if(wouldbeUserIndex.Length !=0)
                {
                    userIndexes.Add(Int64.Parse(wouldbeUserIndex));
                }

                foreach (long outputID in userIndexes)
                {
                    // A restStart of 0 means the scan reached the end of the string, so there is
                    // no trailing text to append.
                    if (restStart != 0)
                    {
                        outputUris.Add(uri.Substring(0, userIndexStart) + outputID + uri.Substring(restStart));
                    }
                    else
                    {
                        outputUris.Add(uri.Substring(0, userIndexStart) + outputID);
                    }
                }
            }
            else
            {
                outputUris.Add(uri);
            }
            
            return outputUris.ToArray();                
        }
        
        /// <summary>
        /// Each expanded URI must be allowed by at least one matching template that has the
        /// method's flag set, and a single unallowed URI denies the whole request.
        /// </summary>
        public virtual bool IsAuthorized(string uri, string prefixOfUrl, Infrastructure.Net.HttpMethod httpMethod)
        {
            //"http://127.0.0.1/CustomerPortal/api/ticket/34?accountID=345&creator=345435"

            string[] uris = ExpandUri(uri);
            // An empty expansion is denied, so a ';' URI with no ids is not vacuously authorized.
            if (uris.Length == 0)
                return false;
            foreach (string uriName in uris)
            {
                bool allowed = false;
                foreach (var requirePermission in CurrentPermissions)
                {
                    // A matching template whose flag is not set does not deny: the search goes on
                    // through the other templates.
                    if (IsUriMatchToUriTemplate(uriName, prefixOfUrl, requirePermission.Key))
                    {
                        Permission permission = requirePermission.Value;

                        switch (httpMethod)
                        {
                            case Infrastructure.Net.HttpMethod.Delete:
                                if (permission.Delete) allowed = true;
                                break;
                            case Infrastructure.Net.HttpMethod.Get:
                                if (permission.Get) allowed = true;
                                break;
                            case Infrastructure.Net.HttpMethod.Post:
                                if (permission.Post) allowed = true;
                                break;
                            case Infrastructure.Net.HttpMethod.Put:
                                if (permission.Put) allowed = true;
                                break;
                            // Only reached when a template matches, so a method other than these
                            // four throws here but returns false when nothing matches.
                            default:
                                throw new ArgumentException();
                        }
                    }
                    if (allowed)
                        break;
                }
                if (!allowed)
                    return false;
            }
            return true;
        }
        
        //比较验证的用户ID和Session中保存的用户ID是否一致
        private static bool IsUserIdSameWithAuthenticatedUserId(string userID)
        {
            // The method is static, so the identity comes from the container rather than from the
            // instance that computed the permissions.
            var ctx = IoC.Container.Resolve<IdentityContext>();
            Int64 userIDFromUri;
            try
            {
                // Format or overflow errors are logged and treated as a mismatch, so a non-numeric
                // MyID such as "abc" denies access.
                userIDFromUri = Convert.ToInt64(userID);
            }
            catch (Exception e)
            {
                Logger.Error(typeof(AuthorizationService), e, "Cannot parse user ID to long: [{0}]", userID);
                return false;
            }

            if (userIDFromUri == ctx.AuthenticatedUser.ID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flags are only ever OR'ed, so once any role grants a method it stays granted, and no
        /// role can take a grant away.
        /// </summary>
        private static void MergePermissions(Permission destinationPermission, Permission sourcePermission)
        {
            destinationPermission.Get |= sourcePermission.Get;
            destinationPermission.Post |= sourcePermission.Post;
            destinationPermission.Put |= sourcePermission.Put;
            destinationPermission.Delete |= sourcePermission.Delete;
        }
    }
}
