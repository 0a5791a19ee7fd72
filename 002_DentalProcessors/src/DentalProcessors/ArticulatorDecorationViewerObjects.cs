/*
 * Tracks the scene objects that show articulator decorations, grouped by decoration mesh type, by
 * Bennett insert name for each side, and by condylar insert name and side. It also holds the
 * currently selected insert objects and their color strings. Callers fill these public collections
 * and fields directly. RemoveDecorationPartsFromViewer takes every grouped object out of a given
 * Scene and empties all the groups. AllViewerObjects copies the current selections and grouped
 * lists into a new flat list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalData;

namespace DentalProcessors;

public class ArticulatorDecorationViewerObjects : IDisposable
{

	/// <summary>
	/// Stays null when the parameterless constructor is used.
	/// </summary>
	public ArticulatorDecorations decorations;

	/// <summary>
	/// Each list is removed from the scene and cleared by RemoveDecorationPartsFromViewer.
	/// </summary>
	public readonly Dictionary<ArticulatorDecorationMesh_Types, List<ArticulatorPartObject>> decoMeshes = new ();
    /// <summary>
    /// Keyed by insert name; the left and right sides are kept in separate dictionaries.
    /// </summary>
    public readonly Dictionary<String, List<ArticulatorPartObject>> bennettInsertsDecosLeft = new ();
    public readonly Dictionary<String, List<ArticulatorPartObject>> bennettInsertsDecosRight = new ();
	/// <summary>
	/// Two levels: insert name, then side, with one object per side.
	/// </summary>
	public readonly Dictionary<String, Dictionary<ArticulatorSides, ArticulatorPartObject>> condylarInsertsDeco = new ();

	/// <summary>
	/// RemoveDecorationPartsFromViewer resets neither these selections nor the color strings below,
	/// so they keep their references after removal.
	/// </summary>
	public List<ArticulatorPartObject> currentBennettInsertRightDecos;
	public List<ArticulatorPartObject> currentBennettInsertLeftDecos;
	public ArticulatorPartObject currentCondylarInsertRightDeco;
	public ArticulatorPartObject currentCondylarInsertLeftDeco;

	public String currentBennettInsertRightColor;
	public String currentBennettInsertLeftColor;
	public String currentCondylarInsertLeftColor;
	public String currentCondylarInsertRightColor;

    #region constructor, destructors & dispose methods ******************************

    public ArticulatorDecorationViewerObjects(ArticulatorDecorations value)
	{
		decorations = value;
	}

    public ArticulatorDecorationViewerObjects() {}

    /// <summary>
    /// Releases nothing; both Dispose paths only suppress finalization.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    #endregion

	#region public access methods ***************************************************

    /// <summary>
    /// Each inner list is emptied after its objects leave the scene, then its dictionary is
    /// cleared, so a second call finds nothing to remove.
    /// </summary>
    public void RemoveDecorationPartsFromViewer(Scene processorScene)
    {
	    foreach (var meshEntry in decoMeshes)
	    {
	        var thisList = meshEntry.Value;
            Int32 objectCount = thisList.Count;

	       for (Int32 index = 0; index < objectCount; index++)
		    {
                var current = thisList[index];
                processorScene.RemoveObject(current, true);
		    }

            thisList.Clear();
        }
        decoMeshes.Clear();

        foreach (var decoList in bennettInsertsDecosLeft.Values)
	    {
            foreach (ArticulatorPartObject deco in decoList)
            {
                processorScene.RemoveObject(deco, true);
            }

            decoList.Clear();
        }
        bennettInsertsDecosLeft.Clear();

        foreach (var decoList in bennettInsertsDecosRight.Values)
	    {
            foreach (ArticulatorPartObject deco in decoList)
            {
                processorScene.RemoveObject(deco, true);
            }

            decoList.Clear();
        }
        bennettInsertsDecosRight.Clear();

        foreach (var insertEntry in condylarInsertsDeco)
        {
            var sideDecos = insertEntry.Value;

            foreach (var sideEntry in sideDecos)
            {
                processorScene.RemoveObject(sideEntry.Value, true);                
            }
            sideDecos.Clear();
        }

        condylarInsertsDeco.Clear();

        GC.KeepAlive(this);
    }

    /// <summary>
    /// A new list is built on every get: current right and left Bennett lists first, then the right
    /// and left condylar objects (added even when null), then all decoMeshes, left and right
    /// Bennett lists. Entries of condylarInsertsDeco are not gathered. An object held both in a
    /// current list and in a dictionary appears twice.
    /// </summary>
    public List<ArticulatorPartObject> AllViewerObjects
    {
        get
        {
            List<ArticulatorPartObject> aList = new ();

            if (currentBennettInsertRightDecos != null)
            {
                aList.AddRange(currentBennettInsertRightDecos);
            }
            if (currentBennettInsertLeftDecos != null)
            {
                aList.AddRange(currentBennettInsertLeftDecos);
            }

            aList.Add(currentCondylarInsertRightDeco);
            aList.Add(currentCondylarInsertLeftDeco);

            foreach (var decoList in decoMeshes.Values)
            {
                aList.AddRange(decoList);
            }

            foreach (var decoList in bennettInsertsDecosLeft.Values)
            {
                aList.AddRange(decoList);
            }

            foreach (var decoList in bennettInsertsDecosRight.Values)
            {
                aList.AddRange(decoList);
            }

            GC.KeepAlive(this);
            return aList;
        }
    }

    #endregion

}
