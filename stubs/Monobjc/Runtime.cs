// Stand-in for the Monobjc runtime (the .NET bridge to the Objective-C runtime): managed objects
// stand for Objective-C objects, selectors are names, and sending a selector calls the managed
// method that carries [ObjectiveCMessage] with that selector.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace Monobjc
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ObjectiveCClassAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
	public class ObjectiveCMessageAttribute : Attribute
	{
		public ObjectiveCMessageAttribute(string selector) { Selector = selector; }
		public string Selector { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class ObjectiveCIVarAttribute : Attribute
	{
		public ObjectiveCIVarAttribute(string name) { Name = name; }
		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class IBOutletAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class IBActionAttribute : Attribute { }

	public interface IManagedWrapper
	{
		IntPtr NativePointer { get; set; }
	}

	/// <summary>The class object of a managed type.</summary>
	public class Class : Id
	{
		static readonly ConcurrentDictionary<Type, Class> classes = new ConcurrentDictionary<Type, Class>();

		Class(Type type) { ManagedType = type; }

		public Type ManagedType { get; private set; }

		public static Class Get(Type type)
		{
			return classes.GetOrAdd(type, t => new Class(t));
		}
	}

	/// <summary>The root of every object: instance variables and message sending.</summary>
	public class Id : IManagedWrapper
	{
		static long nextPointer = 1;
		readonly Dictionary<string, object> ivars = new Dictionary<string, object>();

		public Id()
		{
			// No native object is allocated: the pointer is only a counter that rises by one per
			// object, unlike the Objective-C runtime, where an object's pointer addresses real
			// memory.
			NativePointer = new IntPtr(Interlocked.Increment(ref nextPointer));
		}

		public Id(IntPtr nativePointer)
		{
			NativePointer = nativePointer;
		}

		public IntPtr NativePointer { get; set; }

		public T GetInstanceVariable<T>(string name)
		{
			lock (ivars)
			{
				object value;
				return ivars.TryGetValue(name, out value) ? (T)value : default(T);
			}
		}

		public void SetInstanceVariable<T>(string name, T value)
		{
			lock (ivars)
			{
				ivars[name] = value;
			}
		}

		/// <summary>Calls the implementation of the selector in the base classes of cls (nothing when there is none).</summary>
		public void SendMessageSuper(Class cls, string selector, params object[] args)
		{
			ObjectiveCRuntime.SendSuper(this, cls, selector, args);
		}

		/// <summary>As above; an IntPtr result is this object's pointer (the object stays the same).</summary>
		public T SendMessageSuper<T>(Class cls, string selector, params object[] args)
		{
			object result = ObjectiveCRuntime.SendSuper(this, cls, selector, args);
			if (typeof(T) == typeof(IntPtr))
			{
				// The super method's own result is dropped for IntPtr, unlike objc_msgSendSuper,
				// which returns whatever the superclass method returns, and an init there may
				// return a different object.
				return (T)(object)NativePointer;
			}
			return result is T ? (T)result : default(T);
		}

		/// <summary>
		/// Does nothing in this stub, whereas in Objective-C release lowers the object's retain
		/// count and frees the object when the count reaches zero.
		/// </summary>
		public virtual void Release() { }
	}

	public static class IdExtensions
	{
		public static T CastTo<T>(this Id obj) where T : class
		{
			return (T)(object)obj;
		}

		public static T SafeCastTo<T>(this Id obj) where T : class
		{
			return obj as T;
		}
	}

	public static class ObjectiveCRuntime
	{
		static readonly object selectorLock = new object();
		static readonly Dictionary<string, IntPtr> selectorsByName = new Dictionary<string, IntPtr>();
		static readonly List<string> selectorNames = new List<string>();

		/// <summary>
		/// Loads nothing, unlike the runtime, which loads the named framework's native code.
		/// </summary>
		public static void LoadFramework(string name) { }

		public static void Initialize() { }

		public static IntPtr Selector(string name)
		{
			lock (selectorLock)
			{
				IntPtr sel;
				if (!selectorsByName.TryGetValue(name, out sel))
				{
					selectorNames.Add(name);
					// Selectors here are indexes into the name list counted from 1 (the first name
					// gives 1, the second 2), not the pointers the Objective-C runtime registers.
					sel = new IntPtr(selectorNames.Count);
					selectorsByName[name] = sel;
				}
				return sel;
			}
		}

		public static string Selector(IntPtr selector)
		{
			lock (selectorLock)
			{
				int index = selector.ToInt32() - 1;
				return (index >= 0 && index < selectorNames.Count) ? selectorNames[index] : null;
			}
		}

		/// <summary>The type's methods (property accessors among them) that carry [ObjectiveCMessage], each with its selector.</summary>
		internal static IEnumerable<KeyValuePair<string, MethodInfo>> Messages(Type type, BindingFlags flags)
		{
			return type.GetMethods(flags).SelectMany(m => m.GetCustomAttributes<ObjectiveCMessageAttribute>()
				.Select(a => new KeyValuePair<string, MethodInfo>(a.Selector, m)));
		}

		/// <summary>The method of the target's type (or a base type) that carries [ObjectiveCMessage(selector)].</summary>
		public static MethodInfo FindMethod(Type type, string selector)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = type; t != null; t = t.BaseType)
			{
				MethodInfo found = Messages(t, flags).FirstOrDefault(m => m.Key == selector).Value;
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public static bool RespondsTo(object target, string selector)
		{
			return target != null && FindMethod(target.GetType(), selector) != null;
		}

		/// <summary>Calls the method for the selector; missing arguments are filled with defaults, extra ones dropped.</summary>
		public static object Send(object target, string selector, params object[] args)
		{
			if (target == null)
			{
				return null;
			}
			MethodInfo method = FindMethod(target.GetType(), selector);
			if (method == null)
			{
				// Objective-C instead raises NSInvalidArgumentException for an unrecognized
				// selector when the object has no such method.
				throw new MissingMethodException(target.GetType().Name, selector);
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				object arg = (args != null && i < args.Length) ? args[i] : null;
				values[i] = Convert(arg, parameters[i].ParameterType);
			}
			try
			{
				return method.Invoke(method.IsStatic ? null : target, values);
			}
			catch (TargetInvocationException ex)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}

		/// <summary>
		/// Calls, without virtual dispatch, the method of the first base class of cls that implements the
		/// selector: the one carrying [ObjectiveCMessage(selector)], else the one named after it
		/// ("drawRect:" DrawRect, "setContentView:" the ContentView setter).
		/// </summary>
		public static object SendSuper(object target, Class cls, string selector, object[] args)
		{
			MethodInfo method = null;
			for (Type t = cls.ManagedType.BaseType; t != null && method == null; t = t.BaseType)
			{
				method = FindDeclared(t, selector);
			}
			if (method == null || method.IsAbstract)
			{
				return null;
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				values[i] = Convert((args != null && i < args.Length) ? args[i] : null, parameters[i].ParameterType);
			}
			return superCalls.GetOrAdd(method, MakeSuperCall)(target, values);
		}

		static readonly ConcurrentDictionary<MethodInfo, Func<object, object[], object>> superCalls = new ConcurrentDictionary<MethodInfo, Func<object, object[], object>>();

		static MethodInfo FindDeclared(Type type, string selector)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			MethodInfo found = Messages(type, flags).FirstOrDefault(m => m.Key == selector).Value;
			if (found != null)
			{
				return found;
			}
			MethodInfo[] methods = type.GetMethods(flags);
			string[] parts = selector.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
			string name = string.Concat(parts.Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
			int count = selector.Count(c => c == ':');
			found = methods.FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
			if (found == null && count == 1 && name.StartsWith("Set"))
			{
				found = methods.FirstOrDefault(m => m.Name == "set_" + name.Substring(3) && m.GetParameters().Length == 1);
			}
			return found;
		}

		static Func<object, object[], object> MakeSuperCall(MethodInfo method)
		{
			DynamicMethod dm = new DynamicMethod("super_" + method.Name, typeof(object), new[] { typeof(object), typeof(object[]) }, method.DeclaringType.Module, true);
			ILGenerator il = dm.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Castclass, method.DeclaringType);
			ParameterInfo[] parameters = method.GetParameters();
			for (int i = 0; i < parameters.Length; i++)
			{
				il.Emit(OpCodes.Ldarg_1);
				il.Emit(OpCodes.Ldc_I4, i);
				il.Emit(OpCodes.Ldelem_Ref);
				il.Emit(OpCodes.Unbox_Any, parameters[i].ParameterType);
			}
			il.Emit(OpCodes.Call, method);
			if (method.ReturnType == typeof(void))
			{
				il.Emit(OpCodes.Ldnull);
			}
			else if (method.ReturnType.IsValueType)
			{
				il.Emit(OpCodes.Box, method.ReturnType);
			}
			il.Emit(OpCodes.Ret);
			return (Func<object, object[], object>)dm.CreateDelegate(typeof(Func<object, object[], object>));
		}

		static object Convert(object arg, Type type)
		{
			if (arg == null)
			{
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			}
			if (type.IsInstanceOfType(arg))
			{
				return arg;
			}
			MethodInfo op = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.Concat(arg.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(m => (m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == type
					&& m.GetParameters()[0].ParameterType.IsInstanceOfType(arg));
			if (op != null)
			{
				return op.Invoke(null, new[] { arg });
			}
			return System.Convert.ChangeType(arg, type);
		}
	}
}
