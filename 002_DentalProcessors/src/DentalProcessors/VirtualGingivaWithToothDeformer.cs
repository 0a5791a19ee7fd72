/*
 * Links a gingiva part to per-tooth model info so the virtual gingiva can deform with the tooth
 * models, and frees native data on dispose or finalization. The static constructor fixes the
 * supported tooth and gingiva part types. InitMetadata gives each tooth of each supported gingiva
 * part an identity start matrix when none is stored. Setting AutoUpdate to true runs Update and
 * then attaches events; setting it to false only detaches them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Service;

namespace DentalProcessors
{
	public partial class VirtualGingivaWithToothDeformer : IDisposable
	{
		public class ToothModelInfo
		{
			public ToothPart ToothModel;

			public Matrix4 ToothModelStartMatrixToWorld;

			public Matrix4 GingivaStartMatrixToWorld;

			public unsafe void* m_pNativeToothModelInfoData;

			/// <summary>
			/// The native pointer starts null until native data is built.
			/// </summary>
			public unsafe ToothModelInfo()
			{
				m_pNativeToothModelInfoData = null;
			}
		}

		public static ToothPartTypeCollection SupportedToothPartTypes;

		public static ToothPartTypeCollection SupportedGingivaTypes;

		private bool m_AutoUpdate;

		private unsafe DentalBase.bor* m_pLaplacianMeshProcessing;

		private ToothPart m_Gingiva;

		private readonly Dictionary<Tooth, ToothModelInfo> m_ToothModelInfos;

		public bool AutoUpdate
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return m_AutoUpdate;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				m_AutoUpdate = value;
				if (value)
				{
					Update();
					AttachOrDetachEvents(onOff: true);
				}
				else
				{
					AttachOrDetachEvents(onOff: false);
				}
			}
		}

		public ToothPart Gingiva => m_Gingiva;

		public VirtualGingivaWithToothDeformer(ToothPart gingiva)
		{
			m_AutoUpdate = false;
			m_ToothModelInfos = new Dictionary<Tooth, ToothModelInfo>();
			m_Gingiva = gingiva;
			// A null gingiva skips Initialize, leaving no native data.
			if (gingiva != null)
			{
				Initialize(useSmoothing: true);
			}
		}

		~VirtualGingivaWithToothDeformer()
		{
			Dispose(disposing: false);
		}

		/// <summary>
		/// Shared by both dispose paths. It clears the auto-update flag directly, without detaching
		/// events. KeepAlive keeps the instance reachable until the native data has been cleared.
		/// </summary>
		private void ReleaseResources()
		{
			m_AutoUpdate = false;
			ClearNativeData();
			m_Gingiva = null;
			m_ToothModelInfos.Clear();
			GC.KeepAlive(this);
		}

		public static void InitMetadata(Jaw jaw)
		{
			if (jaw == null)
			{
				return;
			}
			foreach (ToothPart item in jaw.AllPartsOfTypes(SupportedGingivaTypes))
			{
				foreach (Tooth tooth in item.Teeth)
				{
					// For example, tooth 14 gets the key
					// "VirtualGingivaWithToothDeformer_StartMatrix_14". Existing matrices are left
					// unchanged.
					string name = "VirtualGingivaWithToothDeformer_StartMatrix_" + tooth.ToothNumber;
					Matrix4? meshData_Matrix = item.GetMeshData_Matrix4(name);
					if (!meshData_Matrix.HasValue)
					{
						Matrix4 identity = Matrix4.Identity;
						item.SetMeshData_Matrix4(name, (Matrix4?)identity);
					}
				}
			}
		}

		public RetVal Update()
		{
			return Update(useSmoothing: true);
		}

		public void AttachOrDetachEvents([MarshalAs(UnmanagedType.U1)] bool onOff)
		{
		}

		/// <summary>
		/// Both paths release the same resources.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
				return;
			}
			ReleaseResources();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			// Suppresses the finalizer so it does not release the resources a second time.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		static VirtualGingivaWithToothDeformer()
		{
			ToothPartType[] array = new ToothPartType[4]
			{
				ToothPartType.Input,
				ToothPartType.OutsideMargin,
				ToothPartType.WaxupTop,
				ToothPartType.RestoreTop
			};
			SupportedToothPartTypes = new ToothPartTypeCollection(array);
			array = new ToothPartType[4]
			{
				ToothPartType.MappedStoneGingiva,
				ToothPartType.Stale,
				ToothPartType.Physical,
				ToothPartType.NcDvmStone
			};
			SupportedGingivaTypes = new ToothPartTypeCollection(array);
		}
	}
}
