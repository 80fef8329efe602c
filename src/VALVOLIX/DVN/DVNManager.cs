/*
 * Keeps one static DVNManager with its address, set by Init, and adds server or client components
 * to that instance's GameObject; AddServer and AddClient need Init first, because they read
 * Instance.
 */
using UnityEngine;

namespace VALVOLIX.DVN
{
    public class DVNManager : MonoBehaviour
    {
        public static DVNManager Instance { get; private set; }

        public string Address { get; set; }

        public static void Init(DVNManager dvn, string address)
        {
            Instance = dvn;
            dvn.Address = address;
        }

        public static DVNServer AddServer()
        {
            return Instance.gameObject.AddComponent<DVNServer>();
        }

        public static DVNClient AddClient()
        {
            return Instance.gameObject.AddComponent<DVNClient>();
        }
    }
}
