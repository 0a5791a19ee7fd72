/*
 * Callback on a connector part update; its one-byte bool tells before from after.
 */
using System.Runtime.InteropServices;

namespace DentalProcessors;

public delegate void OnConnectorPartUpdateEvent(ConnectorPart part, [MarshalAs(UnmanagedType.U1)] bool before_otherwise_after);
