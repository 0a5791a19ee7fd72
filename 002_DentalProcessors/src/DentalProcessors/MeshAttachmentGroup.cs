/*
 * Keeps the attachments built from one library entry and moves their meshes together when one mesh
 * is freeformed. Geometry is edited in an aligned frame given by postAlignmentTransform: world
 * vectors are mapped in with the stored inverse, changed (z zeroed or clamped) and mapped back
 * out. FreeForming first passes the drag on to sibling parts and, when the entry groups
 * everything, to the other attachments. EnforcePositionRestrictions then clamps each part's
 * aligned z. The remaining public methods fan out to each attachment.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;

namespace DentalProcessors
{
	public class MeshAttachmentGroup
	{
		/// <summary>
		/// Mesh z extents in the aligned frame; a side is clamped only when both its extent and its
		/// bound are non-null.
		/// </summary>
		private double? upperMeshesZMax;
		private double? upperMeshesZMin;
		private double? lowerMeshesZMax;
		private double? lowerMeshesZMin;
		public ModelAttachmentLibraryEntry _libraryEntry;
		/// <summary>
		/// Aligned-frame z bounds; null turns off that side's clamp.
		/// </summary>
		private double? _lowerBound;
		private double? _upperBound;
		public List<Attachment> attachments;

		private Matrix4 postAlignmentTransform;
		private Matrix4 postAlignmentTransformInverse;

		public MeshAttachmentGroup(
			Matrix4 postAlignmentTransform,
			ModelAttachmentLibraryEntry ma, 
			double? lowerBound, double? upperBound)
		{
			_libraryEntry = ma;
			attachments = new List<Attachment>();
			_lowerBound = lowerBound;
			_upperBound = upperBound;
			this.postAlignmentTransform = postAlignmentTransform;
			postAlignmentTransformInverse = postAlignmentTransform.Inverse();
		}

		/// <summary>
		/// Removes only the first attachment owning vobj, tearing down its objects before dropping
		/// it from the list; false when none owns it.
		/// </summary>
		public bool Remove(ViewerObject vobj)
		{
			for (int i = 0; i < attachments.Count; i++)
			{
				if (attachments[i].Owns(vobj))
				{
					attachments[i].Remove();
					attachments.RemoveAt(i);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Tears down every attachment, then swaps in a new empty list instead of clearing the old
		/// one.
		/// </summary>
		public void Remove()
		{
			foreach (Attachment att in attachments)
			{
				att.Remove();
			}

			attachments = new List<Attachment>();
		}

		public bool FreeForming(ViewerObject vobj, Matrix4 relativeMatrix)
		{
			if (Owns(vobj) == false)
				return false;

			Attachment attChanged = null;
			AttachmentPart changedPart = null;
			// The break leaves only the inner loop, so the search goes on through later
			// attachments and a later match would overwrite these.
			for (int i = 0; i < attachments.Count; i++)
			{
				foreach (AttachmentPart part in attachments[i].parts)
				{
					if (part.mesh == vobj)
					{
						changedPart = part;
						attChanged = attachments[i];
						part.Valid(true);
						part.validityUpdateRequired = true;
						break;
					}
				}
			}

			Matrix4 worldToMatrix = default(Matrix4);
			Vec3 translation = default(Vec3);

			Vec3 scaling = default(Vec3);
			Matrix4 rotation = default(Matrix4);
			relativeMatrix.GetTransform(ref translation, ref rotation, ref scaling, ref worldToMatrix);
			// A rotation beyond near-identity makes GroupAll apply the full matrix instead of a
			// translation.
			bool isRotation = rotation.isAlmostEqual(Matrix4.Identity) == false;
			// Projects the drag onto the aligned XY plane: with an identity alignment, a
			// translation (1,2,3) becomes (1,2,0).
			Vec3 lTranslation = postAlignmentTransformInverse.MultDirMatrix(translation);

			lTranslation.z = 0;

			Vec3 tInBase2 = postAlignmentTransform.MultDirMatrix(lTranslation);
			Vec3 translationToUpdate = tInBase2;

			// Parts on the dragged part's side, or every part when FixUpperLower is set (null
			// counts as false), get the whole relative matrix. Opposite-side parts get only the
			// rotation plus the in-plane move, so they do not follow the aligned-z component.
			foreach (AttachmentPart part in attChanged.parts)
			{
				if (part.mesh != vobj)
				{
					if ((_libraryEntry.FixUpperLower ?? false))
					{
						part.mesh.MatrixToWorld = part.mesh.MatrixToWorld * relativeMatrix;
						continue;
					}

					if (part.isUpperPart == changedPart.isUpperPart)
					{
						part.mesh.MatrixToWorld = part.mesh.MatrixToWorld * relativeMatrix;
						continue;
					}

					part.mesh.MatrixToWorld = part.mesh.MatrixToWorld * rotation;
					part.mesh.Move(translationToUpdate, false);
				}
			}

			if ((_libraryEntry.GroupAll ?? false))
			{
				Matrix4 addMatrix = changedPart.mesh.MatrixToWorld;

				// Other attachments move only along the dragged mesh's world Y direction: wDir
				// (0,1,0) and tInBase (1,2,0) give (0,2,0).
				Vec3 wDir = addMatrix.MultDirMatrix(Vec3.AxisY);
				wDir.Normalize();
				Vec3 lDir = postAlignmentTransformInverse.MultDirMatrix(translation);

				lDir.z = 0;

				Vec3 tInBase = postAlignmentTransform.MultDirMatrix(lDir);

				Vec3 _toUpdate = wDir * wDir.Dot(tInBase);

				if (isRotation == false)
				{
				
					foreach (Attachment att in attachments)
					{
						if (att != attChanged)
						{
							foreach (AttachmentPart part in att.parts)
							{

								// Opposite-side parts get just that projection. Same-side parts,
								// or every part under FixUpperLower, also get the drag's world z,
								// which gives (0,2,3) when the drag is (1,2,3).
								if (part.isUpperPart != changedPart.isUpperPart && (_libraryEntry.FixUpperLower ?? false) == false)
								{
									part.mesh.Move(_toUpdate, false);
								}
								else
								{
									Vec3 replaceRotate = new Vec3(0, 0, translation.z);
									Vec3 _toUpdate2 = _toUpdate + replaceRotate;
									part.mesh.Move(_toUpdate2, false);
								}
							}
						}
					}
				}
				else
				{
					// With rotation present, other attachments take the full relative matrix
					// exactly like the dragged part.
					foreach (Attachment att in attachments)
					{
						if (att != attChanged)
						{
							foreach (AttachmentPart part in att.parts)
							{
								part.mesh.MatrixToWorld = part.mesh.MatrixToWorld * relativeMatrix;
							}
						}
					}
				}
			}

			// Clamping runs last so it sees the positions set above.
			EnforcePositionRestrictions();

			return true;
		}

		public bool Owns(ViewerObject vobj)
		{
			foreach (Attachment att in attachments)
			{
				if (att.Owns(vobj))
					return true;
			}

			return false;
		}

		public void SetVisible(bool onOff)
		{
			foreach (Attachment att in attachments)
			{
				att.SetVisible(onOff);
			}
		}

		/// <summary>
		/// An empty group counts as valid, and UpdateRequired returns false for it.
		/// </summary>
		public bool AllValid()
		{
			foreach (Attachment att in attachments)
			{
				if (att.Valid() == false)
					return false;
			}

			return true;
		}

		public bool UpdateRequired()
		{
			foreach (Attachment att in attachments)
			{
				if (att.UpdateRequired())
					return true;
			}

			return false;
		}

		/// <summary>
		/// Does nothing unless MinDistBottom is set. Each part's origin is taken into the aligned
		/// frame. Its z is capped at upperBound − upperMeshesZMax − MinDistBottom, then raised to
		/// at least MinDistBottom + lowerBound − lowerMeshesZMin. The floor is applied second, so
		/// it wins if the two overlap. For example, bounds 10 and 0, extents 2 and −1 and
		/// MinDistBottom 1 give the range [2, 7], so a z of 8 moves to 7.
		/// </summary>
		void EnforcePositionRestrictions()
		{
			if (_libraryEntry.MinDistBottom != null)
			{
				foreach (Attachment att in attachments)
				{
					foreach (AttachmentPart att_part in att.parts)
					{
						Vec3 p = att_part.mesh.MatrixToWorld * Vec3.Zero;
						Vec3 p_tr = postAlignmentTransformInverse.Mult(p);

						double zorig = p_tr.z;
						double z = zorig;

						if (_upperBound != null && upperMeshesZMax != null)
						{
							if (_upperBound.Value - upperMeshesZMax.Value - _libraryEntry.MinDistBottom.Value < zorig)
							{
								z = _upperBound.Value - upperMeshesZMax.Value - _libraryEntry.MinDistBottom.Value;
							}
						}

						if (_lowerBound != null && lowerMeshesZMin != null)
						{
							if (z < _libraryEntry.MinDistBottom.Value + (_lowerBound.Value - lowerMeshesZMin.Value))
							{
								z = _libraryEntry.MinDistBottom.Value + (_lowerBound.Value - lowerMeshesZMin.Value);
							}
						}

						double zToGo = zorig - z;
						// Differences within double machine epsilon count as zero, so parts
						// already in range are not rewritten.
						if ((zToGo >= -2.220446049250313e-16 && zToGo <= 2.220446049250313e-16) == false)
						{
							// The correction runs along aligned z, is turned into a world
							// direction and is post-multiplied as a pure translation.
							Vec3 translatetBACK = new Vec3(0, 0, z - zorig);
							Matrix4 mToWorld = Matrix4.Translation(postAlignmentTransform.MultDirMatrix(translatetBACK));
							Matrix4 mInBase1 = att_part.mesh.MatrixToWorld * mToWorld;
							att_part.mesh.MatrixToWorld = mInBase1;
						}
					}
				}
			}
		}

		/// <summary>
		/// A single shared attachment file takes precedence. It goes to the chosen side with id 0,
		/// and the other side is left untouched. Otherwise both upper and lower files are needed
		/// and get ids 2 and 1. With neither, nothing is written and false is returned. The pointer
		/// for each side that is written must be valid.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe private bool GetFileNameAndId(bool attachToUpper, ref string upperFile, ref string lowerFile, int* upperFileId, int* lowerFileId)
		{
			if (_libraryEntry.Attachment != null)
			{
				if (attachToUpper)
				{
					upperFile = _libraryEntry.FullDirectoryName + "\\" + _libraryEntry.Attachment;
					*upperFileId = 0;
				}
				else
				{
					lowerFile = _libraryEntry.FullDirectoryName + "\\" + _libraryEntry.Attachment;
					*lowerFileId = 0;
				}
			}
			else if (_libraryEntry.AttachmentLower != null && _libraryEntry.AttachmentUpper != null)
			{
				upperFile = _libraryEntry.FullDirectoryName + "\\" + _libraryEntry.AttachmentUpper;
				*upperFileId = 2;
				lowerFile = _libraryEntry.FullDirectoryName + "\\" + _libraryEntry.AttachmentLower;
				*lowerFileId = 1;
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// A null file leaves attachment unchanged. Otherwise the object starts at
		/// postAlignmentTransform, and the entry's restrictions are transformed into that frame
		/// before being handed on.
		/// </summary>
		private void InitAttachmentVobj(ref ViewerObject attachment, string file, Viewer viewer, FreeFormSettingsChanger freeFormSettingsChanger)
		{
			if (file != null)
			{
				attachment = new ViewerObject(viewer, file, true, false);
				attachment.NameShort = _libraryEntry.DisplayInformation + " - " + _libraryEntry.Supplier;
				attachment.FlatShadingOnly = true;
				attachment.SerializationDisabled = true;
				attachment.FreeformingAllowed = true;
				attachment.MatrixToWorld = postAlignmentTransform;

				FreeformSettings rotationRestriction = _libraryEntry.GetRotationRestriction();
				FreeformSettings rotationRestrictionTransformed = rotationRestriction.GetTransformed(postAlignmentTransform);

				FreeformSettings translationRestriction = _libraryEntry.GetTranslationRestriction();
				FreeformSettings translationRestrictionTransformed = translationRestriction.GetTransformed(postAlignmentTransform);
            
				freeFormSettingsChanger.Set(attachment, translationRestrictionTransformed, rotationRestrictionTransformed);
			}
		}
	}
}
