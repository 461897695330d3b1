/*
 * Keeps the last OpenVPN state name in static fields, starting at NOPROCESS, and passes each
 * change to the registered listeners. A new listener receives the current state as it registers.
 */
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
            _lastState = "NOPROCESS";
            _stateListeners = new List<IStateListener>();
        }

        private static readonly List<IStateListener> _stateListeners;
        private static string _lastState;

        public static void AddStateListener(IStateListener sl)
        {
            if (!_stateListeners.Contains(sl))
            {
                _stateListeners.Add(sl);
                sl.UpdateState(_lastState, "State listener added.");
            }
        }

        public static void RemoveStateListener(IStateListener sl)
        {
            _stateListeners.Remove(sl);
        }

        public static void UpdateState(string state, string msg)
        {
            _lastState = state;
            // Iterates over a copy, so listeners may register or unregister during the callback.
            foreach (var listener in _stateListeners.ToArray())
            {
                listener.UpdateState(state, msg);
            }
        }

        public static string GetState()
        {
            return _lastState;
        }
        
        public static bool IsVPNActive()
        {
            // Any name outside these four counts as active, including CONNECTED and names not
            // listed anywhere here.
            return _lastState != "DISCONNECTED" && _lastState != "EXITING" && _lastState != "NOPROCESS" && _lastState != "ERROR";
        }
    }
}
