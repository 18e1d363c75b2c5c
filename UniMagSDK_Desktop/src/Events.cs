/*
 * Immutable event argument types that carry attachment state, connection state, task progress and
 * log output. Each has an internal constructor and get-only public properties with private
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UniMagSDK_Desktop {
    public class AttachmentEventArgs : EventArgs {
        internal AttachmentEventArgs(bool state) {
            NewAttachmentState = state;
        }

        public bool NewAttachmentState { get; private set; }
    }

    public class ConnectionEventArgs : EventArgs {
        internal ConnectionEventArgs(bool state) {
            NewConnectionState = state;
        }

        public bool NewConnectionState { get; private set; }
    }

    public class TaskEventArgs : EventArgs {
        // N.B.: internal
        internal TaskEventArgs(TaskType task, TaskEventType eventType, IReadOnlyDictionary<TaskEventArgsKey, object> extras) {
            Task = task;
            EventType = eventType;
            // The dictionary reference is stored as passed. Values are typed object, so readers
            // must cast each entry.
            Extras = extras;
        }

        public TaskType Task { get; private set; }
        public TaskEventType EventType { get; private set; }
        public IReadOnlyDictionary<TaskEventArgsKey, Object> Extras { get; private set; }
    }

    public class LogEventArgs : EventArgs {
        internal LogEventArgs(string level, string message) {
            Level = level;
            Message = message;
        }

        public string Level { get; private set; }
        /// <summary>
        /// Log passes the whole formatted line here, including timestamp, level, tag and trailing
        /// CRLF, so Message repeats Level.
        /// </summary>
        public string Message { get; private set; }
    }
}
