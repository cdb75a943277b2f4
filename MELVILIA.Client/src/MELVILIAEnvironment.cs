using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace MELVILIA.Config
{
	/// <summary>
	/// The running program's environment: its culture, named values and the provider that makes
	/// the objects registered for an interface or a name.
	/// </summary>
	public class MELVILIAEnvironment
	{
		static readonly MELVILIAEnvironment _Curr = new MELVILIAEnvironment();
		readonly Hashtable _Values = new Hashtable();
		readonly ObjectProvider _Provider = new ObjectProvider();

		public static MELVILIAEnvironment CurrEnvironment { get { return _Curr; } }

		/// <summary>Culture of the program, as the current config gives it.</summary>
		public static CultureInfo AppCulture { get { return CurrentConfig.Config.AppCulture; } }

		/// <summary>Set when the library runs inside a client rather than the main program.</summary>
		public static bool IsClient { get; set; }

		public ObjectProvider Provider { get { return _Provider; } }

		public object this[string name]
		{
			get { lock (_Values) return _Values[name]; }
			set { lock (_Values) _Values[name] = value; }
		}

		/// <summary>The object registered for T, or null when none is.</summary>
		public static T GetObject<T>() where T : class
		{
			return _Curr.Provider.GetObject(typeof(T)) as T;
		}

		/// <summary>
		/// Makes objects from registered types: by interface (AddSimpleType) or by type name.
		/// A type registered as single is made once and handed out again.
		/// </summary>
		public class ObjectProvider
		{
			class Entry
			{
				public string TypeName;
				public object[] Args;
				public bool Single;
				public object Instance;
			}

			readonly Dictionary<string, Entry> _Types = new Dictionary<string, Entry>();

			/// <summary>Only this process's objects are used, no remote server.</summary>
			public bool OnlyLocal { get; set; }

			public string MainServiceAddr { get; set; }

			public void AddSimpleType(Type iface, string typeName, object arg1 = null, object arg2 = null, bool single = false)
			{
				object[] args = arg1 == null && arg2 == null ? null : new[] { arg1, arg2 };
				lock (_Types)
					_Types[iface.FullName] = new Entry { TypeName = typeName, Args = args, Single = single };
			}

			public object GetObject(Type iface)
			{
				return GetObject(iface, null);
			}

			public object GetObject(Type iface, params object[] args)
			{
				Entry e;
				lock (_Types)
					if (!_Types.TryGetValue(iface.FullName, out e))
						return iface.IsInterface || iface.IsAbstract ? null : Activator.CreateInstance(iface, args);
				return Make(e, args);
			}

			/// <summary>Object of a registered name, or of the type of that name.</summary>
			public object GetObject(string name)
			{
				Entry e;
				lock (_Types)
					if (!_Types.TryGetValue(name, out e))
						e = new Entry { TypeName = name };
				return Make(e, null);
			}

			object Make(Entry e, object[] args)
			{
				if (e.Single && e.Instance != null)
					return e.Instance;
				Type t = FindType(e.TypeName);
				if (t == null)
					return null;
				object o = Activator.CreateInstance(t, args ?? e.Args ?? new object[0]);
				if (e.Single)
					e.Instance = o;
				return o;
			}

			static Type FindType(string name)
			{
				Type t = Type.GetType(name);
				if (t != null)
					return t;
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					t = asm.GetType(name);
					if (t != null)
						return t;
				}
				return null;
			}
		}
	}
}
