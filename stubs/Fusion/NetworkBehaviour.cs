// Stand-in for Photon Fusion 2's NetworkObject and NetworkBehaviour, and the copying of [Networked] state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Fusion
{
    public sealed class NetworkObject : MonoBehaviour
    {
        internal int id;
        internal string prefabName;
        internal NetworkBehaviour[] behaviours = new NetworkBehaviour[0];
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }
        /// <summary>
        /// A plain flag the runner sets once in Create, true only on objects this process spawned
        /// itself. In Fusion it is read from the behaviour's NetworkObject instead.
        /// </summary>
        public bool HasStateAuthority { get; internal set; }

        public virtual void Spawned() { }
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }
    }

    // There is no weaver: [Networked] properties stay plain properties, and their values travel as
    // the raw bytes of their (unmanaged) struct types, in declaration order.
    static class NetworkedState
    {
        sealed class Slot
        {
            public PropertyInfo property;
            public int size;
            public Func<object, byte[]> write;
            public Func<byte[], object> read;
        }

        static readonly Dictionary<Type, Slot[]> slots = new Dictionary<Type, Slot[]>();

        internal static void Write(BinaryWriter w, NetworkObject o)
        {
            foreach (var b in o.behaviours)
                foreach (var s in For(b.GetType()))
                    w.Write(s.write(s.property.GetValue(b)));
        }

        internal static void Read(BinaryReader r, NetworkObject o)
        {
            foreach (var b in o.behaviours)
                foreach (var s in For(b.GetType()))
                    s.property.SetValue(b, s.read(r.ReadBytes(s.size)));
        }

        static Slot[] For(Type type)
        {
            if (slots.TryGetValue(type, out var found)) return found;
            var list = new List<Slot>();
            var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.IsDefined(typeof(NetworkedAttribute), true)).OrderBy(p => p.MetadataToken);
            foreach (var p in props)
            {
                var t = p.PropertyType;
                var s = new Slot
                {
                    property = p,
                    write = Make<Func<object, byte[]>>(nameof(ToBytes), t),
                    read = Make<Func<byte[], object>>(nameof(FromBytes), t)
                };
                s.size = s.write(Activator.CreateInstance(t)).Length;
                list.Add(s);
            }
            return slots[type] = list.ToArray();
        }

        static D Make<D>(string name, Type t) where D : Delegate
            => (D)typeof(NetworkedState).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(t).CreateDelegate(typeof(D));

        static byte[] ToBytes<T>(object value) where T : struct => Bytes((T)value);

        // A value's raw bytes, as networked state and input travel.
        internal static byte[] Bytes<T>(T value) where T : struct
            => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)).ToArray();

        static object FromBytes<T>(byte[] data) where T : struct => MemoryMarshal.Read<T>(data);
    }
}
