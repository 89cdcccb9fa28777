/*
 * Event-argument types for the processing events, each a plain data holder with no behaviour. Some
 * are filled once through a constructor: an HTTP status, an optional replacement sphere, and an
 * editing time with a text count. The two collaboration types have no constructor and are filled
 * field by field, and the stuck one can link to an ended one.
 */
using System;
using System.Net;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Processing {
        public class UpdateErrorEventArgs : EventArgs {
            /// <summary>
            /// Readonly, so the status is fixed once the constructor returns.
            /// </summary>
            public readonly HttpStatusCode Code;
            public UpdateErrorEventArgs(HttpStatusCode code) {
                Code = code;
            }
        }


        public class SphereRemoveEventArgs : EventArgs {
            /// <summary>
            /// Nullable, so a removal may carry no replacement.
            /// </summary>
            public LoadedSphere? Replacement;
            public SphereRemoveEventArgs(LoadedSphere? replacement) {
                Replacement = replacement;
            }
        }

        public class EditingStopEventArgs : EventArgs {
            public long AddedTextCount;
            public double EditingTime;
            /// <summary>
            /// Takes the time first and the count second, the reverse of the field order above.
            /// </summary>
            public EditingStopEventArgs(double editingTime, long editingMeltetixAddTextCount) {
                EditingTime = editingTime;
                AddedTextCount = editingMeltetixAddTextCount;
            }
        }


        /// <summary>
        /// With no constructor, any field left out of an object initializer stays null for strings
        /// and zero for numbers.
        /// </summary>
        public class CollaborationEndedEventArgs: EventArgs {
            public string? SphereId;
            public string? Role;
            public string? Closer;
            public string? Reason;
            public double Seconds;
            public int OtherUsers;
            public long CloudSphereId;
            public string? StateAfter;
        }

        public class CollaborationStuckEventArgs : EventArgs {
            public LoadedSphere? Sphere;
            public string? SphereId;
            public string? Kind;
            public bool Replaced;
            public int SecondsSinceEnd;
            /// <summary>
            /// Can point at a CollaborationEndedEventArgs instance, and stays null when none is
            /// assigned.
            /// </summary>
            public CollaborationEndedEventArgs? Ended;
            public string? StateNow;
        }

    }
