/*
 * Rating levels for a speed index result, from best to worst.
 */
namespace Dalrotix.Core.Chrome
{
    enum SpeedIndexScore
    {
        Excellent,
        Good,
        OK,
        Bad,
    }
}
