// Stand-in for the networking library's classic API: an offline session where this machine is the master client,
// the peer's registry of network views, and the network view that registers itself when it wakes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Static face of the networking library: always an offline session where this machine is master.</summary>
public static class PhotonNetwork
{
    /// <summary>The peer holding the view registry.</summary>
    public static NetworkingPeer networkingPeer = new NetworkingPeer();

    /// <summary>Offline mode: a room of one, no server.</summary>
    public static bool offlineMode = true;

    static int s_lastViewId = 1000;

    /// <summary>True in the offline room.</summary>
    public static bool inRoom => offlineMode;

    /// <summary>Always true here: the only client is the master.</summary>
    public static bool isMasterClient => true;

    /// <summary>True for a client in a room that is not the master: never here.</summary>
    public static bool isNonMasterClientInRoom => !isMasterClient && inRoom;

    /// <summary>A fresh view id for a view created at run time (scene views carry their own ids).</summary>
    public static int AllocateViewID() => ++s_lastViewId;
}

/// <summary>The peer: keeps every registered network view by its id.</summary>
public class NetworkingPeer
{
    /// <summary>Registered views by view id.</summary>
    public Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();

    /// <summary>
    /// Registers a view under its id. An id of 0 is ignored. A different view already listed under the id is
    /// reported as a duplicate and its GameObject destroyed, then the new view takes the slot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterPhotonView(PhotonView netView)
    {
        if (netView.viewID == 0)
        {
            return;
        }
        PhotonView listed;
        if (photonViewList.TryGetValue(netView.viewID, out listed))
        {
            if (ReferenceEquals(listed, netView))
            {
                return;
            }
            if (listed != null)
            {
                Debug.LogError("[PHOTON] view id " + netView.viewID + " is already listed for '" + listed.name
                    + "': '" + netView.name + "' takes its place and the listed object is destroyed.");
                listed.removedFromLocalViewList = true;
                Object.Destroy(listed.gameObject);
            }
            photonViewList.Remove(netView.viewID);
        }
        photonViewList.Add(netView.viewID, netView);
    }

    /// <summary>Drops a view from the registry when it is the listed one; true when it was listed.</summary>
    public bool LocalCleanPhotonView(PhotonView view)
    {
        view.removedFromLocalViewList = true;
        PhotonView listed;
        if (photonViewList.TryGetValue(view.viewID, out listed) && ReferenceEquals(listed, view))
        {
            photonViewList.Remove(view.viewID);
            return true;
        }
        return false;
    }
}

/// <summary>A network view: registers with the peer when it wakes (or when it gets an id after waking).</summary>
public class PhotonView : MonoBehaviour
{
    [SerializeField] int viewIdField;

    /// <summary>Set once the view left (or never entered) the registry.</summary>
    public bool removedFromLocalViewList;

    /// <summary>True after Awake.</summary>
    [System.NonSerialized] public bool didAwake;

    /// <summary>The view id; setting one on an awake view that had none registers it.</summary>
    public int viewID
    {
        get { return viewIdField; }
        set
        {
            bool mustRegister = didAwake && viewIdField == 0;
            viewIdField = value;
            if (mustRegister && value != 0)
            {
                PhotonNetwork.networkingPeer.RegisterPhotonView(this);
            }
        }
    }

    void Awake()
    {
        didAwake = true;
        removedFromLocalViewList = false;
        if (viewIdField != 0)
        {
            PhotonNetwork.networkingPeer.RegisterPhotonView(this);
        }
    }

    void OnDestroy()
    {
        if (!removedFromLocalViewList && PhotonNetwork.networkingPeer != null)
        {
            PhotonNetwork.networkingPeer.LocalCleanPhotonView(this);
        }
    }
}
