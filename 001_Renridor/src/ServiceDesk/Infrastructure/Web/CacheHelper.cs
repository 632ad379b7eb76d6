/*
 * Wraps the process-wide HttpRuntime cache so that each entry is stored under a key built from the
 * application key, a hyphen, the KeyType name, a hyphen and the caller's key. Add, Get and Delete
 * work on one entry through that key. The two Deletes overloads walk the whole cache and remove
 * this application's entries of one KeyType, or of any KeyType. The application key comes from an
 * IApplicationKeyProvider resolved from the IoC container on each call.
 */
using System;
using System.Collections;
using System.Web;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;


namespace Renridor.ServiceDesk.Infrastructure.Web
{
	public class CacheHelper
	{
		/// <summary>
		/// Only the member names reach the cache keys, through ToString, so renaming a member
		/// orphans entries stored under the old name.
		/// </summary>
		public enum KeyType
		{
			URI = 1,
			UserResourcePermissions = 2,
			NavigationLabels = 3,
        }

		public static void Add(string key, KeyType keyType, object value)
		{
			string keyString = GetFullKey(key, keyType);
			object existingValue = HttpRuntime.Cache.Get(keyString);
			// Cache.Add keeps an existing entry instead of replacing it, so a present value is
			// removed first for the new one to take effect.
			if (existingValue != null)
			{
				HttpRuntime.Cache.Remove(keyString);
			}
			// Entries expire after 12 hours without access and have no fixed expiry; High priority
			// puts them among the last to be evicted under memory pressure.
			HttpRuntime.Cache.Add(keyString, value, null, System.Web.Caching.Cache.NoAbsoluteExpiration,
			                              TimeSpan.FromHours(12), System.Web.Caching.CacheItemPriority.High, null);

			Logger.Debug(typeof(CacheHelper), "Added new cache; keyType: [{0}], key: [{1}]", keyType.ToString(), key);
		}

		public static object Get(string key, KeyType keyType)
		{
			return HttpRuntime.Cache.Get(GetFullKey(key, keyType));
		}

		public static void Delete(string key, KeyType keyType)
		{
			HttpRuntime.Cache.Remove(GetFullKey(key, keyType));
		}

		public static void Deletes(KeyType keyType)
		{
			Logger.Debug(typeof(CacheHelper), "Clearing all cached data for KeyType: [{0}].", keyType.ToString());

			string applicationKey = GetApplicationKey();
	    	int applicationKeyLenth = applicationKey.Length;
			int keyTypeLenth = keyType.ToString().Length;
			IDictionaryEnumerator ide = HttpRuntime.Cache.GetEnumerator();
			if (ide != null)
			{
				while (ide.MoveNext())
				{
					var key = ide.Key as string;
					if (key != null)
					{
						// The KeyType name is compared case-insensitively at the offset just past
						// the application key and its hyphen. For example, application key abc and
						// key abc-URI-/home give offset 4, where URI matches over its 3
						// characters.
						if (key.StartsWith(applicationKey) && String.Compare(keyType.ToString(), 0, key, applicationKeyLenth + 1, keyTypeLenth, true) == 0)
						{
							HttpRuntime.Cache.Remove(key);
						}
					}
				}
			}
		}


		public static void Deletes()
		{
			Logger.Debug(typeof(CacheHelper), "Clearing all cached data.");

		    string applicationKey = GetApplicationKey();
		    int applicationKeyLenth = applicationKey.Length;
		    IDictionaryEnumerator ide = HttpRuntime.Cache.GetEnumerator();
		    if (ide != null)
		    {
		        while (ide.MoveNext())
		        {
		            var key = ide.Key as string;
		            if (key != null)
		            {
		                // Only this application's entries whose key carries a known KeyType are
		                // removed; other entries in the shared cache stay.
		                foreach (string cacheTypeName in Enum.GetNames(typeof (KeyType)))
		                {
		                    int keyTypeLenth = cacheTypeName.Length;
		                    if (key.StartsWith(applicationKey) && String.Compare(cacheTypeName, 0, key, applicationKeyLenth + 1, keyTypeLenth, true) == 0)
		                    {
		                        HttpRuntime.Cache.Remove(key);
		                    }
		                }
		            }
		        }
		    }
		}

		public static string GetApplicationKey()
		{
			var applicationKeyProvider = IoC.Container.Resolve<IApplicationKeyProvider>();
			return applicationKeyProvider.GetApplicationKey().ToString();
		}

	    private static string GetFullKey(string key, KeyType keyType)
		{
			var applicationKeyProvider = IoC.Container.Resolve<IApplicationKeyProvider>();
			return applicationKeyProvider.GetApplicationKey() + "-" + keyType.ToString() + "-" + key;
		}
	}
}
