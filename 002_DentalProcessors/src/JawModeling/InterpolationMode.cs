namespace JawModeling
{
    /// <summary>How JawInterpolation moves the feature control spheres between the fixed teeth.</summary>
    public enum InterpolationMode
    {
        INTERPOLATION_LINEAR,
        INTERPOLATION_SPLINE,
        INTERPOLATION_TEETHBOW
    }
}
