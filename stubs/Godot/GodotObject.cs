// A stand-in for the Godot engine API: the object model (GodotObject, RefCounted, Resource),
// StringName, Variant and the Godot collections that the game uses.
using System.Collections;
using System.Reflection;

namespace Godot
{
    public partial class GodotObject : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty in this stub because there is no engine object to release. In Godot, disposing a
        /// GodotObject releases its handle to the native object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Calls <paramref name="method"/> at the end of the frame. The name may be the C# name or
        /// Godot's snake_case name ("grab_focus"); private methods are found too.
        /// </summary>
        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            SceneTree.Defer(() => Call(method, args));
            return default;
        }

        internal Variant Call(StringName method, params Variant[] args)
        {
            // A name that matches no method able to take the given number of arguments throws
            // MissingMethodException here. Godot prints an invalid-call error and returns a nil
            // Variant instead.
            MethodInfo info = FindMethod(method.ToString(), args.Length)
                ?? throw new MissingMethodException(GetType().Name, method.ToString());
            ParameterInfo[] ps = info.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Length ? args[i].As(ps[i].ParameterType) : ps[i].DefaultValue;
            try
            {
                return Variant.From(info.Invoke(this, values));
            }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }

        private MethodInfo FindMethod(string name, int argc)
        {
            string pascal = string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = GetType(); t is not null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name && m.Name != pascal) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length >= argc && ps.Skip(argc).All(p => p.IsOptional)) return m;
                }
            }
            return null;
        }
    }

    public partial class RefCounted : GodotObject
    {
    }

    public partial class Resource : RefCounted
    {
    }

    public sealed class StringName
    {
        private readonly string _name;

        internal StringName(string name) => _name = name ?? "";

        public static implicit operator StringName(string from) => new(from);

        public static implicit operator string(StringName from) => from?._name;

        public override bool Equals(object obj) => obj is StringName s && s._name == _name;

        public override int GetHashCode() => _name.GetHashCode();

        public override string ToString() => _name;
    }

    /// <summary>Any value Godot can hold; here a plain box around the CLR value.</summary>
    public readonly struct Variant
    {
        private readonly object _obj;

        private Variant(object obj) => _obj = obj;

        internal static Variant From(object obj) => new(obj);

        internal object Obj => _obj;

        internal T As<T>() => (T)As(typeof(T));

        internal object As(Type type)
        {
            if (_obj is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(_obj)) return _obj;
            if (type == typeof(string)) return ToString();
            if (type == typeof(StringName)) return new StringName(ToString());
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(_obj));
            return Convert.ChangeType(_obj, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString() => _obj switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => _obj.ToString(),
        };

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new(from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(int[] from) => new(from);
        public static implicit operator Variant(Vector2[] from) => new(from);
        public static implicit operator Variant(Vector3[] from) => new(from);

        public static explicit operator bool(Variant from) => from.As<bool>();
        public static explicit operator int(Variant from) => from.As<int>();
        public static explicit operator double(Variant from) => from.As<double>();
        public static explicit operator string(Variant from) => from.As<string>();
    }
}

namespace Godot.Collections
{
    public sealed class Array
    {
        private readonly List<Variant> _items = new();

        public Variant this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public Error Resize(int newSize)
        {
            if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
            while (_items.Count < newSize) _items.Add(default);
            return Error.Ok;
        }
    }

    /// <summary>
    /// This stub has no Add, indexer or Count, so every instance enumerates as empty. Godot's typed
    /// Array offers all of them.
    /// </summary>
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Godot.Bridge
{
    /// <summary>Godot's script bridge; nothing in it is used.</summary>
    internal static class BridgePlaceholder
    {
    }
}
