/*
 * Parses and builds AAC stream headers: the 7-byte frame header that starts with a 12-bit 0xFFF
 * sync, and the 2-byte codec config that packs object type, sample-rate index and channel index.
 * decodeFrame turns one header into an AACFrame. decodeFirstChunkAACP uses it to find where two
 * headers follow each other, compareFrameParams checks a header against known indexes, and
 * frameToDTSBuffer writes a header back out. The codec-config pair converts between AACFrame and
 * the 2 bytes, and codecConfigToWaveFormatEX places those bytes after an 18-byte WAVEFORMATEX
 * block. Every rate and channel index is a position in the two static tables.
 */
using System;

namespace MediaStreamSrcBrivavanMulticast.Model
{
    public class AACUtils
    {

        /// <summary>
        /// Header length that decodeFrame reads and frameToDTSBuffer writes (bytes offset to
        /// offset+6); decodeFirstChunkAACP keeps this much room before len so a header read stays
        /// inside the data.
        /// </summary>
        public const int AAC_HEADER_SIZE = 7;

        /// <summary>
        /// A header's 4-bit rate index selects from this table, so index 4 gives 44100; indexes 13
        /// to 15 have no entry and decodeFrame rejects them.
        /// </summary>
        public static int[] AAC_SAMPLERATES = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
        /// <summary>
        /// The 3-bit channel index selects from this table: index 0 gives 0 channels and index 7
        /// gives 8, so every 3-bit value has an entry.
        /// </summary>
        public static int[] AAC_CHANNELS = { 0, 1, 2, 3, 4, 5, 6, 8 };

        /// <summary>
        /// Linear search for the rate's position, e.g. 48000 gives 3; a rate not in the table also
        /// gives 0, the same result as 96000.
        /// </summary>
        public static int sampleRateToIndex(int rate)
        {
            int idx = 0;
            for (int i = 0; i < AAC_SAMPLERATES.Length; i++)
            {
                if (rate == AAC_SAMPLERATES[i])
                {
                    idx = i;
                    break;
                }
            }

            return idx;
        }

        /// <summary>
        /// Same search over AAC_CHANNELS, e.g. 8 channels gives 7; an unlisted count such as 7
        /// gives 0, the same as a count of 0.
        /// </summary>
        public static int channelCountToIndex(int channelCount)
        {
            int idx = 0;
            for (int i = 0; i < AAC_CHANNELS.Length; i++)
            {
                if (channelCount == AAC_CHANNELS[i])
                {
                    idx = i;
                    break;
                }
            }

            return idx;
        }


        /// <summary>
        /// Returns the first absolute position at which a header decodes and a second header
        /// decodes exactly frame.getSize() bytes further on, so the size counts the header bytes
        /// too. If no such pair is found, offset comes back unchanged. E.g. with offset 10 and a
        /// 371-byte frame at 12, the second header is read at 383, provided 12 + 371 + 7 &lt; len.
        /// </summary>
        public static int decodeFirstChunkAACP(byte[] buffer, int offset, long len)
        {
            int newOffset = offset;


            // Stops 7 bytes short so decodeFrame never reads past len; i is relative to offset
            // while len is an absolute position, so offset is taken off the bound.
            for (int i = 0; i < (len - offset - AAC_HEADER_SIZE); i++)
            {
                AACFrame frame = decodeFrame(buffer, i + offset);
                if (frame != null)
                {
                    // The second header's 7 bytes must also end before len; a first frame that
                    // runs to the end of the data is never accepted alone.
                    if ((i + offset + frame.getSize() + AAC_HEADER_SIZE) < len)
                    {
                        AACFrame frame2 = decodeFrame(buffer, i + offset + frame.getSize());
                        if (frame2 != null)
                        {
                            newOffset = i + offset;
                            break;
                        }
                    }
                }
            }

            return newOffset;
        }

        /// <returns> True if the frame parameters are compatible, false otherwise</returns> 
        public static bool compareFrameParams(byte[] buffer, long inOffset, int compSR, int compCH)
        {
            bool isSync = false;
            int offset = (int)inOffset;

            // Uses the same sync test and bit positions as decodeFrame, but compSR and compCH are
            // compared as table indexes, not as Hz or a channel count. E.g. byte 2 = 0x50 and byte
            // 3 = 0x80 match compSR 4 (44100) and compCH 2.
            if (((buffer[offset + 0] & 0xFF) == 0xFF) && ((buffer[offset + 1] & 0xF0) == 0xF0))
            {

                int rateIndex = (buffer[offset + 2] & 0x3C) >> 2;
                int channelIndex = (buffer[offset + 2] & 0x01) << 2;
                channelIndex += ((buffer[offset + 3] >> 6) & 0x03);

                if ((compSR == rateIndex) && (compCH == channelIndex))
                {
                    isSync = true;
                }
            }

            return isSync;
        }

        /// <summary>
        /// Writes a 7-byte header at offset from the frame's fields, the inverse of decodeFrame;
        /// with a 371-byte stereo 44100 Hz profile-2 frame and protection bit set it produces FF F1
        /// 50 80 2E 7F FC plus rdb in the last byte.
        /// </summary>
        public static void frameToDTSBuffer(AACFrame frame, byte[] buffer, int offset)
        {
            int thisRateIndex = frame.getRateIndex();
            int thisProfileObjectType = frame.getProfileObjectType();
            int thisChannelIndex = frame.getChannelIndex();
            int thisSize = frame.getSize();
            bool thisErrorBitsAbsent = frame.isErrorBitsAbsent();

            buffer[offset + 0] = 0xFF;

            // Byte 1 keeps the sync low nibble 0xF0, leaves bits 1 to 3 zero, and sets bit 0 only
            // when errorBitsAbsent.
            buffer[offset + 1] = (byte)(0xF0 + ((thisErrorBitsAbsent) ? 1 : 0));
            // The profile is stored minus 1 in the top two bits, undoing decodeFrame's +1; e.g.
            // profile 2 gives 0x40, then rate index 4 adds 0x10 and the channel index's top bit
            // adds 0 for index 2.
            buffer[offset + 2] = (byte)((thisProfileObjectType - 1 & 0x03) << 6);
            buffer[offset + 2] += (byte)((thisRateIndex << 2) & 0x3C);
            buffer[offset + 2] += (byte)((thisChannelIndex >> 2) & 0x01);

            buffer[offset + 3] = (byte)((thisChannelIndex & 0x3) << 6);

            // The 13-bit size is split low bits first: 3 bits to the top of byte 5, 8 to byte 4, 2
            // to the bottom of byte 3. E.g. 371 gives byte 5 = 0x60, byte 4 = 0x2E, byte 3 adds 0.
            buffer[offset + 5] = (byte)((thisSize & 0x07) << 5);
            thisSize = thisSize >> 3;
            buffer[offset + 4] = (byte)(thisSize & 0xFF);
            thisSize = thisSize >> 8;
            buffer[offset + 3] += (byte)(thisSize & 0x03);
            // 0x7FF fills the low 5 bits of byte 5 (0x1F, so 0x60 becomes 0x7F) and the top 6 bits
            // of byte 6 (0xFC).
            int bufferFullness = 0x7FF;
            buffer[offset + 5] += (byte)(bufferFullness >> 6);
            buffer[offset + 6] = (byte)((bufferFullness << 2) & 0xFF);
            // The rdb value takes the low 2 bits of byte 6, under the 0xFC written above.
            int rdb = frame.getRdb();
            buffer[offset + 6] += (byte)(rdb & 0x03);
        }

        /// <returns> A frame which gives access to the frame header information.</returns> 
        ///  <param name="inOffset"> The inOffset into buffer</param> 
        ///  <param name="buffer"> The current buffer</param> 
        public static AACFrame decodeFrame(byte[] buffer, long inOffset)
        {
            // Returns null unless the sync matches, the rate index is below 13 and the size is
            // nonzero. Trace for 50 80 2E 60 at bytes 2 to 5: profile 1 + 1 = 2, rate index 4 =
            // 44100, channel index 0 + 2 = 2, size (0 << 8 | 0x2E) << 3 | 3 = 371.
            AACFrame header = null;
            int offset = (int)inOffset;


            // Sync test: all of byte 0 and the top nibble of byte 1 must be set; the buffer must
            // hold 7 bytes from offset, since no length check is made.
            if (((buffer[offset + 0] & 0xFF) == 0xFF) && ((buffer[offset + 1] & 0xF0) == 0xF0))
            {
                // 0 = CRC Yes, 1 = CRC No
                int rateIndex = 0;
                int channelIndex = 0;
                int channels = 0;

                bool errorBitsAbsent = ((buffer[offset + 1] & 0x01) == 0x01);
                int profileObjectType = ((buffer[offset + 2] >> 6) & 0x03) + 1; // 1st 2bits, + 1

                rateIndex = buffer[offset + 2] & 0x3C;
                rateIndex = rateIndex >> 2;

                // The 4-bit index is 0 to 15, so this rejects 13, 14 and 15.
                if (rateIndex >= 0 && rateIndex < AAC_SAMPLERATES.Length)
                {
                    int newSampleRate = AAC_SAMPLERATES[rateIndex];

                    channelIndex = buffer[offset + 2] & 0x01;
                    channelIndex = channelIndex << 2;
                    channelIndex += ((buffer[offset + 3] >> 6) & 0x03);

                    // The index is at most 4 + 3 = 7, so it always falls inside AAC_CHANNELS.
                    if (channelIndex >= 0 && channelIndex < AAC_CHANNELS.Length)
                    {
                        channels = AAC_CHANNELS[channelIndex];
                        int size = buffer[offset + 3] & 0x03;
                        size = size << 8;
                        size += buffer[offset + 4] & 0xFF;
                        size = size << 3;
                        size += (buffer[offset + 5] >> 5) & 0x07;

                        // A zero size yields null, which lets decodeFirstChunkAACP move on to the
                        // next position.
                        if (size > 0)
                        {
                            int rdb = buffer[offset + 6] & 0x03;

                            header = new AACFrame();
                            header.setChannelIndex(channelIndex);
                            header.setChannels(channels);
                            header.setRdb(rdb);
                            header.setRateIndex(rateIndex);
                            header.setSampleRate(newSampleRate);
                            header.setSize(size);
                            header.setErrorBitsAbsent(errorBitsAbsent);
                            header.setProfileObjectType(profileObjectType);

                        }
                    }
                }
            }

            return header;
        }

        /// <summary>
        /// Packs 5 bits of object type, 4 bits of rate index and 4 bits of channel index into 2
        /// bytes; e.g. type 2, rate index 4 and channel index 2 give 0x12 0x10. The type is taken
        /// from getProfileObjectType as stored, with no offset applied.
        /// </summary>
        public static void encodeAACCodecConfig(AACFrame frame, byte[] codecConfig, int offset)
        {
            int objType = frame.getProfileObjectType();
            int sampleRateIdx = frame.getRateIndex();
            int channelCfg = frame.getChannelIndex();

            /*
             *  AAC Object Types.
             *  
                AAC_MAIN        1   //< AAC Main Profile
                AAC_LC          2   //< AAC Low Complexity
                AAC_SSR         3   //< AAC Scalable Sample Rate
                AAC_LP          4   //< AAC Low Delay
                SBR             5   //< Spectral Band Replication
                AAC_SCALABLE    6   //< AAC Scalable
                TWINVQ          7   //< Twin Vector Quantizer
                CELP            8   //< Code Excited Linear Prediction
                HXVC            9   //< Harmonic Vector eXcitation Coding
                TTSI            12  //< Text-To-Speech Interface
                MAINSYNTH       13  //< Main Synthesis
                WAVESYNTH       14  //< Wavetable Synthesis
                MIDI            15  //< General MIDI
                SAFX            16  //< Algorithmic Synthesis and Audio Effects
                ER_AAC_LC       17  //< Error Resilient Low Complexity
                ER_AAC_LTP      19  //< Error Resilient Long Term Prediction
                ER_AAC_SCALABLE 20  //< Error Resilient Scalable
                ER_TWINVQ       21  //< Error Resilient Twin Vector Quantizer
                ER_BSAC         22  //< Error Resilient Bit-Sliced Arithmetic Coding
                ER_AAC_LD       23  //< Error Resilient Low Delay
                ER_CELP         24  //< Error Resilient Code Excited Linear Prediction
                ER_HVXC         25  //< Error Resilient Harmonic Vector eXcitation Coding
                ER_HILN         26  //< Error Resilient Harmonic and Individual Lines plus Noise
                ER_PARAM        27  //< Error Resilient Parametric
                SSC             28  //< SinuSoidal Coding
                PS              29  //< Parametric Stereo
                MPEGS           30  //< MPEG Surround
                LAYER1          32  //< MPEG Layer 1
                LAYER2          33  //< MPEG Layer 2
                LAYER3          34  //< MPEG Layer 3
                DST             35  //< Direct Stream Transfer
                ALS             36  //< Audio LoSsless
                SLS             37  //< Scalable LosSless
                SLS_NONCORE     38  //< Scalable LosSless Non-Core
             */

            codecConfig[offset + 0] = (byte)((objType & 0x1F) << 3);
            // The rate index is split across the two bytes: its top 3 bits end byte 0, and its
            // lowest bit becomes bit 7 of byte 1.
            codecConfig[offset + 0] += (byte)(sampleRateIdx >> 1);
            codecConfig[offset + 1] = (byte)((sampleRateIdx & 0x01) << 7);
            // The channel index fills bits 6 to 3 of byte 1; the low 3 bits stay zero.
            codecConfig[offset + 1] += (byte)(channelCfg << 3);
        }

        /// <summary>
        /// Maps the values 0 to 34 to labels, with 10, 11, 18 and 28 to 31 labelled Reserved.
        /// </summary>
        public static String profileObjectTypeToString(int profileObjectType)
        {
            // Negative values and values above 34 keep this Unknown[n] text, since the default
            // case changes nothing.
            String profObjectTypeStr = "Unknown[" + profileObjectType + "]";

            switch (profileObjectType)
            {
                case 0:
                    profObjectTypeStr = "NULL[0]";
                    break;
                case 1:
                    profObjectTypeStr = "Main";
                    break;
                case 2:
                    profObjectTypeStr = "LC";
                    break;
                case 3:
                    profObjectTypeStr = "SBR";
                    break;
                case 4:
                    profObjectTypeStr = "LongTermPrediction";
                    break;
                case 5:
                    profObjectTypeStr = "HE";
                    break;
                case 6:
                    profObjectTypeStr = "Scalable";
                    break;
                case 7:
                    profObjectTypeStr = "TwinVQ";
                    break;
                case 8:
                    profObjectTypeStr = "CELP";
                    break;
                case 9:
                    profObjectTypeStr = "HVXC";
                    break;
                case 10:
                    profObjectTypeStr = "Reserved[10]";
                    break;
                case 11:
                    profObjectTypeStr = "Reserved[11]";
                    break;
                case 12:
                    profObjectTypeStr = "TTSI";
                    break;
                case 13:
                    profObjectTypeStr = "Synthetic";
                    break;
                case 14:
                    profObjectTypeStr = "WavetableSynthesis";
                    break;
                case 15:
                    profObjectTypeStr = "GeneralMIDI";
                    break;
                case 16:
                    profObjectTypeStr = "AlgorithmicSynthesisAndAudioFX";
                    break;
                case 17:
                    profObjectTypeStr = "LowComplexityWithErrorRecovery";
                    break;
                case 18:
                    profObjectTypeStr = "Reserved[18]";
                    break;
                case 19:
                    profObjectTypeStr = "LongTermPredictionWithErrorRecover";
                    break;
                case 20:
                    profObjectTypeStr = "ScalableWithErrorRecovery";
                    break;
                case 21:
                    profObjectTypeStr = "TwinVQWithErrorRecovery";
                    break;
                case 22:
                    profObjectTypeStr = "BSACWithErrorRecovery";
                    break;
                case 23:
                    profObjectTypeStr = "LDWithErrorRecovery";
                    break;
                case 24:
                    profObjectTypeStr = "CELPWithErrorRecovery";
                    break;
                case 25:
                    profObjectTypeStr = "HXVCWithErrorRecovery";
                    break;
                case 26:
                    profObjectTypeStr = "HILNWithErrorRecovery";
                    break;
                case 27:
                    profObjectTypeStr = "ParametricWithErrorRecovery";
                    break;
                case 28:
                    profObjectTypeStr = "Reserved[28]";
                    break;
                case 29:
                    profObjectTypeStr = "Reserved[29]";
                    break;
                case 30:
                    profObjectTypeStr = "Reserved[30]";
                    break;
                case 31:
                    profObjectTypeStr = "Reserved[31]";
                    break;
                case 32:
                    profObjectTypeStr = "MPEG1LAYER1";
                    break;
                case 33:
                    profObjectTypeStr = "MPEG1LAYER2";
                    break;
                case 34:
                    profObjectTypeStr = "MPEG1LAYER3";
                    break;
                default:
                    break;

            }

            return profObjectTypeStr;
        }

        /// <summary>
        /// Inverse of encodeAACCodecConfig; e.g. 0x12 0x10 gives type 2, rate index 4 (44100) and
        /// channel index 2 (2 channels). Size, rdb and the error flag are not set on the returned
        /// frame.
        /// </summary>
        public static AACFrame decodeAACCodecConfig(byte[] codecConfig, int offset)
        {
            int objType = (codecConfig[offset + 0] & 0xF8) >> 3;
            int sampleRateIdx = (codecConfig[offset + 0] & 0x07) << 1;
            sampleRateIdx += ((codecConfig[offset + 1] & 0x80) >> 7) & 0x01;
            // The mask keeps bits 6 to 2, and the shift drops bit 2, so the result is 4 bits, 0 to
            // 15.
            int channelCfg = (codecConfig[offset + 1] & 0x7C) >> 3;

            int newSampleRate = 0;
            int channels = 0;

            // Out-of-table indexes (rate 13 to 15, channel 8 to 15) leave the sample rate or
            // channel count at 0 rather than failing.
            if (sampleRateIdx >= 0 && sampleRateIdx < AAC_SAMPLERATES.Length)
            {
                newSampleRate = AAC_SAMPLERATES[sampleRateIdx];
            }

            if (channelCfg >= 0 && channelCfg < AAC_CHANNELS.Length)
            {
                channels = AAC_CHANNELS[channelCfg];
            }


            AACFrame aacFrame = new AACFrame();
            aacFrame.setProfileObjectType(objType);
            aacFrame.setChannelIndex(channelCfg);
            aacFrame.setChannels(channels);
            aacFrame.setRateIndex(sampleRateIdx);
            aacFrame.setSampleRate(newSampleRate);

            return aacFrame;
        }

        /// <summary>
        /// Builds an 18-byte header followed by len bytes of codec config. The fields sit at
        /// offsets 0 (tag), 2 (channels), 4 (rate), 8 (average bytes), 12 (block align), 14 (bits),
        /// 16 (cbSize) and 18 (config). E.g. len 2 gives a 20-byte array with cbSize 2.
        /// </summary>
        public static byte[] codecConfigToWaveFormatEX(byte[] codecConfig, int offset, int len)
        {
            AACFrame frame = decodeAACCodecConfig(codecConfig, offset);
            // Array.Copy below throws if offset + len runs past the end of codecConfig.
            byte[] waveFormatEx = new byte[18 + len];

            int offsetPtr = 0;
            // WAVEFORMATEX.wFormatTag
            waveFormatEx[offsetPtr] = 0xFF;
            // The 16-bit fields set by hand here and below are written low byte first.
            waveFormatEx[offsetPtr + 1] = 0;
            offsetPtr += 2;

            // WAVEFORMATEX.nChannels
            BufferUtils.intToByteArray(frame.getChannels(), waveFormatEx, offsetPtr, 2, true);
            offsetPtr += 2;

            // WAVEFORMATEX.nSamplesPerSec
            BufferUtils.intToByteArray(frame.getSampleRate(), waveFormatEx, offsetPtr, 4, true);
            offsetPtr += 4;

            // WAVEFORMATEX.nAvgBytesPerSec
            BufferUtils.intToByteArray(0, waveFormatEx, offsetPtr, 4, true);
            offsetPtr += 4;

            // WAVEFORMATEX.nBlockAlign
            waveFormatEx[offsetPtr] = 2;
            waveFormatEx[offsetPtr + 1] = 0;
            offsetPtr += 2;

            // WAVEFORMATEX.wBitsPerSample
            waveFormatEx[offsetPtr] = 16;
            waveFormatEx[offsetPtr + 1] = 0;
            offsetPtr += 2;

            // WAVEFORMATEX.cbSize
            BufferUtils.intToByteArray(len, waveFormatEx, offsetPtr, 2, true);
            offsetPtr += 2;

            // WAVEFORMATEX.AACAudioSpecificConfig
            Array.Copy(codecConfig, offset, waveFormatEx, offsetPtr, len);

            return waveFormatEx;
        }
    }
}
