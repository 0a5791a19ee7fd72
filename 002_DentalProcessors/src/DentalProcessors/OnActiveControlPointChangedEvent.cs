/*
 * Serializable callback given the connector edit interface and the id of its active control point.
 */
using System;

namespace DentalProcessors;

[Serializable]
public delegate void OnActiveControlPointChangedEvent(ConnectorEditInterface sender, int id);
