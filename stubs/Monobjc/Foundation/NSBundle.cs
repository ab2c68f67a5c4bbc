// Stand-in for Foundation's NSBundle: the main bundle is the program's output folder, its
// Info.plist gives the info dictionary and its files are the resources.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Monobjc.Foundation
{
	public class NSBundle : NSObject
	{
		static NSBundle mainBundle;
		NSDictionary info;

		public NSBundle()
		{
			BundlePath = AppContext.BaseDirectory;
		}

		public static NSBundle MainBundle
		{
			get { return mainBundle ?? (mainBundle = new NSBundle()); }
		}

		public NSString BundlePath { get; private set; }

		/// <summary>The keys of Info.plist with their string values.</summary>
		public NSDictionary InfoDictionary
		{
			get { return info ?? (info = ReadPlist(Path.Combine(BundlePath, "Info.plist"))); }
		}

		public Id ObjectForInfoDictionaryKey(NSString key)
		{
			return InfoDictionary.ObjectForKey(key);
		}

		public NSString PathForResourceOfType(NSString name, NSString type)
		{
			return PathForResourceOfTypeInDirectory(name, type, null);
		}

		/// <summary>The full path of the resource file, or null when it does not exist.</summary>
		public NSString PathForResourceOfTypeInDirectory(NSString name, NSString type, NSString directory)
		{
			if (name == null)
			{
				return null;
			}
			string file = string.IsNullOrEmpty(type) ? (string)name : name + "." + type;
			string path = string.IsNullOrEmpty(directory) ? Path.Combine(BundlePath, file) : Path.Combine(BundlePath, directory, file);
			return File.Exists(path) ? new NSString(path) : null;
		}

		static NSDictionary ReadPlist(string path)
		{
			NSMutableDictionary dict = new NSMutableDictionary();
			if (!File.Exists(path))
			{
				return dict;
			}
			XElement root;
			using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
			{
				root = XDocument.Load(reader).Root.Element("dict");
			}
			XElement[] nodes = root == null ? new XElement[0] : root.Elements().ToArray();
			for (int i = 0; i + 1 < nodes.Length; i += 2)
			{
				dict.SetObjectForKey(new NSString(nodes[i + 1].Value), new NSString(nodes[i].Value));
			}
			return dict;
		}
	}
}
