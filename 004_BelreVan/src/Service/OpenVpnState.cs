using System.Collections.Generic;

namespace BelreVan.Service
{
    public class OpenVpnState
    {
        public interface IStateListener
        {
            void UpdateState(string state, string logMessage);
        }


        static OpenVpnState()
        {
            // NOPROCESS is the state before any OpenVPN output, and IsVPNActive treats it as
            // inactive.
            lastState = "NOPROCESS";
            StateListener = new List<IStateListener>();
        }

        private static readonly List<IStateListener> StateListener;
        private static string lastState;

        public static void AddStateListener(IStateListener sl)
        {
            if (!StateListener.Contains(sl))
            {
                StateListener.Add(sl);
                sl.UpdateState(lastState, "State listener added.");
            }
        }

        public static void RemoveStateListener(IStateListener sl)
        {
            StateListener.Remove(sl);
        }

        public static void UpdateState(string state, string msg)
        {
            lastState = state;
            // A copy is iterated so a listener can register or unregister during the callback.
            foreach (var listener in StateListener.ToArray())
            {
                listener.UpdateState(state, msg);
            }
        }

        public static string GetState()
        {
            return lastState;
        }
        
        public static bool IsVPNActive()
        {
            // Every state not in this list counts as active, including any new or unknown state
            // name. FATAL is stored as "ERROR", so it counts as inactive.
            return lastState != "DISCONNECTED" && lastState != "EXITING" && lastState != "NOPROCESS" && lastState != "ERROR";
        }
    }
}
