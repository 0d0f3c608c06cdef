using System;

using AlmeZo.ZALVINEX.Utilities;

namespace AlmeZo.ZALVINEX.hookE12TransportAgent {

    /// <summary>
    /// Schedule event log write in order to prevent event log flood when there are
    /// multiple envelopes been proccessed.
    /// </summary>
    internal class hookEventLogWriteScheduler {
        // The event log object.
        private utilEventLog m_EventLog =
            new utilEventLog( resE12Hook.strings.IDS_ZALVINEX_EVENT_LOG_SOURCE );

        // Event log cool-down time, no more than one event log will be
        // written during the cool-down time interval.
        // The bigger the interval time, the less event log will be wrote. 
        private TimeSpan m_Cooldown = new TimeSpan( 1, 0, 0 ); // an hour

        // The last time the event log was written.
        private DateTime m_LastTimeLogWritten;

        /// <summary>
        /// Writes only if at least an hour has passed since the last write here; otherwise the
        /// message is dropped, not queued. Both the check and the update of the timestamp are
        /// unlocked.
        /// </summary>
        internal void WriteEventLog( uint eventID, string sMessage ) {

            // Local time, so a clock change can shorten or lengthen the cool-down.
            DateTime dtNow = DateTime.Now;

            // No event log has been written or cool-down time has passed.
            if ( dtNow - m_LastTimeLogWritten >= m_Cooldown ) {

                // The timestamp is set only after this returns, so a throwing write leaves the
                // next call free to try again.
                m_EventLog.WriteEventLog( eventID, sMessage );

                m_LastTimeLogWritten = dtNow;
            }
        }

        /// <summary>
        /// Write event log immediately without any delay.
        /// </summary>
        internal void WriteEventLogImmediate( uint eventID, string sMessage ) {
            // Bypasses the cool-down and does not reset its timestamp.
            m_EventLog.WriteEventLog( eventID, sMessage );
        }
    }
}
