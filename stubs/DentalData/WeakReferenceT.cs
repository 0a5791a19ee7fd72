// Stand-in for the CAD host's typed weak reference (DentalData.WeakReferenceT<T>); not the host's code.
using System;

namespace DentalData
{
    public class WeakReferenceT<T> where T : class
    {
        private readonly WeakReference<T> m_Reference;

        public WeakReferenceT(T target)
        {
            m_Reference = new WeakReference<T>(target);
        }
    

        /// <summary>The object, or null once it was collected.</summary>
        public T Target
        {
            get
            {
                T target;
                return m_Reference.TryGetTarget(out target) ? target : null;
            }
        }

        public static explicit operator T(WeakReferenceT<T> reference)
        {
            return reference?.Target;
        }
}
}
