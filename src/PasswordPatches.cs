/*
 * Holds one join session at a time in static fields. Begin opens it with the server's key and the
 * game's current password, and End closes it once, restoring that password. The Harmony hooks act
 * only while a session is open. After the handshake the old password is put back, a typed password
 * is stored when RememberPasswords is on, a password refusal forgets the saved one, and a
 * connection error or the start screen's Awake ends the session.
 */
using HarmonyLib;

namespace Hlidskjalf
{
    // A saved server password is handed to the game only for the join it was meant
    // for; the password the game had before returns once the handshake has run or
    // the join has ended.
    [HarmonyPatch]
    internal static class PasswordPatches
    {
        private static bool _active;
        private static string _server;
        /// <summary>
        /// The game's password at Begin; may be null and is restored as it is.
        /// </summary>
        private static string _before;

        internal static void Begin(ServerJoinData server, string savedPassword)
        {
            _active = true;
            _server = PasswordStore.KeyOf(server);
            // Read before the saved password is set, so End can restore what the game had.
            _before = FejdStartup.ServerPassword;
            // A null or empty saved password leaves the game's password unchanged.
            if (!string.IsNullOrEmpty(savedPassword)) GameStart.SetPassword(savedPassword);
        }

        private static void End()
        {
            // Prevents restoring twice, for example when ShowConnectError ends the session and the
            // menu's Awake follows.
            if (!_active) return;
            _active = false;
            GameStart.SetPassword(_before);
            _before = null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ClientHandshake))]
        private static void AfterHandshake()
        {
            // Leaves the session open, so a later prompt, error or menu wake-up is still tied to
            // this join.
            if (_active) GameStart.SetPassword(_before);
        }

        // A password entered for this join, kept when the player asked for it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnPasswordEntered))]
        private static void Typed(string pwd)
        {
            // Stored under the key captured in Begin, not one taken from the game's current state.
            if (_active && HlidskjalfPlugin.RememberPasswords.Value && !string.IsNullOrEmpty(pwd))
                PasswordStore.Save(_server, pwd);
        }

        // The game reports failures through ShowConnectError. A refused answer to a
        // saved password means the password changed.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
        private static void Failed()
        {
            if (!_active) return;
            // Only a password error forgets. Other errors end the session and keep the saved
            // password. Forget returns false when nothing was stored, so the log line appears only
            // on an actual removal.
            if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorPassword &&
                PasswordStore.Forget(_server))
                HlidskjalfPlugin.Log.LogInfo("The server refused the saved password; it was forgotten.");
            End();
        }

        // The menu awoke behind a failed join, or after a join leads to a world.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        private static void MenuAgain()
        {
            End();
        }
    }
}
