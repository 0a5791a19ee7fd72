using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	/// <summary>
	/// The stump itself: the top is a copy of the tooth's preparation (in world coordinates), taken
	/// when the step is prepared; the stump is the top with walls from its open border down along the
	/// insertion direction, as deep as the top is high.
	/// </summary>
	public partial class VirtualStumpProcessor
	{
		public override void PrepareActionForTooth(Tooth t)
		{
			base.PrepareActionForTooth(t);
			ToothPart preparation = t[ToothPartType.Preparation];
			var top = new ToothPart(ToothPartType.Preparation, preparation?.Scene ?? GetScene());
			if (preparation != null)
				top.CopyMeshFrom(preparation);
			m_topParts[t] = top;
		}

		/// <summary>The stump of the tooth below its top, along the tooth's current insertion direction.</summary>
		protected unsafe ToothPart CreateStump(Tooth t, ToothPart top)
		{
			Vec3 direction = GetCurrentInsertionDirection(t);
			if (direction.isNaN_Or_Infinity || direction.isZeroVector)
				return null;
			direction = direction.GetNormalized();
			Vec3 depth = direction * -top.GetSizeInDirection(direction);
			Vec3[] corners = top.GetVerticesInWorld();
			IMesh* mesh = top.GetMesh();
			// The border: the edges of one triangle only, in the direction that triangle runs them.
			var edges = new HashSet<(int, int)>();
			for (int i = 0; i < mesh->TriangleCount; i++)
				for (int k = 0; k < 3; k++)
					edges.Add((mesh->Triangles[3 * i + k], mesh->Triangles[3 * i + (k + 1) % 3]));
			var border = new List<(int, int)>();
			foreach ((int a, int b) in edges)
				if (!edges.Contains((b, a)))
					border.Add((a, b));
			// Each border corner gets a corner below it, numbered after the top's corners.
			var below = new Dictionary<int, int>();
			foreach ((int a, int b) in border)
				foreach (int corner in new[] { a, b })
					if (!below.ContainsKey(corner))
						below.Add(corner, corners.Length + below.Count);
			IMesh* stumpMesh = IMesh.Create(corners.Length + below.Count, mesh->TriangleCount + 2 * border.Count);
			for (int i = 0; i < corners.Length; i++)
				stumpMesh->SetVertex(i, corners[i]);
			foreach (KeyValuePair<int, int> corner in below)
				stumpMesh->SetVertex(corner.Value, corners[corner.Key] + depth);
			for (int i = 0; i < 3 * mesh->TriangleCount; i++)
				stumpMesh->Triangles[i] = mesh->Triangles[i];
			int n = 3 * mesh->TriangleCount;
			foreach ((int a, int b) in border)
			{
				// The wall below the edge a-b faces outwards as the top does: b, a, a' and b, a', b'.
				foreach (int corner in new[] { b, a, below[a], b, below[a], below[b] })
					stumpMesh->Triangles[n++] = corner;
			}
			var stump = new ToothPart(ToothPartType.ToothStump, top.Scene);
			stump.SetMesh(stumpMesh);
			stump.AxisOcclusal = direction;
			return stump;
		}
	}
}
