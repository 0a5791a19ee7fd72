/*
 * Plain bag of internal fields with no behaviour of its own: one tooth part with its gingiva parts
 * and a cut scan mesh, nullable progress flags, a watchdog, a result viewer object and an optional
 * return value.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

internal class AProcessToothInfo
{
    internal ToothPart tp;
    internal List<ToothPart> gingivas;
    internal ToothPart scanDataBottomCutMesh;
    internal bool MergeMeshesForMilling;

    internal Nullable<bool> ABottomDone;
    internal Nullable<bool> AVestibularDone;
    internal AsyncOperationWatchDog m_WatchDog;
    internal ViewerObject resultObject;
    internal Nullable<bool> freeCryptoFlags;
    internal Nullable<RetVal> rv;
}
