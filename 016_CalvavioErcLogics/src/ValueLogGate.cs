namespace Calvavio.ErcLogics
{
    using System.Collections.Generic;
    using System;
    using Calvavio.ErcBasics.Types;
    using Calvavio.ErcControl;

    /// <summary>Decides whether a committed value should be recorded.</summary>
    internal sealed class ValueLogGate
    {
        #region Fields

        private readonly TimeProvider _clock;
        private readonly Dictionary<string, State> _states;

        #endregion Fields

        #region Constructors

        /// <summary>Initializes a new instance of <see cref="ValueLogGate"/>.</summary>
        /// <param name="timeProvider">The elapsed-time provider; the system provider is used when omitted.</param>
        public ValueLogGate(TimeProvider timeProvider = null)
        {
            this._clock = timeProvider ?? TimeProvider.System;
            this._states = new Dictionary<string, State>();
        }

        #endregion Constructors

        #region Internal methods

        /// <summary>Removes all retained value and timing state.</summary>
        internal void Clear() => this._states.Clear();
        
        internal void Seed(string id, object value) => this._states[id] = new State { Value = value };

        /// <summary>Determines whether a committing value should be recorded under its logging policy.</summary>
        /// <param name="id">The stable identifier of the value source.</param>
        /// <param name="value">The committed value about to be recorded.</param>
        /// <param name="policy">The configured logging policy.</param>
        /// <param name="immediate">Whether changes should bypass minimum-interval throttling.</param>
        /// <returns><see langword="true"/> if the value should be logged. Otherwise <see langword="false"/>.</returns>
        internal bool ShouldLog(string id, object value, DataPointLogPolicy policy, bool immediate = false)
        {
            if (!this._states.TryGetValue(id, out State state))
            {
                this._states[id] = state = new State();
            }
            else if (!immediate && object.Equals(state.Value, value))
            {
                return false;
            }

            // Never wins regardless of immediate.
            if (policy.Mode == DataPointLogMode.Never)
            {
                state.Value = value;
                return false;
            }

            var now = this._clock.GetTimestamp();
            if (!immediate && policy.Mode == DataPointLogMode.Interval
                && state.LastLogged is long lastLogged
                && this._clock.GetElapsedTime(lastLogged, now) < policy.MinimumInterval)
            {
                return false;
            }

            state.Value = value;
            state.LastLogged = now;

            return true;
        }

        #endregion Internal methods
        #region Types

        private sealed class State
        {
            public object Value;
            public long? LastLogged;
        }

        #endregion Types
    }
}
