/*
 * Three ordered confidence levels, from Low to High, for detection results.
 */
namespace Dalrotix.Core.Compliance;

public enum DetectionConfidence
{
	Low,
	Medium,
	High
}
