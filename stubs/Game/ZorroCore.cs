// Stand-in for the game's Zorro.Core asset singletons (SingletonAsset, ObjectDatabaseAsset); the game cannot be had here.
using System.Collections.Generic;
using UnityEngine;

namespace Zorro.Core
{
    // One asset of this kind exists per game; here the host creates it and it stays until replaced or reset.
    public abstract class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T s_instance;

        public static T Instance
        {
            get => s_instance != null ? s_instance : null;
            set => s_instance = value;
        }
    }

    // An asset that lists objects of one kind.
    public abstract class ObjectDatabaseAsset<TSelf, TObject> : SingletonAsset<TSelf>
        where TSelf : ObjectDatabaseAsset<TSelf, TObject>
        where TObject : Object
    {
        public List<TObject> Objects = new List<TObject>();
    }
}
