/*
 * Serves named preferences per user from an in-memory cache in front of the data repository. The
 * first lookup or add for a user loads all of that user's preferences into a dictionary keyed by
 * name, and later reads for that user come from memory. Add writes to the repository and then
 * updates the cache. The component is application-scoped, so one cache is shared by all callers,
 * and each access holds a lock on it. Preferences changed in the database other than through Add
 * are not seen for a user who is already cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.HelpDesk.Authorization;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Serializable]
    [Component(Name = "Identity.UserPreferenceRepository",Scope = ObjectScope.Application)]
    public class UserPreferenceRepository : NamedEntityRepositoryBase<UserPreference>
    {
        #region Constantss
        private const string _findWithNameQuery = @"FROM UserPreference entity WHERE entity.Name=:name AND entity.User=:user";
        private const string _findForUserQuery = @"FROM UserPreference entity WHERE entity.User=:user";
        #endregion

        #region Fields
        /// <summary>
        /// The outer key is the user and the inner key is the preference name. A user present with
        /// an empty inner dictionary has been loaded and has no preferences. This is why the
        /// presence of the key, not its content, marks a user as fetched.
        /// </summary>
        private readonly Dictionary<User, Dictionary<string, UserPreference>> _cachedPreferences = new Dictionary<User, Dictionary<string, UserPreference>>();
        #endregion

        #region Constructors
        /// <summary>
        /// Asserts that the code is not running in production. No data repository is supplied here.
        /// </summary>
        protected UserPreferenceRepository()
        {
            ExecutionPolicy.AssertNotRunningInProductionEnvironment();
        }

        public UserPreferenceRepository(IDataRepository dataRepository)
            : base(dataRepository, "Name")
        {
        }
        #endregion

        #region Methods

        #region Public
        public virtual UserPreference GetByNameAndUser(string name, User user)
        {
            // The first call for a user loads all of that user's preferences, and later lookups do
            // not touch the database. Requests share the cache, so they use it one at a time.
            lock (_cachedPreferences)
            {
                EnsurePreferencesFetchesd(user);

                UserPreference preference;
                // If the user has no preference with this name, the lock is released and the
                // method returns null.
                if (_cachedPreferences[user].TryGetValue(name, out preference))
                {
                    return preference;
                }
            }

            return null;
        }

        public virtual void Add(UserPreference userPreference)
        {
            // The entity is persisted before the cache is touched. The prefetch below may already
            // return it, and the line after that sets the entry by name either way. Adding a
            // second preference with the same name replaces the cached one.
            DataRepository.Add(userPreference);
            //Ensure items are cached
            lock (_cachedPreferences)
            {
                EnsurePreferencesFetchesd(userPreference.User);
                _cachedPreferences[userPreference.User][userPreference.Name] = userPreference;
            }
        }
        #endregion

        #region Private
        private void EnsurePreferencesFetchesd(User user)
        {
            if (!HasCachedPreferencesForUser(user))
            {
                PrefetchPreferences(user);
            }
        }
        /// <summary>
        /// This must only run with the lock held and when the user has no entry yet. Dictionary.Add
        /// throws on an existing key, so the check in EnsurePreferencesFetchesd has to come first.
        /// If the query returns duplicate names, the last one is kept.
        /// </summary>
        private void PrefetchPreferences(User user)
        {
            IList result = DataRepository.Find(new HqlQuery(_findForUserQuery, new object[] { "user", user }));
            _cachedPreferences.Add(user, new Dictionary<string, UserPreference>());
            foreach (UserPreference preference in result)
            {
                _cachedPreferences[user][preference.Name] = preference;
            }
        }

        private bool HasCachedPreferencesForUser(User user)
        {
            return _cachedPreferences.ContainsKey(user);
        }
        #endregion
        #endregion
    }
}
