/*
 * Holds the state for deforming a gingiva mesh together with tooth models: the gingiva part,
 * per-tooth ToothModelInfo entries with start matrices and a native data pointer, and a native
 * pointer of its own. Setting AutoUpdate to true runs Update(true) and then
 * AttachOrDetachEvents(true). Dispose and DisposeManaged both go through ReleaseAll, which turns
 * auto-update off, clears native data and drops the gingiva and the tooth entries. The static
 * InitMetadata writes default start matrices, keyed by tooth number, into the gingiva meshes of a
 * jaw.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalServices;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace DentalProcessors
{
    public partial class VirtualGingivaWithToothDeformer : IDisposable
    {
        private bool m_AutoUpdate;
        private unsafe DentalBase.ais* m_pLaplacianMeshProcessing;
        private ToothPart m_Gingiva;
        /// <summary>
        /// Maps each tooth to its model info. ReleaseAll clears it, so a disposed deformer holds no
        /// tooth entries.
        /// </summary>
        private readonly Dictionary<Tooth, ToothModelInfo> m_ToothModelInfos;
        public static ToothPartTypeCollection SupportedGingivaTypes;
        public static ToothPartTypeCollection SupportedToothPartTypes;
        public DentalBaseDotNet.RetVal Update()

            => Update(true);

        public bool AutoUpdate
        {
            get
            {
                bool result = m_AutoUpdate;
                return result;
            }
            set
            {
                m_AutoUpdate = value;

                // Turning the flag on runs an immediate update before attaching events, while
                // turning it off only detaches them.
                if (value)
                {
                    Update(true);
                    AttachOrDetachEvents(true);
                }
                else
                {
                    AttachOrDetachEvents(false);
                }
            }
        }
        public ToothPart Gingiva
        {
            get
            {
                ToothPart result = m_Gingiva;
                return result;
            }
        }
        public void AttachOrDetachEvents(bool onOff)
        {
            return;
        }
        protected virtual void Dispose(bool disposing)
        {
            // The disposing argument is not checked, so ReleaseAll runs for both true and false.
            ReleaseAll();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        static VirtualGingivaWithToothDeformer()
        {
            // These sets decide which part types count as tooth models and which as gingiva.
            // InitMetadata uses the gingiva set to pick parts from a jaw.
            SupportedToothPartTypes = new ToothPartTypeCollection(new DentalData.ToothPartType[] { ToothPartType.ToothModel,
                ToothPartType.ToothModelLibrary, ToothPartType.AnatomicalCrown,
                ToothPartType.Pontic });
            SupportedGingivaTypes = new ToothPartTypeCollection(new DentalData.ToothPartType[] { ToothPartType.GingivaMesh, 
                ToothPartType.MucosaMesh, ToothPartType.ImplantTemplate, 
                ToothPartType.PartiallyEdentulousScan });
        }
        public class ToothModelInfo
        {
            public ToothPart ToothModel;
            public DentalBaseDotNet.Matrix4 ToothModelStartMatrixToWorld;
            public DentalBaseDotNet.Matrix4 GingivaStartMatrixToWorld;
            public unsafe void* m_pNativeToothModelInfoData;
            public unsafe ToothModelInfo()
            {
                m_pNativeToothModelInfoData = null;
            }
        }
        public VirtualGingivaWithToothDeformer(ToothPart gingiva)
        {
            unsafe
            {
                m_AutoUpdate = false;
                m_ToothModelInfos = new();
                m_Gingiva = gingiva;
                // Initialize(true) runs only for a non-null gingiva; with null the deformer starts
                // with no gingiva and no tooth entries.
                if (gingiva != null)
                {
                    Initialize(true);
                }
            }
        }
        private void ReleaseAll()
        {
            unsafe
            {
                // Auto-update is switched off before the native data is cleared and the managed
                // references are dropped.
                m_AutoUpdate = false;
                ClearNativeData();
                m_Gingiva = null;
                m_ToothModelInfos.Clear();
                GC.KeepAlive(this);
            }
        }
        private void DisposeManaged()
        {
            ReleaseAll();
        }
        /// <summary>
        /// Gives every gingiva part of a supported type a start-matrix entry for each of its teeth,
        /// leaving existing entries unchanged. For tooth number 11 the key is
        /// VirtualGingivaWithToothDeformer_StartMatrix_11, and it is set to Matrix4.Identity only
        /// if it is absent.
        /// </summary>
        public static void InitMetadata(Jaw jaw)
        {
            // A null jaw is ignored.
            if (jaw == null) return;

            List<ToothPart>.Enumerator enumerator = jaw.AllPartsOfTypes(SupportedGingivaTypes).GetEnumerator();

            while (enumerator.MoveNext())
            {
                ToothPart gingiva = enumerator.Current;
                foreach (Tooth tooth in gingiva.Teeth)
                {
                    Matrix4? o = gingiva.GetMeshData_Matrix4($"VirtualGingivaWithToothDeformer_StartMatrix_{tooth.ToothNumber}");
                    if (!o.HasValue)
                    {
                        gingiva.SetMeshData_Matrix4($"VirtualGingivaWithToothDeformer_StartMatrix_{tooth.ToothNumber}", Matrix4.Identity);
                    }
                }
            }
        }
    }
}
