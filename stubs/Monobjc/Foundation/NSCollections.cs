// Stand-in for Foundation's collections: NSArray, NSMutableArray, NSDictionary, NSMutableDictionary, NSIndexSet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Monobjc.Foundation
{
	/// <summary>
	/// List, dictionary and sorted-set wrappers under the Foundation names.
	/// </summary>
	public class NSArray : NSObject, IEnumerable<Id>
	{
		protected readonly List<Id> items = new List<Id>();

		public NSArray() { }

		public NSArray(IEnumerable<Id> objects)
		{
			items.AddRange(objects);
		}

		public static NSArray ArrayWithObject(Id obj)
		{
			return new NSArray(new[] { obj });
		}

		public static NSArray ArrayWithObjects(params Id[] objects)
		{
			return new NSArray(objects);
		}

		public int Count
		{
			get { lock (items) { return items.Count; } }
		}

		public Id this[int index]
		{
			get { lock (items) { return items[index]; } }
		}

		public IEnumerable<T> GetEnumerator<T>() where T : class
		{
			return this.Select(item => item as T);
		}

		public IEnumerator<Id> GetEnumerator()
		{
			lock (items)
			{
				// Enumerates a copy, so changing the array mid-loop is allowed here; Foundation
				// raises an exception.
				return items.ToList().GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class NSMutableArray : NSArray
	{
		public NSMutableArray(int capacity) { }

		public void AddObject(Id obj)
		{
			lock (items) { items.Add(obj); }
		}
	}

	public class NSDictionary : NSObject
	{
		protected readonly Dictionary<Id, Id> entries = new Dictionary<Id, Id>();

		public NSDictionary() { }

		public int Count
		{
			get { lock (entries) { return entries.Count; } }
		}

		public Id this[Id key]
		{
			get { return ObjectForKey(key); }
		}

		public Id ObjectForKey(Id key)
		{
			lock (entries)
			{
				Id value;
				return (key != null && entries.TryGetValue(key, out value)) ? value : null;
			}
		}

		public Id ObjectForKey(NSString key)
		{
			return ObjectForKey((Id)key);
		}

		public T ObjectForKey<T>(Id key) where T : class
		{
			return ObjectForKey(key) as T;
		}

		public override NSString Description
		{
			get
			{
				StringBuilder sb = new StringBuilder("{\n");
				lock (entries)
				{
					foreach (KeyValuePair<Id, Id> entry in entries)
					{
						sb.AppendFormat("    {0} = {1};\n", entry.Key, entry.Value);
					}
				}
				return new NSString(sb.Append("}").ToString());
			}
		}
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSMutableDictionary() { }

		public static NSMutableDictionary Dictionary
		{
			get { return new NSMutableDictionary(); }
		}

		public void SetObjectForKey(Id obj, Id key)
		{
			// Stores a null object; Foundation raises an exception for a nil object.
			lock (entries) { entries[key] = obj; }
		}
	}

	public class NSIndexSet : NSObject
	{
		readonly SortedSet<int> indexes = new SortedSet<int>();

		public NSIndexSet(IEnumerable<int> indexes)
		{
			this.indexes.UnionWith(indexes);
		}

		public static NSIndexSet IndexSetWithIndex(int index)
		{
			return new NSIndexSet(new[] { index });
		}

		/// <summary>The lowest index, or NSNotFound (-1 here) when empty.</summary>
		public int FirstIndex
		{
			get { return indexes.Count == 0 ? -1 : indexes.Min; }
		}
	}
}
