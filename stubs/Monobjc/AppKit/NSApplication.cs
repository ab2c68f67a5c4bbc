// Stand-in for AppKit's NSApplication: the main thread and run loop, the nib loader (MainMenu.xib in
// the plain format described there) and termination through the delegate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Monobjc.Foundation;

namespace Monobjc.AppKit
{
	public enum NSApplicationTerminateReply
	{
		NSTerminateCancel = 0,
		NSTerminateNow = 1
	}

	public class NSApplication : NSObject
	{
		static readonly NSApplication shared = new NSApplication();
		static bool running;

		/// <summary>The objects of the loaded nib by their id in MainMenu.xib.</summary>
		public static readonly Dictionary<string, Id> NibObjects = new Dictionary<string, Id>();

		public static NSApplication SharedApplication
		{
			get { return shared; }
		}

		public Id Delegate { get; set; }

		/// <summary>True while the run loop runs.</summary>
		public bool IsActive
		{
			// In AppKit, isActive tells whether the application is the frontmost one. Here it only
			// follows the run loop: RunApplication sets it and a Terminate that is not cancelled
			// clears it.
			get { return running; }
		}

		public bool IsHidden { get; private set; }

		public void Hide(Id sender)
		{
			// Only the flag changes here. AppKit also hides the application's windows and
			// activates the next application.
			IsHidden = true;
		}

		public void UnhideWithoutActivation()
		{
			IsHidden = false;
		}

		public static void Bootstrap()
		{
			NSThread.MarkMainThread();
		}

		/// <summary>Runs the main loop on the calling thread, with the stand-in console.</summary>
		public static void RunApplication()
		{
			NSThread.MarkMainThread();
			running = true;
			StandInConsole.Start(Console.In);
			Id appDelegate = shared.Delegate;
			if (ObjectiveCRuntime.RespondsTo(appDelegate, "applicationDidFinishLaunching:"))
			{
				NSThread.PostToMainThread(() => ObjectiveCRuntime.Send(appDelegate, "applicationDidFinishLaunching:", new NSNotification("NSApplicationDidFinishLaunchingNotification", shared)));
			}
			NSThread.RunMainLoop();
		}

		/// <summary>Asks the delegate and ends the process unless it cancels (called on the main thread).</summary>
		public void Terminate(Id sender)
		{
			object reply = NSApplicationTerminateReply.NSTerminateNow;
			try
			{
				if (ObjectiveCRuntime.RespondsTo(Delegate, "applicationShouldTerminate:"))
				{
					reply = ObjectiveCRuntime.Send(Delegate, "applicationShouldTerminate:", this);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] applicationShouldTerminate: {0}", ex.Message);
			}
			if (reply is NSApplicationTerminateReply && (NSApplicationTerminateReply)reply == NSApplicationTerminateReply.NSTerminateCancel)
			{
				return;
			}
			running = false;
			// Word keeps running after the program ends: the console shows what its front document then holds.
			if (Monobjc.Word.WordApplication.ActiveDocument != null)
			{
				StandInConsole.Out.WriteLine("[console] Word after the program ended:\n" + Monobjc.Word.WordApplication.Command("show"));
			}
			// Unlike AppKit's terminate:, this stub sends no applicationWillTerminate: to the
			// delegate before the process exits, and any reply other than NSTerminateCancel ends
			// the process at once.
			Environment.Exit(0);
		}

		/// <summary>
		/// Loads &lt;output folder&gt;/MainMenu.xib: creates every &lt;object&gt;, sets its attributes as
		/// properties, attaches nested objects to their parent, sets [ObjectiveCIVar] outlets by id, makes
		/// the root's "delegate" the application delegate and sends awakeFromNib.
		/// </summary>
		public static void LoadNib(string name)
		{
			string path = Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(name) + ".xib");
			XElement root = XDocument.Load(path).Root;
			List<Id> created = new List<Id>();
			foreach (XElement element in root.Descendants("object"))
			{
				Type type = FindType((string)element.Attribute("class"));
				Id obj = (Id)Activator.CreateInstance(type);
				NibObjects[(string)element.Attribute("id")] = obj;
				created.Add(obj);
			}
			foreach (XElement element in root.Elements("object"))
			{
				Wire(element);
			}
			foreach (Id obj in created)
			{
				foreach (PropertyInfo property in obj.GetType().GetProperties())
				{
					ObjectiveCIVarAttribute ivar = property.GetCustomAttribute<ObjectiveCIVarAttribute>();
					Id outlet;
					if (ivar != null && property.CanWrite && NibObjects.TryGetValue(ivar.Name, out outlet) && property.PropertyType.IsInstanceOfType(outlet))
					{
						property.SetValue(obj, outlet);
					}
				}
			}
			shared.Delegate = Lookup((string)root.Attribute("delegate"));
			foreach (Id obj in created.Where(o => ObjectiveCRuntime.RespondsTo(o, "awakeFromNib")))
			{
				ObjectiveCRuntime.Send(obj, "awakeFromNib");
			}
			foreach (XElement element in root.Descendants("object").Where(e => (string)e.Attribute("visibleAtLaunch") == "true"))
			{
				Call(Lookup((string)element.Attribute("id")), "MakeKeyAndOrderFront", new object[] { null });
			}
		}

		static void Wire(XElement element)
		{
			Id obj = Lookup((string)element.Attribute("id"));
			foreach (XAttribute attribute in element.Attributes())
			{
				string key = attribute.Name.LocalName;
				if (key == "id" || key == "class" || key == "visibleAtLaunch")
				{
					continue;
				}
				PropertyInfo property = obj.GetType().GetProperties()
					.FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase) && p.GetSetMethod() != null);
				if (property != null)
				{
					property.SetValue(obj, Parse(attribute.Value, property.PropertyType));
				}
				else
				{
					Console.WriteLine("[ERROR] MainMenu.xib: {0} has no settable {1}", obj.GetType().Name, key);
				}
			}
			foreach (XElement child in element.Elements("object"))
			{
				Wire(child);
				Id view = Lookup((string)child.Attribute("id"));
				PropertyInfo content = obj.GetType().GetProperties().FirstOrDefault(p => p.Name == "ContentView");
				if (content != null && content.GetSetMethod() != null)
				{
					content.SetValue(obj, view);
				}
				else
				{
					Call(obj, view.GetType().Name == "NSTableColumn" ? "AddTableColumn" : "AddSubview", new object[] { view });
				}
			}
		}

		static Id Lookup(string id)
		{
			Id obj;
			if (id != null && NibObjects.TryGetValue(id, out obj))
			{
				return obj;
			}
			Console.WriteLine("[ERROR] MainMenu.xib: no object with id {0}", id);
			return null;
		}

		static void Call(Id obj, string method, object[] args)
		{
			MethodInfo m = obj.GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
			if (m == null)
			{
				Console.WriteLine("[ERROR] MainMenu.xib: {0} has no {1}", obj.GetType().Name, method);
				return;
			}
			m.Invoke(obj, args);
		}

		static object Parse(string text, Type type)
		{
			if (type == typeof(NSRect))
			{
				float[] n = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
				return new NSRect(n[0], n[1], n[2], n[3]);
			}
			if (type == typeof(IntPtr))
			{
				return ObjectiveCRuntime.Selector(text);
			}
			if (type == typeof(NSString))
			{
				return new NSString(text);
			}
			if (typeof(Id).IsAssignableFrom(type))
			{
				return Lookup(text);
			}
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}

		/// <summary>A stand-in class by name or a program class by full name.</summary>
		static Type FindType(string name)
		{
			Type type = typeof(NSApplication).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && t.IsPublic)
				?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
			if (type == null)
			{
				throw new TypeLoadException("MainMenu.xib: unknown class " + name);
			}
			return type;
		}
	}
}
