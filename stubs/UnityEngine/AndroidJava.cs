// Stand-in for the Unity engine: AndroidJavaClass/AndroidJavaObject call the C# class whose full name is
// the Java class name (found in loaded assemblies, else in the *.dll files beside the program), by
// reflection on public methods; AndroidJNI thread and frame calls do nothing.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine {
	public class AndroidJavaObject : IDisposable {
		internal Type type;
		internal object obj;
		internal AndroidJavaObject(Type type, object obj) { this.type = type; this.obj = obj; }

		internal static Type FindClass(string name) {
			Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
			if (t != null) return t;
			foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) {
				try { if ((t = Assembly.LoadFrom(dll).GetType(name)) != null) return t; } catch (Exception) { }
			}
			// A class that cannot be found throws a plain Exception in this stub, where Unity
			// throws AndroidJavaException.
			throw new Exception("java.lang.ClassNotFoundException: " + name);
		}
		object Invoke(bool isStatic, string method, object[] args) {
			args = args ?? new object[0];
			var flags = BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
			MethodInfo m = type.GetMethods(flags).FirstOrDefault(x => x.Name == method && Fits(x.GetParameters(), args));
			if (m == null) throw new Exception("java.lang.NoSuchMethodError: " + type.FullName + "." + method);
			try { return m.Invoke(isStatic ? null : obj, args.Select((a, i) => a is AndroidJavaObject ? ((AndroidJavaObject)a).obj : a).ToArray()); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
		}
		static bool Fits(ParameterInfo[] p, object[] a) {
			if (p.Length != a.Length) return false;
			for (int i = 0; i < p.Length; i++) {
				object v = a[i] is AndroidJavaObject ? ((AndroidJavaObject)a[i]).obj : a[i];
				if (v == null ? p[i].ParameterType.IsValueType : !p[i].ParameterType.IsInstanceOfType(v)) return false;
			}
			return true;
		}
		static T Result<T>(object r) {
			if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)(r == null ? null : new AndroidJavaObject(r.GetType(), r));
			return r == null || r is T ? (T)r : (T)Convert.ChangeType(r, typeof(T));
		}
		public void Call(string method, params object[] args) { Invoke(false, method, args); }
		public T Call<T>(string method, params object[] args) { return Result<T>(Invoke(false, method, args)); }
		public void CallStatic(string method, params object[] args) { Invoke(true, method, args); }
		public T CallStatic<T>(string method, params object[] args) { return Result<T>(Invoke(true, method, args)); }
		/// <summary>
		/// Releases nothing in this stub, unlike Unity, where Dispose frees the object's Java
		/// reference.
		/// </summary>
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject {
		public AndroidJavaClass(string className) : base(FindClass(className), null) { }
	}

	public static class AndroidJNI {
		public static int AttachCurrentThread() { return 0; }
		public static int PushLocalFrame(int capacity) { return 0; }
		/// <summary>
		/// This stub ignores result and gives IntPtr.Zero, while Unity pops the frame and returns a
		/// reference to result in the outer frame.
		/// </summary>
		public static IntPtr PopLocalFrame(IntPtr result) { return IntPtr.Zero; }
	}
}
