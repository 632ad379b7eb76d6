using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    public class LanguageLabelsContainer
    {
        public class SSLabelsItem
        {
            public Type Type;
            public string SSLabels = string.Empty;
            public long LanguageID;

            public SSLabelsItem(string inssLabels, Type intype)
            {
                SSLabels = inssLabels;
                Type = intype;
            }
        }

        /// <summary>
        /// Shared by every container subclass and keyed by Type and the ID of the current language
        /// (0 for none); lookup is a linear scan.
        /// </summary>
        public static List<SSLabelsItem> SSLabelsItems = new List<SSLabelsItem>();

        public static string GetJsonText(Type type)
        {
            IEntity language = UniqueLabel.CurrentLabelLoader() as IEntity;
            long languageID = language != null ? language.ID : 0;
            // The shared list is read, trimmed and added to under its own lock, so concurrent
            // requests never see it change while they scan it.
            lock (SSLabelsItems)
            foreach (var item in SSLabelsItems)
            {
                if (item.Type == type && item.LanguageID == languageID)
                {
                    string returnvalue = item.SSLabels;
                    // The list is trimmed only on a cache hit, so misses keep growing it until the
                    // next hit. Example: with 13 entries, a hit removes the 3 entries from index
                    // 10 onward.
                    if (SSLabelsItems.Count > 10)
                    {
                        SSLabelsItems.RemoveRange(10, SSLabelsItems.Count - 10);
                    }
                    return returnvalue;
                }
            }

            String jsonResourceText = "{";
            // Only public fields declared on the subclass are returned, because static fields of a
            // base type need FlattenHierarchy. Each must be static and hold a UniqueLabel, or this
            // throws.
            foreach (FieldInfo field in type.GetFields())
            {
                // Serializing a string yields a quoted, escaped JSON string, so names and texts
                // are safe as keys and values.
                string fieldName = JsonConvert.SerializeObject(field.Name);
                string fieldValue = ((UniqueLabel)field.GetValue(null)).ToString();
                fieldValue = JsonConvert.SerializeObject(fieldValue);
                string row = string.Format("{0}:{1}", fieldName, fieldValue);
                jsonResourceText += row + ",";
            }
            // Drops the trailing comma. With no public fields it drops the opening brace instead,
            // leaving "}".
            jsonResourceText = jsonResourceText.Remove(jsonResourceText.Length - 1);
            jsonResourceText += "}";
            lock (SSLabelsItems)
                SSLabelsItems.Add(new SSLabelsItem(jsonResourceText, type) { LanguageID = languageID });
            return jsonResourceText;
        }

        protected static UniqueLabel Label(string defaultValue)
        {
            return new UniqueLabel(defaultValue);
        }
    }
}
