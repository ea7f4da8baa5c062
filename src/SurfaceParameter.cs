/// <summary>
/// Ground surface of a node, for footstep sounds and effects. Members are the surface names in
/// the surface data (CommonSurface parses them by name); Concrete is the default.
/// </summary>
public enum SurfaceParameter
{
    Concrete = 0
}
