// Stand-in for Unity's Object.Instantiate machinery (the engine cannot be had here). A GameObject clone gets every child and component;
// fields are copied by reflection the way Unity serialises them (for the plug-in's own scripts: public or [SerializeField] fields of
// serialisable types; for host stand-in types every field, as they stand in for native data), and references to objects inside the
// copied hierarchy are re-pointed to their clones. Other objects (meshes, materials, textures) are copied member by member.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Assembly s_hostAssembly = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.RawGameObject;
            if (source is null) return CopyAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, from.GetType(), map, 0);
            clone.name = source.name + "(Clone)";

            Transform src = source.RawTransform, t = clone.RawTransform;
            t.AttachRaw(parent);
            if (parent is null) clone.m_sceneHandle = SceneManager.ActiveHandle;
            if (position.HasValue)
            {
                t.m_LocalScale = src.m_LocalScale;
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent is null || worldPositionStays)
            {
                t.m_LocalScale = parent is null ? src.m_LocalScale : Divide(src.lossyScale, parent.lossyScale);
                t.position = src.position;
                t.rotation = src.rotation;
            }

            foreach (GameObject go in clone.Walk(true).ToArray()) Engine.RegisterGameObject(go);
            Engine.SyncTree(clone);
            return original is GameObject ? clone : map[original];
        }

        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        // Objects and components, no life cycle yet; local values come with the Transform's fields.
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false)
            {
                m_activeSelf = source.m_activeSelf,
                layer = source.layer,
                tag = source.tag,
                isStatic = source.isStatic,
            };
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                if (c.m_destroyed) continue;
                Component copy = Engine.CreateComponent(go, c.GetType());
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.RawTransform.m_children)
            {
                GameObject childClone = CloneTree(child.RawGameObject, map);
                childClone.RawTransform.AttachRaw(go.RawTransform);
            }
            return go;
        }

        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool host = t.Assembly == s_hostAssembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!host && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference)))))
                        continue;
                    if (TryCopy(f.GetValue(from), f.FieldType, host, map, depth, out object value)) f.SetValue(to, value);
                }
            }
        }

        static bool IsSerializableClass(Type type) =>
            (type.Attributes & TypeAttributes.Serializable) != 0 && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type);

        static bool Serializable(Type type) =>
            type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || typeof(UnityEventBase).IsAssignableFrom(type)
            || (type.IsArray && type.GetArrayRank() == 1 && Serializable(type.GetElementType()))
            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0]))
            || IsSerializableClass(type);

        static bool TryCopy(object value, Type declared, bool host, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            // A [SerializeReference] field whose declared type is an interface or abstract class
            // is skipped here, and two such fields of one script that point at one instance get
            // two separate copies; Unity copies both and keeps them pointing at one.
            if (!host && !Serializable(declared)) return false;
            switch (value)
            {
                case null:
                case string:
                    return true;
                case Object o:
                    if (map.TryGetValue(o, out Object mapped)) result = mapped;
                    return true;
                // A UnityEvent field gets a new, empty event of the same type, so persistent
                // listeners set on the original are lost, unlike Unity, whose Instantiate copies
                // them.
                case UnityEventBase e:
                    result = Activator.CreateInstance(e.GetType(), true);
                    return true;
            }
            Type type = value.GetType();
            if (type.IsValueType) return true;
            if (value is Array array && array.Rank == 1)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (!TryCopy(array.GetValue(i), element, host, map, depth + 1, out object item)) return false;
                    copy.SetValue(item, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object entry in (IList)value)
                {
                    if (!TryCopy(entry, element, host, map, depth + 1, out object item)) return false;
                    copy.Add(item);
                }
                result = copy;
                return true;
            }
            if (IsSerializableClass(type) && depth < MaxDepth)
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, type, map, depth + 1);
                result = copy;
                return true;
            }
            if (host && IsCollection(type))
            {
                result = Activator.CreateInstance(type, value);
                return true;
            }
            // Anything else a host type holds is shared.
            return host;
        }

        static bool IsCollection(Type type)
        {
            if (!type.IsGenericType) return false;
            Type d = type.GetGenericTypeDefinition();
            return d == typeof(Dictionary<,>) || d == typeof(HashSet<>) || d == typeof(Queue<>) || d == typeof(Stack<>);
        }

        // Assets: a member-wise copy whose arrays and collections are copies too.
        static Object CopyAsset(Object original)
        {
            // Nested objects held in fields stay shared with the original, and so do the elements
            // of the copied arrays and lists, whereas Unity's Instantiate of an asset such as a
            // ScriptableObject copies its serialised data in full.
            Object copy = original.ShallowCopy();
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    if (value is Array array) f.SetValue(copy, array.Clone());
                    else if (value != null && (IsCollection(value.GetType())
                                               || (value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))))
                        f.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
