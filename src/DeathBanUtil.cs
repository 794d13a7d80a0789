/*
 * Static helpers for the death-ban plugin. They sanitize timing settings, turn a player's last hit
 * into a readable cause of death, and locate network peers along with their names, hosts and admin
 * status. Several values are read by reflection from non-public game members. A missing field or
 * method there yields a fallback (null, "unknown" or a default text) rather than a lookup failure.
 */
using System.Linq;

namespace ValheimDeathBan
{
    internal static class DeathBanUtil
    {
        internal static readonly int DeadKey = ZDOVars.s_dead;
        /// <summary>
        /// Matches instance members of any visibility and is shared by every reflection lookup
        /// below.
        /// </summary>
        private const System.Reflection.BindingFlags AnyInstance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        internal static float ScanInterval(float value)
        {
            // NaN or infinite input falls back to 0.25, and anything else is clamped to 0.05..1.
            // For example, 0.01 becomes 0.05 and 5 becomes 1.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0.25f : UnityEngine.Mathf.Clamp(value, 0.05f, 1f);
        }
        internal static float KickDelay(float value)
        {
            // NaN or infinite input falls back to 3, and negatives become 0. For example, -2 gives
            // 0, while 10 stays 10.
            return float.IsNaN(value) || float.IsInfinity(value) ? 3f : UnityEngine.Mathf.Max(0f, value);
        }

        internal static string DescribeLastHit(Player player)
        {
            // m_lastHit is declared on Character and is not public, so it is read by reflection
            // from the Player instance.
            System.Reflection.FieldInfo field = typeof(Character).GetField(
                "m_lastHit",
                AnyInstance);
            HitData hit = field?.GetValue(player) as HitData;
            if (hit == null)
            {
                return "неизвестна (нет последнего удара)";
            }

            string reason;
            // The hit type is matched by its enum name, so any name not listed gets the generic
            // label. The raw name is still appended in brackets, so the exact type stays visible.
            string hitType = hit.m_hitType.ToString();
            switch (hitType)
            {
                case "EnemyHit": reason = "атака существа"; break;
                case "PlayerHit": reason = "атака игрока"; break;
                case "Fall": reason = "падение"; break;
                case "Drowning": reason = "утопление"; break;
                case "Burning": reason = "горение"; break;
                case "Freezing": reason = "замерзание"; break;
                case "Poisoned": reason = "отравление"; break;
                case "Water": reason = "урон от воды"; break;
                case "Smoke": reason = "дым"; break;
                case "EdgeOfWorld": reason = "край мира"; break;
                case "Impact": reason = "удар объектом"; break;
                case "Cart": reason = "телега"; break;
                case "Tree": reason = "дерево"; break;
                case "Self": reason = "урон себе"; break;
                case "Structural": reason = "строительная конструкция"; break;
                case "Turret": reason = "баллиста"; break;
                case "Boat": reason = "корабль"; break;
                case "Stalagtite": reason = "сталактит"; break;
                case "Catapult": reason = "катапульта"; break;
                case "CinderFire": reason = "пепельный огонь"; break;
                case "AshlandsOcean": reason = "кипящий океан Пепельных земель"; break;
                case "AshlandsLava": reason = "лава"; break;
                case "Incinerator": reason = "уничтожитель предметов"; break;
                case "DrawBridge": reason = "подъёмный мост"; break;
                default: reason = "неизвестная причина"; break;
            }

            Character attacker = hit.GetAttacker();
            // Players are named by their player name and other characters by m_name. With no
            // attacker, the name stays null.
            string attackerName = attacker is Player attackingPlayer ? attackingPlayer.GetPlayerName() : attacker != null ? attacker.m_name : null;
            // For example, a fall with no attacker yields the fall label followed by " [Fall]".
            // The attacker suffix is added only when a non-empty name exists.
            return reason + " [" + hitType + "]" + (string.IsNullOrEmpty(attackerName) ? "" : "; attacker=" + attackerName);
        }

        internal static ZNetPeer FindPeer(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null)
            {
                return null;
            }
            // Linear scan comparing each peer's RPC to the given one by reference. If no peer owns
            // it, the method returns null.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc == rpc)
                {
                    return peer;
                }
            }
            return null;
        }

        internal static bool IsServerConnection(ZRpc rpc)
        {
            ZNet znet = ZNet.instance;
            // Only a client can see a server connection, so this returns false on the server. It
            // also returns false when this RPC is not the one ZNet reports for the server.
            if (znet == null || znet.IsServer() || rpc == null || znet.GetServerRPC() != rpc)
            {
                return false;
            }
            ZNetPeer peer = FindPeer(rpc);
            // Besides matching the RPC, the peer must be flagged as the server and be ready.
            return peer != null && peer.m_server && peer.IsReady();
        }

        internal static string GetPeerName(ZNetPeer peer)
        {
            object value = typeof(ZNetPeer).GetField(
                "m_playerName",
                AnyInstance)?.GetValue(peer);
            // A missing field and a null value both yield "unknown".
            return value == null ? "unknown" : value.ToString();
        }

        internal static string GetPeerHost(ZNetPeer peer)
        {
            if (peer == null)
            {
                return null;
            }

            object socket = typeof(ZNetPeer).GetField(
                "m_socket",
                AnyInstance)?.GetValue(peer);
            if (socket == null)
            {
                return null;
            }

            // GetHostName is resolved on the socket's runtime type, and only its parameterless
            // form is accepted. If either the socket or this method is missing, the result is
            // null.
            System.Reflection.MethodInfo getHost = socket.GetType().GetMethod(
                "GetHostName",
                AnyInstance,
                null,
                System.Type.EmptyTypes,
                null);
            object value = getHost?.Invoke(socket, null);
            return value == null ? null : value.ToString();
        }

        internal static bool IsAdmin(string host)
        {
            // A blank host is never treated as admin, and without a ZNet instance no check is
            // made.
            if (ZNet.instance == null || string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            return ZNet.instance.IsAdmin(host);
        }
    }
}
