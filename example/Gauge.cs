using System;
using System.ComponentModel;

namespace Example {
    /// <summary>A gauge that trips when a reading passes its limit.</summary>
    public class Gauge : Component {

        /// <summary>The limit that a new gauge is given by default.</summary>
        public static uint DefaultLimit = 100;

        /// <summary>Creates a gauge.</summary>
        /// <param name="uLimit">The reading at which the gauge trips.</param>
        public Gauge(uint uLimit) {
            Limit = uLimit;
        }

        /// <summary>
        /// GetDescription returns this text for Limit, as the tests check.
        /// </summary>
        [Description("The reading at which the gauge trips.")]
        public uint Limit { get; set; }

        /// <summary>Raised when a reading passes the limit.</summary>
        public event EventHandler Tripped;

        /// <summary>Takes a reading.</summary>
        /// <param name="wReading">The reading, in volts.</param>
        /// <returns>True when the reading passes the limit.</returns>
        /// <remarks>Raises Tripped when it does.</remarks>
        public bool Read(ushort wReading) {

            // trip when the reading passes the limit
            bool bTripped = wReading > Limit;
            // With no handler attached, Tripped is null and invoking it would throw. The trip is
            // still returned. The test is strictly greater, so a reading of 100 against a limit of
            // 100 does not trip.
            if (bTripped && Tripped != null) {
                Tripped(this, EventArgs.Empty);
            }
            return bTripped;
        }
    }
}
