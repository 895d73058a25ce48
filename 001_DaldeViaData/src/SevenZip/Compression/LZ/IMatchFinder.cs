/*
 * Input window over a stream for LZ compression, and a match finder built on it that is sized by
 * history, buffer and match-length limits and writes longest-match distances into an array.
 */
using System;

namespace SevenZip.Compression.LZ
{
	interface IInWindowStream
	{
		void Init(System.IO.Stream inStream);
		void ReleaseStream();
		void MovePos();
		byte GetIndexByte(int index);
		UInt32 GetMatchLen(int index, UInt32 distance, UInt32 limit);
		UInt32 GetNumAvailableBytes();
	}

	interface IMatchFinder : IInWindowStream
	{
		void Create(UInt32 historySize, UInt32 keepAddBufferBefore, 
			UInt32 matchMaxLen, UInt32 keepAddBufferAfter);
		UInt32 GetLongestMatch(UInt32[] distances);
		void DummyLongestMatch();
	}
}
