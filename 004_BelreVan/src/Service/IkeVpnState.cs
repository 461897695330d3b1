/*
 * Holds the last IKEv2 connection state in static fields and passes each change to the registered
 * listeners, replaying the current state to each new listener as it registers.
 */
using System.Collections.Generic;
using DotRas;

namespace BelreVan.Service
{
    public class IkeVpnState
    {
        public interface IStateListener
        {
            void UpdateState(RasConnectionState state, string logMessage);
        }


        static IkeVpnState()
        {
            _lastState = RasConnectionState.Disconnected;
            _stateListeners = new List<IStateListener>();
        }

        private static readonly List<IStateListener> _stateListeners;
        private static RasConnectionState _lastState;

        public static void AddStateListener(IStateListener sl)
        {
            if (!_stateListeners.Contains(sl))
            {
                _stateListeners.Add(sl);
                // A new listener learns the current state at once. A duplicate registration is
                // ignored and gets no replay.
                sl.UpdateState(_lastState, "State listener added.");
            }
        }

        public static void RemoveStateListener(IStateListener sl)
        {
            _stateListeners.Remove(sl);
        }

        public static void UpdateState(RasConnectionState state, string msg)
        {
            _lastState = state;
            // Iterates over a copy, so a listener may add or remove listeners inside its callback.
            foreach (var listener in _stateListeners.ToArray())
            {
                listener.UpdateState(state, msg);
            }
        }

        public static RasConnectionState GetState()
        {
            return _lastState;
        }


        public static bool IsVPNActive()
        {
            // Every state other than Disconnected counts as active, including states reached while
            // still dialing.
            return _lastState != RasConnectionState.Disconnected;
        }
    }
}
