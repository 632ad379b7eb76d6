/*
 * Imports directory user accounts into the user store. The constructor sets up a DirectorySearcher
 * with a path, credentials, a filter and the translator's keys as the attributes to load. Import
 * then runs the search and, for each entry, finds or creates a User by the entry's entryUUID. It
 * copies every loaded attribute onto a User property through case-insensitive reflection name
 * matching and saves each user in its own transaction, so one failing entry is logged and rolled
 * back without stopping the rest. The base class supplies the property setters and the lookups
 * against a contact repository resolved from the IoC container. Dispose releases the searcher once
 * importing is done.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Core;
using System.Reflection;
using Renridor.ServiceDesk.Infrastructure.Domain;

using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Net;

namespace Renridor.ServiceDesk.HelpDesk.ImportExport
{
    public class ImportUsers
    {
        /// <summary>
        /// Resolved for each instance when it is constructed, because the field initializer runs
        /// before any constructor body.
        /// </summary>
        private ContactRepository _contactRepository = IoC.Container.Resolve<ContactRepository>();

        /// <summary>
        /// A property on User itself wins over one on user.Data with the same name. A name found on
        /// neither is silently ignored. The exact-case property name is passed on, which is why the
        /// switch cases in the setters match, e.g. "username" reaches the "Username" case.
        /// </summary>
        protected void SetProperty(User user, string value, string propertyName)
        {
            foreach (var propertyInfo in user.GetType().GetProperties())
            {
                if(String.Compare(propertyInfo.Name,propertyName,true)==0)
                {
                    SetPropertyForUser(user, value, propertyInfo.Name);
                    return;//core dll property found;return
                }
            }
            foreach (var propertyInfo in user.Data.GetType().GetProperties())
            {
                if(String.Compare(propertyInfo.Name,propertyName,true)==0)
                {
                    SetPropertyForUserData(user, value, propertyInfo.Name);
                    break;
                }
            }
            
        }

        /// <summary>
        /// Other properties are set through reflection with a string value, so a non-string or
        /// read-only property makes SetValue throw ArgumentException.
        /// </summary>
        protected void SetPropertyForUser(User user, string value, string property)
        {
             switch (property)
                {
                    case "Password":
                        user.Password = new Password(value);
                        break;
                    case "Username":
                        user.Username = value;
                        // A user without email gets a placeholder built from the username with
                        // emails switched off, e.g. "jdoe" gives "jdoe@jdoe". A later Email
                        // attribute then overwrites it through SetPropertyForUserData.
                        if (String.IsNullOrEmpty(user.Data.Email))
                        {
                            user.Data.Email = user.Username + "@" + user.Username;
                            user.Data.ReceiveEmails = false;
                        }
                        break;
                    default:
                        user.GetType().GetProperty(property).SetValue(user, value, null);
                        break;
                }
        }

        protected void SetPropertyForUserData(User user, string value, string property)
        {
            switch (property)
                {
                    // ReceiveEmails is switched on whenever Email is written, even when the value
                    // is null or empty.
                    case "Email":
                        user.Data.Email = value;
                        user.Data.ReceiveEmails = true;
                        break;
                    default:
                        user.Data.GetType().GetProperty(property).SetValue(user.Data, value, null);
                        break;
                }
        }

        protected User GetUser(string username, ContactTemplate contactTemplate)
        {
            // A null username throws NullReferenceException here.
            username = username.Trim();
            User user;
            if (string.IsNullOrEmpty(username))
            {
                // An empty username still yields a new contact built from the template, with the
                // empty username and a new Password(8).
                user = contactTemplate.ConstructEntity();
                user.Password = new Password(8);
                user.Username = username;
            }
            else
            {
                user = _contactRepository.GetByUsername(username);
                if (user == null)
                {//if there is no user with such username in database , construct new contact
                    user = contactTemplate.ConstructEntity();
                    user.Password = new Password(8);
                    user.Username = username;
                }
                else
                {
                    user.Data.BusinessUnits.UnionWith(contactTemplate.Data.BusinessUnits);
                    //using the entity template ,lets add all BusinessUnits to the contact
                }

            }
            return user;
        }

        /// <summary>
        /// Looks the user up by Guid. An existing user comes back unchanged, and unlike the
        /// username overload it does not add the template's business units. A new user is built
        /// from a ContactTemplate, or else from a UserTemplate; any other template type makes the
        /// 'as' cast give null, which throws on ConstructEntity.
        /// </summary>
        protected User GetUser(Guid guid, UserTemplateBase userTemplateBase)
        {
            User user;
            user = _contactRepository.GetByGuid(guid);
            if (user == null)
            {
                if (userTemplateBase is ContactTemplate)
                {
                    user = (userTemplateBase as ContactTemplate).ConstructEntity();
                }
                else
                {
                    user = (userTemplateBase as UserTemplate).ConstructEntity();
                }
                user.Guid = guid;
                user.Password = new Password(8);



            }
            return user;
        }
    }
    public class ImportUsersFromActiveDirectory : ImportUsers, IDisposable
    {
        /// <summary>
        /// Owned by this instance and released in Dispose.
        /// </summary>
        private DirectorySearcher _directorySearcher = new DirectorySearcher();
        private UserPropertyTranslator _translation;

        public ImportUsersFromActiveDirectory(string path, string username, string password, string filter, UserPropertyTranslator translation/*specific translator*/)
        {
            // A null path or filter throws NullReferenceException before the check, and outside
            // the try, so it is not wrapped.
            path = path.Trim();
            if (String.IsNullOrEmpty(path))
            {
                throw new ApplicationException("Invalid ActiveDirectory path.");
            }
            filter = filter.Trim();
            if (String.IsNullOrEmpty(filter))
            {
                throw new ApplicationException("Invalid ActiveDirectory filter.");
            }
            _translation = translation;//user specific translation


            try
            {
                // The entry stays open as the searcher's SearchRoot for Import.
                DirectoryEntry entry = new DirectoryEntry(path, username, password);
                _directorySearcher.SearchRoot = entry;
                _directorySearcher.Filter = filter;
                // With PropertyNamesOnly set, search results carry only attribute names, which is
                // why Import fetches each DirectoryEntry and refreshes its cache to read the
                // values.
                _directorySearcher.PropertyNamesOnly = true;
                _directorySearcher.CacheResults = true;
                //loading keys of translators into _directorySearcher
                foreach (string key in translation.Keys)
                {
                    // These keys become the attribute list Import iterates, and the translator
                    // maps each key to a user property name. A null translator throws inside the
                    // try and surfaces as an ApplicationException.
                    _directorySearcher.PropertiesToLoad.Add(key);
                }
            }
            catch (Exception ex)
            {
                // The rethrown ApplicationException carries only the message; the original
                // exception is not attached as its inner exception.
                Logger.Error(this, ex, "Exception while importing users from Active Directory");
                throw new ApplicationException("Microsoft ActiveDirectory has thrown an exception: " + ex.Message);
            }
        }

        public void Import(UserTemplateBase userTemplateBase)
        {
            Logger.Info(this, "Importing users from active directory using contact template with ID: [{0}].", userTemplateBase.ID);
            try
            {
                // Errors from the search itself reach the outer catch and abort the whole import,
                // not just one entry.
                using (SearchResultCollection searcherResults = _directorySearcher.FindAll())
                {
                    foreach (SearchResult searchResult in searcherResults)
                    {
                        DirectoryEntry de = searchResult.GetDirectoryEntry();
                        IDataRepository repository = IoC.Container.Resolve<IDataRepository>();
                        IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
                        // One transaction per entry keeps users that were already committed when a
                        // later entry fails.
                        using (ITransaction transaction = unitOfWork.BeginTransaction())
                        {
                            try
                            {
                                
                                // Mono implements neither DirectoryEntry.Guid nor PropertiesLoaded:
                                // the entry's UUID (RFC 4530, an operational attribute that is read
                                // only on request) stands for the Guid, and the names to load for
                                // the names loaded.
                                de.RefreshCache();
                                de.RefreshCache(new[] { "entryUUID" });
                                // A missing entryUUID gives a null value, and new Guid(null)
                                // throws, so that entry is rolled back and skipped.
                                User user = GetUser(new Guid((string)de.Properties["entryUUID"].Value), userTemplateBase);
                                
                                foreach (string propertyName in _directorySearcher.PropertiesToLoad)
                                {//traversal propertyName

                                    // A non-empty method makes this attribute build the username
                                    // as method + "\" + value, e.g. "DOMAIN" and "jdoe" give
                                    // "DOMAIN\jdoe".
                                    string method = _translation.Method(propertyName);
                                    if (String.IsNullOrEmpty(method))
                                    {//if translator's method is null, just translate

                                        // The (string) cast fails for a multi-valued attribute,
                                        // whose Value is an object array, and rolls back the
                                        // entry. A missing attribute passes null to the property.
                                        string value = (string)de.Properties[propertyName].Value;
                                        SetProperty(user, value, _translation.Translate(propertyName));
                                    }
                                    //if translator's method is not null;
                                    else
                                    {
                                        //prepare value = translator.Method+value
                                        string value = (string)de.Properties[propertyName].Value;
                                        // Empty values are skipped, so they never replace an
                                        // existing username.
                                        if (!String.IsNullOrEmpty(value))
                                        {
                                            string username = method + "\\" + value;
                                            SetProperty(user, username, "Username");
                                        }
                                    }
                                }
                                // Add is called for found and newly built users alike.
                                repository.Add(user);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                // DirectoryEntry.Username is the account used to bind to the
                                // directory, not the imported user's name.
                                Logger.Error(this, ex, "Exception while importing contact [{0}] with username [{1}] from Active Directory", de.Name, de.Username);
                                transaction.Rollback();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex, "Exception while trying to import Contacts from Active Directory");
                throw new ApplicationException("Microsoft ActiveDirectory has thrown an exception: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Instances should be disposed after Import to release the searcher.
            _directorySearcher.Dispose();
        }
    }
}
