/*
 * Stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun), which can't be had
 * here. A room lives on this machine: each player listens for UDP on loopback at a base port plus
 * its actor number, and an event goes as one datagram to each other player of the room.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    // Datagrams on loopback aren't resent, so this only names the option.
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static UdpClient socket;
        static int basePort, actor, players;
        static GameObject handler;

        // There from the start, so that events can be subscribed to before any room.
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom => socket != null;
        // Actor 1 of the room, null outside one.
        public static Player MasterClient => InRoom ? new Player { ActorNumber = 1 } : null;
        public static bool IsMasterClient => InRoom && actor == 1;

        // The stand-in's own join: the room holds the actors 1 to playerCount, on ports basePort + actor.
        public static void JoinLocalRoom(int port, int actorNumber, int playerCount = 2)
        {
            basePort = port;
            actor = actorNumber;
            players = playerCount;
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + actorNumber));
            handler = new GameObject("PhotonMono") { hideFlags = HideFlags.HideAndDontSave };
            handler.AddComponent<PhotonHandler>();
        }

        public static void LeaveRoom()
        {
            socket?.Dispose();
            socket = null;
            UnityEngine.Object.Destroy(handler);
        }

        // Sends to Others, the one receiver group here. The content is an array of strings and ints.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(eventCode);
            w.Write(actor);
            var items = (object[])eventContent;
            w.Write(items.Length);
            foreach (var item in items)
                if (item is int i) { w.Write('i'); w.Write(i); }
                else { w.Write('s'); w.Write((string)item); }
            var datagram = stream.ToArray();
            for (int other = 1; other <= players; other++)
                if (other != actor) socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, basePort + other));
            return true;
        }

        // Reads a datagram of this stand-in back into an event.
        public static EventData Decode(byte[] datagram)
        {
            var r = new BinaryReader(new MemoryStream(datagram));
            var ev = new EventData { Code = r.ReadByte(), Sender = r.ReadInt32() };
            var items = new object[r.ReadInt32()];
            for (int i = 0; i < items.Length; i++) items[i] = r.ReadChar() == 'i' ? (object)r.ReadInt32() : r.ReadString();
            ev.CustomData = items;
            return ev;
        }

        internal static void Dispatch()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (socket != null && socket.Available > 0) NetworkingClient.OnEvent(Decode(socket.Receive(ref from)));
        }
    }

    // Hands the datagrams received to NetworkingClient on the frame loop, as Photon's handler does.
    class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.Dispatch();
    }
}
