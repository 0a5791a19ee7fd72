/*
 * Callback that takes the tooth parts to which the temporary feature label update is restricted.
 */
using DentalData;
using System.Collections.Generic;

namespace DentalProcessors;

public delegate void OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate(List<ToothPart> restrictToThisToothPartListOrNullptrForPrepareActionOrAll);
