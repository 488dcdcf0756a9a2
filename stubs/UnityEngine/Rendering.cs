// Stand-in for the Unity engine: the plugin only names this namespace in a using directive, so one type keeps it in existence.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
