/*
 * Returns the first T found in the scene, or else creates a GameObject named after T and adds one.
 * The result is cached in a static field with no locking.
 */
using UnityEngine;

namespace RennoVex.Utils
{
    public abstract class LazySingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>() ?? new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }
    }
}
