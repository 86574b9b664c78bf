/*
 * Marker base for nested sections whose public fields JRoot walks when it builds its path lookup.
 */
namespace PrisaDex.NdiGroupEditor.Serialization
{
    public abstract class JClass
    {

    }
}
