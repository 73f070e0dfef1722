// Stand-in for Photon networking: one local room that the host joins by setting CurrentRoom; no
// network.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
  public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
  public class Room
  {
    public Hashtable CustomProperties { get; } = new Hashtable();

    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
      foreach (KeyValuePair<object, object> property in propertiesToSet)
        CustomProperties[property.Key] = property.Value;
      return true;
    }
  }
}

namespace Photon.Pun
{
  public static class PhotonNetwork
  {
    /// <summary>The room this player is in, null outside one; set by the host.</summary>
    public static Room CurrentRoom { get; set; }
    public static bool InRoom => CurrentRoom != null;
    /// <summary>Whether this player hosts the room; set by the host.</summary>
    public static bool IsMasterClient { get; set; }
  }
}
