/*
 * Names two modes, Set and Increment, with Set as 0 and so the default.
 */
namespace OBRANO.UnitySDK.Models
{
    public enum ProgressValueMode
    {
        Set,
        Increment
    }
}
