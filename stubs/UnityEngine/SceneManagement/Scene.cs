// Stand-in for Unity's UnityEngine.SceneManagement.Scene: a handle to a scene loaded by name, empty until code adds objects.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool isLoaded => SceneManager.Find(handle)?.loaded ?? false;

        internal GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in Loop.objects)
            {
                if (!go.destroyed && go.transform.parentT == null && go.sceneHandle == handle)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }
    }
}
