/*
 * An in-memory string key/value store behind IStore, backed by a Dictionary. StoreValue writes,
 * GetStoredValue reads and gives null for an absent name, and DeleteValue removes. SerializeToXml
 * dumps every entry as a flat node element under one root.
 */
using System;
using System.Collections.Generic;
using PrivoLix.StyleGuard.Core;

namespace StyleGuard
{
    public class DataStore : IStore
    {

        private Dictionary<string, string> DictStore;

        public DataStore()
        {
            DictStore = new Dictionary<string, string>();
        }

        public string SerializeToXml()
        {
            string serialized = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<root>";
            foreach (string key in DictStore.Keys)
            {
                // Only the value goes through SecurityElement.Escape, so a&b is written as
                // a&amp;b. Keys are inserted as they are. The output string is rebuilt for each
                // entry.
                serialized = string.Format("{0}<node key=\"{1}\" value=\"{2}\"></node>", serialized, key, System.Security.SecurityElement.Escape(GetStoredValue(key)));
            }
            serialized += "</root>";

            return serialized;
        }

        public string GetStoredValue(string name)
        {
            return DictStore.ContainsKey(name) ? DictStore[name] : null;
        }
        public void StoreValue(string name, string value)
        {
            // The indexer assignment overwrites an existing name instead of throwing, so the last
            // stored value wins.
            DictStore[name] = value;
            Console.WriteLine("[INFO] Storing -->{0}<--", name);
        }
        public void DeleteValue(string name)
        {
            // A name that is not present is ignored.
            if (DictStore.ContainsKey(name)) DictStore.Remove(name);
        }

    }
}
