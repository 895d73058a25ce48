// A small stand-in replacing the LZMA SDK's encoder/decoder, handing the work to SharpCompress.
// Only the members CompressManager calls are here. SharpCompress lets us set the dictionary size,
// the number of fast bytes and the end marker; it always uses lc 3, lp 0, pb 2 and the bt4 match
// finder, so those properties are accepted but not applied. The header written says what was
// really used, so any LZMA decoder reads the output correctly.
using System;
using System.IO;
using LzmaEncoderProperties = SharpCompress.Compressors.LZMA.LzmaEncoderProperties;
using LzmaStream = SharpCompress.Compressors.LZMA.LzmaStream;

namespace SevenZip.Compression.LZMA
{
    public class Encoder : ICoder, ISetCoderProperties, IWriteCoderProperties
    {
        int dictionarySize = 1 << 22;
        int numFastBytes = 32;
        bool endMarker;

        // WriteCoderProperties starts the SharpCompress stream so that the header it writes is
        // the one the stream really uses; Code then carries on with it on the same output.
        LzmaStream started;
        Stream startedOn;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                switch (propIDs[i])
                {
                    case CoderPropID.DictionarySize:
                        dictionarySize = (int)properties[i];
                        break;
                    case CoderPropID.NumFastBytes:
                        numFastBytes = (int)properties[i];
                        break;
                    case CoderPropID.EndMarker:
                        endMarker = (bool)properties[i];
                        break;
                }
            }
        }

        public void WriteCoderProperties(Stream outStream)
        {
            Start(outStream);
            byte[] header = started.Properties;
            outStream.Write(header, 0, header.Length);
        }

        /// <summary>
        /// Compresses inSize bytes of inStream (all of it when inSize is -1) into outStream.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            if (started == null || startedOn != outStream)
            {
                Start(outStream);
            }
            LzmaStream lzma = started;
            started = null;
            startedOn = null;

            byte[] buffer = new byte[1 << 16];
            long done = 0;
            try
            {
                while (inSize < 0 || done < inSize)
                {
                    int want = buffer.Length;
                    if (inSize >= 0 && inSize - done < want)
                    {
                        want = (int)(inSize - done);
                    }
                    int got = inStream.Read(buffer, 0, want);
                    if (got <= 0)
                    {
                        break;
                    }
                    lzma.Write(buffer, 0, got);
                    done += got;
                    if (progress != null)
                    {
                        progress.SetProgress(done, -1);
                    }
                }
            }
            finally
            {
                // Closing the LZMA stream writes the last bytes (and the end marker); it does not
                // close outStream.
                lzma.Dispose();
            }
        }

        void Start(Stream outStream)
        {
            // A stream started earlier on another output is dropped unclosed, since closing it
            // would write to that output.
            started = new LzmaStream(new LzmaEncoderProperties(endMarker, dictionarySize, numFastBytes), false, outStream);
            startedOn = outStream;
        }
    }
}
