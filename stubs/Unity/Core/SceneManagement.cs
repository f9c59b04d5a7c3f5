// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode; the engine cannot be had here). There are no
// scene files: SceneManager.LoadScene(name) (stand-in host call) unloads the loaded scenes' objects as Unity does (except
// DontDestroyOnLoad and DontSave objects), makes an empty scene of that name active and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;

        internal SceneManager.SceneData Data => SceneManager.DataOf(m_Handle);

        public bool IsValid() => Data != null;

        public string name => Data?.Name;

        /// <summary>
        /// Never throws: an unloaded or invalid scene just yields the root objects still carrying
        /// its handle, normally none. Unity throws an ArgumentException for a scene that is not
        /// loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Engine.AllGameObjects().Where(g => g.RawTransform.m_parent is null && g.m_sceneHandle == h).ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => m_Handle;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool Loaded;
        }

        internal const int DontDestroyOnLoadHandle = 1;
        const string FirstSceneName = "SampleScene";

        static readonly List<SceneData> s_scenes = new List<SceneData>();
        static int s_nextHandle = DontDestroyOnLoadHandle;
        static int s_active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // At the start: only the first (empty) scene and the DontDestroyOnLoad scene.
        static SceneManager()
        {
            s_scenes.Add(new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true });
            s_active = Create(FirstSceneName, 0).Handle;
        }

        internal static int ActiveHandle => s_active;

        internal static SceneData DataOf(int handle) => s_scenes.FirstOrDefault(s => s.Handle == handle);

        static SceneData Create(string name, int buildIndex)
        {
            var data = new SceneData { Handle = ++s_nextHandle, Name = name, BuildIndex = buildIndex, Loaded = true };
            s_scenes.Add(data);
            return data;
        }

        public static Scene GetActiveScene() => new Scene(s_active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == DontDestroyOnLoadHandle) return false;
            Scene previous = GetActiveScene();
            s_active = scene.handle;
            if (previous != scene) activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneByName(string name) =>
            new Scene(s_scenes.FirstOrDefault(s => s.Loaded && s.Handle != DontDestroyOnLoadHandle && s.Name == name)?.Handle ?? 0);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// The whole load runs inside this call, and any name is accepted as a new empty scene.
        /// Unity finishes LoadScene only in the next frame and reports a scene not in the build, so
        /// here the old objects are already gone and sceneLoaded has already fired when this
        /// returns.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            SceneData loaded = Create(sceneName, s_scenes.Count);
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in s_scenes.Where(s => s.Loaded && s != loaded && s.Handle != DontDestroyOnLoadHandle).ToArray())
                {
                    foreach (GameObject root in new Scene(old.Handle).GetRootGameObjects())
                    {
                        // DontSave objects (as BepInEx plug-in hosts use) survive the load.
                        if ((root.hideFlags & HideFlags.DontSave) != 0) root.m_sceneHandle = loaded.Handle;
                        else Engine.DestroyNow(root);
                    }
                    old.Loaded = false;
                    sceneUnloaded?.Invoke(new Scene(old.Handle));
                }
                Scene previous = new Scene(s_active);
                s_active = loaded.Handle;
                Time.MarkLevelLoad();
                activeSceneChanged?.Invoke(previous, new Scene(loaded.Handle));
            }
            sceneLoaded?.Invoke(new Scene(loaded.Handle), mode);
        }
    }
}
