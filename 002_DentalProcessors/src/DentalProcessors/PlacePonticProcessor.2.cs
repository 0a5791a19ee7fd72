/*
 * Places a pontic model on a tooth. IsApplicableTooth decides which teeth qualify and at what
 * priority. FinalizeActionForTooth then finds an anchor part and a target point, and resolves a
 * model file from an override, the library default or a file dialog. It loads that file as a new
 * Pontic part that replaces any old pontic parts and hands it to PlacePontic. Failures are
 * recorded as per-tooth errors on ProcessorException instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
	public partial class PlacePonticProcessor : IProcessor
	{
		public PlacePonticProcessor()
		{
			this.ControlTypeName = null;
			this.m_overrideFilename = null;
			this.MultithreadAction = false;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartTypeCollection.Pontics);
			GC.KeepAlive(this);
			return result;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(new ReconstructionType[]
			{
				ReconstructionType.Natural,
				ReconstructionType.NaturalAbutment
			});
		}

		/// <summary>
		/// The target is chosen in stages. A valid start location is used first. Without one, a ray
		/// is cast onto the abutment. If still no part or point is found, a point on a model part
		/// is derived from the neighbouring teeth.
		/// </summary>
		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart toothPart = null;
			string message = null;
			ToothPart toothPart2 = t[ToothPartType.Abutment];
			ObjectPartInfo objectPartInfo = base.StartLocationInfo;
			ToothPart toothPart3 = null;
			if (objectPartInfo != null && !objectPartInfo.LocationGlobal.isNaN_Or_Infinity)
			{
				ToothPart toothPart4 = objectPartInfo.ViewerObject as ToothPart;
				if (toothPart2 != null)
				{
					if (toothPart4 != toothPart2)
					{
						// A click on anything other than the abutment is moved to the nearest
						// abutment point, so an existing abutment is always the anchor.
						objectPartInfo = toothPart2.findNearestPoint(objectPartInfo.LocationGlobal);
					}
					toothPart3 = toothPart2;
				}
				else if (toothPart4 != null && ToothPartTypeCollection.Unsegmented.Contains(toothPart4.PartType))
				{
					toothPart3 = toothPart4;
				}
			}
			else if (toothPart2 != null)
			{
				Vec3 axisOcclusal = toothPart2.AxisOcclusal;
				// The occlusal axis falls back from the part's axis, to the tooth's axis, to +Z,
				// skipping zero or non-finite vectors.
				if (axisOcclusal.isZeroVector || axisOcclusal.isNaN_Or_Infinity)
				{
					Tooth tooth = toothPart2.Tooth;
					if (tooth != null)
					{
						axisOcclusal = tooth.AxisOcclusal;
					}
					if (axisOcclusal.isZeroVector || axisOcclusal.isNaN_Or_Infinity)
					{
						Vec3 vec = new Vec3(0.0, 0.0, 1.0);
						axisOcclusal = vec;
					}
				}
				double sizeInDirection = toothPart2.GetSizeInDirection(axisOcclusal);
				// The ray starts well clear of the part and points back at its center. For
				// example, a size of 5 gives num = 10.01, so the origin sits 10.01 units out along
				// the axis.
				double num = sizeInDirection * 2.0 + 0.009999999776482582;
				Vec3 vec2 = axisOcclusal * num;
				Vec3 origin = toothPart2.GetCenter() + vec2;
				Vec3 rayDirection = toothPart2.GetCenter() - origin;
				Ray ray = new Ray(origin, rayDirection);
				objectPartInfo = toothPart2.findRayIntersection(ray, 0.0, double.MaxValue);
				// If the ray misses, the nearest point to the ray origin is used, and failing that
				// an info built at the part center, so this stage always yields a point.
				if (objectPartInfo == null)
				{
					objectPartInfo = toothPart2.findNearestPoint(ray.Origin);
					if (objectPartInfo == null)
					{
						objectPartInfo = new ObjectPartInfo(toothPart2, true, toothPart2.GetCenter(), axisOcclusal, -1, -1);
					}
				}
				toothPart3 = toothPart2;
			}
			// The last stage prefers ModelPartial over ModelSubTooth and needs the tooth to belong
			// to a jaw.
			if (toothPart3 == null || objectPartInfo == null)
			{
				toothPart2 = t[ToothPartType.ModelPartial];
				if (toothPart2 == null)
				{
					toothPart2 = t[ToothPartType.ModelSubTooth];
				}
				if (toothPart2 != null && t.Jaw != null)
				{
					Tooth mesialNeighbor = t.MesialNeighbor;
					Tooth distalNeighbor = t.DistalNeighbor;
					// Neighbours without a center are treated as absent.
					if (mesialNeighbor != null && mesialNeighbor.Center == null)
					{
						mesialNeighbor = null;
					}
					if (distalNeighbor != null && distalNeighbor.Center == null)
					{
						distalNeighbor = null;
					}
					Vec3 vec3 = toothPart2.GetCenter();
					// With both neighbours the target is their midpoint, e.g. centers (0,0,0) and
					// (10,0,0) give (5,0,0). With neither, the model part's own center is used.
					if (distalNeighbor != null)
					{
						if (mesialNeighbor != null)
						{
							Vec3? center = distalNeighbor.Center;
							Vec3 vec4 = center.Value;
							center = mesialNeighbor.Center;
							vec3 = (center.Value + vec4) * 0.5;
						}
						else
						{
							// With only one neighbour, the target is set 7 units from that
							// neighbour's center along its mesial axis: added for the distal
							// neighbour and subtracted for the mesial one.
							Vec3 vec5 = distalNeighbor.AxisMesial * 7.0;
							Vec3? center = distalNeighbor.Center;
							vec3 = center.Value + vec5;
						}
					}
					else if (mesialNeighbor != null)
					{
						Vec3 vec6 = mesialNeighbor.AxisMesial * 7.0;
						Vec3? center = mesialNeighbor.Center;
						vec3 = center.Value - vec6;
					}
					toothPart3 = toothPart2;
					objectPartInfo = toothPart2.findNearestPoint(vec3);
				}
			}
			if (toothPart3 != null && objectPartInfo != null)
			{
				string text;
				if (this.m_overrideFilename != null)
				{
					text = this.m_overrideFilename;
				}
				else
				{
					text = this.GetDefaultModelFilename(t);
				}
				string text2 = text;
				// The dialog appears only when the chosen path is null or missing. If it is
				// cancelled, text2 keeps the missing path and the error below reports it.
				if (text == null || !File.Exists(text))
				{
					OpenFileDialog openFileDialog = new OpenFileDialog();
					string str = "Pontic_";
					ValueType value = t.ToothNumber;
					// The suggested name is "Pontic_" followed by the tooth number and ".eoff".
					openFileDialog.FileName = str + value + ".eoff";
					openFileDialog.DefaultExt = ".eoff";
					openFileDialog.Filter = "Extended OFF format (.eoff)|*.eoff";
					openFileDialog.Title = ConfigBase.Translation.StringFormat("LoadPonticForTooth", new object[]
					{
						t.ToothNumberForDisplay
					});
					if (openFileDialog.ShowDialog() == DialogResult.OK)
					{
						text2 = openFileDialog.FileName;
					}
					openFileDialog.Dispose();
					if (text2 == null || !File.Exists(text2))
					{
						this.ProcessorException.AddError("ModelFileNotFound: " + text2, t);
						GC.KeepAlive(this);
						return;
					}
				}
				try
				{
					toothPart = new ToothPart(ToothPartType.Pontic, toothPart3.Scene, text2);
					// Old pontic parts are removed only after the new part has loaded. If loading
					// throws, they stay in place and the catch reports ModelFileLoadFailed.
					t.RemovePart(t[ToothPartType.Pontic]);
					t.RemovePart(t[ToothPartType.PonticInvisible]);
					toothPart.AxisMesial = new Vec3(1.0, 0.0, 0.0);
					toothPart.AxisOcclusal = new Vec3(0.0, 0.0, 1.0);
					// A non-finite target location is passed on as null.
					Vec3? desiredDistanceToAntagonist = (!objectPartInfo.LocationGlobal.isNaN_Or_Infinity) ? new Vec3?(objectPartInfo.LocationGlobal) : null;
					message = PlacePonticProcessor.PlacePontic(t, toothPart, toothPart3, desiredDistanceToAntagonist);
					if (message != null)
					{
						ProcessorException.AddError(message, t);
					}
				}
				catch (Exception)
				{
					this.ProcessorException.AddError("ModelFileLoadFailed", t);
				}
				GC.KeepAlive(this);
				return;
			}
			// Reached only when no stage produced both an anchor part and a point.
			this.ProcessorException.AddError("No Target for Pontic found", t);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// A non-null value replaces the library default path. The file dialog still opens if that
		/// file does not exist.
		/// </summary>
		public void SetOverrideFilename(string s)
		{
			this.m_overrideFilename = s;
		}

		/// <summary>
		/// A tooth that already has pontic parts qualifies at priority 0. Any other tooth gets
		/// HighPriority and needs an abutment or model part, no forbidden parts, and a pontic
		/// reconstruction type. Without an abutment it also needs a jaw, because the
		/// neighbour-based fallback depends on one.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? result;
			if (t == null)
			{
				bool? flag = new bool?(false);
				result = flag;
				GC.KeepAlive(this);
			}
			else
			{
				if (t.GetPartsOfTypes(ToothPartTypeCollection.Pontics).Count > 0)
				{
					toothPriority = 0;
					bool? flag = new bool?(true);
					result = flag;
					GC.KeepAlive(this);
				}
				else
				{
					toothPriority = base.HighPriority;
					if (t.GetPartsOfTypes(new ToothPartTypeCollection(new ToothPartType[]
					{
						ToothPartType.Abutment,
						ToothPartType.ModelSubTooth,
						ToothPartType.ModelPartial
					})).Count == 0)
					{
						bool? flag = new bool?(false);
						result = flag;
						GC.KeepAlive(this);
					}
					else if (t.GetPartsOfTypes(this.GetForbiddenParts()).Count > 0)
					{
						bool? flag = new bool?(false);
						result = flag;
						GC.KeepAlive(this);
					}
					else if (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
					{
						if (t[ToothPartType.Abutment] != null)
						{
							bool? flag = new bool?(true);
							result = flag;
							GC.KeepAlive(this);
						}
						else if (t.Jaw == null)
						{
							bool? flag = new bool?(false);
							result = flag;
							GC.KeepAlive(this);
						}
						else
						{
							bool? flag = new bool?(true);
							result = flag;
							GC.KeepAlive(this);
						}
					}
					else
					{
						bool? flag = new bool?(false);
						result = flag;
						GC.KeepAlive(this);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A null model is ignored, and a model with no tooth throws. Otherwise the call goes to
		/// the overload that takes the tooth explicitly.
		/// </summary>
		public static void MoveModelAgainstAntagonist(ToothPart model, double desiredDistanceToAntagonist)
		{
			if (model != null)
			{
				if (model.Tooth == null)
				{
					throw new Exception("MoveModelAgainstAntagonist was called on model without tooth!");
				}
				PlacePonticProcessor.MoveModelAgainstAntagonist(model, model.Tooth, desiredDistanceToAntagonist);
			}
		}

		private string GetDefaultModelFilename(Tooth t)
		{
			string text = ApplicationSettings.LibDir;
			text += "\\pontics\\";
			text += ApplicationSettings.DefaultToothLibrary;
			if (t.Quadrant < 3)
			{
				text += "\\upperjaw\\";
			}
			else
			{
				text += "\\lowerjaw\\";
			}
			text += t.PositionInQuadrant;
			text += ".eoff";
			GC.KeepAlive(this);
			return text;
		}

		/// <summary>
		/// Null means the library default path is used.
		/// </summary>
		private string m_overrideFilename;
	}
}
