using DentalBase;

namespace DentalBaseDotNet
{
	/// <summary>
	/// The release members of the native holders: each gives its object back once and nulls the
	/// pointer, so a second release (finalizer after Dispose) does nothing.
	/// </summary>
	public partial class MeshPointer
	{
		private unsafe void ReleaseMesh()
		{
			IMesh.Release(this.m_ptr);
			this.m_ptr = null;
		}
	}

	public partial class MeshPointerHolder
	{
		private unsafe void ReleaseMesh()
		{
			IMesh.Release(this.m_ptr);
			this.m_ptr = null;
		}
	}

	public partial class NativeObjectHolder
	{
		private unsafe void ReleaseNativeObject()
		{
			Module1.delete(this.m_ptr, (ulong)sizeof(DentalBase.bar));
			this.m_ptr = null;
		}
	}

	public partial class NativeMeshFactoryResultHandle
	{
		private unsafe void aqwh()
		{
			Module1.delete(this.m_ptr, (ulong)sizeof(DentalBase.aqh));
			this.m_ptr = null;
		}
	}

	public partial class NativeJawCurveHandle
	{
		private unsafe void aqwc()
		{
			Module1.delete(this.m_ptr, (ulong)sizeof(DentalBase.xt.xu));
			this.m_ptr = null;
		}
	}
}
