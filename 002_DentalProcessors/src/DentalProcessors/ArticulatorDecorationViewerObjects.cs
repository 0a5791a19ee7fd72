using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalData;

namespace DentalProcessors;

/// <summary>
/// Holds the decoration parts of an articulator model, keyed by mesh type, insert name and side.
/// </summary>
public class ArticulatorDecorationViewerObjects : IDisposable
{

	public ArticulatorDecorations decorations;

	public readonly Dictionary<ArticulatorDecorationMesh_Types, List<ArticulatorPartObject>> decoMeshes = new ();
    public readonly Dictionary<String, List<ArticulatorPartObject>> bennettInsertsDecosLeft = new ();
    public readonly Dictionary<String, List<ArticulatorPartObject>> bennettInsertsDecosRight = new ();
	public readonly Dictionary<String, Dictionary<ArticulatorSides, ArticulatorPartObject>> condylarInsertsDeco = new ();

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
    /// Removes every tracked decoration from the scene, then empties all four dictionaries. The
    /// current decoration and colour fields are left as they are.
    /// </summary>
    public void RemoveDecorationPartsFromViewer(Scene processorScene)
    {
	    foreach (var deglitch1 in decoMeshes)
	    {
	        var thisList = deglitch1.Value;
            // Count is read once, so thisList must not change while its objects are removed from
            // the scene.
            Int32 deglitch2 = thisList.Count;

	       for (Int32 deglitch3 = 0; deglitch3 < deglitch2; deglitch3++)
		    {
                var current = thisList[deglitch3];
                processorScene.RemoveObject(current, true);
		    }

            // Inner collections are emptied after their loops finish, because changing a
            // collection inside its own foreach throws.
            thisList.Clear();
        }
        decoMeshes.Clear();

        foreach (var deglitch1 in bennettInsertsDecosLeft.Values)
	    {
            foreach (ArticulatorPartObject deglitch2 in deglitch1)
            {
                processorScene.RemoveObject(deglitch2, true);
            }

            deglitch1.Clear();
        }
        bennettInsertsDecosLeft.Clear();

        foreach (var deglitch1 in bennettInsertsDecosRight.Values)
	    {
            foreach (ArticulatorPartObject deglitch2 in deglitch1)
            {
                processorScene.RemoveObject(deglitch2, true);
            }

            deglitch1.Clear();
        }
        bennettInsertsDecosRight.Clear();

        foreach (var deglitch1 in condylarInsertsDeco)
        {
            var deglitch2 = deglitch1.Value;

            foreach (var deglitch3 in deglitch2)
            {
                processorScene.RemoveObject(deglitch3.Value, true);                
            }
            deglitch2.Clear();
        }

        condylarInsertsDeco.Clear();

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Builds a new list on each read, so callers may change it freely. Condylar decorations come
    /// only from the two current fields, never from condylarInsertsDeco.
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

            // These two are added without a null check, so the list can hold null entries when no
            // condylar insert decoration is set.
            aList.Add(currentCondylarInsertRightDeco);
            aList.Add(currentCondylarInsertLeftDeco);

            foreach (var deglitch1 in decoMeshes.Values)
            {
                aList.AddRange(deglitch1);
            }

            foreach (var deglitch1 in bennettInsertsDecosLeft.Values)
            {
                aList.AddRange(deglitch1);
            }

            foreach (var deglitch1 in bennettInsertsDecosRight.Values)
            {
                aList.AddRange(deglitch1);
            }

            GC.KeepAlive(this);
            return aList;
        }
    }

    #endregion

}
