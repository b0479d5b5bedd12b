/*
 * Output quality tiers, which pick the configured output size, and media kinds.
 */
namespace ConvertLib
{
    public enum TRANSCODER_PROFILE_TYPE
    {
        HIGH,
        MEDIUM,
        LOW,
    }

    public enum TRANSCODER_MEDIA_TYPE_T
    {
        VIDEO,
        AUDIO,
    }
}
