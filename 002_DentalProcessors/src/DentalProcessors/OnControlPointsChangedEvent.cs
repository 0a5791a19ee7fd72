/*
 * Serializable callback given the connector edit interface whose control points changed.
 */
using System;

namespace DentalProcessors;

[Serializable]
public delegate void OnControlPointsChangedEvent(ConnectorEditInterface sender);
