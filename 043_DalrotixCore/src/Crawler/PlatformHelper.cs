/*
 * Caches Environment.ProcessorCount and rereads it when unset or once 30 seconds of TickCount have
 * passed since the last read.
 */
using System;

namespace Dalrotix.Core.Crawler
{
	internal static class PlatformHelper
	{
		private const int ProcessorCountRefreshIntervalMs = 30000;

		private static volatile Int32 _processorCount;

		private static volatile Int32 _lastProcessorCountRefreshTicks;

		internal static Int32 ProcessorCount {
			get {
				var tickCount = Environment.TickCount;
				// Zero marks no cached value yet.
				if (_processorCount == 0 || tickCount - _lastProcessorCountRefreshTicks >= ProcessorCountRefreshIntervalMs) {
					_processorCount = Environment.ProcessorCount;
					_lastProcessorCountRefreshTicks = tickCount;
				}

				return _processorCount;
			}
		}
	}
}
