/*
 * Turns a JSON script into header translation tables. Each object in its Translations array maps a
 * From name to a To property name and a Method name, and lookups by header ignore case.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Renridor.ServiceDesk.HelpDesk.ImportExport
{
    public class UserPropertyTranslator
    {    
        private Hashtable _translationHashtable = new Hashtable();
        private Hashtable _methodHashtable = new Hashtable();

        public UserPropertyTranslator(string script)
        {
            // Null, empty or whitespace-only scripts are rejected before any JSON parsing.
            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(script.Trim()))
            {
                throw new ApplicationException("Invalid translation XML.");
            }

            JObject jo = JsonConvert.DeserializeObject(script) as JObject;
            foreach (JObject jsonObject in jo.Value<JArray>("Translations").Values<JObject>())
            {
                string from = jsonObject.Value<string>("From");
                // Hashtable.Add throws on a repeated From value, so each From must be unique with
                // its exact case.
                _translationHashtable.Add(from, jsonObject.Value<string>("To"));
                _methodHashtable.Add(from, jsonObject.Value<string>("Method"));
            }           
        }

        public ICollection Keys { get { return _translationHashtable.Keys; } }

        /// <summary>
        /// Scans the keys in turn and compares them ignoring case, so Translate("USERNAME") returns
        /// the To of From "UserName". An unknown header returns null.
        /// </summary>
        public string Translate(string value)
        {
            foreach (string key in _translationHashtable.Keys)
            {
                if (0 == String.Compare(key, value, true))
                {
                    return _translationHashtable[key] as string;
                }
            }
            return null;
        }

        public string Method(string value)
        {
            foreach (string key in _methodHashtable.Keys)
            {
                if (0 == String.Compare(key, value, true))
                {
                    return _methodHashtable[key] as string;
                }
            }
            return null;
        }
    }
}
