// Stand-in for Unity's UnityEngine.ScriptableObject (the engine cannot be had here): a data object; CreateInstance calls its Awake and
// OnEnable as Unity does.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                for (Type t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    try
                    {
                        m.Invoke(instance, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                    break;
                }
            }
            return instance;
        }
    }
}
