/*
 * Mapping classification: NB_UNKNOWN at zero, then NB_INDEPENDENT and NB_CONNECTION.
 */
namespace WELVAVIA.X
{
    public enum STUNT_MAPPING_TYPE
    {
        NB_UNKNOWN,
        NB_INDEPENDENT,
        NB_CONNECTION
    }
}
