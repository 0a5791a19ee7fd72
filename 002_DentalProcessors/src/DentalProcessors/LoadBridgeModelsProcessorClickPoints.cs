using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors {
	public partial class LoadBridgeModelsProcessor {
		/// <summary>
		/// Moves the bridge's models so that the moving points meet the clicked (static) points: the
		/// moving points' midpoint goes onto the static points' midpoint, and the line between the
		/// moving points is turned about it onto the line between the static points. The models keep
		/// their size. The motion is applied to both moving points and to every model's matrix and
		/// axes. False (nothing moved) when a point is not finite or either pair of points coincides.
		/// </summary>
		public bool RegisterBridgeModelTeethToClickPoints(List<Tooth> teeth, Vec3 staticPoint01, Vec3 staticPoint02, ref Vec3 movingPoint01, ref Vec3 movingPoint02) {
			if (teeth == null || staticPoint01.isNaN_Or_Infinity || staticPoint02.isNaN_Or_Infinity || movingPoint01.isNaN_Or_Infinity || movingPoint02.isNaN_Or_Infinity)
				return false;
			Vec3 staticLine = staticPoint02 - staticPoint01, movingLine = movingPoint02 - movingPoint01;
			if (staticLine.isZeroVector || movingLine.isZeroVector)
				return false;
			Vec3 staticCenter = (staticPoint01 + staticPoint02) / 2;
			Matrix4 motion = Matrix4.Translation(staticCenter - (movingPoint01 + movingPoint02) / 2) * Matrix4.Rotation(movingLine, staticLine, staticCenter);
			movingPoint01 = motion.Mult(movingPoint01);
			movingPoint02 = motion.Mult(movingPoint02);
			foreach (Tooth tooth in teeth) {
				ToothPart bridgeToothModel = GetBridgeToothModel(tooth);
				if (bridgeToothModel == null)
					continue;
				bridgeToothModel.MatrixToWorld = bridgeToothModel.MatrixToWorld * motion;
				bridgeToothModel.AxisOcclusal = motion.MultDirMatrix(bridgeToothModel.AxisOcclusal).GetNormalized();
				if (!bridgeToothModel.AxisMesial.isNaN_Or_Infinity)
					bridgeToothModel.AxisMesial = motion.MultDirMatrix(bridgeToothModel.AxisMesial).GetNormalized();
			}
			GC.KeepAlive(this);
			return true;
		}

		/// <summary>
		/// The centre of the model's cervical border in the model's own coordinates: the centre of
		/// its longest border loop (the open bottom of a crown model); for a closed model the centre
		/// of its bounding box taken down to its lowest corner along its occlusal axis.
		/// </summary>
		protected Vec3 GetCenterOfCervicalBorder(ToothPart model) {
			MeshWay border = MeshWay.GetLongestBoundary(model, FeatureLabel.MESH_EDGELABEL_BORDER, FeatureLabel.MESH_EDGELABEL_BORDER, false);
			if (border != null && border.Count > 0)
				return border.GetCenter();
			Matrix4 fromWorld = model.MatrixToWorld.Inverse();
			Vec3 axis = fromWorld.MultDirMatrix(model.AxisOcclusal).GetNormalized();
			Vec3 center = fromWorld.Mult(model.GetCenter());
			double lowest = double.PositiveInfinity;
			foreach (Vec3 corner in model.GetVerticesInWorld())
				lowest = Math.Min(lowest, fromWorld.Mult(corner).Dot(axis));
			GC.KeepAlive(this);
			return double.IsInfinity(lowest) || axis.isNaN_Or_Infinity ? center : center + axis * (lowest - center.Dot(axis));
		}
	}
}
